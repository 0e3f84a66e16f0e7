namespace Deku.Services.WebViewPool;

/// <summary>
/// Interface for the global WebView pool manager that manages the lifecycle of WebView instances across all browser windows.
/// This is a backend service that manages WebView instances and their lifecycle.
/// </summary>
public interface IGlobalWebViewPoolManager
{
    /// <summary>
    /// Event raised when a slot is about to be evicted, giving the old manager a chance to clean up
    /// before the new window's content renders into the slot.
    /// </summary>
    event EventHandler<WebViewSlotEvictionEventArgs>? SlotEvicting;

    /// <summary>
    /// Gets the total number of slots across all windows.
    /// </summary>
    int GetTotalSlotCount();

    /// <summary>
    /// Gets the number of available slots across all windows.
    /// </summary>
    int GetAvailableSlotCount();

    /// <summary>
    /// Gets the maximum number of slots that should be given to each window.
    /// </summary>
    int GetMaxSlotsPerWindow();

    /// <summary>
    /// Gets all slots assigned to a specific window.
    /// </summary>
    IReadOnlyList<IGlobalWebViewSlot> GetSlotsForWindow(int poolManagerId);

    /// <summary>
    /// Gets the slot that a tab is currently using, or null if the tab isn't using a slot.
    /// </summary>
    IGlobalWebViewSlot? GetSlotForTab(Guid tabId);

    /// <summary>
    /// Returns a slot by its key, or null if the key doesn't match any slot.
    /// </summary>
    IGlobalWebViewSlot? GetSlotById(int slotId);

    /// <summary>
    /// Frees a tab's slot so the memory held by its WebView is released.
    /// </summary>
    Task DestroySlotForTabAsync(Guid tabId);

    /// <summary>
    /// Finds the least recently used slot that can be evicted to make room for a new assignment.
    /// </summary>
    IGlobalWebViewSlot? FindLRUSlotForEviction(IWebViewPoolManager requestingPoolManager);

    /// <summary>
    /// Immediately releases all of every slot owned by this window. Called when a window is closed so that virtual webs won't hang around consuming memory indefinitely.
    /// </summary>
    Task DestroyAllSlotsForWindowAsync(IWebViewPoolManager windowPoolManager);
}
