/*
 * Renders one chat tool call as a badge with an icon, a status label and, once expanded, an HTML
 * summary of the tool's results. The label comes from GetDisplayLabel, which weighs blocked,
 * failed and succeeded states and uses plural or count-formatted text when TotalCount is above
 * one. The expanded state lives on ToolItem.IsExpanded, not in this component. A click only asks
 * the parent, through OnToggleExpansion, to flip that state and re-render.
 */
using Microsoft.AspNetCore.Components;
using Venus;

namespace VulcanShared.Controls;

public class ToolBadge : ComponentBase
{
	[Parameter]
	public VulcanShared.Services.AiChatToolContentItem ToolItem { get; set; } = null!;

	[Parameter]
	public bool IsComplete { get; set; }

	[Parameter]
	public EventCallback OnToggleExpansion { get; set; }

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// A missing ToolItem renders nothing at all, not even the outer div.
		if (ToolItem == null) return;

		// HandleClick repeats this same test, so both must change together or clicks and visuals
		// will disagree.
		bool isClickable = IsComplete && ToolItem.SupportsSummaries && ToolItem.ResultDataList.Any();

		var baseClass = "my-2 p-2 bg-vapp-elevated-1 text-vapp-primary rounded-xl text-xs flex flex-col items-start";
		// Only a clickable, expanded badge stretches to full width, so the summary has room;
		// otherwise it shrinks to its content.
		var widthClass = isClickable && ToolItem.IsExpanded ? "w-full" : "w-fit";
		var clickableClass = isClickable ? "cursor-pointer hover:bg-vapp-btn-hover tool-badge-transition" : "";
		var inProgressClass = !IsComplete ? "select-none animate-pulse" : "";

		var classes = $"{baseClass} {widthClass} {clickableClass} {inProgressClass}";

		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", classes);
		// The click handler is attached even when the badge is not clickable; HandleClick ignores
		// those clicks.
		__builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HandleClick));
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "flex items-center gap-1");
		__builder.OpenElement(5, "i");
		// While the call is running, a spinning gear replaces the tool's own icon.
		__builder.AddAttribute(6, "class", "fa-solid fa-fw " + (IsComplete ? ToolItem.FaIcon : "fa-gear animate-spin"));
		__builder.CloseElement();
		__builder.AddMarkupContent(7, "\n\t\t");
		__builder.OpenElement(8, "span");
		__builder.AddContent(9, GetDisplayLabel());
		__builder.CloseElement();
		if (isClickable)
		{
			__builder.OpenElement(10, "i");
			__builder.AddAttribute(11, "class", "fa-solid fa-fw " + (ToolItem.IsExpanded ? "fa-chevron-down" : "fa-chevron-right"));
			__builder.CloseElement();
		}
		__builder.CloseElement();
		// Unlike isClickable, this test does not check IsComplete or whether results exist.
		if (ToolItem.IsExpanded && ToolItem.SupportsSummaries && ToolItem.Tool != null)
		{
			__builder.OpenElement(12, "div");
			__builder.AddAttribute(13, "class", "mt-2 pt-2 border-t border-vapp-border w-full tool-details-fade-in");
			// The cast to MarkupString makes the returned string render as raw HTML rather than
			// escaped text.
			__builder.AddContent(14, (Microsoft.AspNetCore.Components.MarkupString)ToolItem.Tool.GetSummaryHtml(ToolItem.ResultDataList));
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	private string GetDisplayLabel()
	{
		if (IsComplete)
		{
			if (ToolItem.WasBlocked)
			{
				// Blocked is checked before failure, so a blocked call never shows the failed
				// label.
				return ToolItem.TotalCount > 1 ? ToolItem.BlockedLabelPlural : ToolItem.BlockedLabel;
			}
			else if (!ToolItem.IsSuccess)
			{
				return ToolItem.TotalCount > 1 ? ToolItem.FailedLabelPlural : ToolItem.FailedLabel;
			}
			else
			{
				// IsSuccess is true here (all results succeeded)
				if (ToolItem.TotalCount > 1)
				{
					var format = ToolItem.Tool?.CompletedLabelWithCountFormat;
					// With a format of "{0} files" and TotalCount 3 this yields "3 files"; a null
					// Tool or an empty format falls back to CompletedLabelPlural.
					return !string.IsNullOrEmpty(format) ? string.Format(format, ToolItem.TotalCount) : ToolItem.CompletedLabelPlural;
				}

				return ToolItem.CompletedLabel;
			}
		}
		else
		{
			if (ToolItem.TotalCount > 1)
			{
				var format = ToolItem.Tool?.InProgressLabelWithCountFormat;
				// Same count-format fallback as the completed branch, using the in-progress texts.
				return !string.IsNullOrEmpty(format) ? string.Format(format, ToolItem.TotalCount) : ToolItem.InProgressLabelPlural;
			}
			else
			{
				return ToolItem.InProgressLabel;
			}
		}
	}

	private async Task HandleClick()
	{
		if (IsComplete && ToolItem.SupportsSummaries && ToolItem.ResultDataList.Any())
		{
			// The parent must toggle ToolItem.IsExpanded and re-render; this component changes no
			// state itself.
			await OnToggleExpansion.InvokeAsync();
		}
	}
}
