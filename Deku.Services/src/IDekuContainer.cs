using WelreLio.Client;
using VulcanShared.Pages;

namespace Deku.Services;

public interface IDekuContainer
{
    void ShowSyncStatusDialog();

    /// <summary>
    /// onConfirm runs only if the user confirms; cancelling starts no sync.
    /// </summary>
    void ShowDownloadRemoteBrainDialog(ExtendedBrainInfo brain, Func<Task> onConfirm);

    /// <summary>
    /// Called when Deku transitions to read-only mode because Starter Plus activation failed.
    /// The container should show an informational dialog about restricted features.
    /// </summary>
    void ShowOfflineActivationDialog();

    /// <summary>
    /// Null when no toolbar is available; navigation commands then report they cannot execute.
    /// </summary>
    IDekuMainToolbar? DekuMainToolbar { get; }

    /// <summary>
    /// With ignoreIfAlreadyShowingAlert set, a call made while another alert is open can be
    /// dropped.
    /// </summary>
    void DisplayVenusSessionAlert(string message, string? title = null, string[]? buttons = null, Func<Task>[]? actions = null, bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false);

    /// <summary>
    /// Displays the update notification dialog.
    /// </summary>
    /// <param name="latestVersion">The latest available version (for caching the shown version)</param>
    /// <param name="title">Dialog title</param>
    /// <param name="updateMessage">Update message</param>
    /// <param name="updateButtonLabel">Label for the update button</param>
    /// <param name="isUserInitiated">True if user triggered from Help menu, false for automatic check</param>
    /// <param name="isPaidUpdate">True if this is a paid update (no signup allowed), false if license is valid</param>
    /// <param name="onUpdateButtonClickedAsync">Callback when update button is clicked</param>
    void ShowUpdateDialog(Version latestVersion, string title, string updateMessage, string updateButtonLabel, bool isUserInitiated, bool isPaidUpdate, Func<Task> onUpdateButtonClickedAsync);

    IPageContext? PageContext { get; }

    /// <summary>
    /// Switches the container into maintenance mode by rendering a
    /// <c>DekuMaintenanceOverlay</c> component with the supplied message and
    /// progress indicator. This is the supported way for external code (e.g.
    /// the Nebula sync coordinator) to show a generic "upload in progress"
    /// screen — Venus panels are intentionally avoided here because the user
    /// can collapse/close panels and would lose visibility of the message.
    ///
    /// The platform implementation must fork behaviour based on
    /// <c>WebNavigator.SupportsSecondaryWindows</c>:
    ///
    /// - multi-window platforms (Windows, macOS): take over the container's
    ///   MAIN window display with the overlay, hiding loose secondary windows
    ///   much like the classic auto-sync shutdown flow does. The caller
    ///   typically also fires <c>IAppHost.Shutdown</c> at terminal state.
    ///
    /// - single-window platforms (Android, iOS): show the overlay inside the
    ///   container's dedicated maintenance window (<c>WindowKind.DedicatedMaintenance</c>),
    ///   which lives outside the main tabbed-browser window and surfaces on
    ///   top via the loose-window manager's activation logic. This keeps the
    ///   user's tab state intact and offers them a clean way back later.
    ///
    /// Runs idempotently — calling this while already in maintenance mode
    /// just updates the message / progress. Safe to call before any brain
    /// has been opened; in that case a bootstrap maintenance window is
    /// created on-the-fly so there is still a window to render into.
    /// </summary>
    /// <param name="message">Localized message displayed on the overlay</param>
    /// <param name="progress">Optional progress sink (0..1 determinate, null indeterminate)</param>
    Task EnterMaintenanceMode(string message, IProgress<double>? progress);

    /// <summary>
    /// Transitions the overlay to a terminal success state
    /// displaying the supplied completion message and an OK button. Tapping
    /// OK (or pressing Enter within the button) invokes
    /// <see cref="ExitMaintenanceMode"/>.
    /// </summary>
    Task ShowMaintenanceComplete(string message);

    /// <summary>
    /// Leaves maintenance mode and restores the container to its normal
    /// interactive state. Safe to call when
    /// not in maintenance mode — it is a no-op.
    /// </summary>
    Task ExitMaintenanceMode();

    void ShowEulaDialog();

    void QuitApp();
}
