using System;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Middleware;
using VulcanShared.Pages;


namespace VulcanShared;

/// <summary>
/// Abstracts window management operations that are platform-specific
/// </summary>
public interface IWindowManager
{
    /// <summary>
    /// Set during a full shutdown so per-window close handlers can tell a single close from a close
    /// of every window.
    /// </summary>
    public bool IsClosingAllWindows { get; set; }

    /// <summary>
    /// Creates a new window with the TopLevelRedirect component
    /// </summary>
    /// <param name="x">Optional X position for the window</param>
    /// <param name="y">Optional Y position for the window</param>
    /// <param name="width">Optional width for the window</param>
    /// <param name="height">Optional height for the window</param>
    /// <param name="startPath">optional page to immediately jump to when opening the window</param>
    void CreateNewWindow(double? x = null, double? y = null, double? width = null, double? height = null, string startPath = null);

    /// <summary>
    /// Creates a new window asynchronously with the TopLevelRedirect component
    /// </summary>
    /// <param name="x">Optional X position for the window</param>
    /// <param name="y">Optional Y position for the window</param>
    /// <param name="width">Optional width for the window</param>
    /// <param name="height">Optional height for the window</param>
    /// <param name="startPath">optional page to immediately jump to when opening the window</param>
    /// <param name="sourceTabState">The tab to which the new tab will be grouped together (moved either to its left or right in the tabs bar, depending on whether tabs are grouped to the right or left</param>
    Task CreateNewWindowAsync(double? x = null, double? y = null, double? width = null, double? height = null, string startPath = null, TabState sourceTabState = null);

    /// <summary>
    /// Closes the window containing the specified tab (without quitting the app).
    /// </summary>
    /// <remarks>
    /// This is the counterpart to <see cref="IBrainTabManager.CloseBrainTab"/> which only handles
    /// Blazor-level cleanup. This method handles the Maui-level window release, matching the pattern
    /// of IExitController.RemoveWindowForTabAsync (used for shutdown) but without requesting app exit.
    /// </remarks>
    Task CloseWindowForBrainTabAsync(Guid brainTabId);

    /// <summary>
    /// Closes all windows with this process and quits the application
    /// </summary>
    Task CloseAllWindowsAndExitAsync();

    /// <summary>
    /// Closes all windows and tabs in the window with the specified Maui window ID (not WelreLio window ID)
    /// </summary>
    Task CloseOtherWindowsAndTabsAsync(int currentWindowId);

    /// <summary>
    /// Force a persistence of the current application state
    /// </summary>
    void PersistApplicationState();

    /// <summary>
    /// Puts the application into maintenance mode, shows UI message, and attempts to run the specified task asynchronously
    /// </summary>
    /// <param name="currentWindow">The caller's window, for use when the UiAppContext isn't initialized.</param>
    Task<bool> EnterMaintenanceModeAsync(string message, Func<IProgress<double>, Task> maintenanceTask, object currentWindow = null);
    /// <summary>
    /// Tells the user the maintenance task has ended; ExitMaintenanceModeAsync returns the app to
    /// normal use.
    /// </summary>
    Task ShowMaintenanceCompleteAsync(string message);
    Task ExitMaintenanceModeAsync();
}
