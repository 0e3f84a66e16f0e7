namespace VulcanShared.Services;

/// <summary>
/// Interface for querying and managing window state
/// </summary>
public interface IWindowStateService
{
    /// <summary>
    /// The events below carry only an int window id, so handlers call IsFullscreen or IsAlwaysOnTop
    /// again to read the new state.
    /// </summary>
    bool IsFullscreen(int windowId);
    
    /// <summary>
    /// Event raised when the fullscreen state of a window changes
    /// </summary>
    event EventHandler<int> FullscreenChanged;
    
    bool IsAlwaysOnTop(int windowId);
    
    /// <summary>
    /// Event raised when the always-on-top state of a window changes
    /// </summary>
    event EventHandler<int> AlwaysOnTopChanged;
}
