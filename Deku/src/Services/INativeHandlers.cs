using Deku.Services.Platform;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace Deku.Services;

public interface INativeHandlers : INativeHandlersBase
{
    void OnMainPageAppearing(MainPage mainPage);
    void Initialize(IServiceCollection services);
    BackendPlatformInfo GetPlatformInfo();
    List<ScreenBounds> GetScreenBounds(bool getLogicalBounds);
    bool GetWindowBounds(Window window, out double x, out double y, out double width, out double height);
    bool SetWindowBounds(Window window, double x, double y, double width, double height);
    bool IsWindowMaximized(Window window);
    bool GetWindowRestoredBounds(Window window, out double x, out double y, out double width, out double height);
    void MaximizeWindow(Window window);
    /// <summary>
    /// Removes the platform's native title bar so the app's own title bar handles
    /// the window chrome.
    /// </summary>
    void RemoveWindowTitleBar(Window window);
    /// <summary>
    /// Re-applies the platform's title-bar treatment. Called on theme/appearance changes.
    /// </summary>
    void UpdateTitleBar(Window window);
    /// <summary>
    /// A null handle leaves the choice of window to the implementation.
    /// </summary>
    void BringWindowToForeground(IntPtr? handle = null);
    void SetupShareExtensionProcessor(ShareExtensionProcessor shareExtensionProcessor);
    Task<bool> CheckForPendingShareDataAsync();
    void ConfigureLogging(CoreConfiguration coreConfiguration);
    void SetDirectories(CoreConfiguration coreConfiguration);
    void HandleLifecycleEvents(Microsoft.Maui.LifecycleEvents.ILifecycleBuilder events, IServiceProvider serviceProvider);
    /// <summary>
    /// Implementations run the script in the given web view and return its result as a string.
    /// </summary>
    Task<string> ExecuteJavascriptAsync(BlazorWebView blazorWebView, string script);
    string GetAppDataDirectory();
    void SetClientInfo(VulcanShared.Model.VulcanClientInfo clientInfo);
    bool CreateSymbolicLink(string atPath, string destinationPath);
    /// <summary>
    /// Returns null when the path cannot be resolved as a link.
    /// </summary>
    string? ResolveSymbolicLink(string path);
    
    /// <summary>
    /// Check if the clipboard contains image data.
    /// </summary>
    Task<bool> HasImageInClipboardAsync();
    
    /// <summary>
    /// Get image data from the clipboard as PNG bytes.
    /// </summary>
    Task<byte[]?> GetClipboardImageAsync();
    
    /// <summary>
    /// Set an image on the clipboard from a file path.
    /// </summary>
    Task<bool> SetClipboardImageFromFileAsync(string filePath);
    
    /// <summary>
    /// Get the window scaling factor (DPI scaling) for a window.
    /// Returns 1.0 for 100% scaling, 1.5 for 150%, 2.0 for 200%, etc.
    /// </summary>
    double GetWindowScaling(Window window);
    
    /// <summary>
    /// On macOS/Mac Catalyst, returns the height of the safe area at the bottom of the screen.
    /// This is typically the height of the Dock (which auto-hides when using a physical keyboard).
    /// On other platforms, returns 0.
    /// </summary>
    double SafeAreaBottomInset => 0;

    /// <summary>
    /// On macOS/Mac Catalyst, returns whether a hardware keyboard is currently available.
    /// When false, the Dock should be shown to compensate for missing keyboard shortcuts.
    /// On other platforms, always returns true.
    /// </summary>
    bool IsHardwareKeyboardAvailable => true;

    /// <summary>
    /// Export HTML content to PDF using native platform WebView.
    /// </summary>
    Task<string> ExportHtmlToPdfAsync(string htmlContent, string outputPath, Venus.Model.NoteExportOptions options);
    
    /// <summary>
    /// Save HTML content to a file using native platform capabilities.
    /// </summary>
    Task<bool> SaveHtmlFileAsync(string htmlContent, string outputPath);

    #region Clipboard Operations

    /// <summary>
    /// Set clipboard data for a specific format.
    /// </summary>
    Task<bool> SetClipboardDataAsync(string formatId, byte[] data);

    /// <summary>
    /// Set clipboard data with multiple formats including text, HTML, and custom data.
    /// All formats are set atomically to prevent format loss during paste operations.
    /// </summary>
    Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string? html = null);

    /// <summary>
    /// Check if clipboard contains a specific format.
    /// </summary>
    Task<bool> ClipboardContainsFormatAsync(string formatId);

    /// <summary>
    /// Get clipboard data for a specific format.
    /// </summary>
    Task<byte[]?> GetClipboardDataAsync(string formatId);

    /// <summary>
    /// Check if the clipboard contains file drop data (files copied from Explorer/Finder).
    /// </summary>
    Task<bool> HasFilesInClipboardAsync();

    /// <summary>
    /// Get file paths from the clipboard (for copied files from Explorer/Finder).
    /// </summary>
    Task<VulcanShared.Services.ClipboardFileInfo[]?> GetClipboardFilesAsync();

    /// <summary>
    /// Set clipboard data with both plain text and HTML formats.
    /// </summary>
    Task<bool> SetClipboardTextAndHtmlAsync(string text, string html);

    /// <summary>
    /// Get plain text from the clipboard.
    /// </summary>
    Task<string?> GetClipboardTextAsync();

    /// <summary>
    /// Re-focuses the web view so it can receive keyboard input after native operations like clipboard paste.
    /// </summary>
    void FocusWebView(Window window);

    /// <summary>
    /// Open a URL using the OS's configured handler (browser-free path for deep links).
    /// </summary>
    Task<bool> OpenUrlWithSystemHandlerAsync(string url);

    #endregion
}
