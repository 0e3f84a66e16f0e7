/*
 * Stands in for a native drag handler where none is used: every method finishes at once and no
 * drag or drop work is done.
 */
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Components;
using WelreLio.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// Null native drag handler service that no-ops all drag operations.
/// </summary>
public class NullNativeDragHandler : INativeDragHandler
{
    /// <summary>
    /// Declared to meet the interface; this class never raises them, so subscribers get no drag or
    /// drop callbacks.
    /// </summary>
    public event EventHandler<NativeDragEventArgs>? DragEnter;
    public event EventHandler<NativeDragEventArgs>? DragOver;
    public event EventHandler<EventArgs>? DragLeave;
    public event EventHandler<NativeDropEventArgs>? Drop;

    #region INativeDragHandler

    /// <summary>
    /// Keeps no reference to the page.
    /// </summary>
    public void Initialize(MainPage mainPage)
    {
    }

    /// <summary>
    /// Returns a completed task without starting a drag, so awaiting callers continue at once.
    /// </summary>
    public Task StartFileDragAsync(string filePath, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task StartFolderDragAsync(string folderPath, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task StartUrlDragAsync(string url, double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    public Task UpdatePointerPositionAsync(double pointerScreenX, double pointerScreenY)
    {
        return Task.CompletedTask;
    }

    #endregion

    #region INativeDropHandler

    /// <summary>
    /// No handlers are registered, so unregistering later has nothing to undo.
    /// </summary>
    public Task RegisterDropHandlersAsync()
    {
        return Task.CompletedTask;
    }

    public Task UnregisterDropHandlersAsync()
    {
        return Task.CompletedTask;
    }

    public Task OnWebViewActivatedAsync(BlazorWebView blazorWebView)
    {
        return Task.CompletedTask;
    }

    #endregion
}
