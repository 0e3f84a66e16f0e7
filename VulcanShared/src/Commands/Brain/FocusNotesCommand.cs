/*
 * Command that moves focus to the notes part of the content area and adjusts the view mode; it is
 * kept off the toolbar.
 */
using Venus;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Brain;

public class FocusNotesCommand : VulcanCommandBase
{
	static FocusNotesCommand()
	{
		Ids[typeof(FocusNotesCommand)] = "Brain.FocusNotes";
	}

	public FocusNotesCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	public override bool IsAllowedOnToolbar => false;

	public override bool CanExecute()
	{
		return InteractionManager.InteractionContext is not null;
	}

	protected override void Execute()
	{
		// The focus change is asynchronous and its task is discarded, so Execute returns before
		// the change finishes.
		_ = InteractionManager.InteractionContext?.ChangeFocusAreaAndAdjustViewModeAsync(FocusedArea.ContentAreaNotes);
	}
}
