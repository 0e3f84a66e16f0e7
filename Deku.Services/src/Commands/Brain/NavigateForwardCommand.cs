/*
 * Turns the Deku main toolbar's forward navigation into a command. It is enabled only on Deku when
 * the current container's toolbar can go forward, and it uses its own toolbar render fragment.
 */
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.Brain;

/// <summary>
/// This command uses Deku's toolbar to navigate forward.
/// </summary>
public class NavigateForwardCommand : VulcanCommandBase
{
    static NavigateForwardCommand()
    {
        Venus.CommandBase.Ids[typeof(NavigateForwardCommand)] = "Brain.NavigateForward";
    }

    private DekuInteractionManager? _dekuInteractionManager;

    public NavigateForwardCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // The field is set only on Deku with a Deku interaction manager and stays null otherwise.
        if (IsDeku)
        {
            if (interactionManager is DekuInteractionManager dekuInteractionManager)
            {
                _dekuInteractionManager = dekuInteractionManager;
            }
        }
    }

    public override bool CanExecute()
    {
        // A null manager, container or toolbar disables the command.
        return IsDeku ? _dekuInteractionManager?.DekuContainerLocator.Current?.DekuMainToolbar?.CanGoForward ?? false : false;
    }

    protected override void Execute()
    {
        _dekuInteractionManager?.DekuContainerLocator.Current?.DekuMainToolbar?.GoForward();
    }

    public override string? GetToolbarRenderFragmentId()
    {
        return "NavigateForwardCustomRenderFragment";
    }
}
