/*
 * Draws one circle centered in a square SVG that is Size pixels on each side. The radius is pulled
 * in by half the stroke width, and the interior is filled with the current text color unless Fill
 * is false. When Initialize runs, a Radius of 0 is treated as unset and replaced by half of Size.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Controls.SVGs;

public class CircleSVG : VenusComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "class", Class);
        __builder.AddAttribute(2, "style", Style);
        __builder.AddAttribute(3, "height", Size);
        __builder.AddAttribute(4, "width", Size);
        // The viewBox matches the pixel size, so circle coordinates are in pixels.
        __builder.AddAttribute(5, "viewBox", "0 0 " + Size.ToString() + " " + Size.ToString());
        __builder.AddAttribute(6, "stroke", "currentColor");
        __builder.OpenElement(7, "circle");
        // Size / 2 is integer division, so an odd Size such as 101 centers the circle at 50.
        __builder.AddAttribute(8, "cx", Size / 2);
        __builder.AddAttribute(9, "cy", Size / 2);
        // StrokeWidth / 2 is also integer division. With the defaults Size 100, StrokeWidth 5 and
        // Radius 0 turned into 50, r = 50 - 2 = 48.
        __builder.AddAttribute(10, "r", Radius - StrokeWidth / 2);
        __builder.AddAttribute(11, "stroke-width", StrokeWidth);
        __builder.AddAttribute(12, "fill", Fill ? "currentColor" : "none");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter]
    public int Radius { get; set; }

    [Parameter]
    public string Class { get; set; }

    [Parameter]
    public string Style { get; set; }

    protected override void Initialize()
    {
        // 0 is the unset value for Radius, so an explicit Radius of 0 can't be kept.
        if (Radius == 0)
        {
            Radius = Size / 2;
        }
    }

    [Parameter]
    public bool Fill { get; set; } = true;

    [Parameter]
    public int Size { get; set; } = 100;

    [Parameter]
    public int StrokeWidth { get; set; } = 5;
}
