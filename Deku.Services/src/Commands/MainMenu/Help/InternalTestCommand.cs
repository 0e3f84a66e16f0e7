/*
 * Adds a Help menu command that opens the splash window through the bridge. It is shown and
 * runnable only for an account flagged as an internal user; a missing account counts as false.
 */
using System.Threading.Tasks;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Help;

public class InternalTestCommand : VulcanCommandBaseAsync
{
	static InternalTestCommand()
	{
		Ids[typeof(InternalTestCommand)] = "MainMenu.Help.InternalTest";
	}

	public InternalTestCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false;
	}

	public override bool CanExecute()
	{
		return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false;
	}

	protected override async Task ExecuteAsync()
	{
		await DekuBridge.OpenSplashWindowAsync();
	}
}
