namespace VulcanShared.Services;

/// <summary>
/// Interface for cross-platform clipboard operations.
/// </summary>
public interface IClipboardService
{
    // Text operations
    Task<bool> SetTextAsync(string text);
    Task<string> GetTextAsync();
    
    // Generic byte array operations
    Task<bool> SetDataAsync(string formatId, byte[] data);
    Task<byte[]> GetDataAsync(string formatId);
    Task<bool> ContainsFormatAsync(string formatId);
    
    // Image operations
    Task<bool> HasImageAsync();
    Task<byte[]> GetImageAsync();
    Task<bool> SetImageFromFileAsync(string filePath);
    /// <summary>
    /// Expects PNG-encoded bytes, as the parameter name states.
    /// </summary>
    Task<bool> SetImageFromBytesAsync(byte[] pngData);
    
    // Clipboard management
    Task<bool> ClearAsync();
    Task<bool> SetTextAndHtmlAsync(string text, string html);
    /// <summary>
    /// Puts text, HTML and one custom format on the clipboard in a single call, so a paste target
    /// can pick whichever format it understands.
    /// </summary>
    Task<bool> SetAllFormatsAsync(string text, string html, string formatId, byte[] data);
    
    // File operations
    Task<bool> HasFilesAsync();
    Task<string[]> GetFilePathsAsync();
}
