/*
 * Chooses the landing view for the root and brains routes from the startup state and the signed-in
 * account. It shows a splash screen while startup is still running, then the not-started help or a
 * startup exception view, then the brains list for an authenticated account and the welcome page
 * otherwise. Each brain in the list gets a sync button whose icon follows its status. Handlers for
 * startup completion and account change re-render the page so the choice is made again; Initialize
 * subscribes them and Dispose removes them.
 */
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using Venus;
using VulcanShared;
using VulcanShared.Model;
using Deku.Services;
using Deku.Services.Controls;
using VulcanShared.Controls;
using VulcanShared.Pages;

namespace Deku.Pages;

[Route($"/")]
[Route($"/brains")]
public class RootPage : VenusComponentBase, IDisposable
{
	[Inject]
	WelreLio.Core.EventBus EventBus { get; set; }

	[Inject]
	VulcanClientInfo ClientInfo { get; set; }

	[Inject]
	Startup Startup { get; set; } = null!;	


	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Branch order matters: an unfinished startup that needs no help shows the splash, as does
		// any state while localization is initializing for the not-started control. For example, a
		// startup that needs help and did not start successfully, with localization ready, falls
		// to the next branch.
		if ((!Startup.IsStartupFinished && !ShowNotStartedControl) || Startup.IsInitializingLocalizationForNotStartedControl)
		{
			__builder.OpenComponent<LogoSplashScreen>(0);
			__builder.AddComponentParameter(1, "IsVisible", (object)true);
			__builder.CloseComponent();
		}
		else if (!Startup.IsStartedSuccessfully && ShowNotStartedControl)
		{
			// The scrollbar CSS goes into a style element ahead of the scrollable full-height
			// container; the failure branch repeats the same pattern.
			__builder.OpenElement(2, "style");
			__builder.AddContent(3, PageContainer.GetScrollbarCss());
			__builder.AddMarkupContent(4, ";\n    ");
			__builder.CloseElement();
			__builder.AddMarkupContent(5, "\n    ");

			__builder.OpenElement(6, "div");
			__builder.AddAttribute(7, "class", "h-screen overflow-y-auto");
			__builder.OpenComponent<NotStartedControl>(8);
			__builder.CloseComponent();
			__builder.CloseElement();
		}
		else if (Startup.StartupFailed)
		{
			__builder.OpenElement(9, "style");
			__builder.AddContent(10, PageContainer.GetScrollbarCss());
			__builder.AddMarkupContent(11, ";\n    ");
			__builder.CloseElement();
			__builder.AddMarkupContent(12, "\n    ");

			__builder.OpenElement(13, "div");
			__builder.AddAttribute(14, "class", "h-screen overflow-y-auto");
			__builder.OpenComponent<ShowExceptionWidget>(15);
			__builder.AddComponentParameter(16, "Title", (object)"Startup Failed");
			__builder.AddComponentParameter(17, "Exception", (object)Startup.StartupException);
			__builder.CloseComponent();
			__builder.CloseElement();
		}
		else if (ClientInfo.Account != null && ClientInfo.Account.IsAuthenticated)
		{
			__builder.OpenComponent<BrainsListPage>(18);
			__builder.AddComponentParameter(19, "BrainStatusCustomRenderFragment", (object)SyncButtonRenderFragment);
			__builder.CloseComponent();
		}
		else
		{
			__builder.OpenComponent<WelcomePage>(20);
			__builder.CloseComponent();
		}
	}

	private bool ShowNotStartedControl => Startup.NeedsHelpToStart;

	#region Custom RenderFragments

	/// <summary>
	/// A template that renders a status button for the brain it is given; a null brain renders
	/// nothing.
	/// </summary>
	private RenderFragment<ExtendedBrainInfo> SyncButtonRenderFragment
	{
		get
		{
			return (ExtendedBrainInfo brainInfo) => (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
			{
				if (brainInfo == null)
				{
					return;
				}

				// Local maps to fa-computer-classic, Remote to fa-signal-stream, Synced to
				// fa-cloud, and any other status to an empty icon name.
				string fAIcon = ((brainInfo!.BrainStatus == BrainStatus.Local) ? "fa-computer-classic" : ((brainInfo!.BrainStatus == BrainStatus.Remote) ? "fa-signal-stream" : ((brainInfo!.BrainStatus != BrainStatus.Synced) ? "" : "fa-cloud")));

				__builder.OpenComponent<SyncButton>(21);
				__builder.AddComponentParameter(22, "FAIcon", (object)fAIcon);
				__builder.AddComponentParameter(23, "BrainInfo", (object)brainInfo);
				__builder.AddComponentParameter(24, "DisableUploadDownloadAlerts", (object)true);
				__builder.AddComponentParameter(25, "PromptForUploadAndDownlod", (object)true);
				__builder.CloseComponent();
			};
		}
	}

	#endregion

	#region LifeCycle Hooks

	protected override void Initialize()
	{
		// Dispose undoes both subscriptions with the same handlers and client id, so the two pairs
		// must be kept in step.
		Startup.OnStartupFinished += StartupFinishedHandler;
		EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
	}


	/// <summary>
	/// The event may be raised off the renderer's thread, so the re-render goes through
	/// InvokeAsync. The returned task does not wait for that render, which comes after the other
	/// handlers of the event: the welcome page, still shown, opens the brains list tab first.
	/// </summary>
	Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
	{
		InvokeAsync(async () => { await Task.Yield(); StateHasChanged(); });
		return Task.CompletedTask;
	}

	void StartupFinishedHandler(object? sender, EventArgs e)
	{
		// Marshals the re-render onto the renderer through InvokeAsync; the next render picks its
		// branch from the final startup state.
		InvokeAsync(StateHasChanged);
	}


	public void Dispose()
	{
		Startup.OnStartupFinished -= StartupFinishedHandler;
		EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
	}

	#endregion
}
