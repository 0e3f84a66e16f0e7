/*
 * Lets the user mark or unmark the action brain as a favourite from a menu, passing the change to
 * the brains list page.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Adds or removes welrelio from the user's favourites. The check mark reflects welrelio's
/// presence in FavoriteBrainsIdsList.
/// </summary>
public class ToggleFavoriteBrainCommand : VulcanCommandBase
{
    static ToggleFavoriteBrainCommand()
    {
        Ids[typeof(ToggleFavoriteBrainCommand)] = "Brain.FavoriteBrain";
    }

    public override bool IsKeyboardBindable => false;

    public ToggleFavoriteBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsChecked()
    {
        // Returns false when there is no action brain, so the unchecked state also covers that
        // case.
        return IsActionBrainAvailable && InteractionManager.ClientInfo.UserSettings.FavoriteBrainsIdsList.Contains(ActionBrain.Id);
    }

    public override bool CanExecute()
    {
        return IsActionBrainAvailable;
    }

    protected override void Execute()
    {
        // The command keeps no state of its own; the list page performs the toggle.
        InteractionManager.BrainsListPage.ToggleFavoriteBrain(ActionBrain.Id);
    }
}
