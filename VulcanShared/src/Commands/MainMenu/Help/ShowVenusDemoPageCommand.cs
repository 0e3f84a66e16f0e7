/*
 * Command that navigates to the /venus demo page through the interaction manager's brain
 * navigation; it is visible and enabled only for internal-user accounts.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Help;

public class ShowVenusDemoPageCommand : VulcanCommandBaseAsync
{
	private readonly VenusSession _venusSession;

	static ShowVenusDemoPageCommand()
	{
		Ids[typeof(ShowVenusDemoPageCommand)] = "MainMenu.Help.ShowVenusDemoPage";
	}

	public ShowVenusDemoPageCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
		// GetRequiredService throws during construction if no VenusSession is registered, unlike
		// the optional lookups in other commands.
		_venusSession = InteractionManager.ServiceProvider.GetRequiredService<VenusSession>();
	}

	public override bool IsVisible()
	{
		// A null account yields false, which also disables the command because CanExecute reuses
		// this check.
		return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false;
	}

	public override bool CanExecute()
	{
		return IsVisible();
	}

	protected override async Task ExecuteAsync()
	{
		await InteractionManager.HandleNavigateToBrainAsync(
			new NavigateToBrainEventArgs("/venus", false, false, false));
	}
}
