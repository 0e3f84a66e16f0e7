/*
 * Opens the select-related dialog from the active brain dialogs whenever a thought is available;
 * the dialog call takes no arguments.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class SelectRelatedThoughtsCommand(VulcanInteractionManager interactionManager) : VulcanCommandBase(interactionManager)
{
    static SelectRelatedThoughtsCommand()
    {
        Ids[typeof(SelectRelatedThoughtsCommand)] = "Select.SelectRelated";
    }

    public override bool CanExecute()
    {
        return IsThoughtAvailable;
    }

    protected override void Execute()
    {
        InteractionManager.ActiveBrainDialogs.ShowSelectRelatedDialog();
    }
}
