/*
 * Renders one section of a brain list, either as a grid of icon tiles or as a bordered table with
 * a localized header row, depending on ViewOption. Each brain is drawn as a skeleton component
 * when it is a placeholder; otherwise it is drawn as an icon control that gets hidden, deleting
 * and focus flags. Those flags come from the id lists and from the cascaded page's ActionBrain.
 * Clicks and context-menu events from the child controls go back through SelectBrainAsync and
 * ShowBrainsListContextMenu to the parent's OnBrainSelected and OnContextMenuAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class BrainListSection : ComponentBase
{
	[CascadingParameter]
	public IPageContext PageContext { get; set; }

	[Parameter] 
	public bool ShowTitle { get; set; }

	[Parameter]
	public string SectionTitle { get; set; }

	[Parameter]
	public List<ExtendedBrainInfo> Brains { get; set; } = [];
	
	[Parameter]
	public BrainsListGroupOptions GroupOption { get; set; }

	[Parameter]
	public BrainsListViewOptions ViewOption { get; set; }
	
	[Parameter] 
	public List<Guid> DeletingBrainIds { get; set; } = [];
	
	[Parameter]
	public List<Guid> HiddenBrainIds { get; set; } = [];

	[Parameter]
	public EventCallback<ExtendedBrainInfo> OnBrainSelected { get; set; }
	
	[Parameter]
	public Func<MouseEventArgs, ExtendedBrainInfo, Task> OnContextMenuAsync { get; set; }

	[Parameter] 
	public RenderFragment<ExtendedBrainInfo> BrainStatusCustomRenderFragment { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }
	
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; }

	/// <summary>
	/// Null when PageContext is null or is some other IPageContext implementation, and in that case
	/// no brain is marked focused.
	/// </summary>
	private BrainsListPage BrainsListPage
	{
		get
		{
			return PageContext as BrainsListPage;
		}
	}

	/// <summary>
	/// Awaits the parent's callback; an EventCallback with no delegate bound completes without
	/// doing anything.
	/// </summary>
	private async Task SelectBrainAsync(ExtendedBrainInfo brain)
	{
		await OnBrainSelected.InvokeAsync(brain);
	}
	
	/// <summary>
	/// Does nothing when no OnContextMenuAsync delegate was supplied.
	/// </summary>
	private void ShowBrainsListContextMenu(MouseEventArgs evt, ExtendedBrainInfo brain)
	{
		OnContextMenuAsync?.Invoke(evt, brain);
	}

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// An empty list produces no markup at all, so an empty section shows neither the divider
		// nor its title.
		if (Brains.Count > 0) {
			__builder.AddMarkupContent(0, "<div class=\"mt-4 mb-2 sm:mt-8 sm:mb-4 border-b border-vapp-border-subtle h-0\"></div>");
			if (ViewOption == BrainsListViewOptions.Grid) {
				// Grid mode checks only ShowTitle, so a null or empty SectionTitle still yields an
				// empty heading div; list mode also requires a non-empty title.
				if (ShowTitle) {
					__builder.OpenElement(1, "div");
					__builder.AddAttribute(2, "class", "h2 font-medium");
					__builder.AddContent(3, SectionTitle);
					__builder.CloseElement();
				}

				__builder.OpenElement(4, "div");
				__builder.AddAttribute(5, "class", "grid grid-cols-2 md:grid-cols-3 lg:grid-cols-4 gap-x-4 gap-y-4 sm:gap-x-6 sm:gap-y-12 pt-6 mb-6");
				foreach (var brain in Brains) {
					if (brain.IsPlaceholder) {
						__builder.OpenComponent<VulcanShared.Controls.BrainIconSkeleton>(6);
						__builder.AddComponentParameter(7, "Brain", brain);
						// The key pairs Id with AccountKey, so the same brain id seen under two
						// accounts gets separate component instances, and tiles keep their state
						// when the list is reordered; each pair must appear only once in the
						// section.
						__builder.SetKey((brain.Id, brain.AccessContext.AccountKey));
						__builder.CloseComponent();
					}
					else {
						// Both lookups scan their lists, so the cost per render grows with brains
						// times listed ids.
						bool isHidden = HiddenBrainIds.Contains(brain.Id);
						bool isDeleting = DeletingBrainIds.Contains(brain.Id);
						// Comparing nullable ids yields false when there is no page or no
						// ActionBrain, so nothing is focused then.
						bool isFocused = BrainsListPage?.ActionBrain?.Id == brain.Id;
						__builder.OpenComponent<VulcanShared.Controls.BrainIconControl>(8);
						__builder.AddComponentParameter(9, "Brain", brain);
						__builder.AddComponentParameter(10, "IsHidden", isHidden);
						__builder.AddComponentParameter(11, "IsDeleting", isDeleting);
						__builder.AddComponentParameter(12, "IsFocused", isFocused);
						__builder.AddComponentParameter(13, "BrainStatusCustomRenderFragment", BrainStatusCustomRenderFragment);
						__builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, () => SelectBrainAsync(brain)));
						// Captures the loop's brain because this delegate receives only the mouse
						// event.
						__builder.AddComponentParameter(15, "OnContextMenuAsync", new Func<MouseEventArgs, Task>(async evt => {
							ShowBrainsListContextMenu(evt, brain);
							return;
						}));
						__builder.SetKey((brain.Id, brain.AccessContext.AccountKey));
						__builder.CloseComponent();
					}
				}

				__builder.CloseElement();
			}
			else {
				__builder.OpenElement(16, "div");
				__builder.AddAttribute(17, "class", "flex flex-col gap-4");
				if (!string.IsNullOrEmpty(SectionTitle) && ShowTitle) {
					__builder.OpenElement(18, "div");
					__builder.AddAttribute(19, "class", "h2 font-medium");
					__builder.AddContent(20, SectionTitle);
					__builder.CloseElement();
				}

				__builder.OpenElement(21, "div");
				__builder.AddAttribute(22, "class", "divide-y divide-vapp-border-subtle border border-vapp-border-subtle rounded-lg shadow-vapp-shadow-elevated");
				// The header differs by IsDeku: a nine-column row with a Status heading versus an
				// eight-column row without one. The empty divs hold the unlabeled columns so each
				// label lands in its grid column.
				if (BackendPlatformInfo.IsDeku) {
					__builder.OpenElement(23, "div");
					__builder.AddAttribute(24, "class", "grid grid-cols-9 bg-vapp-surface-2 rounded-t-lg text-vapp-text-muted");
					__builder.AddMarkupContent(25, "<div class></div>\n\t\t\t\t\t\t<div class></div>\n\t\t\t\t\t\t");
					__builder.OpenElement(26, "div");
					__builder.AddAttribute(27, "class");
					__builder.AddContent(28, Localizer["BrainsListPage.ColumnName", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(29, "\n\t\t\t\t\t\t<div class></div>\n\t\t\t\t\t\t<div class></div>\n\t\t\t\t\t\t");
					__builder.OpenElement(30, "div");
					__builder.AddAttribute(31, "class", "col-start-7 sm:col-start-auto text-center");
					__builder.AddContent(32, Localizer["BrainsListPage.ColumnStatus", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(33, "\n\t\t\t\t\t\t");
					__builder.OpenElement(34, "div");
					__builder.AddAttribute(35, "class", "hidden sm:block");
					__builder.AddContent(36, Localizer["BrainsListPage.ColumnVisibility", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(37, "\n\t\t\t\t\t\t");
					__builder.OpenElement(38, "div");
					__builder.AddAttribute(39, "class", "hidden sm:block text-center");
					__builder.AddContent(40, Localizer["BrainsListPage.ColumnId", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(41, "\n\t\t\t\t\t\t<div class></div>");
					__builder.CloseElement();
				}
				else {
					__builder.OpenElement(42, "div");
					__builder.AddAttribute(43, "class", "grid grid-cols-8 bg-vapp-surface-2 rounded-t-lg text-vapp-text-muted");
					__builder.AddMarkupContent(44, "<div></div>\n\t\t\t\t\t\t<div></div>\n\t\t\t\t\t\t");
					__builder.OpenElement(45, "div");
					__builder.AddContent(46, Localizer["BrainsListPage.ColumnName", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(47, "\n\t\t\t\t\t\t<div></div>\n\t\t\t\t\t\t<div></div>\n\t\t\t\t\t\t");
					__builder.OpenElement(48, "div");
					__builder.AddAttribute(49, "class", "col-start-7 sm:col-start-auto");
					__builder.AddContent(50, Localizer["BrainsListPage.ColumnVisibility", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(51, "\n\t\t\t\t\t\t");
					__builder.OpenElement(52, "div");
					__builder.AddAttribute(53, "class", "hidden sm:block text-center");
					__builder.AddContent(54, Localizer["BrainsListPage.ColumnId", 0]);
					__builder.CloseElement();
					__builder.AddMarkupContent(55, "\n\t\t\t\t\t\t<div></div>");
					__builder.CloseElement();
				}

				// Position counter, so that only the final row gets IsLastItemInList; with 3
				// brains the indices are 0, 1, 2 and only index 2 matches Count - 1.
				int i = 0;
				foreach (var brain in Brains)
				{
					bool isLastItemInList = i == Brains.Count - 1;
					if (brain.IsPlaceholder) {
						__builder.OpenComponent<VulcanShared.Controls.BrainIconListViewSkeleton>(56);
						__builder.AddComponentParameter(57, "Brain", brain);
						__builder.AddComponentParameter(58, "IsLastItemInList", isLastItemInList);
						__builder.SetKey((brain.Id, brain.AccessContext.AccountKey));
						__builder.CloseComponent();
					}
					else {
						// Same focus rule as the grid, but the list rows are not given the
						// deleting flag; they receive the whole HiddenBrainIds list instead of a
						// precomputed flag.
						bool isFocused = BrainsListPage?.ActionBrain?.Id == brain.Id;
						__builder.OpenComponent<VulcanShared.Controls.BrainIconListViewControl>(59);
						__builder.AddComponentParameter(60, "ShowTitle", ShowTitle);
						__builder.AddComponentParameter(61, "SectionTitle", SectionTitle);
						__builder.AddComponentParameter(62, "Brain", brain);
						__builder.AddComponentParameter(63, "HiddenBrainIds", HiddenBrainIds);
						__builder.AddComponentParameter(64, "IsFocused", isFocused);
						// A method group works here because this control hands back the brain
						// itself, unlike the grid tile's parameterless click.
						__builder.AddComponentParameter(65, "OnBrainSelected", EventCallback.Factory.Create<ExtendedBrainInfo>(this, SelectBrainAsync));
						// The lambda's own brain parameter shadows the loop variable, so the brain
						// the row control passes in is forwarded.
						__builder.AddComponentParameter(66, "OnContextMenu", new Action<MouseEventArgs, ExtendedBrainInfo>((evt, brain) => {
							ShowBrainsListContextMenu(evt, brain);
							return;
						}));
						__builder.AddComponentParameter(67, "IsLastItemInList", isLastItemInList);
						__builder.AddComponentParameter(68, "BrainStatusCustomRenderFragment", BrainStatusCustomRenderFragment);
						__builder.SetKey((brain.Id, brain.AccessContext.AccountKey));
						__builder.CloseComponent();
					}
					// Incremented for placeholders too, so skeleton rows count toward the
					// last-item check.
					i++;
				}

				// Closes the bordered table container, then the outer flex column.
				__builder.CloseElement();
				__builder.CloseElement();
			}
		}
	}
}
