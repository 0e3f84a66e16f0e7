using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

/// <summary>
/// Wraps its content and shows Text as a hint bubble while the content is hovered, above it or
/// (ShowBelow) below it. HideAt names a size breakpoint from which the hint is hidden (used when a
/// label already shows the text); DynamicHideAt does the same against the width of the container
/// named DynamicHideAtDivId. IsDisabled or an empty Text shows no hint.
/// </summary>
public class HintDecorator : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string Text { get; set; }
    [Parameter] public bool ShowBelow { get; set; }
    [Parameter] public bool IsDisabled { get; set; }
    [Parameter] public string HideAt { get; set; }
    [Parameter] public string DynamicHideAt { get; set; }
    [Parameter] public string DynamicHideAtDivId { get; set; }
    [Parameter] public string ExtraClasses { get; set; }
    /// <summary>
    /// Margins around the wrapped content, in rem.
    /// </summary>
    [Parameter] public double XMargin { get; set; }
    [Parameter] public double YMargin { get; set; }

    private bool ShowHint => !IsDisabled && !string.IsNullOrEmpty(Text);

    private string HintClasses
    {
        get
        {
            var classes = "hint-decorator-text pointer-events-none absolute left-1/2 -translate-x-1/2 z-50 whitespace-nowrap rounded px-2 py-1 text-xs "
                + "bg-vapp-elevated-3 text-vapp-text-primary shadow opacity-0 group-hover/hint:opacity-100 transition-opacity delay-500 "
                + (ShowBelow ? "top-full mt-1" : "bottom-full mb-1");
            if (!string.IsNullOrEmpty(HideAt))
                classes += $" {HideAt}:hidden";
            if (!string.IsNullOrEmpty(DynamicHideAt))
                classes += string.IsNullOrEmpty(DynamicHideAtDivId) ? $" @{DynamicHideAt}:hidden" : $" @{DynamicHideAt}/{DynamicHideAtDivId}:hidden";
            return classes;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"group/hint relative inline-flex {ExtraClasses}".TrimEnd());
        if (XMargin != 0 || YMargin != 0)
            builder.AddAttribute(2, "style", string.Create(CultureInfo.InvariantCulture, $"margin: {YMargin}rem {XMargin}rem;"));
        builder.AddContent(3, ChildContent);
        if (ShowHint)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "role", "tooltip");
            builder.AddAttribute(6, "class", HintClasses);
            builder.AddContent(7, Text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
