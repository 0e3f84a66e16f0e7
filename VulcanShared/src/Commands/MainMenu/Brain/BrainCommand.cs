/*
 * Registers the id of the main menu's Brain section; everything else is inherited from
 * BrainMenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Brain;

public class BrainCommand : BrainMenuSectionCommandBase
{
	static BrainCommand()
	{
		Ids[typeof(BrainCommand)] = "MainMenu.Brain";
	}

	public BrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

}
