/*
 * Renders one statistics row as a two-column grid, with a localized label and colon in a fixed
 * 10rem column and the value in the rest of the width.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace VulcanShared.Controls.Dialogs.Settings
{
    public class StatisticsLine : ComponentBase
    {
        [Parameter]
        public string? LocalizedLabel { get; set; }

        [Parameter]
        public string Value { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Replaces the default text size class on the value cell, so a caller can enlarge or
        /// shrink only the value.
        /// </summary>
        [Parameter]
        public string ValueSize { get; set; } = "text-sm";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Row container with a fixed-width label column
            builder.OpenElement(0, "div");
            // Every row draws a top border and only the last draws a bottom one, so stacked rows
            // share single dividing lines.
            builder.AddAttribute(1, "class", "grid py-0.5 border-t last:border-b border-vapp-border");
            builder.AddAttribute(2, "style", "grid-template-columns: 10rem 1fr;");

            // Label cell
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "text-sm");
            builder.AddContent(5, Localizer[LocalizedLabel, 0]);
            builder.AddContent(6, ":");
            builder.CloseElement();

            builder.AddMarkupContent(7, "\n    ");

            // Value cell
            string valueClass = ValueSize + " flex items-center";
            // The sequence numbers stay constant literals so that Blazor's diffing matches
            // elements across renders.
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", valueClass);
            builder.AddContent(10, Value);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
