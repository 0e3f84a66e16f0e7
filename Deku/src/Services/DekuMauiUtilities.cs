using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Media;
using VulcanShared;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;

namespace Deku.Services;

/// <summary>
/// Device utilities through MAUI's cross-platform APIs (pickers, display, file system). The
/// platform handlers may register their own INativeCoreUtilities/INativeClientUtilities over it.
/// </summary>
public class DekuMauiUtilities : INativeCoreUtilities, INativeClientUtilities, IPlatformUtilities
{
    public string GetByteSizeString(long numberOfBytes) => CoreUtilities.GetByteSizeString1024(numberOfBytes);

    public bool IsNarrowDevice => DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

    public bool IsRemotePath(string path) => false;

    public void SetIdleTimerDisabled(bool disableIdleTimer) => DeviceDisplay.Current.KeepScreenOn = disableIdleTimer;

    public bool RecycleDirectory(string path) => DeleteDirectory(path);

    public void LockReadOnlyFolder(string folder, bool locked) => SetReadOnly(folder, locked);

    /// <summary>
    /// With no recycle bin to move a directory to, it is deleted with its content; false when
    /// there is no such directory.
    /// </summary>
    internal static bool DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
            return false;
        Directory.Delete(path, true);
        return true;
    }

    /// <summary>Sets or clears the folder's read-only attribute (the one DirectoryLockChecker reads).</summary>
    internal static void SetReadOnly(string folder, bool locked)
    {
        var directory = new DirectoryInfo(folder);
        directory.Attributes = locked ? directory.Attributes | FileAttributes.ReadOnly : directory.Attributes & ~FileAttributes.ReadOnly;
    }

    public long GetFreeSpace(string path) => new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;

    /// <summary>
    /// The picked files, or for a folder upload the folder picked in the toolkit's folder picker
    /// (MAUI has none); nothing when the pick is cancelled.
    /// </summary>
    public async Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
    {
        if (isFolderUpload)
        {
            // As the file picker does with files, the picked folder is handed on as a copy in the
            // cache: the upload moves what it is given into the brain.
            var picked = await FolderPicker.Default.PickAsync();
            if (!picked.IsSuccessful)
                return [];
            var copy = Path.Combine(FileSystem.Current.CacheDirectory, Guid.NewGuid().ToString("N"), picked.Folder!.Name);
            Utils.CopyDirectory(picked.Folder.Path, copy, true, false);
            return [copy];
        }
        if (allowMultiple)
            return (await FilePicker.Default.PickMultipleAsync(pickOptions)).Where(f => f != null).Select(f => f!.FullPath).ToArray();
        var file = await FilePicker.Default.PickAsync(pickOptions);
        return file == null ? [] : [file.FullPath];
    }

    /// <summary>The path of the picked photo (null when none) and whether permission was denied.</summary>
    public Task<Tuple<string, bool>> OpenPhotoPickerAsync() => PhotoAsync(() => MediaPicker.Default.PickPhotoAsync());

    public Task<Tuple<string, bool>> TakePhotoAsync() => PhotoAsync(() => MediaPicker.Default.CapturePhotoAsync());

    private static async Task<Tuple<string, bool>> PhotoAsync(Func<Task<FileResult?>> pick)
    {
        try
        {
            var photo = await pick();
            return Tuple.Create(photo?.FullPath, false);
        }
        catch (PermissionException)
        {
            return Tuple.Create<string, bool>(null, true);
        }
    }

    public bool CreateSymbolicLink(string atPath, string destinationPath)
    {
        try
        {
            File.CreateSymbolicLink(atPath, destinationPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public string ResolveSymbolicLink(string path) => File.ResolveLinkTarget(path, true)?.FullName ?? path;
}
