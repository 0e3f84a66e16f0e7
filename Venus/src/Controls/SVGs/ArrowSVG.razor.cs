/*
 * Renders an outline arrow as an SVG with one path. The stroke takes the surrounding text color,
 * the CSS class comes from Class, and the path shape is picked by Direction. Data is read on each
 * render, so changing Direction re-renders the arrow with the matching shape.
 */
using Microsoft.AspNetCore.Components;

namespace Venus.Controls.SVGs;

public class ArrowSVG : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "xmlns", "http://www.w3.org/2000/svg");
        // A null Class is passed through as is, which leaves the class attribute off the svg.
        __builder.AddAttribute(2, "class", Class);
        __builder.AddAttribute(3, "fill", "none");
        __builder.AddAttribute(4, "viewBox", "0 0 24 24");
        __builder.AddAttribute(5, "stroke", "currentColor");
        __builder.OpenElement(6, "path");
        __builder.AddAttribute(7, "stroke-linecap", "round");
        __builder.AddAttribute(8, "stroke-linejoin", "round");
        __builder.AddAttribute(9, "stroke-width", "2");
        __builder.AddAttribute(10, "d", Data);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter]
    public Dir Direction { get; set; }

    [Parameter]
    public string Class { get; set; }

    /// <summary>
    /// Maps each of the four Dir values to a fixed path in the 24x24 viewBox. Any other value gives
    /// an empty d attribute, so the svg renders with nothing drawn.
    /// </summary>
    private string Data
    {
        get
        {
            switch (Direction)
            {
                case Dir.Left: return "M10 19l-7-7m0 0l7-7m-7 7h18";
                case Dir.Right: return "M14 5l7 7m0 0l-7 7m7-7H3";
                case Dir.Up: return "M5 10l7-7m0 0l7 7m-7-7v18";
                case Dir.Down: return "M19 14l-7 7m0 0l-7-7m7 7V3";
                default: return "";
            }
        }
    }

    public enum Dir
    {
        Left,
        Right,
        Up,
        Down
    }
}
