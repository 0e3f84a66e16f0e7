using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Deku.Services;

/// <summary>
/// Contract for native drag and drop of files, folders and links with the BlazorWebView.
/// </summary>
public interface INativeDragHandler
{
    // Events for drag and drop operations
    event EventHandler<NativeDragEventArgs>? DragEnter;
    event EventHandler<NativeDragEventArgs>? DragOver;
    /// <summary>
    /// Leave carries only plain EventArgs, with no drag data, unlike enter, over and drop.
    /// </summary>
    event EventHandler<EventArgs>? DragLeave;
    event EventHandler<NativeDropEventArgs>? Drop;

    // Initialize with the MainPage reference
    void Initialize(MainPage mainPage);

    // File drag operations
    Task StartFileDragAsync(string filePath, double pointerScreenX, double pointerScreenY);
    /// <summary>
    /// Pointer coordinates are screen positions, matching UpdatePointerPositionAsync during the
    /// drag.
    /// </summary>
    Task StartFolderDragAsync(string folderPath, double pointerScreenX, double pointerScreenY);
    Task StartUrlDragAsync(string url, double pointerScreenX, double pointerScreenY);

    // Pointer position updates during drag
    Task UpdatePointerPositionAsync(double pointerScreenX, double pointerScreenY);

    // Drop zone support
    Task RegisterDropHandlersAsync();
    Task UnregisterDropHandlersAsync();

    // Platform lifecycle
    Task OnWebViewActivatedAsync(BlazorWebView blazorWebView);
}
