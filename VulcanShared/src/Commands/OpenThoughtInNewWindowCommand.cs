/*
 * Opens the action thought in a new window on Vulcan or the Deku desktop. In the menu it appears
 * only with alternate commands on, standing in for the new-tab command, and it reports itself as
 * the alternative at that time. The toolbar entry ignores that flag.
 */
using VulcanShared.Pages;
using WelreLio.Client;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class OpenThoughtInNewWindowCommand : OpenThoughtCommandBase
{
    static OpenThoughtInNewWindowCommand()
    {
        Ids[typeof(OpenThoughtInNewWindowCommand)] = "Thought.OpenThoughtInNewWindow";
    }

    public OpenThoughtInNewWindowCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => OpenThoughtInMode = OpenThoughtIn.NewWindow;
    public override bool IsVisible() => base.IsVisible() 
        && (BackendPlatformInfo.IsVulcan || IsDekuDesktop) 
        && ShowAlternateCommands;
    
    public override bool IsVisibleForToolbar() => base.IsVisibleForToolbar() 
        && (BackendPlatformInfo.IsVulcan || IsDekuDesktop);

    public override bool IsAlternativeShowing()
    {
        return ShowAlternateCommands;
    }
}
