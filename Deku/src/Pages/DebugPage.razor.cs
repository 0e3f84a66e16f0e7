/*
 * Serves the /debug route by placing the shared debug page, with no parameters, into a
 * DekuContainer's PageFragment slot.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Deku.Pages;

[Route("/debug")]
public class DebugPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DekuContainer>(0);
        __builder.AddAttribute(1, "PageFragment", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<VulcanShared.Pages.DebugPage>(2);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
