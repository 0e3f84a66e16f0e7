/*
 * Desktop-only command that asks the window tab manager to create a brains tab. Without a
 * DekuInteractionManager or a tab manager, it logs an error and does nothing.
 */
using Venus;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

public class NewTabCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.NewTabCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;
    
    static NewTabCommand()
    {
        // Set in the static constructor so the ID is registered once per type before any instance
        // exists, keeping the deserialization key fixed.
        CommandBase.Ids[typeof(NewTabCommand)] =
                "MainMenu.File.NewTab";
    }

    public NewTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }
             

    public override bool CanExecute()
    {
        // Enablement matches visibility and doesn't depend on how many tabs are open.
        return IsDekuDesktop;
    }

    protected override async Task ExecuteAsync()
    {
        if (_dekuInteractionManager?.WindowTabManager == null)
        {
            // Logged and skipped rather than thrown, so the menu action fails quietly.
            logger.Error(LogMessage.Create("NewTabCommand.ExecuteAsync: WindowTabManager is null"));
            return;
        }

        // The new tab starts as welrelio-list tab and is activated at once.
        await _dekuInteractionManager.WindowTabManager.CreateBrainsTabAsync(activateTab: true);
    }
}
