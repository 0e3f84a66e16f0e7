/*
 * Renders a Blazor component that, only when LinkRelation is Jump, outputs a round flex div sized
 * by Size and styled by ColorStyle, holding a Font Awesome icon whose class FAIcon picks from the
 * relation; for any other relation it renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.Model;
using Venus.Controls.SVGs;

namespace VulcanShared.Controls;
public class RelationshipIcon : ComponentBase {
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (LinkRelation == LinkRelation.Jump) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-shrink-0 items-center justify-center rounded-full pl-1");
            // ColorStyle is joined as raw text, so it must be a whole CSS declaration ending in a
            // semicolon, e.g. "color: red;" gives "color: red; width: 1rem; height: 1rem;".
            builder.AddAttribute(2, "style", ColorStyle + " width: " + Size + "; height: " + Size + ";");
            if (LinkRelation != LinkRelation.NoValue) {
                builder.OpenElement(3, "i");
                // For Jump this yields "fas fa-angle-left text-xs".
                builder.AddAttribute(4, "class", "fas " + FAIcon + " text-xs");
                builder.CloseElement();
            } else {
                builder.OpenComponent<CircleSVG>(5);
                builder.AddComponentParameter(6, "Style", $"max-width: {Size}; max-height: {Size};");
                builder.AddComponentParameter(7, "Fill", true);
                builder.AddComponentParameter(8, "Radius", 20);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
    }

    [Parameter]
    public string ColorStyle { get; set; }

    [Parameter]
    public LinkRelation LinkRelation { get; set; }

    private string FAIcon {
        get {
            // Maps each known relation to an icon class; any other enum value throws when the
            // property is read.
            return LinkRelation switch {
                LinkRelation.Child => "fa-angle-down",
                LinkRelation.Parent => "fa-angle-up",
                LinkRelation.Jump => "fa-angle-left",
                LinkRelation.Sibling => "fa-angle-right",
                LinkRelation.NoValue => "fa-asterisk",
                _ => throw new Exception($"Unexpected LinkRelation {LinkRelation}"),
            };
        }
    }

    /// <summary>
    /// Any CSS length; it sets both width and height, so the badge stays square and round.
    /// </summary>
    [Parameter]
    public string Size { get; set; } = "1rem";
}
