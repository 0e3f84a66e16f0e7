using WelreLio.Core;
using Deku.Services.Platform;
using VulcanShared;
using System.Globalization;
using WelreLio.Search;
using WelreLio.Sys.Logging;
using WelreLio.Sys;

namespace Deku.Services;

/// <summary>
/// Service that handles startup checks with EULA popup support
/// </summary>
public class StartupChecksService
{
    /// <summary>
    /// Each check step sets _onContinueAsync to the next step, so ContinueInitializationAsync walks
    /// the chain desktop update check, then index check, then crash check.
    /// </summary>
    private static readonly ILogger logger =
        LogManager.GetLogger("Deku.Services.StartupChecksService");

    private readonly DekuStateManager _dekuStateManager;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly ISearcher _searcher;
    private readonly IndexIntegrityChecker _indexIntegrityChecker;
    private readonly IPersistentApplicationState _persistentApplicationState;
    private readonly IWindowManager _windowManager;
    private readonly ILocalizer _localizer;
    private readonly DekuStartup _dekuStartup;
    private Func<Task>? _onContinueAsync;
    // 1 while a run of the check steps is in progress, so only one run goes at a time.
    private int _chainRunning;

    /// <summary>
    /// Event fired when startup checks are complete
    /// </summary>
    public event EventHandler? ChecksCompleted;

    /// <summary>
    /// Function to show EULA dialog and get result
    /// </summary>
    public Func<Task<bool>>? ShowEulaDialogAsync { get; set; }

    /// <summary>
    /// Function to show an alert with themed buttons
    /// </summary>
    public Func<string, string, string[], Task<int>>? ShowAlertAsync { get; set; }

    /// <summary>
    /// Action to begin interactive update process
    /// </summary>
    public Action? BeginInteractiveUpdate { get; set; }

    /// <summary>
    /// Callback to open a URL in the user's default browser
    /// </summary>
    public Func<string, Task>? OpenUrlAsync { get; set; }

    public StartupChecksService(
        DekuStateManager dekuStateManager,
        BackendPlatformInfo backendPlatformInfo,
        ISearcher searcher,
        IndexIntegrityChecker indexIntegrityChecker,
        IPersistentApplicationState persistentApplicationState,
        IWindowManager windowManager,
        ILocalizer localizer,
        DekuStartup dekuStartup)
    {
        _dekuStateManager = dekuStateManager;
        _backendPlatformInfo = backendPlatformInfo;
        _searcher = searcher;
        _indexIntegrityChecker = indexIntegrityChecker;
        _persistentApplicationState = persistentApplicationState;
        _windowManager = windowManager;
        _localizer = localizer;
        _dekuStartup = dekuStartup;
    }

    /// <summary>
    /// Start the startup checks process
    /// </summary>
    public async Task PerformStartupChecksAsync()
    {
        logger.Info(LogMessage.Create("Starting app initialization..."));
        
        // Reset state
        _dekuStateManager.ShouldPerformAppStartupChecks = false;
        // Cleared in FinishChecks; OnUpdateFailedOrRejected uses this flag to resume only while
        // checks are still running.
        _dekuStateManager.IsPerformingAppStartupChecks = true;
        Interlocked.Exchange(ref _chainRunning, 1);

        // Check EULA first
        if (!_dekuStateManager.AppStateSettings.DidAcceptEula)
        {
            logger.Info(LogMessage.Create("EULA not accepted, showing dialog..."));
            // With no dialog callback the EULA stays unaccepted and startup continues anyway.
            if (ShowEulaDialogAsync != null)
            {
                bool eulaAccepted;
                try
                {
                    eulaAccepted = await ShowEulaDialogAsync();
                }
                catch (OperationCanceledException)
                {
                    // The page that showed the EULA went away (a page load): the checks start again
                    // on the next page, as on a first load.
                    logger.Info(LogMessage.Create("EULA left unanswered by a page load, checks start again"));
                    _dekuStateManager.ShouldPerformAppStartupChecks = true;
                    _dekuStateManager.IsPerformingAppStartupChecks = false;
                    return;
                }
                if (!eulaAccepted)
                {
                    logger.Info(LogMessage.Create("EULA rejected, exiting..."));
                    await _windowManager.CloseAllWindowsAndExitAsync();
                    return;
                }
                // Recorded only after an explicit accept, so a rejection asks again on the next
                // launch.
                _dekuStateManager.AppStateSettings.DidAcceptEula = true;
            }
        }

        try
        {
            await ContinueAfterEulaAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _chainRunning, 0);
        }
    }

    /// <summary>
    /// Continue initialization after EULA acceptance
    /// </summary>
    private async Task ContinueAfterEulaAsync()
    {
        // Continue with desktop update check if needed
        if (_backendPlatformInfo.IsDekuDesktop)
        {
            // Desktop runs the version check first; other platforms go straight to the index
            // check.
            await VersionCheckAndUpdateAsync();
        }
        else
        {
            await PerformIndexCorruptionCheckAsync();
        }
    }

    /// <summary>
    /// Check version and handle update failures
    /// </summary>
    private async Task VersionCheckAndUpdateAsync()
    {
        // Set before any prompt so that resuming, including from OnUpdateFailedOrRejected, moves
        // on to the index check.
        _onContinueAsync = PerformIndexCorruptionCheckAsync;
        
        var lastVersionUpdatedTo = _dekuStateManager.AppStateSettings.LastVersionUpdatedTo;
        var currentVersion = _backendPlatformInfo.ApplicationVersion;
        
        // A recorded version that differs from the running one means the last update did not take;
        // a matching one means it succeeded.
        if (lastVersionUpdatedTo != null && lastVersionUpdatedTo != currentVersion)
        {
            // App was just updated, but doesn't seem to have updated properly
            _dekuStateManager.AppStateSettings.LastVersionUpdatedTo = null;
            logger.Error(LogMessage.Create($"Application was just updated but different version detected upon restart. Last version updated to: {lastVersionUpdatedTo}. Current version: {currentVersion}"));
            
            if (ShowAlertAsync != null)
            {
                var result = await ShowAlertAsync(
                    _localizer["UpdateDialog.FailedToUpdateToNewVersion", 1],
                    _localizer["UpdateDialog.FailedToUpdateToNewVersion"],
                    [_localizer["Button.Continue"], _localizer["Button.Cancel"]]);
                    
                // Index 0 is the first button in the array, Continue.
                if (result == 0 && OpenUrlAsync != null) // Continue clicked
                {
                    // Mac and iOS share one download; everything else is treated as Windows.
                    var platform = BackendPlatformInfo.IsMacOrIos ? "mac" : "windows";
                    var url = $"https://downloads.example/download-{platform}-update?v={lastVersionUpdatedTo}";
                    await OpenUrlAsync(url);
                }
            }
            
            // Continue initialization after showing the message
            await ContinueInitializationAsync();
            return;
        }
        else if (lastVersionUpdatedTo != null && lastVersionUpdatedTo == currentVersion)
        {
            // App was successfully updated, reset the update state
            _dekuStateManager.AppStateSettings.LastVersionUpdatedTo = null;
        }

        await ContinueInitializationAsync();
    }

    /// <summary>
    /// Perform index corruption check
    /// </summary>
    private async Task PerformIndexCorruptionCheckAsync()
    {
        // Set first so that later continuation goes to the crash check and not back here.
        _onContinueAsync = CompleteInitializationAsync;
        
        if (await _searcher.IsIndexCorruptAsync())
        {
            logger.Warn(LogMessage.Create("Search index corruption detected"));
            if (ShowAlertAsync != null)
            {
                var result = await ShowAlertAsync(
                    _localizer["BrainSearcher.CorruptIndexDesc"],
                    _localizer["BrainSearcher.CorruptIndex"],
                    [_localizer["Button.Recover"], _localizer["Button.Cancel"]]);
                    
                if (result == 0) // Recover clicked
                {
                    await RestoreCorruptIndexAsync();
                    // RestoreCorruptIndexAsync continues or exits the startup chain itself, so
                    // returning here avoids running the next step twice.
                    return; // Don't proceed with normal initialization - let restore process handle it
                }
            }
        }

        // If we didn't attempt recovery, continue with normal initialization
        await ContinueInitializationAsync();
    }

    /// <summary>
    /// Attempt to restore corrupted index from backup
    /// </summary>
    private async Task RestoreCorruptIndexAsync()
    {
        // Backups are tried in the returned order and the first one that restores is used.
        var backupPaths = await _searcher.GetIndexBackupPathsAsync();
        var restoredPath = "";

        foreach (var path in backupPaths)
        {
            if (await _searcher.RestoreIndexFromBackupAsync(path))
            {
                restoredPath = path;
                break;
            }
        }

        if (!string.IsNullOrEmpty(restoredPath))
        {
            // The backup folder name must be a yyyy-MM-dd-HH-mm timestamp, otherwise ParseExact
            // throws.
            var backupTime = DateTime.ParseExact(Path.GetFileName(restoredPath), "yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture);
            if (ShowAlertAsync != null)
            {
                await ShowAlertAsync(
                    _localizer.Format("BrainSearcher.IndexRecoveredDesc", backupTime),
                    _localizer["BrainSearcher.IndexRecovered"],
                    [_localizer["Button.OK"]]);
            }
            
            // Runs after a restore so the integrity checker starts from the restored index.
            await _indexIntegrityChecker.InitializeAsync();
        }
        else if (ShowAlertAsync != null)
        {
            var result = await ShowAlertAsync(
                _localizer["BrainSearcher.IndexRecoveryFailedDesc"],
                _localizer["BrainSearcher.IndexRecoveryFailed"],
                [_localizer["Button.Reset"], _localizer["Button.Ignore"]]);
                
            if (result == 0) // Reset clicked
            {
                await DeleteIndexFolderAndExitAsync();
                return;
            }
        }

        // Continue with normal initialization after restore process
        await ContinueInitializationAsync();
    }

    /// <summary>
    /// Delete index folder and exit app
    /// </summary>
    private async Task DeleteIndexFolderAndExitAsync()
    {
        var indexDirectory = await _searcher.GetIndexDirectoryAsync();
        if (Directory.Exists(indexDirectory))
        {
            // Deletes recursively; the app then exits so the index is rebuilt on the next launch.
            Directory.Delete(indexDirectory, true);
        }
        await _windowManager.CloseAllWindowsAndExitAsync();
    }

    private async Task ContinueInitializationAsync()
    {
        // Falls back to the final step when no step has set a continuation.
        if (_onContinueAsync != null)
        {
            await _onContinueAsync();
        }
        else
        {
            await CompleteInitializationAsync();
        }
    }

    /// <summary>
    /// Complete the initialization process
    /// </summary>
    private async Task CompleteInitializationAsync()
    {
        logger.Info(LogMessage.Create("Completing app initialization..."));
        var startupCrashDetected = StartupCrashDetectedCheck();
        // Handle startup crashes
        await DetectStartupCrashAsync(startupCrashDetected);
    }

    private bool StartupCrashDetectedCheck()
    {
        var wasRunning = _dekuStartup.ApplicationWasRunning;
        var previousRunSurvivedMinimalTime = _dekuStartup.ApplicationPreviouslySurvivedMinimalTime;
        var lastExitWasNormal = _dekuStateManager.AppStateSettings.LastExitWasNormal;
        var lastRunTimeSeconds = _dekuStateManager.AppStateSettings.LastRunTimeSeconds;
        logger.Info(LogMessage.Create($"Application was running: {wasRunning}, Application previously survived minimal time: {previousRunSurvivedMinimalTime}, Last exit was normal: {lastExitWasNormal}, Last run time seconds: {lastRunTimeSeconds}"));
        

        // A possible startup crash is either a run still marked as running that did not survive
        // the minimal time, or an abnormal exit after under 5 seconds of run time.
        if (wasRunning && !previousRunSurvivedMinimalTime ||
            !wasRunning && !lastExitWasNormal && lastRunTimeSeconds < 5)
        {
            _dekuStateManager.AppStateSettings.ConsecutivePossibleStartupCrashes++;
        }
        else
        {
            // Any normal start resets the count, so only consecutive failures count.
            _dekuStateManager.AppStateSettings.ConsecutivePossibleStartupCrashes = 0;
        }

        // The prompt appears from the third consecutive possible crash onward.
        return _dekuStateManager.AppStateSettings.ConsecutivePossibleStartupCrashes >= 3;
    }


    private async Task DetectStartupCrashAsync(bool startupCrashDetected)
    {
        if (startupCrashDetected && ShowAlertAsync != null)
        {
            var result = await ShowAlertAsync(
                _localizer["CrashDetectedDialog.Prompt"],
                _localizer["CrashDetectedDialog.Title"],
                [_localizer["Button.Yes"], _localizer["Button.No"]]);

            // Any answer other than Yes drops the pending window restore, so the next start does
            // not reopen the state that may have crashed.
            if (result != 0)
            {
                _persistentApplicationState.ClearAllPendingRestoreState();
            }
        }
        FinishChecks();
    }

    /// <summary>
    /// Handle update failure or rejection
    /// </summary>
    public void OnUpdateFailedOrRejected()
    {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        // Ignored once checks are finished, so a late update outcome cannot run the chain again.
        // Also ignored while a run of the steps is already in progress.
        if (_dekuStateManager.IsPerformingAppStartupChecks &&
            Interlocked.CompareExchange(ref _chainRunning, 1, 0) == 0)
        {
            // Fire-and-forget so the caller is not blocked by the dialogs in later steps; failures
            // are logged.
            Task.Run(async () =>
            {
                try
                {
                    await ContinueInitializationAsync();
                }
                finally
                {
                    Interlocked.Exchange(ref _chainRunning, 0);
                }
            }).EnableExceptionLogging();
        }
#pragma warning restore CS4014
    }

    private void FinishChecks()
    {
        logger.Info(LogMessage.Create("Startup checks complete"));
        _dekuStateManager.IsPerformingAppStartupChecks = false;
        // Raised only after the flag is cleared, so handlers see the checks as finished.
        ChecksCompleted?.Invoke(this, EventArgs.Empty);
    }
}
