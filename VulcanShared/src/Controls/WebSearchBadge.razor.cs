/*
 * Renders a compact chat badge for one web-search item. Its CSS classes come from four separate
 * choices: width, colors, cursor and pulse. Each choice depends on whether the search has
 * finished, whether it succeeded and whether it has citations. A header row shows a globe icon,
 * the label from GetDisplayLabel and, when expandable, a chevron. Below it comes an optional list
 * of citation links. The component only reads IsExpanded and never sets it; clicks are passed to
 * the parent through OnToggleExpansion.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;

namespace VulcanShared.Controls;

public class WebSearchBadge : ComponentBase
{
	[Parameter] public VulcanShared.Services.AiChatWebSearchContentItem? WebSearchItem { get; set; }
	[Parameter] public bool IsComplete { get; set; }
	[Parameter] public EventCallback OnToggleExpansion { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// With no item nothing is rendered, so the click handler and GetDisplayLabel are only
		// wired up when an item exists.
		if (WebSearchItem is null)
		{
			return;
		}

		// Citations count only once the search is complete, so an in-progress item with some
		// citations shows no chevron and cannot be toggled.
		var hasCitations = IsComplete && WebSearchItem.Citations.Count > 0;

		var defaultClasses = "my-2 p-2 rounded-xl text-xs flex flex-col items-start";

		#region Step 1:   Sizing and Layout

		// For example, a complete item with 3 citations and IsExpanded true gets "w-full"; every
		// other case shrinks to fit its content.
		var lsizingAndLayout = hasCitations && WebSearchItem.IsExpanded
		                       ? "w-full"
		                       : "w-fit";

		#endregion

		#region Step 2:   Color Scheme

		// Three states: not complete gives the neutral bordered look, and IsSuccess is ignored
		// until then; complete and successful gives the selected look; complete and failed gives
		// the danger tint.
		var lcolorScheme = IsComplete
		                   ? (WebSearchItem.IsSuccess
			                   ? "bg-vapp-btn-selected text-vapp-text-primary"
			                   : "bg-vapp-accent-danger/20 text-vapp-accent-danger")
		                   : "bg-vapp-elevated-1 border border-vapp-border-subtle text-vapp-text-secondary/70";

		#endregion

		#region Step 3:   Cursor

		// Pointer and hover styling appear only when a click would actually do something, matching
		// the check in HandleClick.
		var lcursor = hasCitations
		              ? "cursor-pointer hover:bg-vapp-btn-hover tool-badge-transition"
		              : "";

		#endregion

		#region Step 4:   Misc

		var lmisc = "";

		if (!IsComplete)
		{
			lmisc = "select-none animate-pulse";
		}

		#endregion

		// Empty parts leave extra spaces in the class string, which browsers ignore.
		var lcombinedClasses = $"{defaultClasses} {lsizingAndLayout} {lcolorScheme} {lcursor} {lmisc}";
		//                                Step 1:   Sizing / Layout       Step 2:   Color Scheme
		//                                Step 3:   Cursor                Step 4:   Misc

		#region Rendered Widget

		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", lcombinedClasses);
		// The handler is attached in every state; HandleClick does the filtering.
		__builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));

		#region Header Row

		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "flex items-center gap-1");
		__builder.OpenElement(5, "i");
		__builder.AddAttribute(6, "class", $"fa-solid fa-fw fa-globe {(!IsComplete ? "fa-fade" : "")}");
		__builder.CloseElement();

		__builder.AddMarkupContent(7, "\n\t\t");

		__builder.OpenElement(8, "span");
		__builder.AddContent(9, GetDisplayLabel());
		__builder.CloseElement();

		if (hasCitations)
		{
			__builder.OpenElement(10, "i");
			__builder.AddAttribute(11, "class", $"fa-solid fa-fw {(WebSearchItem.IsExpanded ? "fa-chevron-down" : "fa-chevron-right")}");
			__builder.CloseElement();
		}

		__builder.CloseElement();

		#endregion

		// Unlike the chevron, this check does not require IsComplete, so an expanded item with
		// citations shows its list even while still in progress.
		if (WebSearchItem.IsExpanded && WebSearchItem.Citations.Count > 0)
		{
			__builder.OpenElement(12, "div");
			__builder.AddAttribute(13, "class", "mt-2 pt-2 border-t border-vapp-border w-full tool-details-fade-in");

			foreach (var citation in WebSearchItem.Citations)
			{
				__builder.OpenElement(14, "div");
				__builder.AddAttribute(15, "class", "flex items-center gap-2 py-1");

				__builder.AddMarkupContent(16, "<i class=\"fa-solid fa-link text-vapp-text-muted/50\"></i>\n\t\t\t\t\t");

				__builder.OpenElement(17, "a");
				__builder.AddAttribute(18, "href", citation.Url);
				__builder.AddAttribute(19, "target", "_blank");
				// Links open in a new tab without giving that page access to window.opener and
				// without sending a referrer.
				__builder.AddAttribute(20, "rel", "noopener noreferrer");
				__builder.AddAttribute(21, "class", "text-vapp-accent-primary hover:text-vapp-accent-primary hover:underline truncate");
				// Falls back to the URL when the title is null or empty.
				__builder.AddContent(22, string.IsNullOrEmpty(citation.Title) ? citation.Url : citation.Title);
				__builder.CloseElement();

				__builder.CloseElement();
			}

			__builder.CloseElement();
		}

		__builder.CloseElement();

		#endregion
	}

	#region Utility

	private string GetDisplayLabel()
	{
		if (!IsComplete)
		{
			// Before completion any status other than Searching reads as the preparing stage.
			return WebSearchItem!.Status == VulcanShared.Services.AiChatWebSearchStatus.Searching
				? "Searching the web..."
				: "Preparing search...";
		}

		return WebSearchItem!.IsSuccess
			? "Searched the web"
			: "Web search failed";
	}

	#endregion

	#region Event Handlers

	private async Task HandleClick()
	{
		// Same condition as hasCitations in BuildRenderTree, so clicks on a non-expandable badge
		// do nothing.
		if (IsComplete && WebSearchItem!.Citations.Count > 0)
		{
			await OnToggleExpansion.InvokeAsync();
		}
	}

	#endregion
}
