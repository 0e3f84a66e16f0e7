/*
 * Moves the ActionTab into a new window in three steps. It builds a brain route from the tab's
 * brain ID, active thought and brain-box flag, opens a window at that route, and then closes the
 * tab here. The window is created before the tab is closed, so the content is already reopening
 * when the tab leaves this window. Enablement requires an action tab and more than one tab in the
 * window, so a window's only tab can't be moved out.
 */
using Microsoft.Extensions.DependencyInjection;
using Venus;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services.Commands.MainMenu.File;

public class MoveTabToNewWindowCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.MoveTabToNewWindowCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;
    
    static MoveTabToNewWindowCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(MoveTabToNewWindowCommand)] = "MainMenu.File.MoveTabToNewWindow";
    }

    public MoveTabToNewWindowCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        return _dekuInteractionManager?.ActionTab != null && 
               _dekuInteractionManager?.WindowTabManager?.Tabs.Count > 1;
    }

    protected override async Task ExecuteAsync()
    {
        var action = _dekuInteractionManager?.ActionTab;
        if (action == null || _dekuInteractionManager?.WindowTabManager == null)
        {
            logger.Error(LogMessage.Create("MoveTabToNewWindowCommand.ExecuteAsync: ActionTab is null"));
            return;
        }

        // Get the IWindowManager service
        var windowManager = InteractionManager.ServiceProvider.GetRequiredService<IWindowManager>();
        // Both services come from GetRequiredService, which throws when either isn't registered,
        // before any window is created or tab closed.
        var coreAppActions = InteractionManager.ServiceProvider.GetRequiredService<ICoreAppActions>();

        // Create a route for the new window matching this tab's state
        var route = Utils.GetBrainRoute(
            action.BrainId,
            action.TabState.ActiveThoughtId,
            isBrainBox: action.IsBrainBox
        );

        // Create a new window
        windowManager.CreateNewWindow(
            startPath: route
        );

        // Close the tab in the current window
        await coreAppActions.CloseTabAsync(action.Id);
    }
}
