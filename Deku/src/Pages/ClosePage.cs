/*
 * Serves the /close route with a DekuContainer whose page content is only an empty div that fills
 * the screen with a surface background.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Deku.Pages;

[Route("/close")]
public class ClosePage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DekuContainer>(0);
        __builder.AddAttribute(1, "PageFragment", (RenderFragment)(__builder2 => {
            __builder2.AddMarkupContent(2, "<div class=\"bg-vapp-surface-2 h-screen w-screen\"></div>");
        }
        ));
        __builder.CloseComponent();
    }
}
