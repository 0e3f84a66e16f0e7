/*
 * Renders a loading placeholder for one list row while a brain's full data is not yet shown. It
 * uses the same column count and corner rule as BrainIconListViewControl, so it lines up with
 * loaded rows. Only the name is real text; the image and star are pulsing blocks, and the
 * remaining cells are empty divs. The row has no click handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;
using VulcanShared.Pages;

namespace VulcanShared.Controls;

public class BrainIconListViewSkeleton : ComponentBase
{
	[Parameter] public ExtendedBrainInfo Brain { get; set; }
	[Parameter] public bool IsLastItemInList { get; set; } = false;

	[Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		var columns = BackendPlatformInfo.IsDeku ? "grid-cols-9" : "grid-cols-8";
		var corners = IsLastItemInList ? "rounded-b-lg" : "";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", $"h-14 transition duration-150 ease-out grid {columns} items-center bg-vapp-surface-3 {corners}");
		// This test id differs from the loaded row's brain-item, so a placeholder row can be told
		// apart from a loaded one.
		builder.AddAttribute(2, "data-testid", "brain-item-skeleton");
		builder.AddAttribute(3, "data-brain-id", Brain.Id);
		builder.AddMarkupContent(4, "<div class=\"flex items-center pl-2\"><div class=\"rounded 2xsm:rounded-md sm:rounded-lg w-12 h-10 bg-vapp-bg-secondary animate-pulse\"></div></div>\n\n\t");
		builder.AddMarkupContent(5, "<div class=\"w-min px-1 2xsm:px-2 sm:px-4 py-3\"><div class=\"h-4 w-4 bg-vapp-bg-secondary rounded-full animate-pulse\"></div></div>\n\n\t");
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "flex items-center col-span-4 sm:col-span-3 text-vapp-text-muted");
		builder.OpenElement(8, "span");
		builder.AddAttribute(9, "class", "truncate");
		builder.AddContent(10, Brain.Name);
		builder.CloseElement();
		builder.CloseElement();
		// These empty cells copy the column-start and sm visibility classes of the loaded row's
		// trailing cells, so the grid keeps its shape.
		builder.AddMarkupContent(11, "\n\n\t<div class=\"col-start-7 sm:col-start-auto\"></div>\n\t<div class=\"hidden sm:block\"></div>\n\t<div></div>");
		builder.CloseElement();
	}
}
