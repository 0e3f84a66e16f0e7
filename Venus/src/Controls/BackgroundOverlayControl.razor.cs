/*
 * Renders a full-screen overlay behind popups that forwards left and right clicks to
 * OnClickCallback, fades in after the first render and leaves scroll and focus handling to script.
 * On the first render it notifies BackgroundOverlayEventManager and, when the host registers an
 * ICrossCircuitOverlayService, subscribes to its toolbar-click event so a click elsewhere can
 * dismiss this overlay by Id. DisposeAsync undoes each of these registrations and queues removal
 * of the element when it was relocated.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Sys;
using Venus.Model;
using VulcanShared.Services;

namespace Venus.Controls;

public class BackgroundOverlayControl : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Null when the service is not registered; GetService returns null rather than throwing.
    /// </summary>
    private ICrossCircuitOverlayService _crossCircuitOverlayService;
    /// <summary>
    /// Stops the handler from being subscribed twice and tells DisposeAsync whether to unsubscribe.
    /// </summary>
    private bool _subscribedToService;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", this.Id);
        // Starts invisible at zero opacity; the later class swap lets the opacity transition
        // animate the fade-in.
        __builder.AddAttribute(2, "class", "fixed left-0 top-0 w-full h-full cursor-default select-none transition-opacity ease-out duration-300 " + _visibilityClassString + " " + (IsFullyTransparent ? "bg-transparent dark:bg-transparentdark" : "bg-semitransparent dark:bg-semitransparentdark") + " " + (IsBlurBackgroundEnabled ? "backdrop-blur-sm" : (string) null));
        __builder.AddAttribute(3, "style", this.ZIndexString);
        __builder.AddAttribute<MouseEventArgs>(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(this.OnClick)));
        __builder.AddAttribute<MouseEventArgs>(5, "oncontextmenu", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>((object) this, new System.Action(this.OnClick)));
        // Clicks stop at the overlay, and the browser context menu is suppressed, so a right-click
        // dismisses like a left-click.
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 6, "onclick", true);
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 7, "oncontextmenu", true);
        __builder.CloseElement();
    }
    
    
	[Inject]
	private IServiceProvider ServiceProvider { get; set; }

	[Inject]
	private BackgroundOverlayEventManager BackgroundOverlayEventManager { get; set; }
	
	[Inject]
	private VenusJS VenusJS { get; set; }
	
	[Parameter]
	public EventCallback OnClickCallback { get; set; }
	
	[Parameter]
	public bool DismissOnToolbarClick { get; set; } = true;

	[Parameter]
	public bool IsFullyTransparent { get; set; }
	
	[Parameter]
	public bool IsBlurBackgroundEnabled { get; set; }
	
	/// <summary>
	/// Used as the whole style attribute, so it must be a full declaration such as "z-index: 60;";
	/// null gives z-index 45.
	/// </summary>
	[Parameter]
	public string ZIndex { get; set; }
	
	[Parameter]
	public bool PlaceUnderContentRoot { get; set; }
	
	string _visibilityClassString = "invisible opacity-0";

	/// <summary>
	/// Unique per instance; serves as the DOM id for script calls and as the key reported to the
	/// cross-circuit service.
	/// </summary>
	public string Id = $"backgroundOverlay_{Guid.NewGuid()}";

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// The move runs before the fade-in and the script setup, so they act on the relocated
			// element.
			if (PlaceUnderContentRoot)
			{
				await VenusJS.VenusUtilsInvokeVoidAsync("putElementUnderContentRoot", Id);
			}
			
			// Delayed so the hidden classes render before the visible ones; the callback
			// re-renders through InvokeAsync because it runs outside the component's own event
			// flow.
			Utils.SetOneShotTimer(() =>
			{
				_visibilityClassString = "visible opacity-100";
				InvokeAsync(StateHasChanged);
			}, 5);

			await VenusJS.DomUtilsInvokeVoidAsync("initIgnoreScrollEvents", Id);
			await VenusJS.DomUtilsInvokeVoidAsync("initPreventFocusLoss", Id);
			BackgroundOverlayEventManager.FireOverlayShowing();
			
			// Try to get the service from the container
			_crossCircuitOverlayService = ServiceProvider.GetService<ICrossCircuitOverlayService>();
			if (_crossCircuitOverlayService != null)
			{
				if (!_subscribedToService)
				{
					_crossCircuitOverlayService.OnToolbarOverlayClicked += HandleToolbarOverlayClicked;
					_subscribedToService = true;
				}
				// Notify the service that an overlay is now showing
				_crossCircuitOverlayService.NotifyOverlayShowing(Id, DismissOnToolbarClick);
			}
		}
	}

	string ZIndexString
	{
		get
		{
			if (ZIndex == null)
			{
				return "z-index: 45;";
			}

			return ZIndex;
		}
	}
	
	void OnClick()
	{
		// The callback is not awaited.
		OnClickCallback.InvokeAsync();
	}

	/// <summary>
	/// Returns an already completed task; the DOM removal is queued for the next render rather than
	/// awaited.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		// Unsubscribe from the service if subscribed
		if (_crossCircuitOverlayService != null && _subscribedToService)
		{
			_crossCircuitOverlayService.OnToolbarOverlayClicked -= HandleToolbarOverlayClicked;
			_subscribedToService = false;
		}
		
		// Notify the service that this overlay is being hidden
		_crossCircuitOverlayService?.NotifyOverlayHiding(Id);
		
		BackgroundOverlayEventManager.FireOverlayHiding();
		
		if (PlaceUnderContentRoot)
		{
			// The element was moved by script, so it is also removed by script, keyed by Id.
			VenusJS.QueueActionOnNextRender(async () =>
			{
				await VenusJS.VenusUtilsInvokeVoidAsync("removeElementFromDom", Id);
			});
		}
		
		return ValueTask.CompletedTask;
	}
	
	/// <summary>
	/// Handle toolbar overlay clicks from the cross-circuit service
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="overlayId">The overlay id.</param>
	private void HandleToolbarOverlayClicked(object sender, string overlayId)
	{
		// The service raises the event for every overlay, so each instance filters by its own Id
		// and by DismissOnToolbarClick.
		if (overlayId == Id && DismissOnToolbarClick)
		{
			// Ensure that the overlay click callback is executed on the UI thread
			InvokeAsync(() => OnClickCallback.InvokeAsync());
		}
	}
}
