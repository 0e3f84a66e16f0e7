/*
 * Renders the compact top bar for a brain page. Phone users get a drawer button, a search pill and
 * the right-drawer button; everyone else gets a wider layout with a search field, a pins button
 * and a window-controls placeholder. Each clickable element either calls HandleMenuItemClicked or
 * opens a drawer on the current PageContainer. On Deku Windows, after the first render, script
 * code watches the elements marked "title-bar-widget" and reports their rectangles back through
 * TitleBarWidgetRectsChanged, which forwards them with the tab id to DekuBridge. Initialize
 * subscribes to two events that trigger re-rendering, and Dispose unsubscribes them and queues the
 * monitor teardown.
 */
using WebAppVulcan.Shared.Controls;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Reflection;
using WelreLio.Client;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Core;
using Venus;
using WelreLio.Sys;

#nullable enable

namespace VulcanShared.Controls.Toolbars;

public class BrainToolbarCompact : VenusComponentBase, IDisposable
{
	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; } = null!;

    [Parameter]
    public RenderFragment? CustomRenderFragment { get; set; }

	[Inject]
	private TabState TabState { get; set; } = null!;

	[Inject]
	private IDekuBridge DekuBridge { get; set; } = null!;

	[Inject]
	private VenusJS VenusJS { get; set; } = null!;

	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

	[Inject]
	private VenusSession VenusSession { get; set; } = null!;

	[Inject]
	private CoreConfiguration CoreConfiguration { get; set; } = null!;

	[Inject]
	private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

	[Inject]
	private VulcanInteractionManager InteractionManager { get; set; } = null!;

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; } = null!;

	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private PageContainerLocator PageContainerLocator { get; set; } = null!;

	/// <summary>
	/// Looked up on each access, so it follows whatever container the locator holds at that moment
	/// and may be null.
	/// </summary>
	private Pages.PageContainer? PageContainer =>
		PageContainerLocator.Current;

	/// <summary>
	/// Serves both as display text and as the key HandleMenuItemClicked compares against, so the
	/// label and the dispatch use the same localized value.
	/// </summary>
	private string SearchOrCreateString => Localizer["SearchInput.SearchOrCreate"];
	private string PinsString => Localizer["BrainToolbar.Pins"];

	private bool IsDekuWindows => BackendPlatformInfo.IsDekuWindows;

	/// <summary>
	/// Only consulted on Deku Windows: when the TallTitleBar user setting is on the bar is 48px,
	/// otherwise 32px.
	/// </summary>
	private string WindowsToolbarHeightClass =>
		IsDekuWindows && ClientInfo.UserSettings.TallTitleBar
			? "h-[48px]"
			: "h-[32px]";

	/// <summary>
	/// Every other platform uses orientation-based heights: h-12 in portrait and h-10 in landscape.
	/// </summary>
	private string HeightClass => IsDekuWindows
		? WindowsToolbarHeightClass
		: "portrait:h-12 landscape:h-10";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Only the Center slot is filled, so the template receives no left or right content from
		// this component.
		builder.OpenComponent<Venus.Controls.Toolbar.TopToolbarTemplate>(0);
		builder.AddComponentParameter(1, "AdjustForSideBar", false);
		builder.AddComponentParameter(2, "PaddingClass", "px-1 md:px-3");
		builder.AddComponentParameter(3, "HeightClass", HeightClass);
		builder.AddComponentParameter(4, "BorderAttributes", "");
		builder.AddComponentParameter(5, "BackgroundAttributes", "bg-vapp-surface-2");
		builder.AddAttribute(6, "Center", (RenderFragment)BuildCenter);
		builder.CloseComponent();
	}

	/// <summary>
	/// The phone and non-phone branches use separate sequence-number ranges (7–28 and 29–66).
	/// Blazor diffs by sequence number, so reusing numbers across the branches would make it match
	/// unrelated frames when the branch flips.
	/// </summary>
	private void BuildCenter(RenderTreeBuilder builder)
	{
		// The phone layout returns early, so none of the desktop elements are emitted, including
		// the "title-bar-widget" markers that the size monitor looks for.
		if (VenusSession.IsPhoneUser)
		{
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "flex items-center justify-between gap-4 h-full");

			builder.OpenComponent<Venus.Controls.CompactButton>(9);
			builder.AddComponentParameter(10, "FAIcon", "bars");
			builder.AddComponentParameter(11, "Label", Localizer["BrainToolbar.ShowDrawer"]);
			builder.AddComponentParameter(12, "TextSize", "xl");
			builder.AddComponentParameter(13, "ShowOutline", false);
			builder.AddComponentParameter(14, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			builder.AddComponentParameter(15, "OnClickCallback", EventCallback.Factory.Create(this, () =>
			{
				// The null-conditional call means the click does nothing when no page container is
				// registered.
				PageContainerLocator.Current?.ShowLeftDrawer(null);
				return Task.CompletedTask;
			}));
			builder.CloseComponent();

			builder.OpenElement(17, "div");
			builder.AddAttribute(18, "class", "flex items-center justify-center flex-grow relative h-8 bg-vapp-elevated-1 rounded-full");
			// The whole pill acts as a button and takes no text; clicking it opens the
			// search-or-create top drawer.
			builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleMenuItemClicked(SearchOrCreateString)));
			builder.AddAttribute(20, "tabindex", "-1");
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "flex items-center justify-center gap-1");
			builder.AddMarkupContent(23, "<i class=\"fa-solid fa-magnifying-glass text-vapp-text-dim\"></i>");
			builder.OpenElement(24, "span");
			builder.AddAttribute(25, "class", "text-vapp-text-dim");
			builder.AddContent(26, SearchOrCreateString);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenComponent<RightDrawerButton>(28);
			builder.CloseComponent();

			builder.CloseElement();
			return;
		}

		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "flex place-items-center h-full");

		builder.OpenComponent<Venus.Controls.CompactButton>(31);
		// The "title-bar-widget" class marks this button, the search wrapper and the pins button
		// as the elements whose rectangles are reported from OnAfterRenderAsync.
		builder.AddComponentParameter(32, "Class", "title-bar-widget");
		builder.AddComponentParameter(33, "FAIcon", "bars");
		builder.AddComponentParameter(34, "Label", Localizer["BrainToolbar.ShowDrawer"]);
		builder.AddComponentParameter(35, "TextSize", "xl");
		builder.AddComponentParameter(36, "ShowOutline", false);
		builder.AddComponentParameter(37, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
		builder.AddComponentParameter(38, "OnClickCallback", EventCallback.Factory.Create(this, () =>
		{
			PageContainerLocator.Current?.ShowLeftDrawer(null);
			return Task.CompletedTask;
		}));
		builder.CloseComponent();

		builder.AddMarkupContent(39, "<div class=\"flex-1\"></div>");

		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "w-[9rem]");
		builder.OpenElement(42, "div");
		builder.AddAttribute(43, "class", "title-bar-widget flex place-items-center relative border border-vapp-border-subtle rounded-lg overflow-hidden cursor-text");
		// Readonly with tabindex -1, so the field never takes typed input; both focus and click
		// open the search-or-create drawer.
		builder.OpenElement(44, "input");
		builder.AddAttribute(45, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
		builder.AddAttribute(46, "class", "shadow-sm bg-vapp-elevated-1 block w-full text-base border-transparent focus:ring-transparent focus:border-transparent py-0 flex-grow placeholder:text-vapp-text-muted");
		builder.AddAttribute(47, "type", "text");
		builder.AddAttribute(48, "placeholder", SearchOrCreateString);
		builder.AddAttribute(49, "readonly");
		builder.AddAttribute(50, "tabindex", "-1");
		builder.AddAttribute(51, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => HandleMenuItemClicked(SearchOrCreateString)));
		builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleMenuItemClicked(SearchOrCreateString)));
		builder.AddAttribute(53, "autocomplete", "off");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(54, "<div class=\"flex-1\"></div>");

		builder.OpenComponent<Venus.Controls.CompactButton>(55);
		builder.AddComponentParameter(56, "Class", "title-bar-widget");
		builder.AddComponentParameter(57, "FAIcon", "map-pin");
		builder.AddComponentParameter(58, "Label", PinsString);
		builder.AddComponentParameter(59, "TextSize", "xl");
		builder.AddComponentParameter(60, "ShowOutline", false);
		builder.AddComponentParameter(61, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
		builder.AddComponentParameter(62, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleMenuItemClicked(PinsString)));
		builder.CloseComponent();

		builder.AddMarkupContent(63, "<div class=\"flex-1\"></div><div class=\"flex-1\"></div>");

		builder.OpenComponent<RightDrawerButton>(64);
		builder.CloseComponent();

		builder.OpenComponent<WindowControlsRightPlaceholder>(66);
		builder.CloseComponent();

		builder.CloseElement();
	}

	protected override void Initialize()
	{
		// Runs in Initialize, so InteractionContext must already be cascaded. The pageContainer
		// passed is whatever the locator holds at that moment, possibly null.
		InteractionManager.Initialize(InteractionContext, pageContainer: PageContainer);
		// Both subscriptions are undone in Dispose. Without that, the event sources would keep
		// referencing this component and keep calling StateHasChanged on it.
		ClientInfo.NotificationsChanged += NotificationsChangedHandler!;
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler!;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// Runs only on the first render and only on Deku Windows; other platforms never start
			// the monitor.
			if (IsDekuWindows)
			{
				// The reference lets script call back into this instance. The callback name is
				// passed via nameof, so renaming the method keeps the script call in step.
				var selfReference = DotNetObjectReference.Create(this);

				await VenusJS.VenusUtilsInvokeVoidAsync("startSizeMonitoringByClass", "title-bar-widget", nameof(TitleBarWidgetRectsChanged), selfReference, 100);
			}
		}
	}

	/// <summary>
	/// Must stay public and JSInvokable under this name, because script calls it by the string
	/// passed in OnAfterRenderAsync.
	/// </summary>
	[JSInvokable, Obfuscation(Exclude = true)]
	public async Task TitleBarWidgetRectsChanged(WidgetRectsData[] elements, double zoomFactor)
	{
		// Forwards the rectangles and zoom factor unchanged, together with this tab's id.
		DekuBridge.TitleBarWidgetRectsChanged(TabState.TabId, elements, zoomFactor);
	}


	/// <summary>
	/// Dispatches by comparing the passed label with the localized strings. SearchOrCreateString
	/// opens the SearchOrCreate top drawer and PinsString opens the Pins drawer; any other value
	/// does nothing, as does a null current container. If both localized strings were identical,
	/// the search branch would always win.
	/// </summary>
	private async Task HandleMenuItemClicked(string menuItem)
	{
		if (PageContainerLocator.Current != null)
		{
			if (menuItem == SearchOrCreateString)
			{
				await PageContainerLocator.Current.ShowTopDrawerAsync(Pages.PageContainer.DrawerContents.SearchOrCreate);
			}
			else if (menuItem == PinsString)
			{
				await PageContainerLocator.Current.ShowTopDrawerAsync(Pages.PageContainer.DrawerContents.Pins);
			}
		}
	}

	private void CascadingStateChangeHandler(object source, EventArgs args)
	{
		// Calls StateHasChanged directly, unlike the notification handler below, which goes
		// through InvokeAsync.
		StateHasChanged();
	}

	private void NotificationsChangedHandler(object? sender, EventArgs e)
	{
		// InvokeAsync moves the re-render onto the component's dispatcher, so the notification may
		// be raised from any thread.
		InvokeAsync(StateHasChanged);
	}

	public void Dispose()
	{
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
		ClientInfo.NotificationsChanged -= NotificationsChangedHandler!;

		// Dispose is synchronous, so the script call is handed to VenusJS.QueueActionOnNextRender
		// instead of being awaited here.
		VenusJS.QueueActionOnNextRender(async () =>
		{
			await VenusJS.VenusUtilsInvokeVoidAsync("disposeAllSizeMonitoringObservers");
		});
	}
}
