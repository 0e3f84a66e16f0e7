/*
 * Answers the create-account and signup routes by rendering the shared account creation page as
 * the PageFragment of a DekuContainer, adding no state, parameters or logic of its own.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Core;
using VulcanShared;

namespace Deku.Pages.Account;

[Route($"/create-account")]
[Route($"/signup")]
public class CreateAccountPage : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<DekuContainer>(0);
		__builder.AddAttribute(1, "PageFragment", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<VulcanShared.Pages.Account.CreateAccountPage>(2);
			__builder2.CloseComponent();
		});
		__builder.CloseComponent();
	}
}
