/*
 * Serves a blob straight from a local file path: existence checks, reads and copies all go
 * directly to the file system.
 */
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core;

internal sealed class FileSystemBlobReference : IBlobReference
{
    private readonly string filePath;

    public FileSystemBlobReference(string filePath)
    {
        this.filePath = filePath;
    }

    public Task<bool> ExistsAsync()
    {
        return Task.FromResult(File.Exists(filePath));
    }

    public async Task SaveToFileAsync(string destinationFilePath, int automaticRetries = 0)
    {
        // Creates the destination folder tree first, and File.Create then overwrites any existing
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);

        using var destinationStream = File.Create(destinationFilePath);
        await SaveToStreamWithRetryAsync(destinationStream, automaticRetries);
    }

    public Task<Stream> OpenReadAsync()
    {
        return Task.FromResult((Stream) File.OpenRead(filePath));
    }

    public async Task SaveToStreamWithRetryAsync(Stream destinationStream, int automaticRetries = 0)
    {
        // Each call opens its own read stream and closes it after copying; the destination stream
        // stays open.
        using var sourceStream = File.OpenRead(filePath);
        await sourceStream.CopyToAsync(destinationStream);
    }
}
