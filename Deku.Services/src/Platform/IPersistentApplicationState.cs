namespace Deku.Services.Platform;

/// <summary>
/// Lightweight window options for creating windows without WebView
/// </summary>
public class LightweightWindowOptions
{
    /// <summary>
    /// X position of the window (null = centered)
    /// </summary>
    public int? X { get; set; }

    /// <summary>
    /// Y position of the window (null = centered)
    /// </summary>
    public int? Y { get; set; }

    /// <summary>
    /// Width of the window
    /// </summary>
    public int Width { get; set; } = 400;

    /// <summary>
    /// Height of the window
    /// </summary>
    public int Height { get; set; } = 300;

    /// <summary>
    /// Whether the window should be transparent
    /// </summary>
    public bool Transparent { get; set; }

    /// <summary>
    /// Whether the window should always be on top (Micro-Mode)
    /// </summary>
    public bool AlwaysOnTop { get; set; } = true;

    /// <summary>
    /// Whether the window should be frameless (no title bar)
    /// </summary>
    public bool Frameless { get; set; }

    /// <summary>
    /// Whether the window can be moved by dragging
    /// </summary>
    public bool Movable { get; set; } = true;

    /// <summary>
    /// Whether the window should be hidden from taskbar
    /// </summary>
    public bool SkipTaskbar { get; set; } = true;

    /// <summary>
    /// Optional parent window ID
    /// </summary>
    public int? ParentWindowId { get; set; }

    /// <summary>
    /// Whether the window can be resized
    /// </summary>
    public bool Resizable { get; set; }

    /// <summary>
    /// Whether the window can be minimized
    /// </summary>
    public bool Minimizable { get; set; }

    /// <summary>
    /// Whether the window can be maximized
    /// </summary>
    public bool Maximizable { get; set; }

    /// <summary>
    /// Whether the window can be closed
    /// </summary>
    public bool Closable { get; set; }

    /// <summary>
    /// Whether the window can receive focus
    /// </summary>
    public bool Focusable { get; set; }
}

/// <summary>
/// Interface for persisting windows on the platform
/// </summary>
public interface IPersistentApplicationState
{
    /// <summary>
    /// Event fired after window tabs are restored, allowing UI components to update tab bar visibility
    /// </summary>
    event Action<IPlatformWindow>? WindowTabsRestored;

    bool IsRestoring { get; }
    /// <summary>
    /// Persists all platform windows
    /// </summary>
    void Persist();

    /// <summary>
    /// Checks if a window is pending tab restoration
    /// </summary>
    bool IsWindowPendingTabRestore(IPlatformWindow window);

    /// <summary>
    /// Removes window from pending tab restoration
    /// </summary>
    void RemoveWindowPendingTabRestore(IPlatformWindow window);

    /// <summary>
    /// Restores all non-empty windows from a saved state file
    /// </summary>
    /// <param name="restoreTabs">Whether to restore tabs in each window</param>
    /// <returns>List of restored windows</returns>
    Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs);

    /// <summary>
    /// Re-restores tabs for a window using the saved state from disk
    /// </summary>
    /// <param name="window">Window that needs tab restoration</param>
    /// <returns>True if tabs were restored, false otherwise</returns>
    Task RestoreTabsAsync(IPlatformWindow window);

    /// <summary>
    /// Drops any restore state still pending; startup calls this after a suspected crash loop so
    /// the saved windows are not reopened.
    /// </summary>
    void ClearAllPendingRestoreState();
}

/// <summary>
/// Null implementation of IPersistentApplicationState for early initialization
/// </summary>
public class NullPersistentApplicationState : IPersistentApplicationState
{
    public event Action<IPlatformWindow>? WindowTabsRestored;
    public bool IsRestoring => false;
    public void Persist() { }
    public bool IsWindowPendingTabRestore(IPlatformWindow window) => false;
    public void RemoveWindowPendingTabRestore(IPlatformWindow window) { }
    /// <summary>
    /// Returns a new empty list each call, so callers may change the result.
    /// </summary>
    public Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs) => Task.FromResult(new List<IPlatformWindow>());
    public Task RestoreTabsAsync(IPlatformWindow window) => Task.CompletedTask;
    public void ClearAllPendingRestoreState() { }
}
