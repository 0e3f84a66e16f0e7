/*
 * Toggles a debug flag that turns off background work. Execution flips the flag both in the app
 * state settings and in the static platform info. It then stops or resumes auto sync, the index
 * integrity checker and the attachment source directory verifier helper from the dependency
 * resolver, skipping any the resolver returns as null. Afterwards it alerts the user when
 * disabling, refreshes this command's checked state through the status hub, and notifies the state
 * manager so other listeners can react to the change.
 */
using System.Threading.Tasks;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Search;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Debug;

public class DisableBackgroundTasksCommand : DebugCommandBase
{
    static DisableBackgroundTasksCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(DisableBackgroundTasksCommand)] =
            "MainMenu.Debug.DisableBackgroundTasks";
    }

    public DisableBackgroundTasksCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return WelreLio.Core.BackendPlatformInfo.IsDebug && BackendPlatformInfo.IsDeku;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    public override bool IsChecked()
    {
        // Reports unchecked when the state manager or its settings can't be resolved, so the check
        // mark defaults to off.
        var appState = InteractionManager.DependencyResolver.Resolve<DekuStateManager>()?.AppStateSettings;
        
        if (appState == null)
        {
            return false;
        }
        
        return appState.DisableBackgroundTasks;
    }

    protected override Task ExecuteAsync()
    {
        var dekuState = InteractionManager.DependencyResolver.Resolve<DekuStateManager>();
        if (dekuState == null)
        {
            // Without a state manager nothing is toggled and no notification is sent.
            return Task.CompletedTask;
        }
        
        var appStateSettings = dekuState.AppStateSettings;
        
        // Toggle the setting
        var newValue = !appStateSettings.DisableBackgroundTasks;
        appStateSettings.DisableBackgroundTasks = newValue;
        // Both are written so the stored setting and the process-wide platform flag hold the same
        // value after the toggle.
        WelreLio.Core.BackendPlatformInfo.DisableBackgroundTasks = newValue;
        
        // Apply the change to the system
        var autoSyncManager = InteractionManager.DependencyResolver.Resolve<AutoSyncManager>();
        var indexIntegrityChecker = InteractionManager.DependencyResolver.Resolve<IndexIntegrityChecker>();
        var asdvHelper = InteractionManager.DependencyResolver.Resolve<DekuAttachmentSourceDirectoryVerifierHelper>();

        if (newValue)
        {
            // Disable background tasks
            autoSyncManager?.DisableAutoSync();
            indexIntegrityChecker?.Stop();
            asdvHelper?.Pause();
        }
        else
        {
            // Enable background tasks
            autoSyncManager?.EnableAutoSync();
            indexIntegrityChecker?.Resume();
            asdvHelper?.Resume();
        }
        
        if (newValue)
        {
            // The alert appears only when disabling; re-enabling shows nothing.
            InteractionManager.VenusSession.DisplayAlert(
                "<p>The following background tasks have been disabled:</p>" +
                "<p>• Automatic sync<br>• Background sync (on window blur)<br>• Attachment Source Directory Verifier (ASDV)<br>• Index integrity checker<br>• Backlinks<br>• Unlinked mentions<br>• Message of the Day (MOTD)</p>" +
                "<p>This setting persists across restarts and is only applied in debug builds.</p>",
                "Background Tasks Disabled",
                allowHtml: true);
        }
        
        // Notify that the command status has changed
        CommandStatusHub?.NotifyStatusChanged(Id);
        
        // Notify that background tasks setting has changed
        dekuState.NotifyBackgroundTasksDisabledChanged();
        
        // All the work above is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
