/*
 * Blazor component that lays a native WebView, through WebEmbed, over a DOM element and keeps the
 * two in step. After the first render it imports a script module and passes it a .NET reference
 * and the component id. The script then calls PositionWebEmbed and UpdateZoomLevel to move the
 * native view. While background overlays are open, the live view is swapped for a captured mirage
 * image drawn as the element's CSS background, with nesting counted in _mirageDepth under a
 * semaphore. Navigations reported by the WebView, and URL changes found by a 500 ms poll of
 * window.location.href, are converted to the shared event types and raised through
 * OnNavigatingEvent and OnNavigatedEvent.
 */
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Services;
using Venus;
using Venus.Model;
using VulcanShared.Model;

namespace Deku.WebEmbed;

public partial class WebEmbedControl : VenusComponentBase, IAsyncDisposable
{
    [Parameter] public string? Classes { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public string? Source { get; set; }

    [Inject] private INativeHandlers NativeHandlers { get; set; } = null!;
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; } = null!;
    [Inject] private BackgroundOverlayEventManager BackgroundOverlayEventManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [CascadingParameter] public AbsoluteLayout? WebEmbedLayout { get; set; }
    [CascadingParameter] public MainPage? MainPage { get; set; }
    /// <summary>
    /// Keys this component's entry in the static mirage cache, forms part of the mirage URL and
    /// identifies it to the script's tracking calls.
    /// </summary>
    private Guid _id = Guid.NewGuid();
    /// <summary>
    /// Incremented on each capture so the image URL changes, for example from
    /// .../browser-mirage/{id}/1 to .../browser-mirage/{id}/2, forcing the new image to be fetched.
    /// </summary>
    private int _mirageRenderCount = 0;
    private WebEmbed? _webEmbed;
    private IJSObjectReference? _webEmbedHelper;
    private string _lastKnownUrl = string.Empty;
    
    private bool _isShowingMirage = false;
    /// <summary>
    /// Number of overlays currently open; only the call that raises it from 0 captures a mirage,
    /// and only the call that brings it back to 0 restores the live view.
    /// </summary>
    private int _mirageDepth = 0;
    /// <summary>
    /// Set once the mirage has been requested for rendering but the native view is still visible;
    /// OnAfterRenderAsync consumes it.
    /// </summary>
    private bool _isHideBrowserPending = false;
    private System.Threading.Timer? _urlMonitorTimer;
    /// <summary>
    /// Unscaled coordinates from the script, kept so a later zoom change can rescale them.
    /// </summary>
    private (double x, double y, double w, double h)? _lastPosition;
    private string MirageStyle => _isShowingMirage
        ? $"background-image: url('{VulcanConfiguration.ResourcePrefix}/browser-mirage/{_id}/{_mirageRenderCount}'); background-size: cover; background-position: center;"
        : string.Empty;

    public EventHandler<VulcanShared.Services.WebNavigatedEventArgs>? OnNavigatedEvent;
    public Func<object, VulcanShared.Services.WebNavigatingEventArgs, Task>? OnNavigatingEvent;
    
    // Properties for renderer to access navigation state
    public bool CanGoBack => _webEmbed != null && _webEmbed.WebView != null && _webEmbed.WebView.CanGoBack;
    public bool CanGoForward => _webEmbed != null && _webEmbed.WebView != null && _webEmbed.WebView.CanGoForward;
    
    /// <summary>
    /// Multiplier applied to script coordinates; it changes only on Windows, in UpdateZoomLevel.
    /// </summary>
    private double _currentZoomLevel = 1.0;
    private bool _isDisposed = false; // Protection against callbacks during disposal
    private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1); // Semaphore for thread synchronization


    /// <summary>
    /// With two overlays opening, the first call captures and sets depth to 1, while the second
    /// only raises depth to 2; the capture runs inside InvokeAsync on the renderer's context.
    /// </summary>
    public async Task ShowMirageAsync()
    {
        await _semaphore.WaitAsync(); // Acquire the semaphore
        try
        {
            if (_mirageDepth == 0)
            {
                await InvokeAsync(async () =>
                {
                    _mirageRenderCount++;
                    await _webEmbed!.SaveMirageAsync(_id);
                    _isShowingMirage = true;
                    // The view is not hidden here but after the render that paints the mirage
                    // background, so the embed area does not go blank in between.
                    _isHideBrowserPending = true;
                    StateHasChanged();
                });
            }
            
            _mirageDepth++;
        }
        finally
        {
            _semaphore.Release(); // Release the semaphore
        }
    }

    /// <summary>
    /// Undoes one ShowMirageAsync: at depth 2 the first call leaves 1 and returns, and the second
    /// reaches 0, shows the view and re-renders without the background.
    /// </summary>
    public async Task HideMirageAsync()
    {
        await _semaphore.WaitAsync(); // Acquire the semaphore
        try
        {
            _mirageDepth--;
            if (_mirageDepth > 0) return;

            _isShowingMirage = false;
            _isHideBrowserPending = false;
            if (!_isDisposed && _webEmbed != null)
            {
                _webEmbed.Show();
            }
            
            // Don't clear mirage immediately - let it update on next render
            if (!_isDisposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        finally
        {
            _semaphore.Release(); // Release the semaphore
        }
    }

    /// <summary>
    /// Subscriptions made here are removed in DisposeAsync.
    /// </summary>
    protected override void Initialize()
    {
        BackgroundOverlayEventManager.OnOverlayShowing += HandleOverlayShowing;
        BackgroundOverlayEventManager.OnOverlayHiding += HandleOverlayHiding;
    }

    private void HandleOverlayShowing(object? sender, EventArgs e)
    {
        // Event handlers return void, so the task is started rather than awaited.
        ShowMirageAsync().EnableExceptionLogging();
    }

    private void HandleOverlayHiding(object? sender, EventArgs e)
    {
        HideMirageAsync().EnableExceptionLogging();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _webEmbedHelper = await JS.InvokeAsync<IJSObjectReference>("import", "/_content/VulcanShared/js/dist/web-embed.js");
            // Without a layout of its own the embed lies over the window's web view, in its container.
            _webEmbed = new WebEmbed(WebEmbedLayout ?? (MainPage?.Window is { } window ? MainPage.GetWebViewPoolContainer(window) : null)!);
            _webEmbed.WebView!.Navigating += OnNavigating;
            _webEmbed.WebView.Navigated += OnNavigated;
            // Handlers are attached before Source is set so the first navigation is reported too.
            _webEmbed.WebView.Source = Source;

            var dotnetHelper = DotNetObjectReference.Create(this);
            await _webEmbedHelper.InvokeVoidAsync("webEmbedHelper.setDotNetHelper", dotnetHelper);
            await _webEmbedHelper.InvokeVoidAsync("webEmbedHelper.startTracking", _id.ToString());   

            // If overlays are already open at first render, depth is synced and the view hidden
            // directly; no mirage is captured, so the area stays empty until the last
            // HideMirageAsync shows the view.
            if(BackgroundOverlayEventManager.OverlayDepth > 0)
            {
                _mirageDepth = BackgroundOverlayEventManager.OverlayDepth;
                _webEmbed.Hide();
            }

            // Start custom event monitoring for same-domain navigation
            StartUrlMonitoring();
        }

        // The flag is cleared before the delay so a render during the wait does not repeat it, and
        // _isShowingMirage is checked afterwards because HideMirageAsync may have ended the mirage
        // meanwhile.
        if (_isHideBrowserPending)
        {
            // Wait one frame
            _isHideBrowserPending = false;
            await Task.Delay(17);
            if (_isShowingMirage)
            {
                _webEmbed!.Hide();
            }
        }
    }

    private void OnNavigated(object? sender, Microsoft.Maui.Controls.WebNavigatedEventArgs e)
    {
        // Keeping _lastKnownUrl current here stops the poller from re-reporting a navigation the
        // WebView already raised.
        _lastKnownUrl = e.Url; // Track the last known URL for manual change detection
        
        var webNavigatedEventArgs = new VulcanShared.Services.WebNavigatedEventArgs(
            ConvertNavigationEvent(e.NavigationEvent),
            e.Url,
            ConvertNavigationResult(e.Result));
            
        OnNavigatedEvent?.Invoke(this, webNavigatedEventArgs);
    }

    /// <summary>
    /// The consumer runs without being awaited, so this handler returns at once and the MAUI event
    /// args are only read.
    /// </summary>
    private void OnNavigating(object? sender, Microsoft.Maui.Controls.WebNavigatingEventArgs e)
    {
        // Handle the navigation filtering asynchronously
        _ = FireNavigatingEventAsync(e);
    }

    private async Task FireNavigatingEventAsync(Microsoft.Maui.Controls.WebNavigatingEventArgs e)
    {
        if (OnNavigatingEvent != null)
        {
            try
            {
                var webNavigatingEventArgs = new VulcanShared.Services.WebNavigatingEventArgs(
                    ConvertNavigationEvent(e.NavigationEvent),
                    e.Url);
                    
                await OnNavigatingEvent.Invoke(this, webNavigatingEventArgs);
            }
            catch (Exception ex)
            {
                // Handle any exceptions from browser navigation filter service
                // This prevents navigation filtering errors from crashing the app
            }
        }
    }

    /// <summary>
    /// Back and Forward both map to BackForward; any other value maps to Other.
    /// </summary>
    private static VulcanShared.Services.WebNavigationEvent ConvertNavigationEvent(Microsoft.Maui.WebNavigationEvent mauiNavigationEvent)
    {
        return mauiNavigationEvent switch
        {
            Microsoft.Maui.WebNavigationEvent.NewPage => VulcanShared.Services.WebNavigationEvent.NewPage,
            Microsoft.Maui.WebNavigationEvent.Back => VulcanShared.Services.WebNavigationEvent.BackForward,
            Microsoft.Maui.WebNavigationEvent.Forward => VulcanShared.Services.WebNavigationEvent.BackForward,
            Microsoft.Maui.WebNavigationEvent.Refresh => VulcanShared.Services.WebNavigationEvent.Refresh,
            _ => VulcanShared.Services.WebNavigationEvent.Other
        };
    }

    /// <summary>
    /// Any unmatched result is treated as Failure.
    /// </summary>
    private static VulcanShared.Services.WebNavigationResult ConvertNavigationResult(Microsoft.Maui.WebNavigationResult mauiResult)
    {
        return mauiResult switch
        {
            Microsoft.Maui.WebNavigationResult.Success => VulcanShared.Services.WebNavigationResult.Success,
            Microsoft.Maui.WebNavigationResult.Cancel => VulcanShared.Services.WebNavigationResult.Cancel,
            Microsoft.Maui.WebNavigationResult.Failure => VulcanShared.Services.WebNavigationResult.Failure,
            Microsoft.Maui.WebNavigationResult.Timeout => VulcanShared.Services.WebNavigationResult.Timeout,
            _ => VulcanShared.Services.WebNavigationResult.Failure
        };
    }

    private void StartUrlMonitoring()
    {
        // The first check runs 500 ms after start, then every 500 ms on a thread-pool thread,
        // until DisposeAsync disposes the timer.
        _urlMonitorTimer = new Timer(TriggerUrlCheck, null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
    }
    
    private void TriggerUrlCheck(object? state)
    {
        if (!_isDisposed)
        {
            // Use InvokeAsync to properly synchronize with Blazor's renderer thread
            InvokeAsync(CheckUrlChangeOnUIThread).ConfigureAwait(false);
        }
    }
    
    private async Task CheckUrlChangeOnUIThread()
    {
        try
        {
            if (_webEmbed?.WebView == null || _isDisposed)
                return;
                
            // Get current URL from WebView
            var currentUrl = await _webEmbed.WebView.EvaluateJavaScriptAsync("window.location.href");
            // Surrounding double quotes are trimmed from the script result, so "x" becomes x; a
            // null result becomes empty.
            currentUrl = currentUrl?.Trim('"') ?? string.Empty;
            
            // An empty current URL changes nothing. If no URL is known yet, the current one is
            // only recorded. If last is A and current is B, B is stored and events are raised for
            // B.
            if (!string.IsNullOrEmpty(currentUrl) && currentUrl != _lastKnownUrl && !string.IsNullOrEmpty(_lastKnownUrl))
            {
                var oldUrl = _lastKnownUrl;
                _lastKnownUrl = currentUrl;
                
                // Fire navigation events for JavaScript-initiated navigation (works for ALL sites)
                await FireJavaScriptNavigationEventsAsync(currentUrl, oldUrl);
            }
            else if (string.IsNullOrEmpty(_lastKnownUrl))
            {
                _lastKnownUrl = currentUrl;
            }
        }
        catch (Exception)
        {
            // Ignore errors during monitoring - component might be disposed
        }
    }
    
    /// <summary>
    /// Both events are built as a successful NewPage navigation; the navigating event is raised
    /// after the URL has already changed.
    /// </summary>
    private async Task FireJavaScriptNavigationEventsAsync(string newUrl, string oldUrl)
    {
        // Navigation events for ALL JavaScript-initiated navigation
        
        try
        {
            // Fire navigating event first (pre-navigation)
            var navigatingArgs = new VulcanShared.Services.WebNavigatingEventArgs(
                VulcanShared.Services.WebNavigationEvent.NewPage,
                newUrl);

            // Fire navigated event (post-navigation) 
            var navigatedArgs = new VulcanShared.Services.WebNavigatedEventArgs(
                VulcanShared.Services.WebNavigationEvent.NewPage,
                newUrl,
                VulcanShared.Services.WebNavigationResult.Success);

            // Navigating handlers finish before the navigated event is raised, so consumers see
            // them in that order.
            if (OnNavigatingEvent != null)
            {
                await OnNavigatingEvent.Invoke(this, navigatingArgs);
            }
            OnNavigatedEvent?.Invoke(this, navigatedArgs);
        }
        catch (Exception ex)
        {
            // Handle any events errors gracefully
        }
    }

    /// <summary>
    /// This and the following navigation calls do nothing before the first render or after
    /// disposal.
    /// </summary>
    public void GoBack()
    {
        if (_webEmbed == null || _webEmbed.WebView == null)
            return;
            
        _webEmbed.WebView.GoBack();
    }

    public void GoForward()
    {
        if (_webEmbed == null || _webEmbed.WebView == null)
            return;
            
        _webEmbed.WebView.GoForward();
    }

    public void Reload()
    {
        if (_webEmbed == null || _webEmbed.WebView == null)
            return;
            
        _webEmbed.WebView.Reload();
    }

    public void Navigate(string url)
    {
        if (_webEmbed == null || _webEmbed.WebView == null)
            return;
            
        _webEmbed.WebView.Source = url;
    }

    /// <summary>
    /// Called by the script with the element's bounds; with x = 100 and zoom 1.25, the native view
    /// is placed at 125.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void PositionWebEmbed(double x, double y, double w, double h)
    {
        if (_isDisposed)
            return;
            
        _lastPosition = (x, y, w, h);
        _webEmbed!.Rect = new Rect(x * _currentZoomLevel, y * _currentZoomLevel, w * _currentZoomLevel, h * _currentZoomLevel);
    }

    /// <summary>
    /// On Windows only, the zoom is divided by the window scaling factor: zoom 1.5 at 150 % gives
    /// 1.0, so x = 100 maps to 100. The last position is then re-applied with the new factor.
    /// </summary>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void UpdateZoomLevel(double zoomLevel)
    {
        if (_isDisposed)
            return;
            
        if (!BackendPlatformInfo.IsWindows)
            return; // Only applies to Windows 

        _currentZoomLevel = zoomLevel;
        var window = MainPage?.Window;
        var windowScalingPercent = NativeHandlers.GetWindowScaling(window);
        var windowScaling = windowScalingPercent / 100.0;
        _currentZoomLevel /= windowScaling;

        // Reapply the last known position with the new zoom level
        if (_lastPosition.HasValue)
        {
            var (x, y, w, h) = _lastPosition.Value;
            _webEmbed!.Rect = new Rect(
                x * _currentZoomLevel,
                y * _currentZoomLevel,
                w * _currentZoomLevel,
                h * _currentZoomLevel
            );
        }
    }

    public async ValueTask DisposeAsync()
    {
        _isDisposed = true; // Set disposal flag to prevent callbacks
        
        BackgroundOverlayEventManager.OnOverlayShowing -= HandleOverlayShowing;
        BackgroundOverlayEventManager.OnOverlayHiding -= HandleOverlayHiding;
        // Stopping the timer prevents new checks; checks already queued exit on _isDisposed.
        _urlMonitorTimer?.DisposeAsync();

        if (_webEmbed?.WebView != null)
        {
            _webEmbed.WebView.Navigated -= OnNavigated;
            _webEmbed.WebView.Navigating -= OnNavigating;
        }
        
        if(_webEmbed is not null)
        {
            // The image is removed from the static cache before the view is disposed, so the cache
            // does not retain it after the component is gone.
            await _webEmbed?.ClearMirageAsync(_id)!;
            _webEmbed?.Dispose();
        }
        
        if(_webEmbedHelper is not null)
        {
            // Uses the same id that was passed to startTracking.
            _webEmbedHelper?.InvokeVoidAsync("webEmbedHelper.stopTracking", _id);
            _webEmbedHelper?.DisposeAsync();
        }
        
    }
}
