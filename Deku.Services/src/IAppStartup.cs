/*
 * Describes app startup: StartAsync runs it, and the flags, StartupException and OnStartupFinished
 * report how it ended.
 */
namespace Deku.Services;

public interface IAppStartup
{
    bool IsStartupFinished { get; }
    bool IsStartedSuccessfully { get; }
    bool StartupFailed { get; }
    Exception? StartupException { get; }
    bool NeedsHelpToStart { get; }
    bool AnotherInstanceIsRunning { get; }
    bool AppIsExpired { get; }
    bool IsInitializingLocalizationForNotStartedControl { get; }

    event EventHandler OnStartupFinished;
    Task<bool> StartAsync();
}
