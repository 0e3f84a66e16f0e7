/*
 * Shows a fixed placeholder centered in its area, with a "Canvas" heading and a coming-soon note.
 * The markup never depends on the cascaded interaction context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;

namespace VulcanShared.Controls
{
    public class CanvasView : ComponentBase
    {
        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"flex items-center justify-center h-full w-full\"><div class=\"text-center p-8\"><h2 class=\"text-2xl font-bold mb-4\">Canvas</h2>\n        <p class=\"text-gray-600\">Canvas view coming soon...</p></div></div>");
        }
    }
}
