/*
 * Closes the window holding this interaction manager's tab by passing the tab's ID to the resolved
 * window manager. It keeps the base class visibility and enablement.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

public class CloseWindowCommand : VulcanCommandBaseAsync
{
    static CloseWindowCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(CloseWindowCommand)] = "MainMenu.File.CloseWindow";
    }

    public CloseWindowCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override async Task ExecuteAsync()
    {
        var windowManager = InteractionManager.DependencyResolver.Resolve<IWindowManager>();
        // The tab ID comes from the interaction manager's own tab state, not from an action tab.
        await windowManager.CloseWindowForBrainTabAsync(InteractionManager.TabState.TabId);
    }
}
