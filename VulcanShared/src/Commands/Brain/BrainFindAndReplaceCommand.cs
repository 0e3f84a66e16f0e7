/*
 * Command that opens the find-and-replace dialog for the current action brain, under the id
 * registered in the static constructor.
 */
using WelreLio.Core;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Brain;

public class BrainFindAndReplaceCommand : VulcanCommandBase
{
	static BrainFindAndReplaceCommand()
	{
		Ids[typeof(BrainFindAndReplaceCommand)] = "Brain.BrainFindAndReplace";
	}

	public BrainFindAndReplaceCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		// Hidden when there is no action brain, or when that brain is the user's meta brain as
		// judged from its id and user id.
		return IsActionBrainAvailable && !UserMetaBrainHelper.IsUserMetaBrainId(ActionBrain.Id, ActionBrain.UserId);
	}

	public override bool CanExecute()
	{
		// Also requires welrelio to be local or synced before the dialog can open.
		return IsActionBrainLocalOrSynced && IsVisible();
	}

	protected override void Execute()
	{
		InteractionManager.PageContainer.ShowBrainFindAndReplaceDialog(ActionBrain);
	}
}
