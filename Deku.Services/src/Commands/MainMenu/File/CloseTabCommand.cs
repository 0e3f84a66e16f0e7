/*
 * Closes the interaction manager's ActionTab by passing its ID to the core app actions service.
 * The command is visible only on desktop and enabled only while an action tab exists.
 */
using Microsoft.Extensions.DependencyInjection;
using Venus;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services.Commands.MainMenu.File;

public class CloseTabCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.CloseTabCommand");
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;
    
    static CloseTabCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(CloseTabCommand)] = "MainMenu.File.CloseTab";
    }

    public CloseTabCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // Also false when the interaction manager isn't a DekuInteractionManager, because the cast
        // then yields null.
        return _dekuInteractionManager?.ActionTab != null;
    }

    protected override async Task ExecuteAsync()
    {
        var action = _dekuInteractionManager?.ActionTab;
        if (action == null)
        {
            // Covers the action tab being gone by the time execution runs; the error is logged and
            // nothing is closed.
            logger.Error(LogMessage.Create("CloseTabCommand.ExecuteAsync: ActionTab is null"));
            return;
        }

        // GetRequiredService throws if ICoreAppActions isn't registered, so a missing registration
        // surfaces as an exception rather than a silent no-op.
        var coreAppActions = InteractionManager.ServiceProvider.GetRequiredService<ICoreAppActions>();
        await coreAppActions.CloseTabAsync(action.Id);
    }
}
