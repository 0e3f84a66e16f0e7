/*
 * Resolves a two-letter country code for an IP address and answers whether a country is on an
 * embedded list. A key starting with "fixed:" turns lookup into a constant country code. Any other
 * key sends lookups to the IPGeolocation API client. The country list is loaded once, during
 * construction.
 */
using IPGeolocation;
using Newtonsoft.Json;
using System.Reflection;
using WelreLio.Sys.Logging;

namespace WelreLio.Core
{
    public class GeolocationService
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.GeolocationService");

        HashSet<AiSupportedCountry> AiSupportedCountries { get; set; } = new HashSet<AiSupportedCountry>();

        /// <summary>
        /// apiKey must not be null, because StartsWith is called on it. For example, "fixed:DE"
        /// sets the fixed code to "DE" and no API client is created.
        /// </summary>
        public GeolocationService(string apiKey)
        {
            _apiKey = apiKey;
            if (_apiKey.StartsWith(FixedPrefix, StringComparison.InvariantCulture))
            {
                _fixedCountryCode = _apiKey.Substring(FixedPrefix.Length);
                logger.Info(LogMessage.Create($"Using fixed country code: {_fixedCountryCode}"));
            }
            else
            {
                _fixedCountryCode = null; // Set to null when using IPGeolocationAPI
                _ipGeolocationAPI = new IPGeolocationAPI(_apiKey);
                logger.Info(LogMessage.Create($"Country codes will be determined using IPGeolocationAPI"));
            }

            // Runs in both branches, so construction fails if the embedded resource cannot be
            // read.
            BuildAiSupportedCountryList();
        }

        public const string FixedPrefix = "fixed:";

        /// <summary>
        /// This is left null in fixed mode. GetGeolocation returns before it is ever used in that
        /// case.
        /// </summary>
        private readonly IPGeolocationAPI _ipGeolocationAPI;
        private readonly string _apiKey;
        private readonly string? _fixedCountryCode;

        public string GetGeolocation(string ipAddress)
        {
            // If a fixed country code is specified, return it directly for testing
            if (_fixedCountryCode != null)
            {
                return _fixedCountryCode;
            }

            GeolocationParams geolocationParams = new GeolocationParams();
            geolocationParams.SetIPAddress(ipAddress);

            Dictionary<string, object> json = _ipGeolocationAPI.GetGeolocation(geolocationParams);

            // A non-200 status is logged and thrown with the service's message. A successful
            // response is read as a Geolocation object.
            if ((int)json["status"] != 200)
            {
                string message = (string)json["message"];
                string e = $"Failed to get country code from IP address '{ipAddress}': {message}";
                logger.Error(LogMessage.Create(e));
                throw new Exception(e);
            }

            return ((Geolocation)json["response"]).GetCountryCode2();
        }

        private void BuildAiSupportedCountryList()
        {
            AiSupportedCountries = new HashSet<AiSupportedCountry>();
            var assembly = Assembly.GetAssembly(typeof(GeolocationService));
            // The resource name must match the embedded file's namespace path exactly.
            using (Stream stream = assembly.GetManifestResourceStream("WelreLio.Core.Resources.Geolocation.AiSupportedCountryList.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string jsonContent = reader.ReadToEnd();
                // Deserialize the JSON data
                AiSupportedCountries = JsonConvert.DeserializeObject<HashSet<AiSupportedCountry>>(jsonContent);
            }
        }

        /// <summary>
        /// The probe sets only Alpha2Code, so whether it matches depends on how AiSupportedCountry
        /// defines equality and hashing.
        /// </summary>
        public bool IsOpenAiSupportedCountry(string country)
        {
            // return whether the country is contained in the AiSupportedCountries
            return AiSupportedCountries.Contains(new AiSupportedCountry() { Alpha2Code = country });
        }
    }
}
