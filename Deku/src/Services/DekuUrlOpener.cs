using Deku.Services.Platform;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>
/// MAUI implementation of IUrlOpener that opens URLs with the MAUI Launcher and
/// falls back to DekuBridge.
/// Implements both the main IUrlOpener interface and the IBrowserLauncher interface
/// for cross-platform deep link authentication support.
/// </summary>
public class DekuUrlOpener : IUrlOpener, IBrowserLauncher
{
    readonly IDekuBridge _dekuBridge;

    public DekuUrlOpener(IDekuBridge dekuBridge)
    {
        _dekuBridge = dekuBridge;
    }

    /// <summary>
    /// useSameTarget is not used by this implementation.
    /// </summary>
    public async Task OpenUrlAsync(string url, bool useSameTarget = false)
    {
        // Try MAUI Launcher first (most reliable for UI actions)
        try
        {
            // Validate it's a valid URI
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // Only absolute URIs reach the Launcher; a relative or malformed string skips
                // straight to the bridge fallback.
                await Launcher.Default.OpenAsync(uri);
                return;
            }
        }
        catch
        {
            // Main invocation failed, try alternate.
        }

        // Fallback to DekuBridge (handles registered schemes like deku:// if Launcher fails)
        if (!await _dekuBridge.OpenUrlExternallyAsync(url))
        {
            // Throws only when both the Launcher path and the bridge fail; a Launcher exception on
            // its own is swallowed.
            throw new InvalidOperationException($"Failed to open URL: {url}");
        }
    }

    /// <summary>
    /// Open a URI (required by IBrowserLauncher interface).
    /// </summary>
    public async Task<bool> OpenAsync(Uri uri)
    {
        try
        {
            await Launcher.Default.OpenAsync(uri);
            return true;
        }
        catch
        {
            // Any Launcher exception falls back to the bridge, so this returns false only when the
            // bridge also fails.
            return await _dekuBridge.OpenUrlExternallyAsync(uri.ToString());
        }
    }

    /// <summary>
    /// Open a URL string (IBrowserLauncher interface).
    /// </summary>
    public async Task<bool> OpenAsync(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return await OpenAsync(uri);
        }

        // Strings that are not absolute URIs go only to the bridge, never to the Launcher.
        return await _dekuBridge.OpenUrlExternallyAsync(url);
    }
}
