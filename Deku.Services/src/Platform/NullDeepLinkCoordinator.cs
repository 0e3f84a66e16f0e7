namespace Deku.Services.Platform;

/// <summary>
/// Null implementation of IDeepLinkCoordinator for early initialization
/// </summary>
public class NullDeepLinkCoordinator : IDeepLinkCoordinator
{
    public Task HandleDeepLinkAsync(string url) => Task.CompletedTask;

    /// <summary>
    /// Always null because nothing is ever queued.
    /// </summary>
    public string? RegisterContainerAndGetPendingDeepLink(object windowIdentifier) => null;

    public void UnregisterContainer(object windowIdentifier)
    {
    }
}
