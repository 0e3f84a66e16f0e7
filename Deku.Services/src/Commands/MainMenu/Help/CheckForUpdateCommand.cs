/*
 * Adds a Help menu command that starts an interactive update. The update helper comes from the
 * dependency resolver in the constructor. The command is shown and runnable only when the helper
 * was resolved and its enterprise flag is not true. The static constructor registers the command's
 * id string.
 */
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Services;
using Deku.Services.Platform;

namespace Deku.Services.Commands.MainMenu.Help;

public class CheckForUpdateCommand : VulcanCommandBase
{
	private IUpdateHelper? _updateHelper;

	static CheckForUpdateCommand()
	{
		Ids[typeof(CheckForUpdateCommand)] = "MainMenu.Help.CheckForUpdate";
	}

	public CheckForUpdateCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
		_updateHelper = interactionManager.DependencyResolver.Resolve<IUpdateHelper>();
	}

	public override bool IsVisible()
	{
		return _updateHelper != null && _updateHelper.IsDisabledForEnterprise != true;
	}

	public override bool CanExecute()
	{
		return _updateHelper != null && _updateHelper.IsDisabledForEnterprise != true;
	}

	protected override void Execute()
	{
		_updateHelper?.BeginInteractiveUpdate();
	}
}
