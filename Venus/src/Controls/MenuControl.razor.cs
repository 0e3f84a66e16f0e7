/*
 * Renders a clickable button area and, while a menu is open, a transparent background overlay plus
 * a menu panel positioned by JavaScript. A left click or right click on the button goes to
 * ShowMenu, which picks the normal or context fragment, records the cursor position, derives
 * z-indexes from FocusManager.DialogCount, raises the callbacks and re-renders. Each render with
 * the menu open then runs OnAfterRenderAsync, which sends the element ids and anchor points to the
 * VenusJS helpers for placement. HideMenu is reached from an overlay click or from Dispose; it
 * queues removal of the menu element, clears the open state and raises the callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus.CommandManager;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls;

public class MenuControl : ComponentBase, IDisposable
{
	[Parameter] public RenderFragment? ButtonFragment { get; set; } = null;
	[Parameter] public RenderFragment? MenuFragment { get; set; } = null;
	[Parameter] public RenderFragment? ContextMenuFragment { get; set; } = null;
	[Parameter] public bool DisableMenu { get; set; } = false;
	[Parameter] public bool IgnoreClick { get; set; } = false;
	[Parameter] public string? Class { get; set; } = null;
	[CascadingParameter(Name = "IsInContentArea")] public bool IsInContentArea { get; set; } = false;

	[Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; } = new();
	[Parameter] public EventCallback<bool> OnMenuOpenedCallback { get; set; } = new();
	[Parameter] public EventCallback<bool> OnMenuClosedCallback { get; set; } = new();

	[Parameter] public AnchorPoint ButtonAnchorPoint { get; set; } = AnchorPoint.BottomLeft;
	[Parameter] public AnchorPoint MenuAnchorPoint { get; set; } = AnchorPoint.TopLeft;
	[Parameter] public string? BackgroundOverlayZIndex { get; set; } = null;
	[Parameter] public int? OffsetX { get; set; } = null;
	[Parameter] public int? OffsetY { get; set; } = null;
	[Parameter] public bool MatchButtonWidth { get; set; } = false;

	[Inject] private FocusManager FocusManager { get; set; } = null!;
	[Inject] private CommandStatusHub CommandStatusHub { get; set; } = null!;
	[Inject] private VenusJS VenusJS { get; set; } = null!;
	/// <summary>
	/// Each instance gets fresh GUID ids so the JS helpers can find this container, button and menu
	/// in the DOM.
	/// </summary>
	private string _containerId = Guid.NewGuid().ToString();
	private string _buttonId = Guid.NewGuid().ToString();
	private string _menuId = Guid.NewGuid().ToString();

	/// <summary>
	/// Depends on IsContextClick, which ShowMenu sets just before reading this; a right click with
	/// ContextMenuFragment null gives false, so no menu opens.
	/// </summary>
	private bool ShouldShowMenu => ((IsContextClick && ContextMenuFragment != null) || (!IsContextClick && MenuFragment != null)) && !DisableMenu;
	private double _cursorPositionX = 0.0;
	private double _cursorPositionY = 0.0;
	/// <summary>
	/// Each open dialog adds 10, so the overlay sits at 45 + offset and the menu at 50 + offset;
	/// two dialogs give 65 and 70.
	/// </summary>
	private int _zIndexOffset = 0;
	public bool IsMenuShowing { get; private set; } = false;
	public bool IsContextClick { get; set; } = false;

	public async Task ShowMenu(MouseEventArgs e = null)
	{
		// Returns before IsContextClick is touched, so an ignored click leaves the last click kind
		// in place.
		if (IgnoreClick)
		{
			return;
		}

		// Button 2 is the right mouse button; a null event, as from a call in code, counts as a
		// normal click with the cursor at 0,0.
		IsContextClick = (e != null && e.Button == 2);
		// A click while the menu is already open does nothing; closing goes through the overlay or
		// HideMenu.
		if (IsMenuShowing || !ShouldShowMenu)
		{
			return;
		}

		_cursorPositionX = (e == null ? 0.0 : e.ClientX);
		_cursorPositionY = (e == null ? 0.0 : e.ClientY);

		IsMenuShowing = true;
		_zIndexOffset = FocusManager.DialogCount * 10;
		// The callbacks are not awaited, so ShowMenu carries on before their handlers finish.
		OnMenuOpenedCallback.InvokeAsync(IsMenuShowing);
		OnMenuToggledCallback.InvokeAsync(IsMenuShowing);
		CommandStatusHub.ResetAsyncStateCaches(null);
		StateHasChanged();
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "id", _containerId);
		__builder.AddAttribute(2, "class", Class + " menu-wrapper relative text-left reset-for-menu block");
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "id", _buttonId);
		// The pointer cursor is left off when only a context menu exists, since a left click then
		// opens nothing.
		__builder.AddAttribute(5, "class", $"{(MenuFragment == null && ContextMenuFragment != null ? "" : "cursor-pointer")} {(DisableMenu ? "disabled" : "")} block transition ease-out duration-150 h-full flex place-items-center");
		__builder.AddAttribute(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowMenu));
		__builder.AddAttribute(7, "oncontextmenu", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowMenu));
		// Clicks stop here so parent elements do not see them, and the browser's own context menu
		// is suppressed.
		Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 8, "onclick", true);
		Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 9, "oncontextmenu", true);
		__builder.AddContent(10, ButtonFragment);
		__builder.CloseElement();
		if (IsMenuShowing)
		{
			__builder.OpenComponent<Venus.Controls.BackgroundOverlayControl>(11);
			__builder.AddComponentParameter(12, "OnClickCallback", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HideMenu)));
			// A BackgroundOverlayZIndex value replaces the whole computed style string, not just
			// the number.
			__builder.AddComponentParameter(13, "ZIndex", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(BackgroundOverlayZIndex ?? $"z-index: {45 + _zIndexOffset};"));
			__builder.AddComponentParameter(14, "IsFullyTransparent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(value: true));
			__builder.AddComponentParameter(15, "PlaceUnderContentRoot", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsInContentArea));
			__builder.CloseComponent();
			__builder.AddMarkupContent(16, "\n\t\t");
			__builder.OpenElement(17, "div");
			__builder.AddAttribute(18, "id", _menuId);
			// The menu starts hidden; placement and showing are left to the JS calls in
			// OnAfterRenderAsync.
			__builder.AddAttribute(19, "class", "absolute transition ease-out duration-300 opacity-0 invisible");
			__builder.AddAttribute(20, "style", "z-index: " + (50 + _zIndexOffset).ToString() + ";");
			// Clicks and key presses inside the menu are kept from reaching the button and outer
			// handlers.
			Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 21, "onclick", true);
			Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 22, "onkeydown", true);
			Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 23, "oncontextmenu", true);
			if (IsContextClick)
			{
				__builder.AddContent(24, ContextMenuFragment);
			}
			else
			{
				__builder.AddContent(25, MenuFragment);
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	public void HideMenu()
	{
		if (!IsMenuShowing)
		{
			return;
		}

		// Removal of the menu element and the refresh of keyboard-selectable elements are queued
		// through VenusJS for the next render, which the StateHasChanged call below triggers.
		VenusJS.QueueActionOnNextRender(async () =>
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("removeElementFromDom",
			[
				_menuId,
			]);
			await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements",
			[
				null,
				true,
			]);
		});
		// The early return above means a second call, or Dispose on a closed menu, raises no
		// callbacks.
		IsMenuShowing = false;
		OnMenuClosedCallback.InvokeAsync(IsMenuShowing);
		OnMenuToggledCallback.InvokeAsync(IsMenuShowing);
		StateHasChanged();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Runs after every render while the menu is open, so placement is redone on each
		// re-render.
		if (IsMenuShowing)
		{
			int? offsetX = OffsetX;
			int? offsetY = OffsetY;
			// A default offset of 4 is used only when button and menu corners sit side by side;
			// for example, button BottomLeft with menu BottomRight gives -4, and the other pairs
			// give 0.
			if (!offsetX.HasValue)
			{
				if ((ButtonAnchorPoint == AnchorPoint.BottomLeft && MenuAnchorPoint == AnchorPoint.BottomRight)
					|| (ButtonAnchorPoint == AnchorPoint.TopLeft && MenuAnchorPoint == AnchorPoint.TopRight))
				{
					offsetX = -4;
				}
				else if ((ButtonAnchorPoint == AnchorPoint.BottomRight && MenuAnchorPoint == AnchorPoint.BottomLeft)
					|| (ButtonAnchorPoint == AnchorPoint.TopRight && MenuAnchorPoint == AnchorPoint.TopLeft))
				{
					offsetX = 4;
				}
				else
				{
					offsetX = 0;
				}
			}
			if (!offsetY.HasValue)
			{
				// Same idea vertically: button BottomLeft with menu TopLeft gives 4, and button
				// TopLeft with menu BottomLeft gives -4.
				if ((ButtonAnchorPoint == AnchorPoint.TopLeft && MenuAnchorPoint == AnchorPoint.BottomLeft)
					|| (ButtonAnchorPoint == AnchorPoint.TopRight && MenuAnchorPoint == AnchorPoint.BottomRight))
				{
					offsetY = -4;
				}
				else if ((ButtonAnchorPoint == AnchorPoint.BottomRight && MenuAnchorPoint == AnchorPoint.TopRight)
					|| (ButtonAnchorPoint == AnchorPoint.BottomLeft && MenuAnchorPoint == AnchorPoint.TopLeft))
				{
					offsetY = 4;
				}
				else
				{
					offsetY = 0;
				}
			}
			// A normal click aligns the menu to the button; a context click places the menu's
			// anchor point at the recorded cursor position.
			if (!IsContextClick)
			{
				VenusJS.VenusUtilsInvokeVoidAsync("alignElementAnchorPoints",
				[
					_buttonId,
					_menuId,
					ButtonAnchorPoint,
					MenuAnchorPoint,
					offsetX,
					offsetY,
					true,
					true
				]);
			}
			else
			{
				VenusJS.VenusUtilsInvokeVoidAsync("placeElementAnchorPoint",
				[
					_menuId,
					MenuAnchorPoint,
					_cursorPositionX,
					_cursorPositionY,
					offsetX,
					offsetY,
					true,
					true
				]);
			}
			if (MatchButtonWidth)
			{
				VenusJS.VenusUtilsInvokeVoidAsync("matchMenuWidthToButton", [_buttonId, _menuId]);
			}
			// These calls are not awaited; only the keyboard-selectable update below is awaited.
			VenusJS.VenusUtilsInvokeVoidAsync("enforceExistenceDependence",
			[
				_containerId,
				_menuId
			]);
			await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements",
			[
				_menuId
			]);
		}
	}

	public void Dispose()
	{
		// Closes an open menu on teardown, so the close callbacks fire and removal of the menu
		// element is queued.
		HideMenu();
	}
}
