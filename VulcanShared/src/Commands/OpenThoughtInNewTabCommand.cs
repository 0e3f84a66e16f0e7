/*
 * Opens the action thought in a new tab and is hidden on narrow devices. The menu entry also hides
 * while alternate commands are on, when the new-window command takes its place, but the toolbar
 * entry stays.
 */
using VulcanShared.Pages;
using WelreLio.Client;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class OpenThoughtInNewTabCommand : OpenThoughtCommandBase
{
    static OpenThoughtInNewTabCommand()
    {
        Ids[typeof(OpenThoughtInNewTabCommand)] = "Thought.OpenThoughtInNewTab";
    }
    
    public OpenThoughtInNewTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager) => OpenThoughtInMode = OpenThoughtIn.NewTab;
    
    public override bool IsVisible()
    {
        // The native utilities are resolved on every visibility check rather than kept in a field.
        var nativeClientUtilities = InteractionManager.DependencyResolver.Resolve<INativeClientUtilities>();
        return base.IsVisible() 
            && !nativeClientUtilities.IsNarrowDevice 
            && !ShowAlternateCommands;
    }
    
    public override bool IsVisibleForToolbar()
    {
        var nativeClientUtilities = InteractionManager.DependencyResolver.Resolve<INativeClientUtilities>();
        return base.IsVisibleForToolbar() 
            && !nativeClientUtilities.IsNarrowDevice;
    }
}
