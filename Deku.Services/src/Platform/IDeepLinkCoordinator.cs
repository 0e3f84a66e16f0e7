namespace Deku.Services.Platform;

public interface IDeepLinkCoordinator
{
    /// <summary>
    /// Processes a deep link URI from platform entry points (Android Intent, iOS AppDelegate).
    /// RouteRequests → pending queue for later delivery as an IInteractionRequest.
    /// </summary>
    Task HandleDeepLinkAsync(string url);
    /// <summary>
    /// Called by DekuContainer during OnInitialized. Stores a per-container
    /// IInteractionContext in the registry and returns any pending deep link
    /// to be processed by the container.
    /// </summary>
    string? RegisterContainerAndGetPendingDeepLink(object windowIdentifier);
    /// <summary>
    /// Call when the container closes so the registry does not keep the entry.
    /// </summary>
    void UnregisterContainer(object windowIdentifier);
}
