/*
 * Command that opens the release notes dialog through the page container; it overrides no
 * visibility or enablement checks, so those come from VulcanCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Help;

public class ReleaseNotesCommand : VulcanCommandBase
{
	static ReleaseNotesCommand()
	{
		Ids[typeof(ReleaseNotesCommand)] = "MainMenu.Help.ReleaseNotes";
	}

	public ReleaseNotesCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	protected override void Execute()
	{
		InteractionManager.PageContainer.ShowReleaseNotesDialog();
	}
}
