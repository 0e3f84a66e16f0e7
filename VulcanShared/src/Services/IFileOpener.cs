/*
 * Declares path-based file-system actions for each platform: opening, revealing in a folder,
 * showing properties, clipboard copy or cut, folder picking, and moving or copying.
 */
namespace VulcanShared.Services;

/// <summary>
/// Interface for cross-platform file operations
/// </summary>
public interface IFileOpener
{
    Task<FileOpenResult> OpenFileAsync(string path);
    Task<FileOpenResult> ShowFileInFolderAsync(string path);
    Task ShowFilePropertiesAsync(string path);
    Task CopyFileToClipboardAsync(string path);
    Task CopyFolderToClipboardAsync(string path);
    Task CutFileToClipboardAsync(string path);
    Task CutFolderToClipboardAsync(string path);
    /// <summary>
    /// initialPath is null when no starting folder is given.
    /// </summary>
    Task<string> PickFolderAsync(string initialPath = null);
    
    // File/Folder movement operations
    Task<bool> MoveFileAsync(string sourcePath, string destinationPath);
    /// <summary>
    /// Moves and copies report success as a bool, with separate methods for files and folders.
    /// </summary>
    Task<bool> MoveFolderAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFileAsync(string sourcePath, string destinationPath);
    Task<bool> CopyFolderAsync(string sourcePath, string destinationPath);
}
