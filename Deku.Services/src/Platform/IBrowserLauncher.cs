namespace Deku.Services.Platform;

/// <summary>
/// Interface for platform-specific browser launching to ensure URLs open in the system's default browser
/// rather than within the application's WebView. On Android, Windows, macOS, and iOS this uses
/// Xamarin.Essentials Launcher for reliable default browser selection with user preference support.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Opens a URI in the platform's default browser, bypassing WebView interception.
    /// Android includes special handling to check for user-configured default browser in preferences,
    /// using PackageManager to report the best-quality browser on the device.
    /// </summary>
    /// <param name="uri">The URI to open</param>
    /// <returns>TRUE if successful, FALSE otherwise</returns>
    Task<bool> OpenAsync(Uri uri);

    /// <summary>
    /// Opens a URI in the platform's default browser, bypassing WebView interception.
    /// </summary>
    /// <param name="url">The URL string to open</param>
    /// <returns>TRUE if successful, FALSE otherwise</returns>
    Task<bool> OpenAsync(string url);
}
