/*
 * Holds the launch count and last prompt time and reads and writes them as JSON. Load and Save
 * catch and log every exception, so file errors never reach callers.
 */
using System.Text.Json;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace VulcanShared.Services;

public class AppRatingServiceState
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.AppRatingServiceState");

    public int LaunchCount { get; set; }
    public DateTime LastPromptedForReview { get; set; }

    public static AppRatingServiceState Load(string pathToFile)
    {
        try
        {
            if (File.Exists(pathToFile))
            {
                var json = File.ReadAllText(pathToFile);
                var state = JsonSerializer.Deserialize<AppRatingServiceState>(json);
                if (state != null)
                {
                    return state;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to load AppRatingServiceState from file: " + pathToFile, ex));
        }

        // fallback to default values
        return new AppRatingServiceState();
    }

    public static void Save(string pathToFile, AppRatingServiceState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state);
            // The whole file is replaced on every save.
            File.WriteAllText(pathToFile, json);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Failed to save AppRatingServiceState to file: " + pathToFile, ex));
        }
    }
}
