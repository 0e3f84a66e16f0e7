// Stand-in for the IPGeolocation client library (an IP address to country lookup service). It
// reaches no network and no fixed address: every lookup answers that the service is unavailable,
// in the shape the real client uses ("status", "message", "response").
namespace IPGeolocation;

public class IPGeolocationAPI
{
    public IPGeolocationAPI(string apiKey)
    {
        ApiKey = apiKey;
    }

    public string ApiKey { get; }

    public Dictionary<string, object> GetGeolocation(GeolocationParams geolocationParams) => new()
    {
        ["status"] = 503,
        ["message"] = $"IP geolocation lookup of '{geolocationParams.GetIPAddress()}' is not available in this build.",
    };
}

public class GeolocationParams
{
    private string _ipAddress = "";

    public void SetIPAddress(string ipAddress) => _ipAddress = ipAddress ?? "";

    public string GetIPAddress() => _ipAddress;
}

public class Geolocation
{
    private readonly string _countryCode2;

    public Geolocation(string countryCode2)
    {
        _countryCode2 = countryCode2;
    }

    public string GetCountryCode2() => _countryCode2;
}
