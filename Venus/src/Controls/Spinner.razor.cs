/*
 * Renders a spinning ring in a fixed-size box: an outer div sized by ContainerSize with
 * StyleString appended, around an inner div that carries the spin animation, round shape and
 * border classes and is sized by Size. Every parameter is a plain string inserted unchanged.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Controls;

public class Spinner:ComponentBase {
	[Parameter] public string StyleString { get; set; }
	[Parameter] public string ContainerSize { get; set; } = "15px";
	[Parameter] public string Size { get; set; } = "15px";
	[Parameter] public string BorderThicknessClass { get; set; } = "border-2";
	[Parameter] public string BackColorClasses { get; set; } = "border-vapp-border-subtle";
	[Parameter] public string ForeColorClasses { get; set; } = "border-t-vapp-accent-primary";
	[Parameter] public string PositionClass { get; set; }
	[Parameter] public string ZIndexClass { get; set; }

	protected override void BuildRenderTree (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
		__builder.OpenElement(0, "div");
		// StyleString follows the width and height, so its rules come later in the inline style; a
		// null value adds nothing.
		__builder.AddAttribute(1, "style", "width: " + (ContainerSize) + "; height: " + (ContainerSize) + "; " + (StyleString));
		__builder.OpenElement(2, "div");
		// A null PositionClass or ZIndexClass adds only extra spaces to the class list.
		__builder.AddAttribute(3, "class", "animate-spin " + (PositionClass) + " rounded-[50%] pointer-events-none " + (BorderThicknessClass) + " " + (BackColorClasses) + " " + (ForeColorClasses) + " " + (ZIndexClass));
		// Size is set apart from ContainerSize, so the ring and its box can differ.
		__builder.AddAttribute(4, "style", "width: " + (Size) + "; height: " + (Size));
		__builder.CloseElement();
		__builder.CloseElement();
	}
}
