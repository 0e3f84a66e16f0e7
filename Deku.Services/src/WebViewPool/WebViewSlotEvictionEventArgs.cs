namespace Deku.Services.WebViewPool;

/// <summary>
/// Event args for when a WebView is evicted from a slot by the pool manager
/// </summary>
public class WebViewSlotEvictionEventArgs : EventArgs
{
    /// <summary>
    /// Identifies the tab whose WebView was removed and the slot it had, so the tab can reload when
    /// shown again.
    /// </summary>
    public Guid TabId { get; }
    public int SlotIndex { get; }

    public WebViewSlotEvictionEventArgs(Guid tabId, int slotIndex)
    {
        TabId = tabId;
        SlotIndex = slotIndex;
    }
}
