/*
 * Declares the View main-menu section, registering id MainMenu.View; all other behaviour comes
 * from BrainMenuSectionCommandBase.
 */
using Venus;
using VulcanShared.Commands.MainMenu;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.View;

public class ViewCommand : BrainMenuSectionCommandBase
{
    static ViewCommand()
    {
        CommandBase.Ids[typeof(ViewCommand)] = "MainMenu.View";
    }

    public ViewCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
}
