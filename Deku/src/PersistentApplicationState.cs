using System.Collections.Concurrent;
using Deku.Model;
using Deku.Services;
using Deku.Services.Platform;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Model;

namespace Deku;

/// <summary>
/// Manages saving and restoring application state across app sessions.
/// </summary>
public class PersistentApplicationState : IPersistentApplicationState
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.PersistentApplicationState");

    private readonly DekuStateManager _dekuStateManager;
    private readonly BrainProvider _brainProvider;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly INativeHandlers _nativeHandlers;
    private readonly DekuWindowManager _dekuWindowManager;
    private readonly ILocalizer _localizer;
    private readonly BrainIconManager _brainIconManager;
    private bool _isRestoring;

    /// <summary>
    /// Whether the persistent application state is currently restoring
    /// </summary>
    public bool IsRestoring => _isRestoring;

    /// <summary>
    /// Raised when a window has finished restoring its tabs
    /// </summary>
    public event Action<Window>? WindowTabsRestored;

    private ConcurrentDictionary<Window, PersistentWindowState> _persistentWindowStatesPendingTabRestore = new();

    private const int MAX_PERSIST_INTERVAL_SECONDS = 5;

    // Tuple of (last persist time, list of window IDs)
    private Tuple<DateTime, List<Guid>> _lastPersistedWindows = new(DateTime.MinValue, new List<Guid>());

    public PersistentApplicationState(
        DekuStateManager dekuStateManager,
        BrainProvider brainProvider,
        BackendPlatformInfo backendPlatformInfo,
        INativeHandlers nativeHandlers,
        IWindowManager dekuWindowManager,
        ILocalizer localizer,
        BrainIconManager brainIconManager)
    {
        _dekuStateManager = dekuStateManager;
        _brainProvider = brainProvider;
        _backendPlatformInfo = backendPlatformInfo;
        _nativeHandlers = nativeHandlers;
        // The cast requires the injected IWindowManager to be a DekuWindowManager, and it throws
        // otherwise. The manager gets a back-reference to this instance.
        _dekuWindowManager = (DekuWindowManager)dekuWindowManager;
        _localizer = localizer;
        _brainIconManager = brainIconManager;

        _dekuWindowManager.PersistentApplicationState = this;
    }

    /// <summary>
    /// Get a persistent tab state from a BrainTab
    /// </summary>
    private PersistentTabState GetPersistentTabState(BrainTab tab)
    {
        var tabState = new PersistentTabState();
        tabState.UserId = tab.UserId;

        if (tab.IsBrainBox)
        {
            tabState.IsInboxTab = true;
        }

        // An empty BrainId stores no brain data, so IsBrainsListPageTab keeps its default from
        // PersistentTabState.
        if (tab.BrainId == Guid.Empty)
        {
            logger.Info($"GetPersistentTabState: tab BrainId is Empty, IsBrainsListPageTab will be true. Tab.Id={tab.Id}");
        }
        else
        {
            tabState.BrainId = tab.BrainId;
            tabState.CopyFromTabState(tab.TabState);
            tabState.IsBrainsListPageTab = false;
            tabState.IsPhoneContentView = tab.IsPhoneContentView;
        }

        return tabState;
    }

    /// <summary>
    /// Save the current window and tab state to settings
    /// </summary>
    /// <param name="force">If true, bypasses the debounce check (throttling)</param>
    public void Persist(List<Window>? requestedWindows = null, bool force = false)
    {
        // Don't save during restore operation
        if (_isRestoring || !_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            return;
        }

        var windows = requestedWindows ?? Application.Current.Windows;
        if (windows.Count == 0)
        {
            return;
        }

        // Debounce persistence to avoid excessive writes (e.g. on every focus change)
        if (!force && DateTime.UtcNow - _lastPersistedWindows.Item1 < TimeSpan.FromSeconds(MAX_PERSIST_INTERVAL_SECONDS)
            && windows.All(w => _lastPersistedWindows.Item2.Contains(w.Id)))
        {
            return;
        }

        var windowStates = new List<PersistentWindowState>();

        for (int i = 0; i < windows.Count; i++)
        {
            var window = windows[i];

            if (window.Page is not MainPage mainPage)
            {
                continue;
            }

            var tabManager = mainPage.TabManager;
            if (tabManager == null)
            {
                // Window is closing or being disposed, skip it
                continue;
            }

            // Skip windows that are off-screen (stored position)
            if (window.X + window.Width < -20000 || window.Y + window.Height < -20000)
            {
                // Window is off-screen
                continue;
            }

            var windowState = new PersistentWindowState();

            // Store maximized state first and check if restored bounds are available
            bool isMaximized = _nativeHandlers.IsWindowMaximized(window);
            windowState.IsMaximized = isMaximized;

            // If window is maximized, try to get the restored (pre-maximized) position
            if (isMaximized && _nativeHandlers.GetWindowRestoredBounds(window, out double restoredX, out double restoredY, out double restoredWidth, out double restoredHeight))
            {
                windowState.X = (int)restoredX;
                windowState.Y = (int)restoredY;
                windowState.Width = (int)restoredWidth;
                windowState.Height = (int)restoredHeight;
            }
            else
            {
                if (_nativeHandlers.GetWindowBounds(window, out double x, out double y, out double width, out double height))
                {
                    windowState.X = (int)x;
                    windowState.Y = (int)y;
                    windowState.Width = (int)width;
                    windowState.Height = (int)height;
                }
            }

            // Track which window is the last active one (persists across focus loss)
            windowState.IsActive = (App.LastActiveWindow == window);

            windowState.SelectedTabIndex = tabManager.GetActiveTabIndex();
            logger.Info($"Persist: Window has {tabManager.Tabs.Count} tabs, activeTabIndex={windowState.SelectedTabIndex}");

            // Save tabs using the actual Tabs collection order
            foreach (var tab in tabManager.Tabs)
            {
                var tabState = GetPersistentTabState(tab);

                windowState.TabStates.Add(tabState);
            }

            windowStates.Add(windowState);
        }

        if (windowStates.Count == 0)
        {
            return;
        }

        // Protect against saving empty state if it looks like we lost tabs during a transition
        if (windowStates.Count > 0 && windowStates.All(w => w.TabStates.Count == 0))
        {
            logger.Info($"Persist: All windows have 0 tabs, skipping save to preserve existing state.");
            return;
        }

        // Ensure at least one window is marked as active
        if (!windowStates.Any(s => s.IsActive) && windowStates.Count > 0)
        {
            windowStates[0].IsActive = true;
        }

        _dekuStateManager.AppStateSettings.PersistentApplicationState = windowStates;

        logger.Info($"Application state saved with {windowStates.Count} windows.");

        // Track what we just persisted
        _lastPersistedWindows = new Tuple<DateTime, List<Guid>>(DateTime.UtcNow, windows.Select(w => w.Id).ToList());
    }

    /// <summary>
    /// Restore all windows from persisted state.
    /// Reuses existing windows first,
    /// then creates additional windows only if we have more saved windows than existing ones.
    /// </summary>
    /// <returns>The list of restored windows, the active window first</returns>
    public async Task<List<Window>> RestoreWindowsAsync(bool restoreTabs)
    {
        _isRestoring = true;

        var windowStates = _dekuStateManager.AppStateSettings.PersistentApplicationState;
        if (windowStates == null || windowStates.Count == 0)
        {
            logger.Info("No persistent application state found");
            _isRestoring = false;
            return [];
        }

        logger.Info($"Restoring {windowStates.Count} windows, restoreTabs={restoreTabs}");

        var windows = new List<Window>();
        // Windows already open at startup are reused in their existing order before any new window
        // is created, so the active saved state always lands on the first existing window.
        var existingWindows = Application.Current!.Windows.ToList();

        int windowIndex = 0;

        var activeWindowState = windowStates.FirstOrDefault(s => s.IsActive);

        // The active window's state is handled first so it takes the first reused window and is
        // first in the returned list. If no saved state is marked active, the states are processed
        // in their saved order.
        List<PersistentWindowState> windowStatesToProcess = [];

        if (activeWindowState != null)
        {
            windowStatesToProcess.Add(activeWindowState);
        }

        windowStatesToProcess.AddRange(windowStates.Where(s => !s.IsActive));

        foreach (var windowState in windowStatesToProcess)
        {
            Window window;
            // First, try to reuse an existing window
            if (windowIndex < existingWindows.Count)
            {
                window = existingWindows[windowIndex];
                windowIndex++;

                // Restore saved size and position
                if (_backendPlatformInfo.IsDekuWindows)
                {
                    _dekuWindowManager.SetWindowSizeAndPosition(window, windowState.X, windowState.Y, windowState.Width, windowState.Height);

                    if (windowState.IsMaximized)
                    {
                        _nativeHandlers!.MaximizeWindow(window);
                    }
                }

                logger.Info($"Restoring window {windowIndex} (reused), {windowState.TabStates.Count} tabs, maximized={windowState.IsMaximized}");
            }
            else
            {
                // Create new window with saved route
                string? initialRoute = null;
                if (windowState.TabStates.Count > 0)
                {
                    int activeIdx = windowState.SelectedTabIndex;

                    // If saved window has no active tab index set, default to the latest tab
                    if (activeIdx < 0 || activeIdx >= windowState.TabStates.Count)
                    {
                        activeIdx = windowState.TabStates.Count - 1;
                    }

                    initialRoute = GetRouteForTabState(windowState.TabStates[activeIdx]);
                }

                window = _dekuWindowManager.CreateNewDekuWindow(windowState.X, windowState.Y, windowState.Width, windowState.Height, startPath: initialRoute);

                if (_backendPlatformInfo.IsDekuWindows)
                {
                    if (windowState.IsMaximized)
                    {
                        _nativeHandlers!.MaximizeWindow(window);
                    }
                }

                logger.Info($"Restoring window (new) with route {initialRoute}, {windowState.TabStates.Count} tabs, maximized={windowState.IsMaximized}");
            }

            windows.Add(window);

            // Store restore state for later TabManager restoration
            if (restoreTabs && windowState.TabStates.Count > 0)
            {
                _persistentWindowStatesPendingTabRestore[window] = windowState;
            }
        }

        // Wait for all the initial tabs to be restored, but not the additional tabs
        if (restoreTabs)
        {
            // Only the active tab of each window is awaited here, because RestoreTabsAsync hands
            // the other tabs to a background task.
            await Task.WhenAll(
                windows.Where(w => _persistentWindowStatesPendingTabRestore.ContainsKey(w))
                .Select(RestoreTabsAsync));
        }

        logger.Info($"Window state restored for {windowStates.Count} windows (reused {Math.Min(existingWindows.Count, windowStates.Count)} existing windows).");

        _isRestoring = false;

        return windows;
    }

    /// <summary>
    /// Get the route for a persistent tab state
    /// </summary>
    private string GetRouteForTabState(PersistentTabState tabState)
    {
        if (tabState.IsBrainsListPageTab)
        {
            return Utils.GetBrainRoute(Guid.Empty, Guid.Empty);
        }

        if (tabState.IsInboxTab)
        {
            return "/brainbox";
        }

        return Utils.GetBrainRoute(tabState.BrainId, tabState.ActiveThoughtId);
    }

    /// <summary>
    /// Restore the tabs for a specific window
    /// </summary>
    public async Task RestoreTabsAsync(Window window)
    {
        if (!IsWindowPendingTabRestore(window))
        {
            return;
        }

        var windowState = _persistentWindowStatesPendingTabRestore[window];

        var windowTabManager = MainPage.TryGetTabManager(window);
        if (windowTabManager == null)
        {
            return;
        }

        var initialTab = windowTabManager.Tabs.FirstOrDefault();

        // Restore the active tab first
        int activeTabIndex = windowState.SelectedTabIndex;
        // An out-of-range or unset index falls back to the last saved tab. If there are no tab
        // states, this gives -1 and the initial tab is left unchanged.
        if (activeTabIndex < 0 || activeTabIndex >= windowState.TabStates.Count)
        {
            activeTabIndex = windowState.TabStates.Count - 1;
        }

        // Update the initial tab to the active tab so it's ready immediately
        if (activeTabIndex >= 0 && initialTab != null)
        {
            var activeTabState = windowState.TabStates[activeTabIndex];

            var activeRoute = GetRouteForTabState(activeTabState);

            if (!string.IsNullOrEmpty(activeRoute))
            {
                // The existing first tab is updated in place rather than navigating to a new tab,
                // so the active content shows without waiting for the other tabs.
                await UpdateTabFromPersistentStateAsync(initialTab, activeTabState);

                // Set IsPhoneContentView on the tab before firing the tab activated event
                initialTab.IsPhoneContentView = activeTabState.IsPhoneContentView;

                if (activeTabState.IsPhoneContentView)
                {
                    _dekuStateManager.PendingPhoneContentViewRestore = true;
                }

                logger.Info("Updated initial tab for active tab restoration: " + activeRoute);

                // Fire activation for the initial (now-updated) active tab
                windowTabManager.FireTabActivated(initialTab.Id);
            }
        }

        // The remaining tabs load in the background, so RestoreWindowsAsync only waits for the
        // active tab of each window. The pending entry is removed only after this background work
        // finishes, so IsWindowPendingTabRestore stays true until then.
        WelreLio.Sys.Extensions.EnableExceptionLogging(Task.Run(async () =>
        {
            // IsRestoringTabs is cleared in the finally block so a failed tab load cannot leave
            // the tab manager stuck in restoring mode.
            windowTabManager.IsRestoringTabs = true;
            try
            {
                // Restore the other tabs
                for (int i = 0; i < windowState.TabStates.Count; i++)
                {
                    // The active tab was already loaded into the initial tab, so it is skipped
                    // here. Each other tab is created by navigation and appended in saved order.
                    if (i == activeTabIndex) continue;

                    var tabState = windowState.TabStates[i];
                    await RestoreTabAsync(windowTabManager, tabState, i, windowState.TabStates.Count, false);
                }

                // Reorder: move the initial (active) tab back to its correct position
                if (initialTab != null && activeTabIndex > 0 && activeTabIndex < windowTabManager.Tabs.Count)
                {
                    windowTabManager.Tabs.Remove(initialTab);
                    windowTabManager.Tabs.Insert(activeTabIndex, initialTab);
                    windowTabManager.UpdateBrainTabView();
                }
            }
            finally
            {
                windowTabManager.IsRestoringTabs = false;
            }

            RemoveWindowPendingTabRestore(window);

            logger.Info($"Tab restoration complete for window, {windowTabManager.Tabs.Count} tabs");

            // Exceptions from subscribers are swallowed so a failing handler cannot fault the
            // background restore task.
            try { WindowTabsRestored?.Invoke(window); } catch (Exception) { }
        }));
    }

    /// <summary>
    /// Restore a single tab - determines whether to restore brain or brainbox based on saved state
    /// </summary>
    private async Task RestoreTabAsync(WindowTabManager windowTabManager, PersistentTabState tabState, int index, int total, bool isActiveTab)
    {
        var route = GetRouteForTabState(tabState);

        if (!string.IsNullOrEmpty(route))
        {
            var description = tabState.IsBrainsListPageTab ? "BrainsList" : tabState.IsInboxTab ? "Inbox" : $"Brain:{tabState.BrainId}";
            logger.Info($"Restoring tab {index + 1}/{total}: {description}, active={isActiveTab}");

            // This stops the tab creation below from triggering a persist while tabs are only
            // partly restored.
            windowTabManager.DoNotPersistApplicationStateOnNextTabCreation = true;

            var brainTab = await windowTabManager.NavigateAndUpdateTabsAsync(route, false, isActiveTab, false, tabState.BrainSettingsOverrides);

            if (brainTab != null)
            {
                // Apply tab state
                tabState.ApplyToTabState(brainTab.TabState);
            }
        }
    }


    /// <summary>
    /// If welrelio cannot be found, the tab keeps the saved BrainId but gets a localized fallback
    /// name and the logo icon.
    /// </summary>
    private async Task UpdateTabFromPersistentStateAsync(BrainTab tab, PersistentTabState tabState)
    {
        var brainInfo = await _brainProvider.TryGetBrainAsync(tabState.UserId, tabState.BrainId);

        var name = brainInfo?.Name;
        if (name == null)
        {
            name = tabState.IsBrainsListPageTab ? _localizer["Commands.Account.BrainsList"] : _localizer["Button.NewTab"];
        }

        var thumbnailUrl = brainInfo != null ? _brainIconManager.GetBrainThumbnailPath(brainInfo.Id, brainInfo.AccessContext.UserId) : WelreLioLogoIcon.GetAddress(false, true);

        tab.Update(tabState.BrainId, brainIconSrc: thumbnailUrl, brainName: name, customRoute: tabState.IsInboxTab ? "/brainbox" : "");

        tabState.ApplyToTabState(tab.TabState);
    }

    #region State Checking


    /// <summary>
    /// Check if a window has pending tab restore state
    /// </summary>
    public bool IsWindowPendingTabRestore(Window window)
    {
        return _persistentWindowStatesPendingTabRestore.ContainsKey(window);
    }

    /// <summary>
    /// Remove restore state from a window (call after tabs are restored)
    /// </summary>
    public void RemoveWindowPendingTabRestore(Window window)
    {
        _persistentWindowStatesPendingTabRestore.TryRemove(window, out _);
    }

    #endregion

    #region IPersistentApplicationState Implementation

    void IPersistentApplicationState.Persist() => Persist();

    /// <summary>
    /// Each add wraps the handler in a new lambda, so remove has nothing to match against and does
    /// nothing. Subscriptions through this interface stay attached.
    /// </summary>
    event Action<IPlatformWindow>? IPersistentApplicationState.WindowTabsRestored
    {
        add { if (value != null) WindowTabsRestored += window => value(new MauiPlatformWindow(window)); }
        remove { }
    }

    bool IPersistentApplicationState.IsWindowPendingTabRestore(IPlatformWindow window)
    {
        return window is MauiPlatformWindow mauiWindow && IsWindowPendingTabRestore(mauiWindow.MauiWindow);
    }

    void IPersistentApplicationState.RemoveWindowPendingTabRestore(IPlatformWindow window)
    {
        if (window is MauiPlatformWindow mauiWindow)
        {
            RemoveWindowPendingTabRestore(mauiWindow.MauiWindow);
        }
    }

    async Task<List<IPlatformWindow>> IPersistentApplicationState.RestoreWindowsAsync(bool restoreTabs)
    {
        var windows = await RestoreWindowsAsync(restoreTabs);
        return windows.Select(w => (IPlatformWindow)new MauiPlatformWindow(w)).ToList();
    }

    Task IPersistentApplicationState.RestoreTabsAsync(IPlatformWindow window)
    {
        return window is MauiPlatformWindow mauiWindow
            ? RestoreTabsAsync(mauiWindow.MauiWindow)
            : Task.CompletedTask;
    }

    public void ClearAllPendingRestoreState()
    {
        _persistentWindowStatesPendingTabRestore.Clear();
    }

    #endregion

}
