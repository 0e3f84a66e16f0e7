namespace Deku.Services.Platform;

/// <summary>
/// Platform-specific update helper for checking and triggering app updates.
/// </summary>
public interface IUpdateHelper
{
    /// <summary>
    /// Gets whether automatic update is disabled because the machine is managed by an
    /// enterprise (Intune, GPO, or filesystem control), rather than by in-app metrics alone.
    /// On non-Windows platforms this is always false.
    /// </summary>
    bool IsDisabledForEnterprise { get; }

    /// <summary>
    /// Event raised when an update process is triggered.
    /// </summary>
    event EventHandler? OnUpdateTriggered;

    /// <summary>
    /// Event raised when update fails (while it runs after triggering).
    /// </summary>
    event EventHandler? OnUpdateFailed;

    /// <summary>
    /// Event raised when ApplyUpdateAsync is called but the app determines it cannot or should not be updated
    /// </summary>
    event EventHandler? OnApplyUpdateRejected;

    /// <summary>
    /// Handles an automatic update check triggered by app startup.
    /// Always checks the update service (which caches results within a 12-hour TTL),
    /// then shows dialog based on cached state and conditions.
    /// </summary>
    void HandleAutomaticUpdateCheck();

    /// <summary>
    /// Triggers an interactive update process.
    /// The update will perform the appropriate action based on the current state
    /// (check for update, download, apply, etc.). Safe to call programmatically
    /// or from user actions. Should raise OnUpdateTriggered event when the
    /// process is initiated.
    /// </summary>
    void BeginInteractiveUpdate();
}
