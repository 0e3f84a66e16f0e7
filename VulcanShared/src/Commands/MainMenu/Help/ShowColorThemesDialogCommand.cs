/*
 * Command that opens the color themes dialog; it is shown and enabled only for accounts flagged as
 * internal users.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Help;

public class ShowColorThemesDialogCommand : VulcanCommandBase
{
	static ShowColorThemesDialogCommand()
	{
		Ids[typeof(ShowColorThemesDialogCommand)] = "MainMenu.Help.ShowColorThemesDialog";
	}

	public ShowColorThemesDialogCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		// A null account yields false, so the command is hidden when no account is present.
		return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false;
	}

	public override bool CanExecute()
	{
		return IsVisible();
	}

	protected override void Execute()
	{
		InteractionManager.PageContainer.ShowColorThemesDialog();
	}
}
