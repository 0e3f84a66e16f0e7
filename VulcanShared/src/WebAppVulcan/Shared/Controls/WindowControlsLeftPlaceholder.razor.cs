using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using Venus;
using VulcanShared.Services;
using VulcanShared.Controls;

namespace WebAppVulcan.Shared.Controls;

/// <summary>
/// Left end of the title bar. It leaves space for the macOS window buttons, and shows the logo on
/// other platforms and in fullscreen.
/// </summary>
public class WindowControlsLeftPlaceholder : VenusComponentBase, IDisposable
{
	#region Parameters / Injections

	[Inject]
	private IServiceProvider Services { get; set; } = null!;
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

	#endregion

	#region Variables

	private ICircuitContext? _circuitContext;
	private IWindowStateService? _windowStateService;
	private bool _isFullscreen;

	#endregion

	#region UI Rendering

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The spacer is a fixed 62px wide whether or not the three backdrops are drawn.
        if (BackendPlatformInfo.IsDekuMacOs && !IsFullscreen)
        {
	        /*

				In this div, we have 3 empty divs to leave space to show the macOS traffic signal lights.
	         
				Even though the icon shows over the left hand corner, this space helps align everything properly.
	         
				Remember, the left corner also houses the back/forward buttons, which look and behave differently on macOS compared to Windows.
	         
				You can't put anything *on top* of the traffic lights with Electron, so if you want to add something next to the traffic lights,
				you need to make space for it, so clicking does in fact click the things you want.
	         
			*/
            
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "shrink-0 flex flex-row items-center gap-2");
            __builder.AddAttribute(2, "style", "width: 62px; padding-left: 5px;");
            
			if (BackendPlatformInfo.IsElectron)
			{
				__builder.AddMarkupContent(3, "<div class=\"traffic-light-backdrop\"></div>\n            <div class=\"traffic-light-backdrop\"></div>\n            <div class=\"traffic-light-backdrop\"></div>");
			}
            
            __builder.CloseElement();
	        return;
        }
        
        __builder.OpenComponent<WelreLioLogoIcon>(4);
        __builder.AddComponentParameter(5, "Monotone", (object) true);
        __builder.AddComponentParameter(6, "ExtraClasses", (object) "h-8 w-10");
        __builder.CloseComponent();
    }

    #endregion

    #region Properties

    private bool IsFullscreen => _isFullscreen;

    #endregion

    #region Lifecycle

    protected override void Initialize()
    {
	    // GetService returns null for unregistered services. Hosts without window state skip
	    // tracking, and _isFullscreen stays false.
	    _circuitContext = Services.GetService<ICircuitContext>();
	    _windowStateService = Services.GetService<IWindowStateService>();

	    if (_windowStateService == null)
	    {
		    return;
	    }

	    // 0 means no window id. The initial query is skipped, but the subscription still happens
	    // and the handler filters that case out.
	    var windowId = _circuitContext?.WindowId ?? 0;

	    if (windowId > 0)
	    {
		    _isFullscreen = _windowStateService.IsFullscreen(windowId);
	    }

	    _windowStateService.FullscreenChanged += OnFullscreenChanged;
    }

    /// <summary>
    /// Raised for every window; only changes to this circuit's window cause a re-render.
    /// InvokeAsync moves the re-render onto the renderer's context.
    /// </summary>
    private void OnFullscreenChanged(object? sender, int windowId)
    {
	    var currentWindowId = _circuitContext?.WindowId ?? 0;

	    if (currentWindowId <= 0 || windowId != currentWindowId)
	    {
		    return;
	    }

	    _isFullscreen = _windowStateService?.IsFullscreen(windowId) ?? false;
	    InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribe so the service stops holding and calling this component.
    /// </summary>
    public void Dispose()
    {
	    if (_windowStateService != null)
	    {
		    _windowStateService.FullscreenChanged -= OnFullscreenChanged;
	    }
    }

    #endregion
}
