using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Model;

namespace Venus.Controls;

/// <summary>
/// Wraps content and shows a small round icon button in one corner while the content is hovered
/// (always with ForceShowIcon). Clicking the icon runs OnClick; IsDisabled hides the icon.
/// </summary>
public class HoverIconOverlay : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string FAIcon { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }
    /// <summary>
    /// "top-left", "top-right", "bottom-left" or "bottom-right".
    /// </summary>
    [Parameter] public string Position { get; set; } = "top-right";
    [Parameter] public string BackgroundColorClass { get; set; } = "bg-[#6b7280]";
    [Parameter] public string IconColorClass { get; set; } = "text-[#ffffff]";
    [Parameter] public bool IsDisabled { get; set; }
    [Parameter] public bool ForceShowIcon { get; set; }

    private string PositionClasses => Position switch
    {
        "top-left" => "-top-1.5 -left-1.5",
        "bottom-left" => "-bottom-1.5 -left-1.5",
        "bottom-right" => "-bottom-1.5 -right-1.5",
        _ => "-top-1.5 -right-1.5"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "group/overlay relative w-fit");
        builder.AddContent(2, ChildContent);
        if (!IsDisabled)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", $"absolute {PositionClasses} z-10 flex items-center justify-center w-4 h-4 rounded-full text-[10px] {BackgroundColorClass} {IconColorClass} "
                + (ForceShowIcon ? "opacity-100" : "opacity-0 group-hover/overlay:opacity-100 focus:opacity-100") + " transition-opacity");
            builder.AddAttribute(6, "onclick", OnClick);
            builder.AddEventStopPropagationAttribute(7, "onclick", true);
            builder.OpenElement(8, "i");
            builder.AddAttribute(9, "class", FontAwesomeHelper.GetFAIconClasses(FAIcon));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
