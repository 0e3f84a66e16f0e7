/*
 * Fills the right end of a title bar according to platform. On Windows it reserves a fixed-width
 * empty strip. On Linux it draws minimize, maximize/restore and close buttons. On any other
 * platform it renders nothing. The buttons forward to IWindowControlActionService with the window
 * id from the circuit context. Maximize state is read once at initialization and then kept current
 * through MaximizeChanged, filtered to this window and pushed to the renderer. Both services are
 * resolved as optional; when the action service is absent, every button handler returns without
 * acting. Dispose removes the event subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using Venus;
using VulcanShared.Services;

namespace WebAppVulcan.Shared.Controls;

public class WindowControlsRightPlaceholder : VenusComponentBase, IDisposable
{
	#region Parameters / Injections

	[Inject]
	private IServiceProvider Services { get; set; } = null!;
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

	#endregion

	#region Variables

	private ICircuitContext? _circuitContext;
	/// <summary>
	/// Null when no implementation is registered; every handler checks for this before use.
	/// </summary>
	private IWindowControlActionService? _windowControlActionService;

	/// <summary>
	/// Drives the middle button's title and icon.
	/// </summary>
	private bool _isMaximized;

	#endregion

	#region UI Rendering

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (BackendPlatformInfo.IsDekuWindows)
        {
            // Reserves 136px of width with no interactive content; the return skips the Linux
            // branch.
            __builder.AddMarkupContent(0, "<div class=\"shrink-0 bg-vapp-surface-1 w-[136px] h-full mb-[1px]\"></div>");
            return;
        }
        // A platform that is neither Windows nor Linux falls through and renders nothing.
        if (BackendPlatformInfo.IsDekuLinux)
        {
	        __builder.OpenElement(1, "div");
	        __builder.AddAttribute(2, "class", "title-bar-widget shrink-0 flex flex-row items-center h-full");
	        __builder.OpenElement(3, "button");
	        __builder.AddAttribute(4, "type", "button");
	        __builder.AddAttribute(5, "class", "linux-window-control");
	        __builder.AddAttribute(6, "title", "Minimize");
	        // The callback is created with this component as receiver, so Blazor re-renders it
	        // after the handler's task completes.
	        __builder.AddAttribute<MouseEventArgs>(7, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new Func<Task>(OnMinimizeAsync)));
	        __builder.AddMarkupContent(8, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"0\" y=\"4.5\" width=\"10\" height=\"1\" fill=\"currentColor\"></rect></svg>");
	        __builder.CloseElement();
	        __builder.AddMarkupContent(9, "\n        ");
	        __builder.OpenElement(10, "button");
	        __builder.AddAttribute(11, "type", "button");
	        __builder.AddAttribute(12, "class", "linux-window-control");
	        __builder.AddAttribute(13, "title", this._isMaximized ? "Restore" : "Maximize");
	        __builder.AddAttribute<MouseEventArgs>(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new Func<Task>(OnToggleMaximizeAsync)));

	        // Restore draws two offset squares; maximize draws a single square.
	        if (_isMaximized)
	        {
		        // The front square is filled with the control background, falling back to a fixed
		        // color, so it hides the lines of the square behind it.
		        __builder.AddMarkupContent(15, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" stroke=\"currentColor\"><rect x=\"2.5\" y=\"0.5\" width=\"7\" height=\"7\"></rect>\n                    <rect x=\"0.5\" y=\"2.5\" width=\"7\" height=\"7\" fill=\"var(--linux-window-control-bg, #05080e)\"></rect></svg>");
	        }
	        else
	        {
		        __builder.AddMarkupContent(16, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" stroke=\"currentColor\"><rect x=\"0.5\" y=\"0.5\" width=\"9\" height=\"9\"></rect></svg>");
	        }

	        __builder.CloseElement();
	        __builder.AddMarkupContent(17, "\n        ");
	        __builder.OpenElement(18, "button");
	        __builder.AddAttribute(19, "type", "button");
	        __builder.AddAttribute(20, "class", "linux-window-control linux-window-control-close");
	        __builder.AddAttribute(21, "title", "Close");
	        __builder.AddAttribute<MouseEventArgs>(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(OnCloseAsync)));
	        __builder.AddMarkupContent(23, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" stroke=\"currentColor\"><line x1=\"0.5\" y1=\"0.5\" x2=\"9.5\" y2=\"9.5\"></line>\n                <line x1=\"9.5\" y1=\"0.5\" x2=\"0.5\" y2=\"9.5\"></line></svg>");
	        __builder.CloseElement();
	        __builder.CloseElement();
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// 0 when no circuit context is available; that 0 is passed to the service as is.
    /// </summary>
    private int WindowId => _circuitContext?.WindowId ?? 0;

    #endregion

    #region Lifecycle

    protected override void Initialize()
    {
	    _circuitContext = Services.GetService<ICircuitContext>();
	    _windowControlActionService = Services.GetService<IWindowControlActionService>();

	    // Only Linux with a service subscribes. Dispose is still harmless elsewhere, because
	    // removing a handler that was never added is a no-op in C#.
	    if (!BackendPlatformInfo.IsDekuLinux || _windowControlActionService == null)
	    {
		    return;
	    }

	    var windowId = WindowId;
	    // The current state is read before subscribing, so the first render already shows the
	    // right icon.
	    _isMaximized = _windowControlActionService.IsMaximized(windowId);
	    _windowControlActionService.MaximizeChanged += OnMaximizeChanged;
    }

    private void OnMaximizeChanged(object? sender, int windowId)
    {
	    // The event reports changes for any window. For example, an event for window 3 is ignored
	    // when this component belongs to window 2.
	    if (windowId != WindowId)
	    {
		    return;
	    }

	    // Re-queries the service instead of flipping the flag, so the button matches the real
	    // state; without a service it falls back to false.
	    _isMaximized = _windowControlActionService?.IsMaximized(WindowId) ?? false;
	    // The event may arrive outside the renderer's context, so the re-render is marshalled
	    // through InvokeAsync.
	    InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribing stops the service from calling into this component after it is removed.
    /// </summary>
    public void Dispose()
    {
	    if (_windowControlActionService != null)
	    {
		    _windowControlActionService.MaximizeChanged -= OnMaximizeChanged;
	    }
    }

    private async Task OnMinimizeAsync()
    {
	    if (_windowControlActionService == null)
	    {
		    return;
	    }

	    await _windowControlActionService.MinimizeAsync(WindowId);
    }

    /// <summary>
    /// The new state is not set here; it comes back through MaximizeChanged once the service
    /// reports it.
    /// </summary>
    private async Task OnToggleMaximizeAsync()
    {
	    if (_windowControlActionService == null)
	    {
		    return;
	    }

	    await _windowControlActionService.ToggleMaximizeAsync(WindowId);
    }

    private async Task OnCloseAsync()
    {
	    if (_windowControlActionService == null)
	    {
		    return;
	    }

	    await _windowControlActionService.CloseAsync(WindowId);
    }

    #endregion
}
