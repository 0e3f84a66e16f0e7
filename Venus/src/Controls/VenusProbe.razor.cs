/*
 * Renders nothing. After the first render it registers itself with JS so scripts can call its
 * invokable methods, and it subscribes to the session's IsDarkChanged event. While the session's
 * ProbeState is NotStarted, it collects dark mode, user agent, platform, time zone offset and
 * touch points into VenusSession and starts a resize listener. A disconnect during the probe sets
 * the state back to NotStarted so a later render can retry, and a failure marks it Failed. Cursor
 * tracking calls from JS connect an optional ICursorTracker whose moves are sent back to JS.
 * Disposal sets a flag, unsubscribes and releases the JS reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls;

public class VenusProbe : ComponentBase, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger($"Venus.Controls.VenusProbe");

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; }
    
    [Inject]
    private IServiceProvider ServiceProvider { get; set; }
    
    [Inject] 
    private IJSRuntime JS { get; set; }
    
    [Inject]
    private VenusJS VenusJS { get; set; }
    
    [Inject]
    private VenusSession VenusSession { get; set; }

    /// <summary>
    /// Created on the first render and handed to JS so scripts can call the JSInvokable methods.
    /// DisposeAsync disposes it.
    /// </summary>
    private DotNetObjectReference<VenusProbe>? _objRef;
    /// <summary>
    /// Set first in DisposeAsync so a render completing afterwards does no JS work.
    /// </summary>
    private bool _isDisposed = false;
    
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
    
    /// <summary>
    /// See Venus/wwwroot/js/controls/VenusProbe.js for the JSInterop methods.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }
        try
        {
            // Registration and the event subscription happen only on the first render, so the
            // handler is never added twice.
            if (firstRender)
            {
                _objRef = DotNetObjectReference.Create(this);
                await VenusJS.VenusUtilsInvokeVoidAsync("registerVenusProbeDotNetHandler", _objRef);
                
                VenusSession.IsDarkChanged += OnIsDarkChanged;
            }
            
            // Only run the probe if we haven't already set values.
            // This check is necessary because I am using a hack to avoid FOUC on
            // the Venus index page, by rendering a VenusProbe on the server.
            // The values from the server are used by the
            // client-side rendering, so it prevents re-running the JS info
            // gathering, which is expensive.
            if (VenusSession.ProbeState == ProbeState.NotStarted)
            {
                // Marked Running before the first await, so another render seeing the shared
                // session state won't start a second probe.
                VenusSession.ProbeState = ProbeState.Running;
                try
                {
                    await RunProbeAsync();
                    VenusSession.ProbeState = ProbeState.Completed;
                }
                catch (JSDisconnectedException)
                {
                    // Returning here also skips hiding the hint elements for this render.
                    VenusSession.ProbeState = ProbeState.NotStarted;
                    return;
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to run probe... \ne.Message: {e.Message}\ne.StackTrace: {e.StackTrace}\ne.InnerException: {e.InnerException}");
                    VenusSession.ProbeState = ProbeState.Failed;
                    // The rethrow is swallowed by the outer catch, so a failed probe leaves hint
                    // elements visible for that render.
                    throw;
                }
            }

            // Runs on every render that gets this far, including renders where the probe already
            // completed.
            await VenusJS.VenusUtilsInvokeVoidAsync("hideVisibleHintElements");

        }
        catch (JSDisconnectedException)
        {
            // ignore.
        }
        catch
        {
            // ignore.
        }
    }
    
    private async Task RunProbeAsync()
    {
        logger.Debug("RunProbeAsync starting...");

        // Dark mode is read first. GetIsDarkAsync catches its own errors, so a failure there
        // doesn't stop the rest of the probe.
        await GetIsDarkAsync();
        
        string info = await JS.InvokeAsync<string>("venusProbeGetInfoForVenusSession");
        logger.Debug("RunProbeAsync - `info`: " + info);

        logger.Debug("RunProbeAsync - splitting `info` at newlines...");
        // Four fields are expected in order: user agent, platform, offset in minutes, touch
        // points. For example, "ua\nplat\n-60\n0" gives offset -60 and 0 touch points. A wrong
        // count is only logged, and fewer than four parts makes the indexing below throw into the
        // Failed path.
        string[] infoParts = info.Split('\n');
        logger.Debug("RunProbeAsync - finished splitting `info` at newlines...");
        if (infoParts.Length != 4)
        {
            logger.Error($"RunProbeAsync - `infoParts` length is not 4: {infoParts.Length}");
        }
        
        VenusSession.UserAgent = infoParts[0];
        logger.Debug("RunProbeAsync - `UserAgent`: " + VenusSession.UserAgent);

        VenusSession.Platform = infoParts[1];
        logger.Debug("RunProbeAsync - `Platform`: " + VenusSession.Platform);

        // int.Parse throws on a non-integer field, which also ends in ProbeState.Failed.
        VenusSession.TimeZoneOffsetInMinutes = int.Parse(infoParts[2]);
        logger.Debug($"RunProbeAsync - `TimeZoneOffsetInMinutes`: {VenusSession.TimeZoneOffsetInMinutes}");

        VenusSession.MaxTouchPoints = int.Parse(infoParts[3]);
        logger.Debug($"RunProbeAsync - `MaxTouchPoints`: {VenusSession.MaxTouchPoints}");

        logger.Debug($"RunProbeAsync - starting `venusProbeStartResizeListener`...");
        // `venusProbeStartResizeListener` is a very fast function.
        // Wait for it to return, which happens after DOM ready, so very quick.
        await JS.InvokeVoidAsync("venusProbeStartResizeListener", DotNetObjectReference.Create(VenusSession));
        logger.Debug($"RunProbeAsync - `venusProbeStartResizeListener` attached.");

        logger.Debug("RunProbeAsync - finished successfully.");
    }
    
    /// <summary>
    /// On any failure the error is logged at debug level and IsDark keeps its previous value.
    /// </summary>
    public async Task GetIsDarkAsync()
    {
        logger.Debug("GetIsDarkAsync starting...");
        try
        {
            VenusSession.IsDark = await JS.InvokeAsync<bool>("venusProbeGetIsDark");
            logger.Debug($"GetIsDarkAsync - finished. IsDark: {VenusSession.IsDark}");
        }
        catch (Exception e)
        {
            logger.Debug("GetIsDarkAsync - exception: " + e.Message);
        }
    }

    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public Task RequestCursorTracking()
    {
        // The tracker service is optional. If none is registered, the call does nothing. Each call
        // adds one more subscription to CursorMoved.
        ICursorTracker? tracker = ServiceProvider.GetService<ICursorTracker>();
        if (tracker != null)
        {
            tracker.RequestTracking();
            tracker.OnCursorMove += CursorMoved;
        }
        
        return Task.CompletedTask;
    }
    
    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public Task ReleaseCursorTracking()
    {
        // Removes one subscription added by RequestCursorTracking.
        ICursorTracker? tracker = ServiceProvider.GetService<ICursorTracker>();
        if (tracker != null)
        {
            tracker.ReleaseTracking();
            tracker.OnCursorMove -= CursorMoved;
        }
        
        return Task.CompletedTask;
    }
    
    private void CursorMoved(object? sender, ICursorTracker.MouseMoveEventArgs e)
    {
        // The JS call isn't awaited. Its task is passed to EnableExceptionLogging instead.
        VenusJS.VenusUtilsInvokeVoidAsync("cursorMoved", e.X, e.Y).EnableExceptionLogging();
    }

    /// <summary>
    /// Currently does nothing. The subscription still exists and is removed in DisposeAsync.
    /// </summary>
    private Task OnIsDarkChanged(object? sender, EventArgs e)
    {
        return Task.CompletedTask;
    }
    
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;

        try
        {
            // Tab drag-drop cleanup runs only when IsDeku is true. A disconnect is ignored so the
            // unsubscription and disposal below still run.
            if (BackendPlatformInfo.IsDeku)
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("cleanupTabDragDrop", "tab-bar");
            }
        }
        catch (JSDisconnectedException)
        {
            // ignore
        }
        
        VenusSession.IsDarkChanged -= OnIsDarkChanged;
        _objRef?.Dispose();
    }
}
