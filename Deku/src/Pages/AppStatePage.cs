/*
 * Serves the /app-state route by nesting the shared app-state page inside a shared PageContainer,
 * which itself fills the PageFragment slot of a DekuContainer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Pages;

namespace Deku.Pages;

[Route("/app-state")]
public class AppStatePage
    : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The integer arguments are sequence numbers the renderer uses to diff trees, so each must
        // stay fixed for its position.
        __builder.OpenComponent<DekuContainer>(0);
        __builder.AddAttribute(1, "PageFragment", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<VulcanShared.Pages.PageContainer>(2);
            __builder2.AddAttribute(3, "PageFragment", (RenderFragment)(__builder3 => {
                                __builder3.OpenComponent<VulcanShared.Pages.AppStatePage>(4);
                                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
