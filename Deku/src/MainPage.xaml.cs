/*
 * Hosts the app's BlazorWebView inside a MAUI page and connects it to theming, tab management and
 * native drag-and-drop. The constructor sets the WebView start path, builds a WindowTabManager
 * bound to this page, appends a handler mapping for theme and overscroll setup, and registers the
 * page with the MainPageLocator. Tab activation and navigation both refresh the system bars
 * through the theming service. The drag handlers ask the JS bridge which element lies under the
 * pointer and keep the last target's JSON plus a stable identity key, cleared on leave or after a
 * drop. Static helpers find the MainPage, tab manager, WebView or pool container belonging to a
 * given Window.
 */
using Deku.Controls;
using Keza;
using Deku.Model;
using Deku.Services;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Services;
using Ixlerio.View;
using Keza.View;
using Deku.Pages.BrainView;
using VulcanShared.Control;
using Microsoft.Maui.Controls.Hosting;
using WelreLio.Sys;

namespace Deku;

public partial class MainPage : ContentPage, IMainPage
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.MainPage");
    
    private readonly INativeHandlers _nativeHandlers;
    private readonly DekuContainerLocator _dekuContainerLocator;
    private readonly MainPageLocator _mainPageLocator;
    private readonly VulcanClientInfo _clientInfo;
    private readonly IThemingService _themingService;
    private readonly INativeDragHandler _nativeDragHandler;
    private readonly IDekuBridge _dekuBridge;
    private readonly BrainPageLocator _brainPageLocator;
    private readonly LocatorManager _locatorManager;
    /// <summary>
    /// Created lazily by PlatformWindow, because the page's Window is not set yet while the
    /// constructor runs.
    /// </summary>
    private MauiPlatformWindow? _platformWindow;
    
    public WindowTabManager TabManager;

    public DekuContainerLocator DekuContainerLocator => _dekuContainerLocator;

    public IPlatformWindow PlatformWindow
    {
        get
        {
            // While Window is still null this returns null, even though the property type is not
            // nullable, and a later access tries to wrap it again.
            if (_platformWindow == null && Window != null)
                _platformWindow = new MauiPlatformWindow(Window);
            return _platformWindow;
        }
    }

    IPlatformWindow? IMainPage.Window => PlatformWindow;
    public BrainPage BrainPage { get; set; }
    public INativeDragHandler NativeDragHandler => _nativeDragHandler;
    public event EventHandler? OnWindowActivated;

    // Track current drop target
    private string? _currentDropTargetJson;
    private string? _currentDropTargetIdentity; // For Plex zones, stores just the zone path (not the filter)
    /// <summary>
    /// Starting at MinValue means the first drag-over event always passes the throttle check.
    /// </summary>
    private DateTime _lastDragOverTime = DateTime.MinValue;
    private const int DragOverThrottleMs = 50; // Only query the drop target every 50ms during drag-over

    public MainPage(INativeHandlers nativeHandlers,
        DekuContainerLocator dekuContainerLocator,
        VulcanClientInfo clientInfo,
        MainPageLocator mainPageLocator,
        IThemingService themingService,
        IDekuBridge dekuBridge,
        BrainProvider brainProvider,
        BrainIconManager brainIconManager,
        EventBus eventBus,
        IDependencyResolver dependencyResolver,
        ILocalizer localizer,
        BrainTabEventBus brainTabEventBus,
        DekuStateManager dekuStateManager,
        LocatorManager locatorManager,
        BrainPageLocator brainPageLocator,
        string startPath)
    {
        // Must run first so that blazorWebView and webViewContainer exist before the lines below
        // use them.
        InitializeComponent();

        // Store services
        _nativeHandlers = nativeHandlers;
        _dekuContainerLocator = dekuContainerLocator;
        _clientInfo = clientInfo;
        _mainPageLocator = mainPageLocator;
        _themingService = themingService;
        _dekuBridge = dekuBridge;
        _brainPageLocator = brainPageLocator;
        _locatorManager = locatorManager;

        // The requested start path is not loaded directly; BrainTabHelper turns it into a
        // loading-page URL.
        blazorWebView.StartPath = BrainTabHelper.GetLoadingPageUrl(startPath);
        blazorWebView.UrlLoading += BlazorWebViewOnUrlLoading;
        
        // Initialize WindowTabManager
        var tabManager = new WindowTabManager(
            brainProvider,
            brainIconManager,
            clientInfo,
            eventBus,
            dependencyResolver,
            localizer,
            brainTabEventBus,
            mainPageLocator,
            dekuStateManager,
            _brainPageLocator
        );
        // Besides storing the manager, this calls SetMainPage on it and subscribes
        // HandleTabActivated.
        SetTabManager(tabManager);
        
        // Set up platform-specific WebView options
        SetupCustomPlatformViewOptions();
        
        // Initialize native drag handler
        _nativeDragHandler = new NullNativeDragHandler();

        // Paired with the Remove call in WindowDestroyingHandler.
        _mainPageLocator.Add(this);
        
        // Subscribe to events once when the page loads
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Being async void, any exception from SetSystemBarsAsync here is not caught by this method.
    /// </summary>
    private async void OnLoaded(object? sender, EventArgs e)
    {
        await SetSystemBarsAsync();
    }

    /// <summary>
    /// Get the active BlazorWebView (currently always returns the main one)
    /// </summary>
    public BlazorWebView GetActiveBlazorWebView()
    {
        return blazorWebView;
    }

    private void SetupCustomPlatformViewOptions()
    {
        // The mapper is static, so the appended action runs for BlazorWebView handlers as they are
        // mapped and calls into this page's theming service.
        BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping("CustomBlazorWebViewMapper", (handler, view) =>
        {
            _themingService.SetupAppThemeOptions(handler);
            _themingService.SetupOverscrollBehavior(handler);
        });
    }

    /// <summary>
    /// A null theme is passed straight through to the theming service.
    /// </summary>
    public async Task SetSystemBarsAsync(Theme? theme = null)
    {
        await _themingService.SetSystemBarsAsync(this, theme);
    }

    // Native drag operations - delegate to handler
    public async Task StartNativeFileDragAsync(string filePath, double pointerScreenX, double pointerScreenY)
    {
        // These drag methods only forward to _nativeDragHandler, so their behaviour is whatever
        // that handler implements.
        await _nativeDragHandler.StartFileDragAsync(filePath, pointerScreenX, pointerScreenY);
    }

    public async Task StartNativeFolderDragAsync(string folderPath, double pointerScreenX, double pointerScreenY)
    {
        await _nativeDragHandler.StartFolderDragAsync(folderPath, pointerScreenX, pointerScreenY);
    }

    public async Task StartNativeUrlDragAsync(string url, double pointerScreenX, double pointerScreenY)
    {
        await _nativeDragHandler.StartUrlDragAsync(url, pointerScreenX, pointerScreenY);
    }

    public async Task UpdateDragPointerPositionAsync(double pointerScreenX, double pointerScreenY)
    {
        await _nativeDragHandler.UpdatePointerPositionAsync(pointerScreenX, pointerScreenY);
    }

    public DropOperation GetDefaultDropOperation()
    {
        // Read from user settings on each call, so a changed setting applies to the next drop.
        return _clientInfo.UserSettings.DefaultDropOperation;
    }

    private void BlazorWebViewOnUrlLoading(object? sender, UrlLoadingEventArgs e)
    {
        // Fire-and-forget: each navigation refreshes the system bars without waiting, and failures
        // are not observed here.
        _ = SetSystemBarsAsync();
        
        if (e.Url.Host == "0.0.0.1")
        {
            e.UrlLoadingStrategy = UrlLoadingStrategy.OpenInWebView;
        }
        else
        {
            e.UrlLoadingStrategy = UrlLoadingStrategy.OpenExternally;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Let platform set window properties
        _nativeHandlers.OnMainPageAppearing(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // The returned task is not awaited, and nothing happens when no BrainPage has been set.
        BrainPage?.DisposeAsync();
    }
    
    /// <summary>
    /// Set the tab manager for this window
    /// </summary>
    public void SetTabManager(WindowTabManager tabManager)
    {
        TabManager = tabManager;
        
        // Set this MainPage as the parent for tabs
        tabManager.SetMainPage(this);
        
        // Subscribe to tab events
        tabManager.OnTabActivated += HandleTabActivated;
    }
    
    /// <summary>
    /// Because this is async void, an exception that escaped would not reach the tab manager; only
    /// NullReferenceException is caught, and other exceptions still propagate.
    /// </summary>
    private async void HandleTabActivated(object? sender, System.Guid tabId)
    {
        try
        {
            // Switching the current locators comes first so that the theme read next comes from
            // whichever BrainPage the locator now holds as current; if there is none, the theme is
            // null.
            _locatorManager.SetCurrentByTabId(tabId);

            var theme = _brainPageLocator.Current?.ContentAreaTheme;
            await SetSystemBarsAsync(theme);
        }
        catch (NullReferenceException)
        {
            // This is necessary as this method is async void as a tab callback.
        }
    }
    
    public void SetBrainPage(BrainPage brainPage)
    {
        BrainPage = brainPage;
    }
    
    /// <summary>
    /// Get the WindowTabManager for a specific Window
    /// </summary>
    public static WindowTabManager? TryGetTabManager(Microsoft.Maui.Controls.Window window)
    {
        // Returns null both when the window holds some other page and when its Page is null.
        if (window.Page is not MainPage mainPage)
            return null;
        
        return mainPage.TabManager;
    }
    
    /// <summary>
    /// Get the Window that contains a specific tab
    /// </summary>
    public static Microsoft.Maui.Controls.Window? TryGetWindowForTab(Guid tabId)
    {
        // Scans each open window and each of its tabs, so the cost grows with the total tab count;
        // the first window holding the id wins.
        foreach (var window in Microsoft.Maui.Controls.Application.Current!.Windows)
        {
            if (window.Page is not MainPage mainPage) continue;
            // Comparing with true treats a null TabManager as no match instead of throwing.
            if (mainPage.TabManager?.Tabs.Any(t => t.Id == tabId) == true)
                return window;
        }
        return null;
    }
    
    /// <summary>
    /// Helper to get BlazorWebView for a specific window
    /// </summary>
    public static BlazorWebView? GetBlazorWebView(Microsoft.Maui.Controls.Window window)
    {
        if (window.Page is not MainPage mainPage) return null;
        return mainPage.GetActiveBlazorWebView();
    }
    
    /// <summary>
    /// Get the 1x1 container for this window's WebView pool
    /// </summary>
    public static AbsoluteLayout? GetWebViewPoolContainer(Microsoft.Maui.Controls.Window window)
    {
        if (window.Page is not MainPage mainPage)
            return null;
        
        // The container comes from the XAML markup of this page.
        return mainPage.webViewContainer;
    }

    private void SwipeGestureRecognizer_OnSwipedLeft(object? sender, SwipedEventArgs e)
    {
        // Swiping left moves forward and swiping right moves back, each only when the toolbar
        // reports that step is possible.
        if (_dekuContainerLocator.Current.DekuMainToolbar.CanGoForward)
        {
            _dekuContainerLocator.Current.DekuMainToolbar.GoForward();
        }
    }

    private void SwipeGestureRecognizer_OnSwipedRight(object? sender, SwipedEventArgs e)
    {
        if (_dekuContainerLocator.Current.DekuMainToolbar.CanGoBack)
        {
            _dekuContainerLocator.Current.DekuMainToolbar.GoBack();
        }
    }

    /// <summary>
    /// Maps drop-target JSON to a key that stays the same for the same element. Example: a type of
    /// plex-zone with zone a/b and any filter gives plex-zone:a/b; a type of thought with id 42
    /// gives thought:42; a missing field yields an empty part, e.g. thought:. Null or empty input,
    /// unknown types and unparsable JSON all give null.
    /// </summary>
    private string? GetTargetIdentity(string? targetJson)
    {
        if (string.IsNullOrEmpty(targetJson))
            return null;

        try
        {
            // Parse the JSON to get a stable identity key
            dynamic? target = Newtonsoft.Json.JsonConvert.DeserializeObject(targetJson);
            // A JSON literal null deserializes to null and lands here.
            if (target == null)
                return null;

            // For Plex zones, key by zone path only - filter text changes shouldn't
            // create a new identity because the DOM element is the same
            var type = (string)(target.type?.ToString() ?? "");
            
            if (type == "plex-zone")
            {
                var zone = (string)(target.zone?.ToString() ?? "");
                return $"plex-zone:{zone}";
            }
            
            // For thoughts, use the thought ID
            if (type == "thought")
            {
                var id = (string)(target.id?.ToString() ?? "");
                return $"thought:{id}";
            }
            
            // For content area and upload controls, they're unique by type
            if (type == "content-area")
                return "content-area";
            
            if (type == "upload-control")
                return "upload-control";
            
            // Other types have no stable identity
            return null;
        }
        catch
        {
            // Any failure, including malformed JSON or a non-object value, is reported as having
            // no identity.
            return null;
        }
    }
    #region Native Drag Event Handlers

    private async void OnNativeDragEnter(object? sender, NativeDragEventArgs e)
    {
        try
        {
            logger.Debug($"OnNativeDragEnter called at ({e.ClientX}, {e.ClientY})");
            
            // Query drop target from JS
            var targetJson = await _dekuBridge.GetDropTargetAtPositionAsync(e.ClientX, e.ClientY);
            // Unlike drag-over, entering is not throttled and always replaces both tracked values.
            _currentDropTargetJson = targetJson;
            _currentDropTargetIdentity = GetTargetIdentity(targetJson);
        }
        catch (Exception ex)
        {
            logger.Error($"Error in OnNativeDragEnter: {ex.Message}");
        }
    }

    private async void OnNativeDragOver(object? sender, NativeDragEventArgs e)
    {
        try
        {
            // Throttle DOM queries to reduce lag - only check at most once per DragOverThrottleMs
            var now = DateTime.UtcNow;
            // Example: events at t, t+20 ms and t+55 ms; the t+20 one is skipped because 20 is
            // less than 50, and the t+55 one runs. The timestamp is set before the await, so
            // events arriving during the bridge call are throttled too.
            if ((now - _lastDragOverTime).TotalMilliseconds < DragOverThrottleMs)
                return;
            _lastDragOverTime = now;

            // Query drop target from JS
            var targetJson = await _dekuBridge.GetDropTargetAtPositionAsync(e.ClientX, e.ClientY);
            
            // For Plex zones, we only care about the zone, not the filter text
            var newIdentity = GetTargetIdentity(targetJson);
            // Two targets that both give a null identity count as unchanged, so the stored JSON
            // stays as the earlier one; likewise a filter change in the same Plex zone keeps the
            // older JSON.
            var identityChanged = newIdentity != _currentDropTargetIdentity;
            
            // Only update the tracked target if the drop target identity has changed
            if (identityChanged)
            {
                _currentDropTargetJson = targetJson;
                _currentDropTargetIdentity = newIdentity;
            }
        }
        catch (Exception ex)
        {
            logger.Error($"Error in OnNativeDragOver: {ex.Message}");
        }
    }

    private async void OnNativeDragLeave(object? sender, EventArgs e)
    {
        try
        {
            logger.Debug("Native drag leave");
            
            // Forgets the target so a later drag starts with no stale target.
            _currentDropTargetJson = null;
            _currentDropTargetIdentity = null;
        }
        catch (Exception ex)
        {
            logger.Error($"Error in OnNativeDragLeave: {ex.Message}");
        }
    }

    private async void OnNativeDrop(object? sender, NativeDropEventArgs e)
    {
        try
        {
            // Returning early here leaves the tracked target values as they were.
            if (e.DropData == null || !e.DropData.HasContent)
            {
                logger.Warn("Native drop event with no content");
                return;
            }

            // Query final drop target
            var targetJson = await _dekuBridge.GetDropTargetAtPositionAsync(e.DropData.ClientX, e.DropData.ClientY);
            
            if (string.IsNullOrEmpty(targetJson))
            {
                logger.Warn("No valid drop target found");
                return;
            }

            logger.Info($"Native drop at ({e.DropData.ClientX}, {e.DropData.ClientY}), target: {targetJson}, content: {e.DropData.GetContentSummary()}");

            // Serialize drop data to JSON and call the drop handler
            var dropDataJson = Newtonsoft.Json.JsonConvert.SerializeObject(e.DropData);
            await _dekuBridge.HandleNativeDropAsync(dropDataJson, targetJson);

            // Clear state
            _currentDropTargetJson = null;
            _currentDropTargetIdentity = null;
        }
        catch (Exception ex)
        {
            logger.Error($"Error in OnNativeDrop: {ex.Message}");
        }
    }
    #endregion
    public void HandleWindowActivated()
    {
        // The page is made current before the event fires, so subscribers already see it as the
        // current page.
        _mainPageLocator.SetCurrent(this);
        OnWindowActivated?.Invoke(this, EventArgs.Empty);
    }
    
    private void WindowDestroyingHandler(object? sender, EventArgs e)
    {
        // Undoes the registration made in the constructor so the locator no longer returns this
        // page.
        _mainPageLocator.Remove(this);
        
        // Detach native drag handlers
        _nativeDragHandler.DragEnter -= OnNativeDragEnter;
        _nativeDragHandler.DragOver -= OnNativeDragOver;
        _nativeDragHandler.DragLeave -= OnNativeDragLeave;
        _nativeDragHandler.Drop -= OnNativeDrop;
        
        // Unsubscribe from tab manager events
        if (TabManager != null)
        {
            // Guarded because the field may still be null when no tab manager has been set.
            TabManager.OnTabActivated -= HandleTabActivated;
        }
        
        if (Window != null)
        {
            // Removes this handler from the window so the teardown does not run again on that
            // window.
            Window.Destroying -= WindowDestroyingHandler;
        }
        // The null-forgiving operator asserts the XAML-created WebView still exists at teardown.
        blazorWebView!.UrlLoading -= BlazorWebViewOnUrlLoading;
    }
}
