// Stand-in for the CommunityToolkit.Maui package: the platform folder picker.
// No one picks on this machine, so a pick answers with the folder a setting names (environment
// variable FOLDERPICKER_FOLDER, else configuration key FolderPicker:Folder), else "Picked folder"
// under the app's data directory; the folder is made when it is missing.
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Storage;

namespace CommunityToolkit.Maui.Core.Primitives
{
    /// <summary>A folder of the file system: its path and its name.</summary>
    public record Folder(string Path, string Name);
}

namespace CommunityToolkit.Maui.Storage
{
    /// <summary>Outcome of a pick: the picked folder, or the exception that stopped it.</summary>
    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;

        public void EnsureSuccess()
        {
            if (Exception is not null)
                throw Exception;
        }
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default);
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
    }

    public static class FolderPicker
    {
        public static IFolderPicker Default { get; set; } = new SettingFolderPicker();

        public static Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
            => Default.PickAsync(initialPath, cancellationToken);

        public static Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
            => Default.PickAsync(cancellationToken);
    }

    internal sealed class SettingFolderPicker : IFolderPicker
    {
        public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
            => PickAsync(cancellationToken);

        public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            var path = Environment.GetEnvironmentVariable("FOLDERPICKER_FOLDER")
                ?? IPlatformApplication.Current?.Services.GetService<IConfiguration>()?["FolderPicker:Folder"]
                ?? Path.Combine(FileSystem.Current.AppDataDirectory, "Picked folder");
            var folder = Directory.CreateDirectory(path);
            return Task.FromResult(new FolderPickerResult(new Folder(folder.FullName, folder.Name), null));
        }
    }
}
