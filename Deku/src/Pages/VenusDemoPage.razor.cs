/*
 * Serves the venus route by nesting the Venus demo component in a PageContainer, which is in turn
 * the PageFragment of a DekuContainer. The demo gets the same outer wrapping as the other pages,
 * with no state or logic of its own.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using Venus;
using Venus.Demo;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace Deku.Pages;

[Route($"/venus")]
public class VenusDemoPage : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<DekuContainer>(0);
		__builder.AddAttribute(1, "PageFragment", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<PageContainer>(2);
			__builder2.AddAttribute(3, "PageFragment", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
			{
				__builder3.OpenComponent<VenusDemoComponent>(4);
				__builder3.CloseComponent();
			});
			__builder2.CloseComponent();
		});
		__builder.CloseComponent();
	}
}
