/*
 * Adds a Help menu command that shows the offline activation dialog. The dialog provider is
 * resolved once, when the command is built. If no provider is resolved, the command is hidden and
 * disabled.
 */
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services.Commands.MainMenu.Help;

public class OfflineActivationCommand : VulcanCommandBase
{
	/// <summary>
	/// This is null when the resolver returns no provider, and both IsVisible and CanExecute test
	/// for that.
	/// </summary>
	private readonly IOfflineActivationDialogProvider? _dialogProvider;

	static OfflineActivationCommand()
	{
		Ids[typeof(OfflineActivationCommand)] = "MainMenu.Help.OfflineActivation";
	}

	public OfflineActivationCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
		_dialogProvider = interactionManager.DependencyResolver.Resolve<IOfflineActivationDialogProvider>();
	}

	public override bool IsVisible()
	{
		return _dialogProvider != null;
	}

	public override bool CanExecute()
	{
		return _dialogProvider != null;
	}

	protected override void Execute()
	{
		_dialogProvider?.ShowOfflineActivationDialog();
	}
}
