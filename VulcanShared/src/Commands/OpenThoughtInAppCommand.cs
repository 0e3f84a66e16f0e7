/*
 * Opens the action thought inside the app by navigating in place, and is offered only when the
 * platform is Vulcan.
 */
using VulcanShared.Pages;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public class OpenThoughtInAppCommand : OpenThoughtCommandBase
{
    static OpenThoughtInAppCommand()
    {
        Ids[typeof(OpenThoughtInAppCommand)] = "Thought.OpenThoughtInApp";
    }
    
    public OpenThoughtInAppCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => OpenThoughtInMode = OpenThoughtIn.App;

    public override bool IsVisible() => base.IsVisible() && BackendPlatformInfo.IsVulcan;
}
