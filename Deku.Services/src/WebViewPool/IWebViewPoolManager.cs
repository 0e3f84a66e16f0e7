using VulcanShared.Pages;

namespace Deku.Services.WebViewPool;

/// <summary>
/// Interface for a WebView pool manager that manages the lifecycle of WebView instances for a specific browser window.
/// This is a UI component in Blazor that manages WebView instances and their lifecycle.
/// </summary>
public interface IWebViewPoolManager
{
    /// <summary>
    /// Gets the id of this pool manager (physical window id).
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Gets or assigns a slot for a brain tab. Navigates the slot to the specified route via setActiveTabView.
    /// </summary>
    Task<IGlobalWebViewSlot?> GetOrAssignSlotAsync(IBrainTab brainTab, string? initialRoute);

    /// <summary>
    /// Activates a slot for an already-assigned tab by its ID. Handles navigation to PendingRoute.
    /// Used when GetOrAssignSlotAsync has already been called (to set the route) and the tab is
    /// now ready to become the active display (e.g. after swoosh finishes).
    /// </summary>
    Task ActivateSlotAsync(Guid tabId);

    /// <summary>
    /// Destroys a specific slot with a native reload — calls getState() and invokes
    /// native.forcePageReload to destroy and recreate the WebView. Use sparingly,
    /// typically only for genuinely broken slots.
    /// </summary>
    Task DestroySlotAsync(Guid tabId);

    /// <summary>
    /// Gets the slot for a specific tab, or null if the tab isn't using a slot.
    /// </summary>
    IGlobalWebViewSlot? GetSlotForTab(Guid tabId);

    /// <summary>
    /// Returns a slot for a specific key, or null if the key doesn't exist.
    /// </summary>
    IGlobalWebViewSlot? GetSlotById(int slotId);

    /// <summary>
    /// Gets all slots assigned to this window.
    /// </summary>
    IReadOnlyList<IGlobalWebViewSlot> GetSlotsForWindow();

    /// <summary>
    /// Gets the number of available slots this window can use.
    /// </summary>
    int GetAvailableSlotCount();

    /// <summary>
    /// The currently active slot.
    /// </summary>
    IGlobalWebViewSlot? GetActiveSlot();

    /// <summary>
    /// Warms up the next slot if needed.
    /// </summary>
    void WarmUpNextSlotIfNeeded();
}
