namespace VulcanShared.Services;

/// <summary>
/// Interface for cross-platform URL opening operations
/// </summary>
public interface IUrlOpener
{
    /// <summary>
    /// Opens a URL in the platform's default web browser or web view
    /// </summary>
    /// <param name="url">The URL to open</param>
    /// <param name="useSameTarget">If true, tries to use the same window/tab (desktop) or same web view (mobile)</param>
    Task OpenUrlAsync(string url, bool useSameTarget = false);
}
