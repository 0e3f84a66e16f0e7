/*
 * Offers deleting the action brain's local copy. It is shown only on Deku, enabled only when the
 * brain is local or synced, and opens the shared delete dialog with true, where
 * DeleteRemoteBrainCommand passes false.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class DeleteLocalBrainCommand : VulcanCommandBase
{
    static DeleteLocalBrainCommand()
    {
        Ids[typeof(DeleteLocalBrainCommand)] = "Brain.DeleteLocalBrain";
    }

    public override bool IsKeyboardBindable => false;

    public DeleteLocalBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return InteractionManager.BackendPlatformInfo.IsDeku;
    }

    public override bool CanExecute()
    {
        return IsActionBrainLocalOrSynced && IsVisible();
    }

    protected override void Execute()
    {
        InteractionManager.GeneralBrainDialogs.ShowDeleteBrainDialog(true);
    }
}
