/*
 * Implements the bridge interface that the Blazor UI calls on the Android host. Most requests go
 * to the injected INativeHandlers or to the main page that MainPageLocator currently returns.
 * Clipboard, URL opening, focus and safe-area queries pass straight through to the native
 * handlers. PDF export and text saving write files through system save dialogs. Drop handling
 * parses a JSON target description and picks a JavaScript handler call by its type. Dev tools,
 * always-on-top, splash and test-window requests do nothing, and the only state kept is the two
 * injected dependencies.
 */
using CommunityToolkit.Maui.Storage;
using Deku.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using WelreLio.Sys.Logging;
using Venus.Model;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Services;
using static Deku.App;
using View = Microsoft.Maui.Controls.View;

namespace Deku.Services;

/// <summary>
/// Each call asks the locator for the main page at call time instead of storing it, so a page
/// replaced after construction is picked up by the next call.
/// </summary>
public class DekuBridge : IDekuBridge
{
    /// <summary>
    /// One static logger is shared by all instances. It records why the export and drop paths
    /// stopped, since those methods otherwise just return null or return early.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuBridge");

    private readonly MainPageLocator _mainPageLocator;
    private readonly INativeHandlers _nativeHandlers;

    public DekuBridge(MainPageLocator mainPageLocator, INativeHandlers nativeHandlers)
    {
        _mainPageLocator = mainPageLocator;
        _nativeHandlers = nativeHandlers;
    }

    public void UpdateTitleBar(string title)
    {
        // no-op
    }

    public void TitleBarSettingsChanged()
    {
        // WindowsByApproximateZOrder comes from App through the static using, and each window gets
        // its native title bar refreshed in that order.
        foreach (var window in WindowsByApproximateZOrder)
            _nativeHandlers.UpdateTitleBar(window);
    }

    public void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor)
    {
        // Passes the tab id, widget rectangles and zoom factor unchanged to the static App member
        // of the same name.
        App.TitleBarWidgetRectsChanged(brainTabId, elements, zoomFactor);
    }

    public async Task SetSystemBarsAsync(Ixlerio.View.Theme? theme = null, int windowId = 0)
    {
        // windowId is not used, and only the theme reaches the page. A missing main page raises
        // ArgumentException instead of returning quietly.
        var mainPage = _mainPageLocator.Current ?? throw new ArgumentException("mainPage can't be located", "mainPage");
        await mainPage.SetSystemBarsAsync(theme);
    }

    // Start a native file drag from a Blazor draggable path.
    public async Task StartNativeFileDragAsync(string path, double pointerScreenX, double pointerScreenY)
    {
        // The drag entry points all need a located main page and throw ArgumentException when
        // there is none.
        var mainPage = _mainPageLocator.Current ?? throw new ArgumentException("mainPage can't be located", "mainPage");
    }

    public async Task StartNativeFolderDragAsync(string path, double pointerScreenX, double pointerScreenY)
    {
        var mainPage = _mainPageLocator.Current ?? throw new ArgumentException("mainPage can't be located", "mainPage");
    }

    public async Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY)
    {
        var mainPage = _mainPageLocator.Current ?? throw new ArgumentException("mainPage can't be located", "mainPage");
    }

    public async Task UpdateDragPointerPositionAsync(double pointerScreenX, double pointerScreenY)
    {
        _ = _mainPageLocator.Current;
    }

    public async Task<bool> HasImageInClipboardAsync()
    {
        return await _nativeHandlers.HasImageInClipboardAsync();
    }

    public async Task<byte[]?> GetClipboardImageAsync()
    {
        return await _nativeHandlers.GetClipboardImageAsync();
    }

    public async Task<string?> ExportNotesToPdfAsync(string htmlContent, string fileName, NoteExportOptions options)
    {
        // The "N" GUID format gives 32 hex digits with no hyphens, so each export gets its own
        // cache file and concurrent exports don't overwrite each other.
        var tempPath = Path.Combine(FileSystem.CacheDirectory, $"{Guid.NewGuid():N}.pdf");

        try
        {
            // The native handler renders the HTML to PDF and returns the written path. A null or
            // empty path ends the export with null.
            var generatedPath = await _nativeHandlers.ExportHtmlToPdfAsync(htmlContent, tempPath, options);
            if (string.IsNullOrEmpty(generatedPath))
                return null;

            // The activity is needed both to show the save dialog and for its ContentResolver.
            // Without one there is nowhere to save, so the result is null.
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity == null)
                return null;

            // The create-document dialog is launched on the main thread. A null URI means no
            // target document was created, for example because the user cancelled.
            var targetUri = await MainThread.InvokeOnMainThreadAsync(() => Deku.Platforms.Android.CreateDocumentSaver.CreateDocumentAsync(activity, "application/pdf", $"{fileName}.pdf"));
            if (targetUri == null)
                return null;

            // Copies the rendered PDF into the stream behind the chosen content URI. FlushAsync
            // pushes buffered bytes out before the using blocks dispose both streams.
            using (var source = File.OpenRead(generatedPath))
            using (var destination = activity.ContentResolver?.OpenOutputStream(targetUri))
            {
                if (destination == null)
                    return null;

                await source.CopyToAsync(destination);
                await destination.FlushAsync();
            }

            // The caller receives the content URI as a string, not a file system path.
            return targetUri.ToString();
        }
        catch (Exception ex)
        {
            // A failure in rendering, the dialog or the copy is logged and turned into null, so
            // callers only need to check for null.
            logger.Error("Failed to export notes to PDF: " + ex.Message);
            return null;
        }
        finally
        {
            // Errors during cleanup are swallowed so a failed delete cannot replace the method's
            // result with an exception.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    public async Task<string?> SaveTextToFileAsync(string content, string fileName, string fileExtension)
    {
        try
        {
            // The text is encoded as UTF-8 with no byte order mark, and the toolkit FileSaver lets
            // the user pick the location. For example, "notes" and "md" propose "notes.md".
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
            var fileSaverResult = await FileSaver.SaveAsync($"{fileName}.{fileExtension}", stream);
            // A cancelled or failed save gives null, as does any exception.
            return fileSaverResult.IsSuccessful ? fileSaverResult.FilePath : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> SetClipboardDataAsync(string formatId, byte[] data)
    {
        return await _nativeHandlers.SetClipboardDataAsync(formatId, data);
    }

    public async Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string html = null)
    {
        return await _nativeHandlers.SetClipboardAllFormatsAsync(formatId, data, text, html);
    }

    public async Task<bool> ClipboardContainsFormatAsync(string formatId)
    {
        return await _nativeHandlers.ClipboardContainsFormatAsync(formatId);
    }

    public async Task<byte[]?> GetClipboardDataAsync(string formatId)
    {
        return await _nativeHandlers.GetClipboardDataAsync(formatId);
    }

    public async Task<bool> HasFilesInClipboardAsync()
    {
        return await _nativeHandlers.HasFilesInClipboardAsync();
    }

    public async Task<ClipboardFileInfo[]?> GetClipboardFilesAsync()
    {
        return await _nativeHandlers.GetClipboardFilesAsync();
    }

    public void OpenDevTools()
    {
        // no-op
    }

    public Task OpenMainWindowDevToolsAsync()
    {
        return Task.CompletedTask;
    }

    public Task OpenActiveTabDevToolsAsync()
    {
        return Task.CompletedTask;
    }

    public Task TestLightweightWindowAsync()
    {
        return Task.CompletedTask;
    }

    public Task OpenSplashWindowAsync()
    {
        return Task.CompletedTask;
    }

    public Task ToggleAlwaysOnTopAsync()
    {
        return Task.CompletedTask;
    }

    // Allow Blazor to tell the host to focus the underlying WebView
    public async Task FocusWebViewAsync()
    {
        var mainPage = _mainPageLocator.Current;
        var nativeWindow = mainPage?.Window;
        // Focus needs the page's window. Without a page or window the call returns without doing
        // anything.
        if (nativeWindow == null)
            return;

        // The focus call runs on a thread-pool thread through Task.Run, and the method waits for
        // it to finish.
        await Task.Run(() => _nativeHandlers.FocusWebView(mainPage!.Window));
    }

    public async Task<bool> OpenUrlExternallyAsync(string url)
    {
        return await _nativeHandlers.OpenUrlWithSystemHandlerAsync(url);
    }

    public async Task<string?> GetDropTargetAtPositionAsync(double clientX, double clientY)
    {
        var mainPage = _mainPageLocator.Current;
        if (mainPage == null)
        {
            logger.Warn("GetDropTargetAtPositionAsync: MainPage not available");
            return null;
        }

        try
        {
            var blazorWebView = mainPage.GetActiveBlazorWebView();
            if (blazorWebView?.Handler?.PlatformView == null)
            {
                logger.Warn("GetDropTargetAtPositionAsync: BlazorWebView not available");
                return null;
            }

            // The ?. call means a page without dragAndDropHelper yields undefined instead of a
            // script error.
            var script = $"window.dragAndDropHelper?.getDropTargetAtPosition({clientX}, {clientY})";
            string? result = null;

            // An empty result or the literal text "null" both mean there is no drop target.
            if (string.IsNullOrEmpty(result) || result == "null")
            {
                return null;
            }

            logger.Debug($"Drop target at ({clientX}, {clientY}): {result}");
            return result;
        }
        catch (Exception ex)
        {
            logger.Error($"GetDropTargetAtPositionAsync error: {ex.Message}");
            return null;
        }
    }

    public async Task HandleNativeDropAsync(string dropDataJson, string targetInfoJson)
    {
        var mainPage = _mainPageLocator.Current;
        if (mainPage == null)
        {
            logger.Warn("HandleNativeDropAsync: MainPage not available");
            return;
        }

        try
        {
            logger.Debug($"HandleNativeDropAsync - Target: {targetInfoJson}");

            // The target info is parsed as dynamic JSON. Its "type" field selects the handler, and
            // zone, id or elementId supplies the second argument.
            dynamic targetInfo = JsonConvert.DeserializeObject<dynamic>(targetInfoJson);
            if (targetInfo == null)
            {
                logger.Warn("HandleNativeDropAsync: Failed to parse target info");
                return;
            }

            // A missing type becomes an empty string, which falls into the unknown-type branch
            // below.
            var targetType = (string)(targetInfo.type?.ToString() ?? "");
            var blazorWebView = mainPage.GetActiveBlazorWebView();
            if (blazorWebView?.Handler?.PlatformView == null)
            {
                logger.Warn("HandleNativeDropAsync: BlazorWebView not available");
                return;
            }

            // Escaping prepares the JSON for a single-quoted JavaScript string literal.
            // Backslashes are doubled first so the backslashes added for quotes and newlines are
            // not doubled again. For example, it's becomes it\'s and a\b becomes a\\b.
            var escapedDropData = dropDataJson.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");
            var escapedTargetInfo = targetInfoJson.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");

            // Each known type maps to one blazorNativeDropHandler function, and the ?. call does
            // nothing if that handler object is not on the page.
            string jsScript = targetType switch
            {
                "plex-zone" => $"window.blazorNativeDropHandler?.handlePlexZoneDrop('{escapedDropData}', '{(string)(targetInfo.zone?.ToString() ?? "")}')",
                "thought" => $"window.blazorNativeDropHandler?.handleThoughtDrop('{escapedDropData}', '{(string)(targetInfo.id?.ToString() ?? "")}')",
                "content-area" => $"window.blazorNativeDropHandler?.handleContentAreaDrop('{escapedDropData}')",
                "upload-control" => $"window.blazorNativeDropHandler?.handleUploadControlDrop('{escapedDropData}', '{(string)(targetInfo.elementId?.ToString() ?? "")}')",
                _ => string.Empty
            };

            if (string.IsNullOrEmpty(jsScript))
            {
                logger.Warn($"HandleNativeDropAsync: Unknown target type: {targetType}");
                return;
            }

            // Only the first 100 characters are logged, which keeps large drop payloads out of the
            // log. Math.Min stops Substring from throwing on shorter scripts.
            logger.Debug($"Executing drop handler JavaScript: {jsScript.Substring(0, Math.Min(100, jsScript.Length))}...");
        }
        catch (Exception ex)
        {
            logger.Error($"HandleNativeDropAsync error: {ex.Message}");
        }
    }

    // Android shows an app no printers: its print service offers them in its own dialog, so the
    // printer list stays empty (the default printer) and the notes go to that service.
    public Task<bool> PrintNotesAsync(string html, NotePrintOptions options) =>
        Deku.Platforms.Android.HtmlToPdfExporter.PrintHtmlAsync(html, options);

    // Provide the device-specific safe-area bottom inset to the renderer.
    public double SafeAreaBottomInset => _nativeHandlers.SafeAreaBottomInset;

    // DevTools access password management methods
    public bool IsDevToolsAccessEnabled => false;
    /// <summary>
    /// Dev tools access is never enabled here: there is no time remaining, every enable attempt
    /// returns false and generated passwords are empty strings.
    /// </summary>
    public string? DevToolsTimeRemaining => null;
    public bool TryEnableDevToolsAccess(string userEmail, string password) => false;
    public string GenerateDevToolsPassword(string userEmail) => string.Empty;
}
