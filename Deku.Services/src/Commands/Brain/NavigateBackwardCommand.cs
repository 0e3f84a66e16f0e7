/*
 * Turns the Deku main toolbar's back navigation into a command. It is enabled only on Deku when
 * the current container's toolbar can go back, and it is drawn with a custom toolbar fragment.
 */
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.Brain;

/// <summary>
/// This command uses Deku's toolbar to navigate backward.
/// </summary>
public class NavigateBackwardCommand : VulcanCommandBase
{
    static NavigateBackwardCommand()
    {
        Venus.CommandBase.Ids[typeof(NavigateBackwardCommand)] = "Brain.NavigateBackward";
    }

    private DekuInteractionManager? _dekuInteractionManager;

    public NavigateBackwardCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // The Deku manager is kept only when IsDeku holds and the cast succeeds; otherwise the
        // field stays null.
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
        // A null manager, container or toolbar gives false.
        return IsDeku ? _dekuInteractionManager?.DekuContainerLocator.Current?.DekuMainToolbar?.CanGoBack ?? false : false;
    }

    protected override void Execute()
    {
        _dekuInteractionManager?.DekuContainerLocator.Current?.DekuMainToolbar?.GoBack();
    }

    public override string? GetToolbarRenderFragmentId()
    {
        return "NavigateBackwardCustomRenderFragment";
    }
}
