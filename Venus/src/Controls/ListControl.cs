/*
 * Renders a table with a header cell for each entry in Headers and a body row for each ListRow,
 * one cell per entry in its Columns. The row whose Id equals CurrentId is highlighted and shows
 * the default cursor. Clicking a row passes that row to OnRowChosen. UpdateData lets a caller
 * holding a reference to the component force a re-render without passing new parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;

namespace Venus.Controls
{
    public class ListControl : ComponentBase
    {
        [Parameter]
        public List<ListRow> Rows { get; set; }

        [Parameter]
        public string[] Headers { get; set; }

        [Parameter]
        public string CurrentId { get; set; }

        /// <summary>
        /// This is a plain Action rather than an EventCallback, so invoking it does not by itself
        /// re-render the parent.
        /// </summary>
        [Parameter]
        public Action<ListRow> OnRowChosen { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "mx-auto");

            builder.OpenElement(2, "thead");
            builder.OpenElement(3, "tr");
            builder.AddAttribute(4, "class", "border-vapp-border border-b");
            foreach (var header in Headers)
            {
                builder.OpenElement(5, "th");
                builder.AddAttribute(6, "class", "py-2 px-3 text-left");
                builder.AddContent(7, header);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(8, "\n\t");

            builder.OpenElement(9, "tbody");
            foreach (var row in Rows)
            {
                builder.OpenElement(10, "tr");
                builder.AddAttribute(11, "class", GetRowClass(row.Id));
                // Each foreach iteration has its own row variable, so every handler passes its own
                // row. Because the callback is created with this as receiver, ListControl
                // re-renders after the click.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedRow(row)));
                foreach (var column in row.Columns)
                {
                    builder.OpenElement(13, "td");
                    builder.AddAttribute(14, "class", "py-2 px-3 text-left");
                    builder.AddContent(15, column);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private string GetRowClass(string id)
        {
            // Ordinary string equality decides the match, so a null CurrentId highlights any row
            // whose Id is also null.
            if (CurrentId == id)
                return "cursor-default bg-vapp-accent-primary text-vapp-text-on-accent border-vapp-border-subtle border-b";
            return "cursor-pointer hover:bg-vapp-btn-hover border-vapp-border-subtle border-b";
        }

        private void SelectedRow(ListRow row)
        {
            OnRowChosen?.Invoke(row);
        }

        public void UpdateData()
        {
            StateHasChanged();
        }
    }
}
