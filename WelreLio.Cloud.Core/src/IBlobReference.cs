namespace WelreLio.Cloud.Core;

/// <summary>
/// A stored blob that can be checked, opened or copied out.
/// </summary>
public interface IBlobReference
{
    Task<bool> ExistsAsync();
    Task SaveToFileAsync(string destinationFilePath, int automaticRetries = 0);
    Task<Stream> OpenReadAsync();
    Task SaveToStreamWithRetryAsync(Stream destinationStream, int automaticRetries = 0);
}
