/*
 * Manages the app's top-level windows. It creates windows that host a MainPage, places them on
 * screen and keeps them within the monitors, and closes them for exit or logout. Window bounds are
 * applied immediately when the native handler can do so; otherwise they are stored in
 * _pendingWindowBounds and applied by WindowCreatedHandler once the native window exists. Handlers
 * attached in CreateNewDekuWindow are detached in WindowDestroyingHandler or Dispose. A
 * maintenance mode pauses indexing, syncs, reminders, integrity checks and file events, puts an
 * overlay on every container, and waits for open brain contexts to close before running a task;
 * ExitMaintenanceModeAsync undoes this.
 */
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Search;
using Microsoft.Maui.Graphics;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;
using Deku;
using Deku.Controls;
using Deku.Pages;
using Deku.Services;
using Microsoft.Maui.Dispatching;

namespace Deku;

public class DekuWindowManager : IWindowManager, IDisposable
{
    #region Private Static Fields

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Model.BrainTabManager");
    /// <summary>
    /// Static, so all instances share it. Each entry holds bounds that could not be applied yet,
    /// keyed by window. An entry is added by SetWindowSizeAndPosition and removed in
    /// WindowCreatedHandler.
    /// </summary>
    private static Dictionary<Window, Rect> _pendingWindowBounds = [];

    #endregion

    #region Private Fields

    private readonly INativeHandlers _nativeHandlers;
    private readonly DekuContainerLocator _dekuContainerLocator;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly VulcanClientInfo _clientInfo;
    private readonly MainPageLocator _mainPageLocator;
    private readonly IThemingService _themingService;
    private readonly IDekuBridge _dekuBridge;
    private readonly IClientSyncOrchestrator _syncOrchestrator;
    private readonly ReminderBackgroundService _reminderBackgroundService;
    private readonly IndexIntegrityChecker _indexIntegrityChecker;
    private readonly ISearcher _searcher;
    private readonly BrainDataManager _brainDataManager;
    private readonly ShortUseBrainContextCache _shortUseBrainContextCache;
    private readonly IFileSystemEventProcessor _fileSystemEventProcessor;
    private readonly BrainProvider _brainProvider;
    private readonly BrainIconManager _brainIconManager;
    private readonly IDependencyResolver _dependencyResolver;
    private readonly ILocalizer _localizer;
    private readonly BrainTabEventBus _brainTabEventBus;
    private readonly EventBus _eventBus;
    private readonly DekuStateManager _dekuStateManager;
    private readonly LocatorManager _locatorManager;
    private readonly BrainPageLocator _brainPageLocator;
    /// <summary>
    /// Non-null only while this class has paused the reminder service. ResumeBackgroundServices
    /// restarts reminders only when this field is set.
    /// </summary>
    private CancellationTokenSource? _reminderServiceCancellation;
    /// <summary>
    /// While this handle exists, file system event processing stays paused. Disposing it in
    /// ResumeBackgroundServices resumes processing.
    /// </summary>
    private IDisposable? _fileSystemEventProcessorPauseHandle;
    /// <summary>
    /// This field, _maintenanceProgress and _maintenanceMessage are set by
    /// EnterMaintenanceModeAsync once services are paused, and all three are cleared together by
    /// ExitMaintenanceModeAsync.
    /// </summary>
    private Func<IProgress<double>, Task>? _currentMaintenanceTask;
    private Progress<double>? _maintenanceProgress;
    private string? _maintenanceMessage;

    #endregion

    #region Public Properties

    /// <summary>
    /// Starts as null despite its non-nullable type. It must be assigned before
    /// PersistApplicationState or CloseAllWindowsAndExitAsync is called, or those calls throw a
    /// NullReferenceException.
    /// </summary>
    public PersistentApplicationState PersistentApplicationState { get; set; } = null!;

    /// <summary>
    /// Flag to track when close all windows and exit is in progress.
    /// Used to prevent race conditions with window lifecycle handlers.
    /// </summary>
    public bool IsClosingAllWindows { get; set; } = false;

    /// <summary>
    /// Flag to track when we're in maintenance mode.
    /// During maintenance mode, restoreContext() calls should be blocked to prevent
    /// new operations from starting while we're blocking threads for file operations.
    /// </summary>
    public bool IsInMaintenanceMode { get; private set; } = false;

    #endregion

    #region Constructors

    /// <summary>
    /// Besides storing its dependencies, the constructor hands three delegates to DekuStateManager.
    /// Each delegate reads Application.Current when it is invoked, so the state manager always sees
    /// the windows and tabs that exist at that moment rather than a snapshot.
    /// </summary>
    public DekuWindowManager(
        INativeHandlers nativeHandlers,
        DekuContainerLocator dekuContainerLocator,
        BackendPlatformInfo backendPlatformInfo,
        VulcanClientInfo clientInfo,
        MainPageLocator mainPageLocator,
        IThemingService themingService,
        IClientSyncOrchestrator syncOrchestrator,
        ReminderBackgroundService reminderBackgroundService,
        IndexIntegrityChecker indexIntegrityChecker,
        ISearcher searcher,
        BrainDataManager brainDataManager,
        ShortUseBrainContextCache shortUseBrainContextCache,
        IFileSystemEventProcessor fileSystemEventProcessor,
        BrainPageLocator brainPageLocator,
        IDekuBridge dekuBridge,
        BrainProvider brainProvider,
        BrainIconManager brainIconManager,
        IDependencyResolver dependencyResolver,
        ILocalizer localizer,
        BrainTabEventBus brainTabEventBus,
        EventBus eventBus,
        DekuStateManager dekuStateManager,
        LocatorManager locatorManager)
    {
        _nativeHandlers = nativeHandlers;
        _dekuContainerLocator = dekuContainerLocator;
        _backendPlatformInfo = backendPlatformInfo;
        _clientInfo = clientInfo;
        _mainPageLocator = mainPageLocator;
        _themingService = themingService;
        _dekuBridge = dekuBridge;
        _syncOrchestrator = syncOrchestrator;
        _reminderBackgroundService = reminderBackgroundService;
        _indexIntegrityChecker = indexIntegrityChecker;
        _searcher = searcher;
        _brainDataManager = brainDataManager;
        _shortUseBrainContextCache = shortUseBrainContextCache;
        _fileSystemEventProcessor = fileSystemEventProcessor;
        _brainPageLocator = brainPageLocator;
        _brainProvider = brainProvider;
        _brainIconManager = brainIconManager;
        _dependencyResolver = dependencyResolver;
        _localizer = localizer;
        _brainTabEventBus = brainTabEventBus;
        _eventBus = eventBus;
        _dekuStateManager = dekuStateManager;
        _locatorManager = locatorManager;

        // Wire up centralized state functions
        _dekuStateManager.GetTabsFunc = GetAllTabs;
        _dekuStateManager.GetActiveTabIdFunc = GetActiveTabId;
        _dekuStateManager.GetWindowCountFunc = GetWindowCount;
    }

    #endregion

    #region State Aggregation Methods

    private IReadOnlyList<IBrainTab> GetAllTabs()
    {
        var allTabs = new List<IBrainTab>();
        if (Application.Current == null) return allTabs;

        // Tabs are gathered in window order, then in each window's tab order. Windows whose page
        // is not a MainPage, or whose page has no TabManager yet, add nothing.
        foreach (var window in Application.Current.Windows)
        {
            if (window.Page is MainPage mainPage && mainPage.TabManager != null)
            {
                allTabs.AddRange(mainPage.TabManager.Tabs);
            }
        }
        return allTabs;
    }

    private Guid? GetActiveTabId()
    {
        // Only the last active window is consulted. The result is null if there is no such window,
        // its page is not a MainPage, or the page has no TabManager.
        return (App.LastActiveWindow?.Page as MainPage)?.TabManager?.ActiveTabId;
    }

    private int GetWindowCount()
    {
        // Returns 0 when no Application is running instead of throwing.
        return Application.Current?.Windows.Count ?? 0;
    }

    #endregion

    #region Window Creation Methods

    public void CreateNewWindow(double? x = null, double? y = null, double? width = null, double? height = null, string? startPath = null)
    {
        // Same as CreateNewDekuWindow, but the created Window is not returned.
        CreateNewDekuWindow(x, y, width, height, startPath);
    }

    public Task CreateNewWindowAsync(double? x = null, double? y = null, double? width = null, double? height = null, string? startPath = null, TabState? sourceTabState = null)
    {
        // The returned task is already complete. The window is only queued to open on the main
        // thread, so it may not be open yet when a caller's await finishes.
        CreateNewDekuWindow(x, y, width, height, startPath);
        return Task.CompletedTask;
    }

    public Window CreateNewDekuWindow(double? x = null, double? y = null, double? width = null, double? height = null, string? startPath = null)
    {
        // Every window gets its own MainPage built from the same shared services. startPath is
        // passed through to the page.
        var newWindow = new Window(new MainPage(_nativeHandlers, _dekuContainerLocator, _clientInfo, _mainPageLocator, _themingService, _dekuBridge, _brainProvider, _brainIconManager, _eventBus, _dependencyResolver, _localizer, _brainTabEventBus, _dekuStateManager, _locatorManager, _brainPageLocator, startPath));
        newWindow.Title = Microsoft.Maui.ApplicationModel.AppInfo.Current.Name;
        App.SetMainPageForWindow(newWindow);
        // Bounds are set before the window opens. If the native handler cannot apply them yet,
        // they are stored and applied later by WindowCreatedHandler.
        SetWindowSizeAndPosition(newWindow, x, y, width, height);

        // These four subscriptions are removed in WindowDestroyingHandler and in Dispose. Any
        // change here must be made in both places too.
        newWindow.Created += WindowCreatedHandler;
        newWindow.Activated += App.WindowActivatedHandler;
        newWindow.Stopped += App.WindowStoppedHandler;
        newWindow.Destroying += WindowDestroyingHandler;

        // Minimum sizes are set only on the desktop platform. Other platforms keep the framework
        // defaults.
        if (_backendPlatformInfo.IsDekuDesktop)
        {
            newWindow.MinimumWidth = DekuConstants.MINIMUM_WINDOW_WIDTH;
            newWindow.MinimumHeight = DekuConstants.MINIMUM_WINDOW_HEIGHT;
        }
        _nativeHandlers.RemoveWindowTitleBar(newWindow);
        // Opening is posted to the main thread, so this method returns before the window is shown.
        // Callers therefore receive a Window that is not open yet.
        MainThread.BeginInvokeOnMainThread(() => Application.Current.OpenWindow(newWindow));

        return newWindow;
    }

    public async Task CloseAllWindowsAndExitAsync()
    {
        // Set first, so that lifecycle handlers can tell the windows are closing as part of exit.
        IsClosingAllWindows = true;

        // Save all brain notes before closing
        await _brainPageLocator.SaveAllNotesAsync();

        // Persist state
        PersistentApplicationState.Persist(null, true);
        // Notes are saved and state is persisted and flushed before any window closes. This
        // ordering means all writes finish before the windows and the application are torn down.
        await _dekuStateManager.AppStateSettings.FlushAsync();
        logger.Info(LogMessage.Create("Application state flush complete, terminating..."));

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Windows are copied into a list first, so the loop does not enumerate the collection
            // that CloseWindow changes.
            foreach (var window in Application.Current.Windows.ToList())
                Application.Current.CloseWindow(window);

            Application.Current.Quit();
        });
    }

    public async Task CloseWindowForBrainTabAsync(Guid brainTabId)
    {
        // Finds the window that hosts the tab. If no window hosts it, nothing happens.
        var window = MainPage.TryGetWindowForTab(brainTabId);
        if (window == null)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            Application.Current.CloseWindow(window);
        });
    }

    /// <summary>
    /// Closes all other windows to prepare for logout.
    /// </summary>
    public async Task CloseOtherWindowsAndTabsAsync(int currentWindowId)
    {
        logger.Info(LogMessage.Create("CloseOtherWindowsAndTabsAsync - cleaning up for logout"));

        // Must run on main thread for UI operations
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The window to keep is the one whose page is the locator's current MainPage. If there
            // is no current page, currentWindow is null and the filter below closes every window.
            var currentMainPage = _mainPageLocator.Current;
            var currentWindow = currentMainPage != null
                ? Application.Current.Windows.FirstOrDefault(w => w.Page == currentMainPage)
                : null;

            // First close all other windows
            foreach (var window in Application.Current.Windows.Where(w => w != currentWindow).ToList())
            {
                try
                {
                    logger.Info(LogMessage.Create("Closing window during logout cleanup"));
                    Application.Current.CloseWindow(window);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create(($"Error closing window: {ex.Message}")));
                }
            }

            // Then clean up tabs in the current window, keeping just one tab
            var tabManager = currentMainPage?.TabManager;
            if (tabManager != null)
            {
                // Get all tab IDs except the first (root) tab
                var tabsToRemove = tabManager.Tabs.Skip(1).Select(t => t.Id).ToList();
                foreach (var tabId in tabsToRemove)
                {
                    try
                    {
                        // Tabs are removed one at a time. A failure is logged and the loop moves
                        // on to the next tab.
                        await tabManager.RemoveTabAsync(tabId);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create(($"Error removing tab {tabId}: {ex.Message}")));
                    }
                }
                // The count is the number of tabs attempted, including any whose removal threw.
                logger.Info(LogMessage.Create(($"Removed {tabsToRemove.Count} tabs, keeping 1 tab")));
            }
        });
    }

    public void PersistApplicationState()
    {
        // Uses Persist's default arguments, unlike the exit path, which passes (null, true).
        PersistentApplicationState.Persist();
    }

    private void WindowCreatedHandler(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            // The stored bounds are applied now that the native window exists. The entry is
            // removed whether or not the set succeeds, so stored bounds are tried at most once.
            if (_pendingWindowBounds.ContainsKey(window))
            {
                if (_nativeHandlers.SetWindowBounds(window, _pendingWindowBounds[window].X, _pendingWindowBounds[window].Y, _pendingWindowBounds[window].Width, _pendingWindowBounds[window].Height))
                {
                    EnsureWindowInVisibleBounds(window);
                }
                _pendingWindowBounds.Remove(window);
            }
            // Every newly created window is moved to the front of the z-order, whether or not it
            // had stored bounds.
            App.PutWindowAtFrontOfZOrder(window);
        }
    }

    private void WindowDestroyingHandler(object? sender, EventArgs e)
    {
        // Assumes the sender is always a Window. Detaching the four handlers mirrors the
        // subscriptions in CreateNewDekuWindow.
        var window = (Window)sender!;
        window.Created -= WindowCreatedHandler;
        window.Activated -= App.WindowActivatedHandler;
        window.Stopped -= App.WindowStoppedHandler;
        window.Destroying -= WindowDestroyingHandler;
        App.CleanupWindowMetadata(window);
    }

    /// <summary>
    /// Returns true only when all four values are given and applied immediately. It returns false
    /// both when any value is missing, in which case nothing is stored, and when the bounds are
    /// deferred. Example: (100, 50, 800, 600) with the native set failing stores Rect(100, 50, 800,
    /// 600) and returns false.
    /// </summary>
    public bool SetWindowSizeAndPosition(Window window, double? x, double? y, double? width, double? height)
    {
        if (!x.HasValue || !y.HasValue || !width.HasValue || !height.HasValue)
            return false;

        if (_nativeHandlers.SetWindowBounds(window, x.Value, y.Value, width.Value, height.Value))
        {
            EnsureWindowInVisibleBounds(window);
            return true;
        }

        _pendingWindowBounds[window] = new Rect(x.Value, y.Value, width.Value, height.Value);
        return false;
    }

    public void EnsureWindowInVisibleBounds(Window window)
    {
        // Clamping is done only on Windows; on every other OS this method does nothing.
        if (_backendPlatformInfo.OsType != OsType.Windows)
            return;

        // Sizes below 160 wide or 30 high are reset to the configured minimums before the position
        // is checked.
        if (window.Width < 160)
            window.Width = DekuConstants.MINIMUM_WINDOW_WIDTH;
        if (window.Height < 30)
            window.Height = DekuConstants.MINIMUM_WINDOW_HEIGHT;

        // Last() requires at least one screen entry. The visible area becomes the bounding box of
        // all screens. Example: screens spanning 0 to 1920 and 1920 to 3840 horizontally, both 0
        // to 1080 high, give an area of 0 to 3840 by 0 to 1080. With screens of different heights,
        // this box can include space that no screen covers.
        var allScreenBounds = _nativeHandlers.GetScreenBounds(true);
        var visibleArea = allScreenBounds.Last();

        foreach (var screenBound in allScreenBounds)
        {
            if (screenBound.Left < visibleArea.Left)
                visibleArea.Left = screenBound.Left;

            if (screenBound.Top < visibleArea.Top)
                visibleArea.Top = screenBound.Top;

            if (screenBound.Right > visibleArea.Right)
                visibleArea.Right = screenBound.Right;

            if (screenBound.Bottom > visibleArea.Bottom)
                visibleArea.Bottom = screenBound.Bottom;
        }

        // If the native bounds cannot be read, the window is left as it is.
        if (!_nativeHandlers.GetWindowBounds(window, out var x, out var y, out var width, out var height))
            return;

        var changed = false;
        if (x < visibleArea.Left)
        {
            x = visibleArea.Left;
            changed = true;
        }
        // The right-edge check runs after the left-edge one. When a window is wider than the area,
        // this check sets the final x. Example: right edge 1920, width 800, x 1500 gives x = 1120.
        if (x + window.Width > visibleArea.Right)
        {
            x = visibleArea.Right - window.Width;
            changed = true;
        }

        if (y < visibleArea.Top)
        {
            y = visibleArea.Top;
            changed = true;
        }
        // The bottom check likewise runs after the top check and takes precedence over it when
        // both apply.
        if (y + window.Height > visibleArea.Bottom)
        {
            y = visibleArea.Bottom - window.Height;
            changed = true;
        }

        if (changed)
        {
            // The native handler is called only when a coordinate moved. The width and height read
            // from the native bounds are passed back unchanged.
            _nativeHandlers.SetWindowBounds(window, x, y, width, height);
        }

        // Size is checked only after the position has been clamped.
        EnsureWindowFitsInScreen(window, visibleArea);
    }

    /// <summary>
    /// Shrinks the window's width and height to the span of the given area. The position is left
    /// unchanged.
    /// </summary>
    private void EnsureWindowFitsInScreen(Window window, ScreenBounds screenBounds)
    {
        if (!_nativeHandlers.GetWindowBounds(window, out var x, out var y, out var width, out var height))
            return;

        bool changed = false;
        if (width > screenBounds.Right - screenBounds.Left)
        {
            width = screenBounds.Right - screenBounds.Left;
            changed = true;
        }
        if (window.Height > screenBounds.Bottom - screenBounds.Top)
        {
            height = screenBounds.Bottom - screenBounds.Top;
            changed = true;
        }

        if (changed)
        {
            _nativeHandlers.SetWindowBounds(window, x, y, width, height);
        }
    }

    #endregion

    #region Maintenance Mode Methods

    /// <summary>
    /// Returns false without changing anything if maintenance mode is already on, and returns false
    /// with an alert if pausing services fails. If brain contexts are still open, it exits the
    /// mode, resumes services, shows an alert and returns false. On true the mode stays on, so the
    /// caller must later call ExitMaintenanceModeAsync.
    /// </summary>
    public async Task<bool> EnterMaintenanceModeAsync(string message, Func<IProgress<double>, Task>? maintenanceTask, object? currentWindow = null)
    {
        if (IsInMaintenanceMode)
        {
            return false;
        }

        // Pause background services and syncs to prevent mid-maintenance activity
        logger.Info(LogMessage.Create("Pausing background services and syncs for maintenance mode"));
        var servicesPaused = await PauseBackgroundServicesAsync();
        if (!servicesPaused)
        {
            logger.Error(LogMessage.Create("Failed to pause services - maintenance mode aborted"));
            await ShowMaintenanceFailureAlertAsync();
            return false;
        }

        // The flag is set before the brain-context wait, because the abort path relies on
        // ExitMaintenanceModeAsync, which does nothing unless the flag is already true.
        IsInMaintenanceMode = true;
        _maintenanceMessage = message;
        _currentMaintenanceTask = maintenanceTask;
        // One progress object is shared by every overlay and by the maintenance task. Progress<T>
        // captures the SynchronizationContext of the thread that creates it and posts its reports
        // there.
        _maintenanceProgress = new Progress<double>();

        // Show maintenance overlay on ALL containers so every window fades/locks
        var allContainers = _dekuContainerLocator.AllContainers;
        // Null containers are skipped. Containers are entered one after another, each awaited in
        // turn.
        foreach (var container in allContainers)
        {
            if (container != null)
                await container.EnterMaintenanceMode(message, _maintenanceProgress);
        }

        // Loop while waiting for BrainContext threads to be exited
        var waitCount = 0;
        const int maxWaitCount = 10;
        // Polls at most 10 times, 100 ms apart, so about one second in total. The short-use
        // context cache is flushed on every pass while the count is checked.
        while (_brainDataManager.BrainContextCount > 0 && waitCount < maxWaitCount)
        {
            _shortUseBrainContextCache.FlushCache();
            await Task.Delay(100);
            waitCount++;
        }

        // Abort if any brain context is still in use
        if (_brainDataManager.BrainContextCount > 0)
        {
            logger.Error(LogMessage.Create($"BrainContexts are still in use. Aborting. Count: {_brainDataManager.BrainContextCount}. Maintenance mode aborted"));
            await ExitMaintenanceModeAsync();
            await ShowMaintenanceFailureAlertAsync();
            return false;
        }

        // Execute the maintenance task if provided
        if (maintenanceTask != null)
        {
            // The task runs on a thread-pool thread. If it throws, the exception reaches the
            // caller through the await and maintenance mode stays on.
            await Task.Run(() => maintenanceTask(_maintenanceProgress));
        }

        return true;
    }

    /// <summary>
    /// Shows the completion message on every container. It does not leave maintenance mode.
    /// </summary>
    public async Task ShowMaintenanceCompleteAsync(string message)
    {
        var allContainers = _dekuContainerLocator.AllContainers;
        foreach (var container in allContainers)
        {
            if (container != null)
                await container.ShowMaintenanceComplete(message);
        }
    }

    public async Task ExitMaintenanceModeAsync()
    {
        // Does nothing when maintenance mode is off, so repeated calls have no effect.
        if (!IsInMaintenanceMode)
            return;

        // Hide maintenance overlay on ALL containers
        var allContainers = _dekuContainerLocator.AllContainers;
        foreach (var container in allContainers)
        {
            if (container != null)
                await container.ExitMaintenanceMode();
        }

        // Resume background services and syncs
        logger.Info(LogMessage.Create("Resuming background services and syncs after maintenance mode"));
        // Overlays are removed before services resume. The state fields are cleared last.
        ResumeBackgroundServices();

        IsInMaintenanceMode = false;
        _maintenanceMessage = null;
        _currentMaintenanceTask = null;
        _maintenanceProgress = null;
    }

    private async Task ShowMaintenanceFailureAlertAsync()
    {
        // The alert appears only in the current container and is dispatched to the UI thread. If
        // there is no current container, the failure is only logged.
        var currentContainer = _dekuContainerLocator.Current;
        if (currentContainer != null)
        {
            await Application.Current!.Dispatcher.DispatchAsync(() =>
            {
                currentContainer.DisplayVenusSessionAlert(
                    Localization.GetText("Maintenance.FailedMessage"),
                    Localization.GetText("Maintenance.FailedTitle"));
            });
        }
        else
        {
            logger.Error(LogMessage.Create("No DekuContainer available to show maintenance failure alert"));
        }
    }

    /// <summary>
    /// Pauses services in a fixed order: indexing, then syncs, then reminders, the integrity
    /// checker and file events. Only the indexing and sync steps can return false; the later steps
    /// have no failure path.
    /// </summary>
    private async Task<bool> PauseBackgroundServicesAsync()
    {
        if (_searcher != null)
        {
            if (await _searcher.IsAnyBrainIndexingAsync())
            {
                var brainsStoppedForMaintenance = await _searcher.GetBrainsBeingIndexedAsync();
                logger.Info(LogMessage.Create($"Stopping indexing for {brainsStoppedForMaintenance.Count} brains before maintenance"));
                await _searcher.StopAllIndexingAsync();

                if (brainsStoppedForMaintenance.Count > 0)
                {
                    logger.Info(LogMessage.Create($"Stopped indexing of these {brainsStoppedForMaintenance.Count} brains: {string.Join(", ", brainsStoppedForMaintenance)}"));
                    brainsStoppedForMaintenance.Clear();
                }

                var waitCount = 0;
                // Waits for indexing to stop, polling at most 20 times, 500 ms apart, so about 10
                // seconds. If indexing is still running after that, the pause fails before any
                // sync is touched.
                while (await _searcher.IsAnyBrainIndexingAsync() && waitCount < 20)
                {
                    await Task.Delay(500);
                    waitCount++;
                }
                if (await _searcher.IsAnyBrainIndexingAsync())
                {
                    logger.Error(LogMessage.Create("Failed to stop all brain indexing"));
                    return false;
                }
            }
        }

        logger.Info(LogMessage.Create("Cancelling all running syncs"));
        // If syncs cannot be cancelled, sync requests are re-enabled straight away so that a
        // failed pause does not leave syncing blocked.
        var cancelSuccess = await _syncOrchestrator.EnterMaintenanceModeAsync();
        if (!cancelSuccess)
        {
            logger.Error(LogMessage.Create("Failed to cancel all syncs"));
            _syncOrchestrator.ExitMaintenanceMode();
            return false;
        }

        if (_reminderBackgroundService != null)
        {
            // The reminder service is disposed here and restarted with Start in
            // ResumeBackgroundServices. The new token source records that this pause happened.
            _reminderServiceCancellation = new CancellationTokenSource();
            _reminderBackgroundService.Dispose();
            logger.Info(LogMessage.Create("ReminderBackgroundService paused"));
        }

        if (_indexIntegrityChecker != null)
        {
            _indexIntegrityChecker.Stop();
            logger.Info(LogMessage.Create("IndexIntegrityChecker stopped"));
        }

        if (_fileSystemEventProcessor != null)
        {
            // Processing stays paused until this handle is disposed.
            _fileSystemEventProcessorPauseHandle = _fileSystemEventProcessor.GetPauseHandle();
            logger.Info(LogMessage.Create("File system event processing paused"));
        }

        return true;
    }

    /// <summary>
    /// Reverses the pause: sync requests first, then reminders, but only if this class paused them,
    /// then the integrity checker. File events resume only while a pause handle is held.
    /// </summary>
    private void ResumeBackgroundServices()
    {
        logger.Info(LogMessage.Create("Re-enabling sync requests"));
        _syncOrchestrator.ExitMaintenanceMode();

        if (_reminderBackgroundService != null && _reminderServiceCancellation != null)
        {
            _reminderServiceCancellation.Dispose();
            _reminderServiceCancellation = null;
            _reminderBackgroundService.Start();
            logger.Info(LogMessage.Create("ReminderBackgroundService resumed"));
        }

        if (_indexIntegrityChecker != null)
        {
            // Resume is called whenever an integrity checker exists, whether or not the pause
            // reached the point of stopping it.
            _indexIntegrityChecker.Resume();
            logger.Info(LogMessage.Create("IndexIntegrityChecker resumed"));
        }

        // Resume file system event processing
        if (_fileSystemEventProcessorPauseHandle != null)
        {
            _fileSystemEventProcessorPauseHandle.Dispose();
            _fileSystemEventProcessorPauseHandle = null;
            logger.Info(LogMessage.Create("File system event processing resumed"));
        }
    }


    /// <summary>
    /// Cleanup and unsubscribe from events
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe all window event handlers to prevent memory leaks
        if (Application.Current != null)
        {
            // Detaches the same four handlers from every window that is open when Dispose runs.
            // Windows that have already closed were detached by WindowDestroyingHandler.
            foreach (var window in Application.Current.Windows)
            {
                window.Created -= WindowCreatedHandler;
                window.Activated -= App.WindowActivatedHandler;
                window.Stopped -= App.WindowStoppedHandler;
                window.Destroying -= WindowDestroyingHandler;
            }
        }
    }

    #endregion
}
