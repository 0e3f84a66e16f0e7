// Stand-in for the CommunityToolkit.Maui package: the platform "save file" picker.
// There is no picker without a device, so every save reports failure with a FileSaveException
// and writes nothing.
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
    public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        => Task.FromResult(new FileSaverResult(null, new FileSaveException("No file saver on this platform.")));
}
