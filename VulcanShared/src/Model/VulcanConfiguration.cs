using Microsoft.Extensions.Configuration;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Model;

/// <summary>
/// Configuration parameters which come from the IConfiguration object in addition to BrainCloudConfiguration
/// </summary>
public class VulcanConfiguration
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Model.VulcanConfiguration");

    public string UploadTempDirectory { get; set; }

    public string PastedNotesImagesDirectory { get; set; }

    public string BrainArchiveDirectory { get; set; }

    public string SearchApiUrl { get; set; }

    public string BrainRedirectHost { get; set; }

    /// <summary>
    /// Raw list in the format read by GetBrainIds, taken from the RedirectBrains key.
    /// </summary>
    public string BrainsToRedirect { get; set; }

    public bool DisableSearchFilter { get; set; }

    public bool DisableBrainBox { get; set; }

    public bool RunBackgroundBrainIndexer { get; set; }

    public bool DisableActivityLogging { get; set; }

    public string ApiKeyHashSecret { get; set; }

    /// <summary>
    /// Defaults to 90 when the setting is missing or not an integer.
    /// </summary>
    public int ClientInfoExpirationInDays { get; set; }
    public string ClientInfoCookieKey { get; set; }

    public string IPGeolocationAPIKey { get; set; }

    /// <summary>
    /// This setting determines whether unlinked mentions are used to resolve thought and link link references in notes.
    /// This can make finding the correct thought much slower, especially in large brains or brains with ambiguous
    /// thoughts. Consider turning it off in your Vulcan deployment settings unless your users really need the feature.
    /// </summary>
    public bool EnableUnlinkedMentionsInNotes { get; set; }

    /// <summary>
    /// The memory usage threshold, in gigabytes, at which the server should automatically restart.
    /// Set to 0 to disable.
    /// </summary>
    public double MemoryRestartThresholdGB { get; set; }

    /// <summary>
    /// The API key used for automated testing.
    /// </summary>
    public string E2EApiKey { get; set; }

    /// <summary>
    /// The prefix for local resource (and brain) links that will be replaced with the Vulcan URL on the
    /// client. The prefix should not have any trailing slashes.
    /// </summary>
    public string ResourcePrefix { get; set; }

    /// <summary>
    /// Parses a comma-separated list of "label:guid" entries into brain ids. Empty or whitespace
    /// entries are skipped silently. An entry without exactly one colon, or with an unparseable
    /// guid, is logged and dropped, so bad input never throws. For example "a:&lt;guid&gt;,b"
    /// yields one id and one warning for "b".
    /// </summary>
    public static List<Guid> GetBrainIds(string brainsList)
    {
        // Null and empty input both give an empty list rather than null.
        if (string.IsNullOrEmpty(brainsList))
        {
            return new List<Guid>();
        }

        List<Guid> ids = new List<Guid>();
        foreach (string brain in brainsList.Split(","))
        {
            if (!string.IsNullOrWhiteSpace(brain))
            {
                bool added = false;
                string[] parts = brain.Split(":");
                // Only the part after the colon is used. An entry with extra colons has more than
                // two parts and is rejected.
                if (parts.Length == 2)
                {
                    if (Guid.TryParse(parts[1].Trim(), out Guid brainId))
                    {
                        ids.Add(brainId);
                        added = true;
                    }
                }

                if (!added)
                {
                    logger.Warn("Failed to parse: " + brain);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Builds settings from IConfiguration. Flags that are absent or unparseable fall back to
    /// false, the expiry to 90 days, and the memory threshold to 0, which the property comment
    /// describes as disabled. String settings stay null when absent. Directory settings pass
    /// through NormalizeDirectorySeparators.
    /// </summary>
    public static VulcanConfiguration GetConfiguration(IConfiguration configuration)
    {
        return new VulcanConfiguration
        {
            UploadTempDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:UploadTempDirectory"]),
            PastedNotesImagesDirectory =
                Utils.NormalizeDirectorySeparators(configuration["MarkdownEditor:ImagesFolder"]),
            BrainArchiveDirectory = Utils.NormalizeDirectorySeparators(configuration["WelreLio:BrainArchiveDirectory"]),
            SearchApiUrl = configuration["WelreLio:SearchApiUrl"],
            DisableSearchFilter = Utils.ParseBool(configuration["WelreLio:DisableSearchFilter"], false),
            DisableBrainBox = Utils.ParseBool(configuration["WelreLio:DisableBrainBox"], false),
            RunBackgroundBrainIndexer = Utils.ParseBool(configuration["WelreLio:RunBackgroundBrainIndexer"], false),
            DisableActivityLogging = Utils.ParseBool(configuration["WelreLio:DisableActivityLogging"], false),
            BrainRedirectHost = configuration["WelreLio:RedirectBrainsHost"],
            BrainsToRedirect = configuration["WelreLio:RedirectBrains"],
            ApiKeyHashSecret = configuration["WelreLio:ApiKeyHashSecret"],
            ClientInfoExpirationInDays = Utils.ParseInt(configuration["WelreLio:ClientInfoExpirationInDays"], 90),
            ClientInfoCookieKey = configuration["WelreLio:ClientInfoCookieKey"],
            ResourcePrefix = configuration["WelreLio:LinkedLocalResourcePrefix"],
            IPGeolocationAPIKey = configuration["WelreLio:IPGeolocationAPIKey"],
            EnableUnlinkedMentionsInNotes = Utils.ParseBool(configuration["WelreLio:EnableUnlinkedMentionsInNotes"], false),
            MemoryRestartThresholdGB =
                Utils.ParseDouble(configuration["WelreLio:MemoryRestartThresholdGB"], 0d),
            E2EApiKey = configuration["WelreLio:E2EApiKey"]
        };
    }
}
