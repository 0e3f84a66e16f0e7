/*
 * Draws a ring-shaped progress indicator as SVG: a full background circle, then a circle on top
 * whose dash offset hides the unfinished share of its stroke. Progress is read as a percentage,
 * and the -90deg rotation makes the filled arc start at the top. Numbers use invariant culture so
 * SVG always gets dot decimals.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

public class CircularProgressBar : ComponentBase
{
	[Parameter] public double Progress { get; set; }
	[Parameter] public string ProgressTrackColors { get; set; } = "stroke-vapp-accent-primary";
	[Parameter] public string RemainingTrackColors { get; set; } = "stroke-vapp-border-subtle";

	/// <summary>
	/// Circumference of the r=40 circles below, about 251.33; it is both the dash length and the
	/// largest offset.
	/// </summary>
	private double circumference = 2 * Math.PI * 40;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "w-full h-full flex items-center justify-center");

		builder.OpenElement(2, "svg");
		builder.AddAttribute(3, "class", "w-full h-full");
		builder.AddAttribute(4, "viewBox", "0 0 100 100");
		builder.AddAttribute(5, "style", "transform: rotate(-90deg)");

		builder.OpenElement(6, "circle");
		builder.AddAttribute(7, "cx", "50");
		builder.AddAttribute(8, "cy", "50");
		builder.AddAttribute(9, "r", "40");
		builder.AddAttribute(10, "fill", "none");
		builder.AddAttribute(11, "stroke-width", "15");
		builder.AddAttribute(12, "class", RemainingTrackColors);
		builder.CloseElement();

		builder.AddMarkupContent(13, "\n\t\t");

		builder.OpenElement(14, "circle");
		builder.AddAttribute(15, "cx", "50");
		builder.AddAttribute(16, "cy", "50");
		builder.AddAttribute(17, "r", "40");
		builder.AddAttribute(18, "fill", "none");
		builder.AddAttribute(19, "stroke-width", "12");
		builder.AddAttribute(20, "stroke-linecap", "round");
		builder.AddAttribute(21, "class", ProgressTrackColors);
		builder.AddAttribute(22, "stroke-dasharray", string.Create(CultureInfo.InvariantCulture, $"{circumference}"));
		// Offset is circumference × (1 − Progress/100): Progress 25 gives about 188.5, showing a
		// quarter ring, and 0 hides it all. Progress is not clamped.
		builder.AddAttribute(23, "stroke-dashoffset", string.Create(CultureInfo.InvariantCulture, $"{circumference - circumference * Progress / 100d}"));
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
	}
}
