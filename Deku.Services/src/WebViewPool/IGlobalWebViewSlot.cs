using WelreLio.Client;

namespace Deku.Services.WebViewPool;

/// <summary>
/// Interface for a global WebView slot that represents a WebView instance that can be assigned to brain tabs.
/// </summary>
public interface IGlobalWebViewSlot
{
    /// <summary>
    /// Gets the globally unique key to a slot.
    /// </summary>
    int GlobalSlotId { get; }
    /// <summary>
    /// Gets or sets the current brain tab ID being displayed.
    /// </summary>
    Guid? CurrentTabId { get; set; }
    /// <summary>
    /// Gets or sets the last time the web slot was used.
    /// </summary>
    DateTime LastUsedAt { get; set; }
    /// <summary>
    /// Gets or sets whether the WebView slot is currently active.
    /// </summary>
    bool IsActive { get; set; }
    /// <summary>
    /// Gets or sets whether the WebView slot has been initialized.
    /// </summary>
    bool IsInitialized { get; set; }

    /// <summary>
    /// Returns true when this slot has been opened to a page at least once since
    /// it was last destroyed. False for fresh slots that have never been rendered.
    /// If the slot is being used by a brain tab, navigation to a new page can use
    /// restoreState() instead of setActiveTabView() because getState()/restoreState()
    /// is well-exercised on this slot's Blazor circuit.
    /// </summary>
    bool WasEverUsed { get; set; }

    /// <summary>
    /// The pending route to navigate to when the slot becomes active.
    /// </summary>
    string? PendingRoute { get; set; }

    /// <summary>
    /// When set by suggested views (e.g. search → graph), restoreState on the pooled slot uses this instead of the tab's persisted state.
    /// </summary>
    TabState? PendingTabState { get; set; }
}
