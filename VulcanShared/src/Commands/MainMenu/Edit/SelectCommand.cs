/*
 * Registers the id of the Edit menu's Select section; everything else is inherited from
 * BrainMenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Edit;

public class SelectCommand : BrainMenuSectionCommandBase
{
	static SelectCommand()
	{
		Ids[typeof(SelectCommand)] = "MainMenu.Edit.Select";
	}
	public SelectCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{

	}
}
