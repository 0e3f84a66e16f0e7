namespace Deku.Services.Deployment;

/// <summary>
/// Platform-specific update logic abstraction.
/// Deku.Services never references Microsoft.AspNetCore.Components.WebView directly.
/// Each platform provides its own implementation (Windows / Android / iOS / macOS)
/// and registers it in its platform DI registration file.
/// </summary>
public interface IPlatformUpdateLogic
{
    /// <summary>
    /// Returns the full local path of the cached installable update file for the given version,
    /// or null if no such file exists on this device.
    /// </summary>
    string? GetLocalUpdateFilePath(Version version);

    /// <summary>
    /// Applies (installs) a previously downloaded update for the given version.
    /// When <paramref name="installSilently"/> is true, platforms that support silent/unattended installs (e.g. Windows)
    /// will pass extra arguments to the installer so no installer UI is shown (e.g. during auto-sync shutdown).
    /// A false return value means the platform could not launch the installer — callers should treat
    /// this as a failure on platforms where shutdown will proceed regardless (e.g. Android).
    /// </summary>
    Task<bool> ApplyUpdateAsync(Version version, bool installSilently = false);
}
