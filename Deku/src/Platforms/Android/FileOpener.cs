/*
 * Files are opened by checking that the path exists, looking up a MIME type and passing both to
 * the MAUI launcher; failures come back as FileOpenResult values instead of exceptions. Shell
 * actions such as showing a file's folder, its properties or the clipboard do nothing here. Move
 * and copy run at once through Try, which logs any exception and returns false. Folders are chosen
 * with the toolkit's FolderPicker.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using VulcanShared.Services;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Deku.Platforms.Android;

public class FileOpener : IFileOpener
{
    /// <summary>
    /// This logger name says Windows although the class is the Android opener.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Platforms.Windows.FileOpener");

    public async Task<FileOpenResult> OpenFileAsync(string path)
    {
        // Directories count as existing too, and they are passed to the launcher like files.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return FileOpenResult.FileNotFound;
        }

        // Only the file name, not the whole path, goes to the lookup, together with the wildcard
        // type.
        var mimeType = MimeTypeLookup.GetMimeType(Path.GetFileName(path), "*/*");

        try
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path, mimeType)
            });
            return FileOpenResult.Success;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception when attempting to open {path}:\n{ex}"));
            // Any exception from the launcher is logged in full, with its stack trace, and
            // reported as UnknownFailure.
            return FileOpenResult.UnknownFailure;
        }
    }

    // Android has no file manager window, file properties sheet or file clipboard to hand these to.
    public Task<FileOpenResult> ShowFileInFolderAsync(string path) => Task.FromResult(FileOpenResult.NoApplicationAssociated);
    public Task ShowFilePropertiesAsync(string path) => Task.CompletedTask;
    public Task CopyFileToClipboardAsync(string path) => Task.CompletedTask;
    public Task CopyFolderToClipboardAsync(string path) => Task.CompletedTask;
    public Task CutFileToClipboardAsync(string path) => Task.CompletedTask;
    public Task CutFolderToClipboardAsync(string path) => Task.CompletedTask;

    /// <summary>The folder picked in the toolkit's folder picker, or null when the pick is cancelled.</summary>
    public async Task<string> PickFolderAsync(string initialPath = null)
    {
        // With no initial path, the picker starts at its own default location.
        var picked = initialPath == null ? await FolderPicker.Default.PickAsync() : await FolderPicker.Default.PickAsync(initialPath);
        return picked.IsSuccessful ? picked.Folder!.Path : null;
    }

    /// <summary>
    /// File.Move, File.Copy and Directory.Move throw when the destination already exists, so Try
    /// returns false in that case.
    /// </summary>
    public Task<bool> MoveFileAsync(string sourcePath, string destinationPath) => Try(() => File.Move(sourcePath, destinationPath));
    public Task<bool> MoveFolderAsync(string sourcePath, string destinationPath) => Try(() => Directory.Move(sourcePath, destinationPath));
    public Task<bool> CopyFileAsync(string sourcePath, string destinationPath) => Try(() => File.Copy(sourcePath, destinationPath));
    public Task<bool> CopyFolderAsync(string sourcePath, string destinationPath) => Try(() => CopyDirectory(sourcePath, destinationPath));

    private static void CopyDirectory(string sourcePath, string destinationPath)
    {
        // CreateDirectory does not fail on an existing folder, but a clashing file makes File.Copy
        // throw; files copied before that stay in place.
        Directory.CreateDirectory(destinationPath);
        foreach (var file in Directory.GetFiles(sourcePath))
            File.Copy(file, Path.Combine(destinationPath, Path.GetFileName(file)));
        // Subfolders keep their names under the destination, so src/a/b.txt becomes dest/a/b.txt.
        foreach (var directory in Directory.GetDirectories(sourcePath))
            CopyDirectory(directory, Path.Combine(destinationPath, Path.GetFileName(directory)));
    }

    /// <summary>
    /// The action runs synchronously on the caller's thread, and the returned task is already
    /// complete. Only the exception message is logged.
    /// </summary>
    private static Task<bool> Try(Action action)
    {
        try
        {
            action();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"File operation failed: {ex.Message}"));
            return Task.FromResult(false);
        }
    }
}
