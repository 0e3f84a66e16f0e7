/*
 * Wraps the shared welcome page in a DekuContainer, sends its brain navigation requests to the
 * container's handler, and stores the id of a user who logs in successfully as LastUserId in the
 * app state settings. The page has no route of its own; the root page shows it when no
 * authenticated account exists. After the first render, the shared welcome page becomes the
 * container's page context.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using Venus;
using VulcanShared;
using VulcanShared.Model;
using Deku.Services;
using VulcanShared.Pages;

namespace Deku.Pages;

public class WelcomePage : ComponentBase
{
	[Inject]
	DekuStateManager DekuStateManager { get; set; } = null!;

	DekuContainer? _dekuContainer;
	VulcanShared.Pages.WelcomePage? _welcomePage; 

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<DekuContainer>(0);
		__builder.AddAttribute(1, "PageFragment", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<VulcanShared.Pages.WelcomePage>(2);
			__builder2.AddComponentParameter(3, "OnNavigateToBrain", (object)EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, _dekuContainer!.HandleNavigateToBrainAsync));
			__builder2.AddComponentParameter(4, "OnSuccessfulLogin", (object)(Action<Guid>)SuccessfulLoginHandler);
			__builder2.AddComponentReferenceCapture(5, delegate (object __value)
			{
				_welcomePage = (VulcanShared.Pages.WelcomePage)__value;
			});
			__builder2.CloseComponent();
		});
		__builder.AddComponentReferenceCapture(6, delegate (object __value)
		{
			_dekuContainer = (DekuContainer)__value;
		});
		__builder.CloseComponent();
	}

	protected override void OnAfterRender(bool firstRender)
	{
		if (firstRender)
		{
			_dekuContainer!.SetPageContext(_welcomePage!);
		}
	}
	private void SuccessfulLoginHandler(Guid userId)
	{
		DekuStateManager.AppStateSettings.LastUserId = userId;
	}
}
