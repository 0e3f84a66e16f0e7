/*
 * Command that moves focus to the plex area and adjusts the view mode; it is enabled only while an
 * interaction context exists and is kept off the toolbar.
 */
using Venus;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Brain;

public class FocusPlexCommand : VulcanCommandBase
{
	static FocusPlexCommand()
	{
		Ids[typeof(FocusPlexCommand)] = "Brain.FocusPlex";
	}

	public FocusPlexCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	public override bool IsAllowedOnToolbar => false;

	public override bool CanExecute()
	{
		return InteractionManager.InteractionContext is not null;
	}

	protected override void Execute()
	{
		// The task is discarded, so Execute does not wait for the focus change.
		_ = InteractionManager.InteractionContext?.ChangeFocusAreaAndAdjustViewModeAsync(FocusedArea.Plex);
	}
}
