using Microsoft.Maui.Storage;
using System;
using System.Threading.Tasks;


namespace VulcanShared;

/// <summary>
/// Provides access to a small number of our lively first/third party code without requiring static calls to it, e.g. if it's called from within a stream.
/// This is expected to be needed for just a few legacy elements of code when creating a new file based exclusively on copying an existing file.
/// </summary>
public interface IPlatformUtilities
{
    /// <param name="isFolderUpload">Prompt for folders or files</param>
    /// <param name="allowMultiple">Controls whether user can pick multiple files or single file.</param>
    Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple);

    /// <summary>
    /// The bool in each tuple goes with the returned path; its meaning is set by the platform
    /// implementation.
    /// </summary>
    Task<Tuple<string, bool>> OpenPhotoPickerAsync();

    Task<Tuple<string, bool>> TakePhotoAsync();

    /// <summary>
    /// Platform-specific symbolic link handling; the bool result reports whether the link was made.
    /// </summary>
    bool CreateSymbolicLink(string atPath, string destinationPath);

    /// <summary>
    /// Returns the target path that the link at the given path points to.
    /// </summary>
    string ResolveSymbolicLink(string path);
}
