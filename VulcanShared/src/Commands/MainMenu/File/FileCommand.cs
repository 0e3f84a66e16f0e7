/*
 * Registers the id of the main menu's File section and inherits everything else from
 * MenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.File;

public class FileCommand : MenuSectionCommandBase
{
	static FileCommand()
	{
		Ids[typeof(FileCommand)] = "MainMenu.File";
	}

	public FileCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}
}
