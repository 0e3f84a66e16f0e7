using WelreLio.Core;

namespace Deku.Services;

public interface ICrossWindowTabService
{
    /// <summary>
    /// Gets the window ID and screen bounds (x, y, width, height) for the window
    /// at the specified screen coordinates. Bounds are in physical pixels.
    /// </summary>
    /// <param name="x">Screen x position</param>
    /// <param name="y">Screen y position</param>
    /// <returns>Window ID if found, null otherwise</returns>
    Task<(int? WindowId, (int X, int Y, int Width, int Height)? WindowBounds)> GetWindowAtCoordinatesAsync(
        double x, double y);

    Task HighlightTabBarAsync(int windowId);

    Task RemoveTabBarHighlightAsync(int windowId);

    /// <summary>
    /// Null when no tab manager is known for that window id.
    /// </summary>
    IWindowTabManager? GetWindowTabManager(int windowId);

    /// <summary>
    /// Transfers a tab from one window to another without removing from source window yet
    /// </summary>
    /// <param name="tab">The tab being transferred</param>
    /// <param name="sourceWindowId">Source window ID</param>
    /// <param name="targetWindowId">Target window ID</param>
    /// <returns>TRUE if transfer was successful</returns>
    Task<bool> TryTransferTabViewAsync(IBrainTab tab, int sourceWindowId, int targetWindowId);

    /// <summary>
    /// Completes the transfer by removing the tab from source window and activating it in target window
    /// </summary>
    Task<bool> TransferTabAsync(IBrainTab tab, int sourceWindowId, int targetWindowId);
}
