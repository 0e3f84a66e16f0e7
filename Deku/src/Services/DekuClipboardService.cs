using WelreLio.Sys.Logging;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>
/// IClipboardService implementation routed through INativeHandlers.
/// Setting and clearing plain text use the MAUI clipboard on the main thread.
/// </summary>
public class DekuClipboardService : IClipboardService
{
    /// <summary>
    /// Logger is static, so every instance shares the one "Deku.DekuClipboardService" logger.
    /// </summary>
    static readonly ILogger Logger = LogManager.GetLogger("Deku.DekuClipboardService");

    readonly INativeHandlers _nativeHandlers;

    public DekuClipboardService(INativeHandlers nativeHandlers)
    {
        _nativeHandlers = nativeHandlers;
    }

    /// <summary>
    /// Set plain text on the clipboard.
    /// </summary>
    public async Task<bool> SetTextAsync(string text)
    {
        // Every public method here catches all exceptions, logs only the message and returns false
        // or null, so callers never see a throw and cannot tell a failure from an empty clipboard.
        try
        {
            // Use the MAUI clipboard for plain text, on the UI thread
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The clipboard write is awaited inside the main-thread delegate, so the outer
                // await completes only after the text is actually set.
                await Clipboard.Default.SetTextAsync(text);
            });
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard text: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Get plain text from the clipboard.
    /// </summary>
    public async Task<string?> GetTextAsync()
    {
        try
        {
            // Reads go through the native handler even though writes of plain text use the MAUI
            // clipboard; the two paths must agree on what counts as plain text.
            return await _nativeHandlers.GetClipboardTextAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to get clipboard text: {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Set clipboard data for a specific format.
    /// </summary>
    public async Task<bool> SetDataAsync(string formatId, byte[] data)
    {
        try
        {
            return await _nativeHandlers.SetClipboardDataAsync(formatId, data);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard data for format {formatId}: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Get clipboard data for a specific format.
    /// </summary>
    public async Task<byte[]?> GetDataAsync(string formatId)
    {
        try
        {
            return await _nativeHandlers.GetClipboardDataAsync(formatId);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to get clipboard data for format {formatId}: {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Check if clipboard contains a specific format.
    /// </summary>
    public async Task<bool> ContainsFormatAsync(string formatId)
    {
        try
        {
            return await _nativeHandlers.ClipboardContainsFormatAsync(formatId);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to check clipboard format {formatId}: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Check if the clipboard contains image data.
    /// </summary>
    public async Task<bool> HasImageAsync()
    {
        try
        {
            return await _nativeHandlers.HasImageInClipboardAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to check for clipboard image: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Get image data from the clipboard as PNG bytes.
    /// </summary>
    public async Task<byte[]?> GetImageAsync()
    {
        try
        {
            return await _nativeHandlers.GetClipboardImageAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to get clipboard image: {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Set an image on the clipboard from a file path.
    /// </summary>
    public async Task<bool> SetImageFromFileAsync(string filePath)
    {
        try
        {
            return await _nativeHandlers.SetClipboardImageFromFileAsync(filePath);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard image from file: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Set image on clipboard from raw PNG bytes.
    /// Creates a temp file and uses native handler for reliable cross-platform support.
    /// </summary>
    public async Task<bool> SetImageFromBytesAsync(byte[] pngData)
    {
        // Declared outside the try so the finally block can delete the file even when the write or
        // the clipboard call throws.
        string? tempPath = null;
        try
        {
            // Create temp file for the image
            tempPath = Path.Combine(Path.GetTempPath(), $"tb_clipboard_{Guid.NewGuid():N}.png");
            // The bytes are written as given; nothing here checks that they are PNG, so the file's
            // ".png" name is only as accurate as the caller's data.
            await File.WriteAllBytesAsync(tempPath, pngData);

            // Set from file using native handler
            return await _nativeHandlers.SetClipboardImageFromFileAsync(tempPath);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard image from bytes: {ex.Message}"));
            return false;
        }
        finally
        {
            // Clean up temp file
            if (tempPath != null)
            {
                // The temp file is deleted as soon as the handler returns, so the handler must
                // have read the image into the clipboard before then, not merely referenced the
                // path. Delete failures are swallowed so cleanup never turns a success into false.
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Clear the clipboard.
    /// </summary>
    public async Task<bool> ClearAsync()
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Clearing writes an empty string rather than removing formats, so any image, HTML
                // or custom data set earlier may still be on the clipboard.
                await Clipboard.Default.SetTextAsync("");
            });
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to clear clipboard: {ex.Message}"));
            return false;
        }
    }

    #region Extended API - Multiple Format Support

    /// <summary>
    /// Set clipboard data with both plain text and HTML formats.
    /// Uses the native handlers for HTML clipboard support.
    /// </summary>
    public async Task<bool> SetTextAndHtmlAsync(string text, string html)
    {
        try
        {
            return await _nativeHandlers.SetClipboardTextAndHtmlAsync(text, html);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set clipboard text/html: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Set clipboard data with text, HTML, and custom format (e.g., node info).
    /// All formats are set atomically to ensure paste receives all of them.
    /// </summary>
    public async Task<bool> SetAllFormatsAsync(string? text, string? html, string? formatId, byte[]? data)
    {
        try
        {
            // If we have custom format data, use the combined method for atomicity
            if (formatId != null && data != null)
            {
                // Custom data is used only when both formatId and data are non-null; if either is
                // null the custom format is dropped silently and only text and HTML are set.
                return await _nativeHandlers.SetClipboardAllFormatsAsync(formatId, data, text, html);
            }

            // Otherwise just set text and html
            return await _nativeHandlers.SetClipboardTextAndHtmlAsync(text, html);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to set all clipboard formats: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Check if the clipboard contains file drop data (files copied from Explorer/Finder).
    /// </summary>
    public async Task<bool> HasFilesAsync()
    {
        try
        {
            return await _nativeHandlers.HasFilesInClipboardAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to check for clipboard files: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Get file paths from the clipboard (for copied files from Explorer).
    /// </summary>
    public async Task<string[]?> GetFilePathsAsync()
    {
        try
        {
            var files = await _nativeHandlers.GetClipboardFilesAsync();
            // An empty file list is reported as null, the same as a failure, so callers never get
            // an empty array.
            if (files == null || files.Length == 0)
            {
                return null;
            }

            // Extract just the paths from ClipboardFileInfo
            return files.Select(f => f.Path).ToArray();
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to get clipboard file paths: {ex.Message}"));
            return null;
        }
    }

    #endregion
}
