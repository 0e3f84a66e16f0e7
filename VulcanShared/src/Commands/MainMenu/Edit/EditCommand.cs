/*
 * Registers the id of the main menu's Edit section; everything else is inherited from
 * BrainMenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Edit;

public class EditCommand : BrainMenuSectionCommandBase
{
	static EditCommand()
	{
		Ids[typeof(EditCommand)] = "MainMenu.Edit";
	}
	public EditCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{

	}
}
