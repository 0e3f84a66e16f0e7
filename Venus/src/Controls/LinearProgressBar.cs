/*
 * Draws a horizontal bar as two flex siblings. Their widths are Progress percent and 100 minus
 * Progress, and each is colored by its track class parameter. Height and rounding classes apply to
 * both parts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Helpers;

namespace Venus.Controls
{
    public class LinearProgressBar : ComponentBase
    {
        [Parameter]
        public string ProgressTrackColors { get; set; } = "bg-vapp-accent-primary";

        [Parameter]
        public string RemainingTrackColors { get; set; } = "bg-vapp-border-subtle";

        [Parameter]
        public string HeightClass { get; set; } = "h-1";

        [Parameter]
        public string RoundedClasses { get; set; } = "";

        /// <summary>
        /// Read as a percentage from 0 to 100. Example: 25 gives widths of 25% and 75%. The value
        /// is not clamped before use.
        /// </summary>
        [Parameter]
        public double Progress { get; set; } = 0.0;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-row");

            builder.OpenElement(2, "div");
            // The three class parameters are joined with spaces. An empty RoundedClasses leaves a
            // trailing space, which is harmless in a class list.
            builder.AddAttribute(3, "class", ProgressTrackColors + " " + HeightClass + " " + RoundedClasses);
            builder.AddAttribute(4, "style", "width: " + Progress.ToCss() + "%");
            builder.CloseElement();

            builder.AddMarkupContent(5, "\n\t");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", RemainingTrackColors + " " + HeightClass + " " + RoundedClasses);
            builder.AddAttribute(8, "style", "width: " + (100.0 - Progress).ToCss() + "%");
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            StateHasChanged();
        }
    }
}
