using WelreLio.Client;

namespace Deku.Services;

public interface IWindowTabManager
{
    IReadOnlyList<IBrainTab> Tabs { get; }
    event EventHandler? OnTabsChanged;
    /// <summary>
    /// Identifies the same tab that GetActiveTab returns.
    /// </summary>
    Guid ActiveTabId { get; }
    /// <summary>
    /// TRUE when the web view pool is being used for efficient tab management, false when falling back to legacy per-tab web views.
    /// When false, the container should use onafterrender with setActiveTabView instead of restoreState for multi-tab support.
    /// </summary>
    bool IsUsingWebViewPool { get; }
    /// <summary>
    /// forceUseCurrentTab reuses the current tab instead of opening another for the route.
    /// </summary>
    Task NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab, bool activateTab, bool skipAutoIndexOnLoad = false);
    bool IsActiveTab(Guid tabId);
    /// <summary>
    /// Returns the active tab, will return null when not available
    /// </summary>
    /// <returns></returns>
    IBrainTab? GetActiveTab();
    /// <summary>
    /// Creates the brains tab (the BrainsListPage tab) so that a tab exists when an operation happens that would show the no-brains page
    /// </summary>
    /// <param name="activateTab"></param>
    /// <returns></returns>
    Task<IBrainTab> CreateBrainsTabAsync(bool activateTab);
    /// <summary>
    /// Creates a tab for welrelio while respecting the max open tab count.
    /// If a tab already exists for welrelio, that tab is activated and no new tab is created.
    /// 
    /// If a page context can be supplied to DekuContainer for welrelio, an html page will be required to show
    /// the initial brain content. Return null if a page context is not available.
    /// </summary>
    Task<IBrainTab> CreateTabAsync(ExtendedBrainInfo brain, Guid activeThoughtId, bool activateTab, bool skipAutoIndexOnLoad = false,
        List<WelreLio.Core.Model.BrainSetting>? tabBrainSettingsOverrides = null);
    /// <summary>
    /// Activates a tab only if not already active (used by BrainArchivePage to prevent re-render with dispose/recreate).
    /// </summary>
    Task ActivateTabAsync(IBrainTab brainTab);
    /// <summary>
    /// Defaults to activating another tab; pass false when more tabs will be created or removed
    /// right after.
    /// </summary>
    Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true);
    /// <summary>
    /// Both indexes refer to positions in Tabs.
    /// </summary>
    void ReorderTab(int fromIndex, int toIndex);
    /// <summary>
    /// Creates a new tab based on a transferred tab from another window, preserving the original tab's state
    /// </summary>
    /// <param name="sourceTab">The tab being transferred</param>
    /// <returns></returns>
    Task CreateTabFromTransferAsync(IBrainTab sourceTab);

    /// <summary>
    /// Checks if a brain is already open in an active tab. Used to prevent opening the same brain twice
    /// concurrently which causes database file contention.
    /// </summary>
    bool IsBrainOpenInActiveTab(Guid brainId);

    /// <summary>
    /// Finds an existing tab that has the specified brain open.
    /// </summary>
    /// <param name="brainId">Welrelio ID to search for</param>
    /// <returns>The tab with welrelio, or null if not found</returns>
    IBrainTab? FindTabWithBrain(Guid brainId);
}
