/*
 * Decides when to show the store review prompt by counting launches in a JSON file in the
 * application data directory. RecordLaunchCount reloads, increments and saves the count.
 * ShouldRequestReview is true once the count reaches 15 and at least 7 days have passed since the
 * last prompt. Both RequestReviewAsync and UpdateLastPromptedTimeAndCountAsync reset the count and
 * stamp the prompt time.
 */
using Plugin.StoreReview;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace VulcanShared.Services;

public class AppRatingService
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.AppRatingService");

    private readonly CoreConfiguration _coreConfiguration;
    private AppRatingServiceState _state;

    private const string FileName = "AppRatingServiceState.json";
    private const int LaunchThreshold = 15;   // launches
    private string PathToFile => Path.Combine(_coreConfiguration.ApplicationDataDirectory, FileName);

    public AppRatingService(CoreConfiguration coreConfiguration)
    {
        _coreConfiguration = coreConfiguration;
        // A state with no saved prompt time has DateTime.MinValue, which passes the 7-day test on
        // the first check.
        _state = AppRatingServiceState.Load(PathToFile);
    }

    public bool ShouldRequestReview
    {
        get
        {
            logger.Debug(LogMessage.Create($"Launch count: {_state.LaunchCount} | Last prompt: {_state.LastPromptedForReview}"));

            // Trigger at most once every 7 days
            if (_state.LaunchCount >= LaunchThreshold)
            {
                var timeSinceLastPrompt = DateTime.UtcNow - _state.LastPromptedForReview;
                // With 15 launches and a prompt 3 days ago, this returns false.
                return timeSinceLastPrompt.TotalDays >= 7;
            }

            return false;
        }
    }

    public async Task RequestReviewAsync()
    {
        await CrossStoreReview.Current.RequestReview(false);
        _state.LastPromptedForReview = DateTime.UtcNow;
        _state.LaunchCount = 0;
        AppRatingServiceState.Save(PathToFile, _state);
    }

    public async Task UpdateLastPromptedTimeAndCountAsync()
    {
        _state.LastPromptedForReview = DateTime.UtcNow;
        _state.LaunchCount = 0;
        AppRatingServiceState.Save(PathToFile, _state);
    }

    public void RecordLaunchCount()
    {
        var pathToFile = Path.Combine(_coreConfiguration.ApplicationDataDirectory, FileName);
        // The directory is created before loading and saving so the write has a place to go on
        // first launch.
        Directory.CreateDirectory(Path.GetDirectoryName(pathToFile));

        // Reloading replaces the in-memory state with the copy on disk before the count is
        // incremented.
        _state = AppRatingServiceState.Load(pathToFile);
        _state.LaunchCount++;
        logger.Debug(LogMessage.Create($"Saving state... Launch count: {_state.LaunchCount} | Last prompt: {_state.LastPromptedForReview}"));
        AppRatingServiceState.Save(pathToFile, _state);
    }
}
