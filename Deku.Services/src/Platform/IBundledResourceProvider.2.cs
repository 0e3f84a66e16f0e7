namespace Deku.Services.Platform;

/// <summary>
/// Platform-agnostic interface for accessing bundled app resources.
/// Windows uses Assembly.GetManifestResourceStream; Android uses Xamarin.Essentials.FileSystem.OpenAppPackageFileAsync.
/// </summary>
public interface IBundledResourceProvider
{
    /// <summary>
    /// Opens a bundled resource as a stream.
    /// </summary>
    /// <param name="resourceName">Logical resource name (e.g. "maintenance_lottie.json")</param>
    Task<Stream?> GetStreamAsync(string resourceName);

    /// <summary>
    /// Checks whether a bundled resource exists without opening it.
    /// </summary>
    Task<bool> ExistsAsync(string resourceName);
}
