using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Core.AI;

namespace VulcanShared.Controls;

/// <summary>
/// One usage bar per AI quota window: its label, how much is used (as the server words it, else a
/// percentage) and a bar that turns to the warning colour from 80% and the danger colour when full.
/// </summary>
public class AiQuotaUsageBars : ComponentBase
{
    [Parameter] public List<AiQuotaWindow>? Windows { get; set; }
    [Parameter] public string BackgroundColorClasses { get; set; } = "bg-vapp-surface-1";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Windows == null || Windows.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-2 w-full");
        foreach (var window in Windows)
        {
            var fraction = Math.Clamp(window.UsageFraction, 0, 1);
            var barColor = fraction >= 1 ? "bg-vapp-accent-danger" : fraction >= 0.8 ? "bg-vapp-accent-warning" : "bg-vapp-accent-primary";
            var usage = window.CurrentDisplay != null && window.LimitDisplay != null
                ? $"{window.CurrentDisplay} / {window.LimitDisplay}"
                : $"{(int)(fraction * 100)}%";

            builder.OpenElement(2, "div");
            builder.SetKey(window);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex justify-between text-xs text-vapp-text-primary/70 mb-1");
            builder.OpenElement(5, "span");
            builder.AddContent(6, window.Label ?? window.Key);
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddContent(8, usage);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", $"h-1.5 w-full rounded-full overflow-hidden {BackgroundColorClasses}");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", $"h-full rounded-full {barColor}");
            builder.AddAttribute(13, "style", $"width: {(int)(fraction * 100)}%;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
