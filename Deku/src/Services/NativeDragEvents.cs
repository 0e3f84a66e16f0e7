using WelreLio.Core.Model;

namespace Deku.Services;

/// <summary>
/// Event args for drag operations from native platforms to the webview.
/// Uses client-agnostic pixel coordinates that work across all platforms (Windows scale factors, macOS Retina, etc.).
/// </summary>
public class NativeDragEventArgs : EventArgs
{
    /// <summary>
    /// Screen X coordinate in client pixels (origin at top-left of screen).
    /// This coordinate space is normalized across all platforms including Windows high-DPI scaling.
    /// </summary>
    public double ScreenX { get; set; }

    /// <summary>
    /// Screen Y coordinate in client pixels (origin at top-left of screen).
    /// This coordinate space is normalized across all platforms including Windows high-DPI scaling.
    /// </summary>
    public double ScreenY { get; set; }

    /// <summary>
    /// Client X coordinate (relative to window content area origin in pixels).
    /// </summary>
    public double ClientX { get; set; }

    /// <summary>
    /// Client Y coordinate (relative to window content area origin in pixels).
    /// </summary>
    public double ClientY { get; set; }

    /// <summary>
    /// Whether the drag contains file paths.
    /// </summary>
    public bool HasFiles { get; set; }

    /// <summary>
    /// Whether the drag contains folder paths.
    /// </summary>
    public bool HasFolders { get; set; }

    /// <summary>
    /// Whether the drag contains URLs.
    /// </summary>
    public bool HasUrls { get; set; }

    /// <summary>
    /// Whether the drag contains text.
    /// </summary>
    public bool HasText { get; set; }
}

/// <summary>
/// Event args for drop operations from native platforms to the webview.
/// </summary>
public class NativeDropEventArgs : EventArgs
{
    /// <summary>
    /// The converted drop data containing paths, URLs, text, etc.
    /// </summary>
    public NativeDropData? DropData { get; set; }
}
