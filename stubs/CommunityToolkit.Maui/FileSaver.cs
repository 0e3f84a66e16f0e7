// Stand-in for the CommunityToolkit.Maui package: the platform "save file" picker.
// No one picks on this machine, so a save writes the file into the folder the folder picker
// stand-in answers with (FolderPicker.cs), under the given file name.
namespace CommunityToolkit.Maui.Storage;

/// <summary>Outcome of a save: the saved path, or the exception that stopped it.</summary>
public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

public class FileSaveException : Exception
{
    public FileSaveException(string message) : base(message) { }
}

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
}

public static class FileSaver
{
    public static IFileSaver Default { get; set; } = new NoDeviceFileSaver();

    public static Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        => Default.SaveAsync(fileName, stream, cancellationToken);
}

internal sealed class NoDeviceFileSaver : IFileSaver
{
    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        var folder = await FolderPicker.Default.PickAsync(cancellationToken);
        if (!folder.IsSuccessful)
            return new FileSaverResult(null, folder.Exception);
        var path = Path.Combine(folder.Folder!.Path, fileName);
        await using (var file = File.Create(path))
            await stream.CopyToAsync(file, cancellationToken);
        return new FileSaverResult(path, null);
    }
}
