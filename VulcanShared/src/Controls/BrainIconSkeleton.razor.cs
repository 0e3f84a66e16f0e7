/*
 * Renders a card-style loading placeholder for one brain: a square pulsing image area, the brain's
 * name in muted text, a divider and three pulsing dots. Apart from the name, all of the content is
 * static markup. It has no parameters beyond Brain and no event handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core;

namespace VulcanShared.Controls;

public class BrainIconSkeleton : ComponentBase
{
	[Parameter] public ExtendedBrainInfo Brain { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "relative no-text-select flex flex-col justify-evenly p-3 rounded-2xl 3xsm:rounded-3xl shadowed-box");
		// Shares the brain-item-skeleton test id with the list-row placeholder, so tests matching
		// that id find both the card and the row form.
		builder.AddAttribute(2, "data-testid", "brain-item-skeleton");
		builder.AddAttribute(3, "data-brain-id", Brain.Id);
		// aspect-square keeps the image placeholder as tall as it is wide, whatever width the card
		// gets.
		builder.AddMarkupContent(4, "<div class=\"border-vapp-border-subtle rounded-2xl 3xsm:rounded-3xl border mb-1 w-full aspect-square overflow-hidden\"><div class=\"w-full h-full rounded-2xl 3xsm:rounded-3xl bg-vapp-bg-secondary animate-pulse\"></div></div>\n\n\t");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "no-text-select text-center text-vapp-text-muted");
		builder.AddContent(7, Brain.Name);
		builder.CloseElement();
		builder.AddMarkupContent(8, "\n\n\t");
		builder.AddMarkupContent(9, "<div><hr class=\"border-vapp-border-subtle my-1\"></div>\n\n\t");
		builder.AddMarkupContent(10, "<div class=\"flex flex-row gap-2 justify-center items-center\"><div class=\"h-4 w-4 bg-vapp-bg-secondary rounded-full animate-pulse\"></div>\n\t\t<div class=\"h-4 w-4 bg-vapp-bg-secondary rounded-full animate-pulse\"></div>\n\t\t<div class=\"h-4 w-4 bg-vapp-bg-secondary rounded-full animate-pulse\"></div></div>");
		builder.CloseElement();
	}
}
