// Stand-in for the CommunityToolkit.Maui package: the platform "save file" picker.
// No one picks on this machine, so a save writes the file into the folder the folder picker
// stand-in answers with (FolderPicker.cs), keeping an existing file of that name.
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
    public static IFileSaver Default { get; set; } = new PickedFolderFileSaver();

    public static Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        => Default.SaveAsync(fileName, stream, cancellationToken);
}

internal sealed class PickedFolderFileSaver : IFileSaver
{
    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        var folder = (await FolderPicker.PickAsync(cancellationToken)).Folder!.Path;
        var path = Path.Combine(folder, fileName);
        for (var number = 2; File.Exists(path); number++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} ({number}){Path.GetExtension(fileName)}");
        await using (var file = File.Create(path))
            await stream.CopyToAsync(file, cancellationToken);
        return new FileSaverResult(path, null);
    }
}
