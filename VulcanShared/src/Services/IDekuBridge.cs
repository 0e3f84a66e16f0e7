using Venus.Model;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// What the shared screens ask of the native host window: title bar, system bars, native
/// drag and drop, clipboard formats, files and developer tools. The app's DekuBridge implements it.
/// </summary>
public interface IDekuBridge
{
    void UpdateTitleBar(string title);
    void TitleBarSettingsChanged();
    void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor);
    Task SetSystemBarsAsync(Ixlerio.View.Theme? theme = null, int windowId = 0);
    Task StartNativeFileDragAsync(string path, double pointerScreenX, double pointerScreenY);
    Task StartNativeFolderDragAsync(string path, double pointerScreenX, double pointerScreenY);
    Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY);
    Task UpdateDragPointerPositionAsync(double pointerScreenX, double pointerScreenY);
    Task<bool> HasImageInClipboardAsync();
    Task<byte[]?> GetClipboardImageAsync();
    Task<string?> ExportNotesToPdfAsync(string htmlContent, string fileName, NoteExportOptions options);
    Task<string?> SaveTextToFileAsync(string content, string fileName, string fileExtension);
    Task<bool> SetClipboardDataAsync(string formatId, byte[] data);
    Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string html = null);
    Task<bool> ClipboardContainsFormatAsync(string formatId);
    Task<byte[]?> GetClipboardDataAsync(string formatId);
    Task<bool> HasFilesInClipboardAsync();
    Task<ClipboardFileInfo[]?> GetClipboardFilesAsync();
    void OpenDevTools();
    Task OpenMainWindowDevToolsAsync();
    Task OpenActiveTabDevToolsAsync();
    Task TestLightweightWindowAsync();
    Task OpenSplashWindowAsync();
    Task ToggleAlwaysOnTopAsync();
    Task FocusWebViewAsync();
    Task<bool> OpenUrlExternallyAsync(string url);
    Task<string?> GetDropTargetAtPositionAsync(double clientX, double clientY);
    Task HandleNativeDropAsync(string dropDataJson, string targetInfoJson);
    double SafeAreaBottomInset { get; }
    bool IsDevToolsAccessEnabled { get; }
    string? DevToolsTimeRemaining { get; }
    bool TryEnableDevToolsAccess(string userEmail, string password);
    string GenerateDevToolsPassword(string userEmail);

    // Native printing of a full HTML document; a host that cannot print natively lists no
    // printers and prints nothing (false).
    Task<PrinterInfo[]> GetPrintersAsync() => Task.FromResult(Array.Empty<PrinterInfo>());
    Task<bool> PrintNotesAsync(string html, NotePrintOptions options) => Task.FromResult(false);
}

/// <summary>A file or folder path found on the clipboard.</summary>
public record ClipboardFileInfo(string Path, bool IsDirectory);

/// <summary>A printer of the system: its system name and the name shown.</summary>
public record PrinterInfo(string Name, string DisplayName);

/// <summary>Page settings of a print, with the printer (null: the default one), colour and copies.</summary>
public class NotePrintOptions : NoteExportOptions
{
    public string? PrinterName { get; set; }
    public bool Color { get; set; } = true;
    public int Copies { get; set; } = 1;
}
