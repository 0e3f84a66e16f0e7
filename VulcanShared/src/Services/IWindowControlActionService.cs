namespace VulcanShared.Services;

/// <summary>
/// Interface for window control actions (minimize, maximize, close)
/// </summary>
public interface IWindowControlActionService
{
    /// <summary>
    /// Windows are addressed by an integer id, and MaximizeChanged carries an int id as its event
    /// argument.
    /// </summary>
    Task MinimizeAsync(int windowId);
    Task ToggleMaximizeAsync(int windowId);
    Task CloseAsync(int windowId);
    
    bool IsMaximized(int windowId);
    
    /// <summary>
    /// Event raised when the maximize state of a window changes
    /// </summary>
    event EventHandler<int> MaximizeChanged;
}
