using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Venus.Model;

/// <summary>
/// Finds the favicon of a web address. Favicons are cached as "{domain}-favicon.png" files under
/// Venus:FaviconCachePath and served from there by Venus:FaviconServlet ("{servlet}/{file}").
/// </summary>
public class FaviconManager
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.Model.FaviconManager");
    private static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly VenusConfiguration _venusConfiguration;

    public FaviconManager(VenusConfiguration venusConfiguration)
    {
        _venusConfiguration = venusConfiguration;
    }

    /// <summary>
    /// Returns the cached favicon's address, or an empty string when there is none and
    /// useLocalCopyOnly is set. Otherwise the site's /favicon.ico is fetched; with saveFavicon it
    /// is cached and the cached address returned, else the site's own favicon address is returned.
    /// </summary>
    public async Task<string> GetFaviconAsync(string address, bool useLocalCopyOnly = false, bool saveFavicon = true)
    {
        if (string.IsNullOrWhiteSpace(address))
            return string.Empty;
        var domain = Utils.GetDomain(address);
        if (string.IsNullOrEmpty(domain))
            return string.Empty;

        var fileName = Utils.FilterIllegalFilenameCharacters(domain) + "-favicon.png";
        var cachePath = _venusConfiguration.FaviconCachePath;
        if (!string.IsNullOrEmpty(cachePath) && File.Exists(Path.Combine(cachePath, fileName)))
            return $"{_venusConfiguration.FaviconServlet}/{fileName}";
        if (useLocalCopyOnly)
            return string.Empty;

        var faviconUrl = $"https://{domain}/favicon.ico";
        try
        {
            using var response = await httpClient.GetAsync(faviconUrl);
            if (!response.IsSuccessStatusCode)
                return string.Empty;
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length == 0)
                return string.Empty;
            if (!saveFavicon || string.IsNullOrEmpty(cachePath))
                return faviconUrl;
            Directory.CreateDirectory(cachePath);
            await File.WriteAllBytesAsync(Path.Combine(cachePath, fileName), bytes);
            return $"{_venusConfiguration.FaviconServlet}/{fileName}";
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create($"No favicon for {domain}: {ex.Message}"));
            return string.Empty;
        }
    }
}
