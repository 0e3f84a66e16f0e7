using Deku.Services.Platform;

namespace Deku.Services;

/// <summary>
/// MAUI implementation of IPlatformWindow.
/// Wraps a MAUI Window.
/// </summary>
public class MauiPlatformWindow : IPlatformWindow
{
    private readonly Window _window;
    private readonly Guid _id = Guid.NewGuid();

    public MauiPlatformWindow(Window window)
    {
        // The handlers are never unsubscribed, so the Window holds this wrapper for as long as the
        // Window lives.
        _window = window ?? throw new ArgumentNullException(nameof(window));

        // Subscribe to Window events
        _window.Deactivated += (s, e) => Deactivated?.Invoke(this, e);
        // Events are re-raised with this wrapper as sender, so listeners see the wrapper and not
        // the MAUI Window.
        _window.Activated += (s, e) => Activated?.Invoke(this, e);
    }

    /// <summary>
    /// Unique identifier for this window instance.
    /// </summary>
    public Guid Id => _id;

    /// <summary>
    /// Gets the underlying MAUI Window object.
    /// Use only when MAUI-specific functionality is needed.
    /// </summary>
    public Microsoft.Maui.Controls.Window MauiWindow => _window;

    /// <summary>
    /// Event raised when window is deactivated.
    /// </summary>
    public event EventHandler? Deactivated;

    /// <summary>
    /// Event raised when window is activated.
    /// </summary>
    public event EventHandler? Activated;
}
