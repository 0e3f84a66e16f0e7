/*
 * Shows a brain held on a remote account: a top toolbar with a back button to the brains list, a
 * download sync button and a close button sits above a web embed that loads the brain's page from
 * a web front end. InitializeAsync fills the remote brain cache, loads the brain into _brain, and
 * replaces the default front end base URL when the user's server is not the default cloud and
 * reports one. Closing collapses the toolbar to a thin chevron strip that restores it when
 * clicked. A shared height value keeps the toolbar and the embed sizes in step.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core;
using Venus;
using VulcanShared.Model;
using Deku.WebEmbed;
using Deku.Services.Controls;
using Venus.Controls;
using Venus.Controls.Toolbar;
using WelreLio.Sys;
using VulcanShared.Pages.BrainView;

using WelreLio.Core.FileSystem;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.Model;
using WelreLio.Core.Data;
using WelreLio.Sys.Logging;

namespace Deku.Pages.BrainView;

/// <summary>
/// Both segments are required; BrainId and UserId parse them with Guid.Parse, which throws
/// FormatException on text that is not a GUID.
/// </summary>
[Route($"/remote-brain/{{BrainIdString}}/{{UserIdString}}")]
public class RemoteBrainPage : VenusComponentBase
{
	[CascadingParameter] public WindowTabManager WindowTabManager { get; set; } = null!;

	[Inject] IBrainFilePathResolverFactory BrainFilePathResolverFactory { get; set; } = null!;
	[Inject] IBrainDataConnectionManager BrainDataConnectionManager { get; set; } = null!;
	[Inject] IDependencyResolver DependencyResolver { get; set; } = null!;
	[Inject] BrainProvider BrainProvider { get; set; } = null!;
	[Inject] NavigationManager NavigationManager { get; set; } = null!;
	[Inject] ILocalizer Localizer { get; set; } = null!;
	[Inject] IClientLogic ClientLogic { get; set; } = null!;

	[Parameter] public string? BrainIdString { get; set; }
	[Parameter] public string? UserIdString { get; set; }

	static readonly ILogger logger = LogManager.GetLogger("Deku.Pages.RemoteBrainPage");

	/// <summary>
	/// Drives which toolbar sections render and the toolbar and embed heights; CollapseToolbar sets
	/// it and ShowToolbar clears it.
	/// </summary>
	bool _isCollapsed;
	WebEmbed.WebEmbed? _webEmbed;

	ExtendedBrainInfo _brain;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<TopToolbarTemplate>(0);
		__builder.AddComponentParameter(1, "HeightClass", (object)ToolbarHeightClass);
		__builder.AddComponentParameter(2, "PaddingClass", (object)"px-1");
		__builder.AddComponentParameter(3, "BackgroundAttributes", (object)"bg-vapp-accent-primary");
		__builder.AddComponentParameter(4, "AdjustForSideBar", (object)false);
		__builder.AddAttribute(5, "Left", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			if (!_isCollapsed)
			{
				__builder2.OpenElement(6, "div");
				__builder2.AddAttribute(7, "class", "flex flex-row items-center gap-2");
				__builder2.OpenComponent<CompactButton>(8);
				__builder2.AddComponentParameter(9, "FAIcon", (object)"arrow-left");
				__builder2.AddComponentParameter(10, "Label", (object)Localizer["BrainToolbar.BrainsList"]);
				__builder2.AddComponentParameter(11, "OnClickCallback", (object)EventCallback.Factory.Create(this, (Func<Task>)BackToBrainsAsync));
				__builder2.CloseComponent();
				__builder2.CloseElement();
			}
		});
		__builder.AddAttribute(12, "Center", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			if (!_isCollapsed)
			{
				__builder2.OpenElement(13, "div");
				__builder2.AddAttribute(14, "class", "flex flex-row items-center gap-2");
				__builder2.OpenElement(15, "div");
				__builder2.AddContent(16, Localizer["BrainPage.RemoteBrain"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(17, "\n\t\t\t\t");
				__builder2.OpenComponent<SyncButton>(18);
				__builder2.AddComponentParameter(19, "FAIcon", (object)"download");
				__builder2.AddComponentParameter(20, "BrainInfo", (object)_brain);
				__builder2.AddComponentParameter(21, "DisableUploadDownloadAlerts", (object)true);
				__builder2.CloseComponent();
				__builder2.CloseElement();
			}
			else
			{
				__builder2.OpenElement(22, "div");
				__builder2.AddAttribute(23, "class", "w-full cursor-pointer text-center text-xs");
				// Shown only while collapsed: a click calls ShowToolbar, and the event callback
				// re-renders the page with the full toolbar.
				__builder2.AddAttribute<MouseEventArgs>(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowToolbar));
				__builder2.AddMarkupContent(25, "<i class=\"fas fa-chevron-down\"></i>");
				__builder2.CloseElement();
			}
		});
		__builder.AddAttribute(26, "Right", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			if (!_isCollapsed)
			{
				__builder2.OpenComponent<CompactButton>(27);
				__builder2.AddComponentParameter(28, "FAIcon", (object)"close");
				__builder2.AddComponentParameter(29, "Label", (object)Localizer["Button.Close"]);
				__builder2.AddComponentParameter(30, "OnClickCallback", (object)EventCallback.Factory.Create(this, (Func<Task>)CollapseToolbar));
				__builder2.CloseComponent();
			}
		});
		__builder.CloseComponent();
		__builder.AddMarkupContent(31, "\n\n");
		__builder.OpenComponent<WebEmbedControl>(32);
		__builder.AddComponentParameter(33, "Style", (object)WebEmbedControlStyle);
		__builder.AddComponentParameter(34, "Source", (object)WebEmbedSource);
		__builder.CloseComponent();
	}

	protected override async Task InitializeAsync()
	{
		// The cache of this user's remote brains is filled first, so the lookup that follows can
		// find welrelio.
		await BrainProvider.PopulateCacheWithRemoteBrainsAsync(UserId);
		_brain = await BrainProvider.TryGetBrainAsync(UserId, BrainId);
		// A server other than the default cloud names its own web front end.
		var connector = await ClientLogic.GetServerLogicConnectorAsync(UserId);
		if (connector.GetEndpoint().Id != Endpoint.ENDPOINT_DEAULT_CLOUD)
		{
			var frontEndBaseUrl = await connector.GetFrontEndBaseUrlAsync();
			if (frontEndBaseUrl.IsSuccess() && !string.IsNullOrEmpty(frontEndBaseUrl.Item))
				_webFrontEndBaseUrl = frontEndBaseUrl.Item.TrimEnd('/');
		}
	}

	Task CollapseToolbar()
	{
		_isCollapsed = true;
		return Task.CompletedTask;
	}

	void ShowToolbar()
	{
		_isCollapsed = false;
	}

	async Task BackToBrainsAsync()
	{
		await WindowTabManager.NavigateAndUpdateTabsAsync($"/brains", true);
	}

	/// <summary>
	/// Used by both the toolbar class and the embed style so the two fill the viewport: expanded
	/// gives h-[25px] and calc(100vh - 25px), collapsed gives h-[10px] and calc(100vh - 10px).
	/// </summary>
	string ToolbarHeight =>
		_isCollapsed
		? $"10px"
		: $"25px";

	string ToolbarHeightClass => $"h-[{ToolbarHeight}]";

	string WebEmbedControlStyle => $"width: 100vw; height: calc(100vh - {ToolbarHeight})";

	/// <summary>
	/// Default front end, kept for the default cloud endpoint or when the server reports no usable
	/// URL.
	/// </summary>
	string _webFrontEndBaseUrl = "https://app.webembed.example";

	string WebEmbedSource => $"{_webFrontEndBaseUrl}/brain/{BrainIdString}";

	/// <summary>
	/// Parsed again on each access, so a null or malformed route value throws wherever these are
	/// read, starting with UserId in InitializeAsync.
	/// </summary>
	Guid BrainId => Guid.Parse(BrainIdString!);
	Guid UserId => Guid.Parse(UserIdString!);
}
