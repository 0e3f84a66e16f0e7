/*
 * Keeps the ordered tabs of one window, tracks the active tab and the one active before it, and
 * turns routes into new tabs. Routes are parsed for a brain id and an optional thought id and
 * looked up through BrainProvider. BrainTabHelper then builds a BrainTabCreateInfo, which
 * CreateTabFromInfoAsync turns into a Model.BrainTab with its own TabState. Creating, activating
 * and removing tabs refresh every registered BrainTabView through UpdateBrainTabView, which also
 * raises OnTabsChanged. Event-bus subscriptions made in the constructor keep tab names and icons
 * current, drop tabs of deleted brains and clear all tabs on an account change; Dispose removes
 * them.
 */
using Deku.Services;
using Newtonsoft.Json;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using SearchType = WelreLio.Core.Model.SearchType;
using Deku.Services.Platform;
using System.Text.RegularExpressions;

namespace Deku;

public class WindowTabManager : IWindowTabManager, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Model.WindowTabManager");
    
    /// <summary>
    /// Matches "/brain/&lt;guid&gt;" anywhere in the route, with an optional "/&lt;guid&gt;" after
    /// it captured as the thought. Because the hex-and-dash pattern fixes the format, the captured
    /// text always parses with new Guid. For "/brain/&lt;g1&gt;/&lt;g2&gt;" both groups are set;
    /// for "/brain/&lt;g1&gt;" the thoughtId group is empty and callers fall back to Guid.Empty.
    /// </summary>
    private static readonly Regex BRAIN_THOUGHT_ID_REGEX = new(
            @"/brain/(?<brainId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})(?:/(?<thoughtId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}))?");
    
    private readonly BrainProvider _brainProvider;
    private readonly BrainIconManager _brainIconManager;
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;
    private readonly IDependencyResolver _dependencyResolver;
    private readonly ILocalizer _localizer;
    private readonly BrainTabEventBus _brainTabEventBus;
    private readonly MainPageLocator _mainPageLocator;
    private readonly DekuStateManager _dekuStateManager;
    private readonly BrainPageLocator _brainPageLocator;
    
    private MainPage? _mainPage;
    
    /// <summary>
    /// List order is the display order; ReorderTab and the choice of neighbour on removal both
    /// depend on it.
    /// </summary>
    private List<Model.BrainTab> _tabs = [];
    
    public List<Model.BrainTab> Tabs => _tabs;
    private Guid _lastTabId = Guid.Empty;
    
    private Guid _activeTabId = Guid.Empty;
    
    public Guid ActiveTabId {
        get => _activeTabId;
        // Assigning the current value is ignored, so LastTabId only moves on a real switch: with A
        // active, setting B makes LastTabId A, and setting B again leaves it at A.
        set
        {
            if (_activeTabId == value)
            {
                return;
            }
            _lastTabId = _activeTabId;
            _activeTabId = value;
        }
    }

    public Guid LastTabId => _lastTabId;
    
    public event EventHandler<Guid>? OnTabActivated;
    public event EventHandler<Guid>? OnTabEvicting;
    
    public event EventHandler? OnTabsChanged;
    
    private readonly List<BrainTabView> _brainTabViews = [];
    
    /// <summary>
    /// The getter returns the first registered view, or null when there is none. The setter only
    /// appends new non-null views and never removes one, so every view added keeps receiving
    /// updates.
    /// </summary>
    public BrainTabView BrainTabView
    {
        get => _brainTabViews.FirstOrDefault();
        set
        {
            if (value != null && !_brainTabViews.Contains(value))
                _brainTabViews.Add(value);
        }
    }

    IDisposable? _locationChangingRegistration;

    public bool SingleTabMode { get; set; } = false;

    /// <summary>
    /// Suppresses the persist step of a single CreateTabFromInfoAsync call, which resets the flag
    /// to false afterwards.
    /// </summary>
    public bool DoNotPersistApplicationStateOnNextTabCreation { get; set; }

    /// <summary>
    /// While true, NavigateAndUpdateTabsAsync never replaces the active tab, so each restored route
    /// gets a tab of its own.
    /// </summary>
    public bool IsRestoringTabs { get; set; } = false;

    public bool IsUsingWebViewPool => false;

    public bool HasBuiltInTabBarUI => true;

    public WindowTabManager(
        BrainProvider brainProvider, 
        BrainIconManager brainIconManager, 
        VulcanClientInfo clientInfo, 
        EventBus eventBus,
        IDependencyResolver dependencyResolver,
        ILocalizer localizer,
        BrainTabEventBus brainTabEventBus,
        MainPageLocator mainPageLocator,
        DekuStateManager dekuStateManager,
        BrainPageLocator brainPageLocator)
    {
        _brainProvider = brainProvider;
        _brainIconManager = brainIconManager;
        _clientInfo = clientInfo;
        _eventBus = eventBus;
        _dependencyResolver = dependencyResolver;
        _localizer = localizer;
        _brainTabEventBus = brainTabEventBus;
        _mainPageLocator = mainPageLocator;
        _dekuStateManager = dekuStateManager;
        _brainPageLocator = brainPageLocator;

        // With no user id, brain-list updates stay unsubscribed until AccountChangedHandlerAsync
        // subscribes for a new user.
        if (_clientInfo.UserId != Guid.Empty)
        {
            _eventBus.SubscribeToUpdatedBrainsList(_clientInfo.UserId, UpdatedBrainsListHandlerAsync);
        }

        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);

        _brainTabEventBus.UpdateBrainTabsRequested += OnUpdateBrainTabsRequested;
        _brainTabEventBus.OnTabModeChanged += HandleTabModeChanged;
    }


    private void OnUpdateBrainTabsRequested(object sender, EventArgs e)
    {
        UpdateBrainTabView();
    }

    private void HandleTabModeChanged(object sender, bool isSingleTabMode)
    {
        SingleTabMode = isSingleTabMode;
    }

    /// <summary>
    /// The interface version discards the created tab and only awaits the navigation.
    /// </summary>
    async Task IWindowTabManager.NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab, bool activateTab, bool skipAutoIndexOnLoad)
    {
        await NavigateAndUpdateTabsAsync(route, forceUseCurrentTab, activateTab, skipAutoIndexOnLoad);
    }
    
    public async ValueTask<Model.BrainTab?> NavigateAndUpdateTabsAsync(string targetLocation, bool forceReplaceCurrentTab = false, bool activateTab = true, bool skipAutoIndexOnLoad = false, List<BrainSetting>? tabBrainSettingsOverrides = null)
    {
        // Extract the route from the URI
        targetLocation = BrainTabHelper.ExtractTargetRoute(targetLocation);

        var activeTab = GetActiveTab();

        // Replacement needs an active tab and no restore in progress. It is then chosen when the
        // active tab is the brains list, SingleTabMode is on, or the caller forces it. The value
        // is computed once, before any branch removes a tab.
        bool shouldReplaceCurrentTab =
            activeTab != null &&
            !IsRestoringTabs &&
            ((activeTab.IsBrainsListPageTab || SingleTabMode) ||
            forceReplaceCurrentTab);
        
        if (string.IsNullOrEmpty(targetLocation) || targetLocation == "/brains" || targetLocation == "/")
        {
            if (shouldReplaceCurrentTab)
            {
                // Removal clears ActiveTabId without activating a neighbour, because the tab
                // created next takes the active slot.
                await RemoveTabAsync(activeTab!.Id, activateNewTabOnRemoval: false);
            }

            return await CreateBrainsTabAsync(activateTab);
        }

        string brainIdString = "";
        string thoughtIdString = "";

        var match = BRAIN_THOUGHT_ID_REGEX.Match(targetLocation);
        if (match.Success)
        {
            brainIdString = match.Groups["brainId"].Value;
            thoughtIdString = match.Groups["thoughtId"].Value;
        }

        var brainId = !string.IsNullOrEmpty(brainIdString) ? new Guid(brainIdString) : Guid.Empty;
        var thoughtId = !string.IsNullOrEmpty(thoughtIdString) ? new Guid(thoughtIdString) : Guid.Empty;

        // Detect brainbox/new-note routes - set brainId to user's meta brain
        string? customRoute = null;
        // These checks compare the whole extracted route, so only exactly "/brainbox" or
        // "/new-note" maps to the user's meta brain and keeps that route as the tab's custom
        // route.
        if (brainId == Guid.Empty && targetLocation == "/brainbox")
        {
            brainId = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
            customRoute = "/brainbox";
        }

        if (brainId == Guid.Empty && targetLocation == "/new-note")
        {
            brainId = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
            customRoute = "/new-note";
        }

        // Any other route without a brain id opens a tab with no brain info, an empty thought id
        // and the whole target location as its custom route; settings overrides are not passed on.
        if (brainId == Guid.Empty)
        {
            if (shouldReplaceCurrentTab)
            {
                await RemoveTabAsync(activeTab!.Id, activateNewTabOnRemoval: false);
            }

            // external URL
            return await CreateTabAsync(null, Guid.Empty, activateTab, tabBrainSettingsOverrides: null, customRoute: targetLocation);
        }

        // The lookup may return null, for example when welrelio is not available locally. In that
        // case the tab is still opened from the id alone instead of failing.
        var brainResult = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainId);

        if (brainId != Guid.Empty)
        {
            if (shouldReplaceCurrentTab)
            {
                await RemoveTabAsync(activeTab!.Id, activateNewTabOnRemoval: false);
            }

            // With brain info the tab gets its full details; otherwise CreateTabWithBrainIdAsync
            // builds it from the ids alone.
            if (brainResult != null)
            {
                return await CreateTabAsync(brainResult, thoughtId, activateTab, skipAutoIndexOnLoad, tabBrainSettingsOverrides, customRoute);
            }
            else
            {
                return await CreateTabWithBrainIdAsync(brainId, thoughtId, activateTab, tabBrainSettingsOverrides, customRoute);
            }
        }

        return activeTab;
    }

    public async Task<Model.BrainTab> CreateBrainsTabAsync(bool activateTab)
    {
        var info = BrainTabHelper.CreateBrainsListTabInfo(_clientInfo.UserId, _localizer);
        return await CreateTabFromInfoAsync(info, activateTab);
    }

    /// <summary>
    /// Unlike NavigateAndUpdateTabsAsync, this never removes the active tab. Any route that is
    /// neither a brain route nor "/brainbox", including "/new-note" and external addresses, falls
    /// back to a brains list tab.
    /// </summary>
    public async Task<Model.BrainTab?> CreateTabFromRouteAsync(string route, bool activateTab)
    {
        // Extract the route from the URI
        route = BrainTabHelper.ExtractTargetRoute(route);

        if (string.IsNullOrEmpty(route) || route == "/brains" || route == "/")
        {
            return await CreateBrainsTabAsync(activateTab);
        }

        var match = BRAIN_THOUGHT_ID_REGEX.Match(route);
        if (!match.Success && route != "/brainbox")
        {
            return await CreateBrainsTabAsync(activateTab);
        }

        // When only "/brainbox" got past the check, both groups are empty and both ids start as
        // Guid.Empty.
        var brainIdString = match.Groups["brainId"].Value;
        var thoughtIdString = match.Groups["thoughtId"].Value;

        var brainId = !string.IsNullOrEmpty(brainIdString) ? new Guid(brainIdString) : Guid.Empty;
        var thoughtId = !string.IsNullOrEmpty(thoughtIdString) ? new Guid(thoughtIdString) : Guid.Empty;

        // Detect brainbox route - set brainId to user's meta brain
        if (brainId == Guid.Empty && route == "/brainbox")
        {
            brainId = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
        }

        if (brainId == Guid.Empty)
        {
            return await CreateBrainsTabAsync(activateTab);
        }

        var brainResult = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainId);

        if (brainResult is not null)
        {
            return await CreateTabAsync(brainResult, thoughtId, activateTab, tabBrainSettingsOverrides: null, customRoute: null);
        }

        return await CreateTabWithBrainIdAsync(brainId, thoughtId, activateTab);
    }

    private async Task<Model.BrainTab> CreateTabWithBrainIdAsync(Guid brainId, Guid thoughtId, bool activateTab, List<BrainSetting>? tabBrainSettingsOverrides = null, string? customRoute = null)
    {
        var info = BrainTabHelper.CreateBrainTabInfoWithBrainIdOnly(brainId, thoughtId, _clientInfo.UserId, _localizer, tabBrainSettingsOverrides, customRoute);
        return await CreateTabFromInfoAsync(info, activateTab, brainId);
    }

    public async Task<Model.BrainTab> CreateTabAsync(ExtendedBrainInfo brain, Guid activeThoughtId, bool activateTab, bool skipAutoIndexOnLoad = false, List<BrainSetting>? tabBrainSettingsOverrides = null, string? customRoute = null)
    {
        var info = await BrainTabHelper.CreateBrainTabInfoAsync(brain, activeThoughtId, _clientInfo.UserId, _brainIconManager, _brainProvider, _clientInfo.ClientId, _localizer, skipAutoIndexOnLoad, tabBrainSettingsOverrides, customRoute);
        // brain?.Id becomes the id that single-tab mode compares with the active tab's brain.
        return await CreateTabFromInfoAsync(info, activateTab, brain?.Id);
    }

    private async Task<Model.BrainTab> CreateTabFromInfoAsync(BrainTabCreateInfo info, bool activateTab, Guid? brainIdForSingleTabCheck = null)
    {
        // Each tab gets its own TabState, carrying its id, starting thought and settings
        // overrides.
        var tabState = new TabState(info.TabId, info.ActiveThoughtId, info.TabBrainSettingsOverrides);
        tabState.SkipBrainAutoIndexingOnLoad = info.SkipAutoIndexOnLoad;

        // Initialize IsActiveTabFunc early - to avoid a race condition with ThoughtName setter, which has a side effect of raising an event.
        tabState.SetIsActiveTabFunc(() => ActiveTabId == info.TabId);

        if (info.ThoughtName != null)
        {
            tabState.ThoughtName = info.ThoughtName;
        }

        var brainTab = new Model.BrainTab
        {
            Id = info.TabId,
            UserId = info.UserId,
            BrainId = info.BrainId,
            BrainIconSrc = info.BrainIconSrc,
            BrainName = info.BrainName,
            IsRemoteBrain = info.IsRemoteBrain,
            TabState = tabState,
            CustomRoute = info.CustomRoute
        };

        // When NavigateAndUpdateTabsAsync has already removed the active tab, ActiveTabId is
        // Guid.Empty here, so this returns null and the single-tab check below does not remove a
        // second tab.
        var activeTab = GetActiveTab();

        // If single-tab mode is active and we have an active tab, close it before creating new one
        if (SingleTabMode && activeTab != null)
        {
            // Without a provided brain ID the active tab is always closed
            var brainIdToCheck = brainIdForSingleTabCheck;
            
            // If welrelio ID is different from the active tab's one it means it's a different brain and we need to close the tab.
            if (activeTab.BrainId != brainIdToCheck)
            {
                // When the brain ids match, the active tab is kept and the new tab is added next
                // to it.
                await RemoveTabAsync(activeTab.Id, activateNewTabOnRemoval: false);
            }
        }
        
        // The tab is added before activation so that GetActiveTab finds it as soon as ActiveTabId
        // points at it.
        _tabs.Add(brainTab);
        
        if (activateTab)
        {
            await ActivateTabAsync(brainTab);
        }
        else
        {
            UpdateBrainTabView();
        }
        
        // State is saved only once the app is fully initialized, so tabs created during startup do
        // not trigger a save.
        if (_dekuStateManager.IsAppFullyInitializedAndReady && !DoNotPersistApplicationStateOnNextTabCreation)
        {
            _dependencyResolver.Resolve<IPersistentApplicationState>().Persist();
        }

        // Reset on every creation, so the flag never affects more than one tab.
        DoNotPersistApplicationStateOnNextTabCreation = false;
        
        return brainTab;
    }

    public async Task GetTabAndActivateAsync(Guid brainTabId)
    {
        var tab = GetTab(brainTabId);
        if (tab == null)
        {
            logger.Warn(LogMessage.Create($"Attempted to activate a tab with ID {brainTabId} that does not exist."));
            return;
        }

        await ActivateTabAsync(tab);
    }

    /// <summary>
    /// The active id and views are updated first, then the resolved TabState proxy is pointed at
    /// this tab's state, and only then are OnTabActivated and TabSwitched raised, so handlers
    /// already see the new tab as active. The work completes synchronously.
    /// </summary>
    public Task ActivateTabAsync(Model.BrainTab brainTab)
    {
        SetActiveTabInternal(brainTab);
        
        // Update the proxy so services get the correct TabState
        _dependencyResolver.Resolve<TabState>()?.SetProxyTabState(brainTab.TabState);
        
        OnTabActivated?.Invoke(this, brainTab.Id);
        _dekuStateManager.TabSwitched?.Invoke(this, brainTab.Id);
        logger.Debug(LogMessage.Create($"Activated tab {brainTab.Id}"));
        
        return Task.CompletedTask;
    }
    
    protected void SetActiveTabInternal(Model.BrainTab brainTab)
    {
        ActiveTabId = brainTab.Id;
        UpdateBrainTabView();
    }
    
    /// <summary>
    /// Unlike ActivateTabAsync, this raises the events before refreshing the views and does not
    /// repoint the TabState proxy.
    /// </summary>
    protected void ActivateTabInternal(Model.BrainTab brainTab)
    {
        ActiveTabId = brainTab.Id;
        OnTabActivated?.Invoke(this, brainTab.Id);
        _dekuStateManager.TabSwitched?.Invoke(this, brainTab.Id);
        UpdateBrainTabView();
    }

    /// <summary>
    /// Raises OnTabActivated only; ActiveTabId and the views are left unchanged.
    /// </summary>
    public void FireTabActivated(Guid tabId)
    {
        OnTabActivated?.Invoke(this, tabId);
    }
    
    async Task UpdatedBrainsListHandlerAsync(object? sender, UpdatedBrainsListEventArgs e)
    {
        // Only deletion, rename and icon changes are handled; any other change type leaves the
        // tabs untouched.
        if (e.IsDeleted || e.IsDeleting || e.ChangeType == BrainChangeType.Deleted || e.ChangeType == BrainChangeType.Renamed || e.ChangeType == BrainChangeType.IconUpdated)
        {
            // Iterates over a copy because RemoveTabAsync removes entries from _tabs during the
            // loop.
            foreach (var tab in _tabs.ToList())
            {
                if (e.BrainId == tab.BrainId)
                {
                    // Each tab showing the deleted brain is removed, so the neighbour-activation
                    // rules of RemoveTabAsync apply to each of them in turn.
                    if (e.IsDeleted || e.IsDeleting)
                    {
                        await RemoveTabAsync(tab.Id);
                    }
                    else
                    {
                        // For a rename or icon change the name and thumbnail are reloaded; if the
                        // lookup returns null, the tab keeps its old values.
                        var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, e.BrainId);
                        if (brain != null)
                        {
                            tab.BrainName = brain.Name;
                            tab.BrainIconSrc = _brainIconManager.GetBrainThumbnailPath(e.BrainId, e.UserId);
                        }
                        else
                        {
                            logger.Warn(LogMessage.Create($"Brain with ID {e.BrainId} not found."));
                        }
                    }
                }
            }
            // The views are refreshed once, after all matching tabs have been handled.
            UpdateBrainTabView();
        }
    }

    async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        // Move welrelio-list subscription from the old account to the new one. After that, all
        // tabs of the previous account are dropped without saving their notes.
        _eventBus.UnsubscribeFromUpdatedBrainsList(e.OldUserId, UpdatedBrainsListHandlerAsync);
        
        if (e.NewUserId != Guid.Empty)
        {
            _eventBus.SubscribeToUpdatedBrainsList(e.NewUserId, UpdatedBrainsListHandlerAsync);
        }

        ClearTabs();
    }

    private static string GetRouteForTab(Model.BrainTab tab)
    {
        return BrainTabHelper.GetRouteForTab(tab.BrainId, tab.TabState.ActiveThoughtId, tab.UserId, tab.IsRemoteBrain, tab.IsBrainBox, tab.CustomRoute, tab.TabState.FocusedId);
    }
    
    public bool IsActiveTab(Guid tabId)
    {
        return ActiveTabId == tabId;
    }
    
    public Model.BrainTab? GetActiveTab()
    {
        return _tabs.FirstOrDefault(t => t.Id == ActiveTabId);
    }
    
    private Model.BrainTab? GetTab(Guid tabId)
    {
        return _tabs.FirstOrDefault(t => t.Id == tabId);
    }
    
    /// <summary>
    /// Returns -1 when no tab is active, for example after the active tab was removed without
    /// activating another.
    /// </summary>
    public int GetActiveTabIndex()
    {
        return _tabs.FindIndex(t => t.Id == ActiveTabId);
    }
    
    /// <summary>
    /// Unlike ActivateTabAsync, this raises no activation events and leaves the TabState proxy as
    /// it was.
    /// </summary>
    public void SetActiveTab(Guid tabId)
    {
        ActiveTabId = tabId;
        UpdateBrainTabView();
    }

    public async Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true)
    {
        await RemoveTabInternalAsync(brainTabId, activateNewTabOnRemoval);
    }
    
    public void ReorderTab(int fromIndex, int toIndex)
    {
        // Out-of-range indexes are ignored. For [A,B,C], ReorderTab(0,2) removes A to give [B,C],
        // then inserts it at 2 to give [B,C,A]. Views are not refreshed here.
        if (fromIndex < 0 || fromIndex >= _tabs.Count || toIndex < 0 || toIndex >= _tabs.Count)
            return;

        var tab = _tabs[fromIndex];
        _tabs.RemoveAt(fromIndex);
        _tabs.Insert(toIndex, tab);
    }

    public async Task CreateTabFromTransferAsync(IBrainTab sourceTab)
    {
        // The brain is looked up under the source tab's user. The new tab is created and activated
        // first, and the transferable state of the source tab is copied onto it afterwards.
        var targetBrain = await _brainProvider.TryGetBrainAsync(sourceTab.UserId, sourceTab.BrainId);
        var newTab = await CreateTabAsync(targetBrain, sourceTab.TabState.ActiveThoughtId, activateTab: true, tabBrainSettingsOverrides: sourceTab.TabState.TabBrainSettingsOverrides);
        newTab.TabState.CopyTransferableStateFrom(sourceTab.TabState);
    }
    
    /// <summary>
    /// Unknown ids are ignored. For the active tab, a neighbour is activated first when allowed;
    /// then the tab's notes are saved, the tab is removed, its TabState is cleared and the views
    /// are refreshed.
    /// </summary>
    private async Task RemoveTabInternalAsync(Guid brainTabId, bool activateNewTabOnRemoval = true)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == brainTabId);
        if (tab == null)
        {
            return;
        }

        // Because of this intermediate Guid.Empty, LastTabId ends up Guid.Empty rather than the
        // removed tab when a neighbour is activated next.
        if (ActiveTabId == brainTabId)
        {
            ActiveTabId = Guid.Empty;
            
            if (activateNewTabOnRemoval)
            {
                var index = _tabs.IndexOf(tab);
                // The left neighbour is preferred: removing active B from [A,B,C] activates A,
                // while removing active A activates B. For a last tab that is not the brains list,
                // a new brains list tab is created and activated.
                if (index > 0)
                {
                    var newTab = _tabs[index - 1];
                    ActiveTabId = newTab.Id;
                    await ActivateTabAsync(newTab);
                }
                else if (index < _tabs.Count - 1)
                {
                    var newTab = _tabs[index + 1];
                    ActiveTabId = newTab.Id;
                    await ActivateTabAsync(newTab);
                }
                else
                {
                    // If this is a brain list page tab, close this window (desktop app) or return to brain list page (mobile app) if this is the last tab.
                    if (tab.IsBrainsListPageTab)
                    {
                        // This path returns at once, so the tab's notes are not saved here and the
                        // tab stays in _tabs.
                        var windowManager = _dependencyResolver.Resolve<IWindowManager>();
                        await windowManager.CloseWindowForBrainTabAsync(brainTabId);
                        return;
                    }
                    // no other tabs available, create a new tab
                    await CreateBrainsTabAsync(true);
                }
            }
        }

        // Notes are saved while the tab is still in the list and before its TabState is cleared.
        await _brainPageLocator.SaveTabNotesAsync(tab.Id);

        _tabs.Remove(tab);
        // The tab's state is cleared only after the tab has left the list.
        tab.TabState?.Clear();

        UpdateBrainTabView();
    }
    
    /// <summary>
    /// No notes are saved and no TabState is cleared. ActiveTabId keeps its value, so GetActiveTab
    /// returns null until another tab is activated.
    /// </summary>
    public void ClearTabs()
    {
        _tabs.Clear();
        UpdateBrainTabView();
    }

    public void UpdateBrainTabView()
    {
        foreach (var tabView in _brainTabViews.ToList()) // Using ToList to avoid collection modification during enumeration
        {
            tabView?.Update();
        }
        // Raised after every view has updated, so handlers see the views already refreshed.
        OnTabsChanged?.Invoke(this, EventArgs.Empty);
    }

    public List<BrainSetting>? GetTabOverrides(Guid brainTabId)
    {
        var tab = GetTab(brainTabId);
        return tab?.TabState.TabBrainSettingsOverrides;
    }
    
    public TabState? GetActiveTabState()
    {
        return GetActiveTab()?.TabState;
    }

    public void SetMainPage(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    /// <summary>
    /// Each access builds a new read-only copy, so later changes to the tabs are not reflected in a
    /// list already obtained.
    /// </summary>
    IReadOnlyList<IBrainTab> IWindowTabManager.Tabs => _tabs.Cast<IBrainTab>().ToList().AsReadOnly();

    IBrainTab? IWindowTabManager.GetActiveTab() => GetActiveTab();

    async Task<IBrainTab> IWindowTabManager.CreateBrainsTabAsync(bool activateTab) => await CreateBrainsTabAsync(activateTab);

    async Task<IBrainTab> IWindowTabManager.CreateTabAsync(ExtendedBrainInfo brain, System.Guid activeThoughtId, bool activateTab, bool skipAutoIndexOnLoad, List<BrainSetting>? tabBrainSettingsOverrides) => await CreateTabAsync(brain, activeThoughtId, activateTab, skipAutoIndexOnLoad, tabBrainSettingsOverrides);

    async Task IWindowTabManager.ActivateTabAsync(IBrainTab brainTab)
    {
        // Any IBrainTab that is not a Model.BrainTab is ignored without an error.
        if (brainTab is Model.BrainTab concreteTab)
        {
            await ActivateTabAsync(concreteTab);
        }
    }
    
    public bool IsBrainOpenInActiveTab(Guid brainId)
    {
        var activeTab = GetActiveTab();
        if (activeTab == null) return false;
        return activeTab.BrainId == brainId;
    }

    public IBrainTab? FindTabWithBrain(Guid brainId)
    {
        // With several tabs for the same brain, the first in tab order is returned.
        return _tabs.FirstOrDefault(t => t.BrainId == brainId);
    }

    /// <summary>
    /// Unsubscribes with the current UserId and ClientId and detaches the tab bus handlers added in
    /// the constructor.
    /// </summary>
    public void Dispose()
    {
        _locationChangingRegistration?.Dispose();
        _eventBus.UnsubscribeFromUpdatedBrainsList(_clientInfo.UserId, UpdatedBrainsListHandlerAsync);
        _eventBus.UnsubscribeFromAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
        _brainTabEventBus.UpdateBrainTabsRequested -= OnUpdateBrainTabsRequested;
        _brainTabEventBus.OnTabModeChanged -= HandleTabModeChanged;
    }
}
