using Deku.Services.Platform;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Components;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// Drop handler service that handles drop events from native platforms.
/// Used on Windows to capture files, folders, and URLs drag out of Deku.
/// </summary>
public interface INativeDragHandler
{
    /// <summary>
    /// Called with the page whose web view takes part in drags.
    /// </summary>
    void Initialize(MainPage mainPage);

    /// <summary>
    /// Pointer coordinates are screen coordinates, the same space as ScreenX and ScreenY in
    /// NativeDragEventArgs.
    /// </summary>
    Task StartFileDragAsync(string filePath, double pointerScreenX, double pointerScreenY);
    Task StartFolderDragAsync(string folderPath, double pointerScreenX, double pointerScreenY);
    Task StartUrlDragAsync(string url, double pointerScreenX, double pointerScreenY);

    /// <summary>
    /// Update cursor position during active drag.
    /// Desktop: updates the drag preview position.
    /// Mobile/Browser: no-op.
    /// </summary>
    Task UpdatePointerPositionAsync(double pointerScreenX, double pointerScreenY);

    // INativeDropHandler members
    Task RegisterDropHandlersAsync();
    /// <summary>
    /// Pairs with RegisterDropHandlersAsync and removes the handlers it added.
    /// </summary>
    Task UnregisterDropHandlersAsync();
    /// <summary>
    /// Called each time a web view becomes active so the handler can attach to it.
    /// </summary>
    Task OnWebViewActivatedAsync(BlazorWebView blazorWebView);

    event EventHandler<NativeDragEventArgs>? DragEnter;
    event EventHandler<NativeDragEventArgs>? DragOver;
    event EventHandler<EventArgs>? DragLeave;
    event EventHandler<NativeDropEventArgs>? Drop;
}
