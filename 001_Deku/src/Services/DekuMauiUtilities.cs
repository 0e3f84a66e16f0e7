using Microsoft.Maui.Media;
using VulcanShared;
using WelreLio.Client;
using WelreLio.Core;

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

    /// <summary>There is no recycle bin to move the directory to.</summary>
    public bool RecycleDirectory(string path) => false;

    public void LockReadOnlyFolder(string folder, bool locked)
    {
    }

    public long GetFreeSpace(string path) => new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;

    /// <summary>Files only: MAUI has no folder picker, so a folder upload picks nothing.</summary>
    public async Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple)
    {
        if (isFolderUpload)
            return [];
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
