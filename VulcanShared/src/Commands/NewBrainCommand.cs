/*
 * Opens the new-brain dialog. It is enabled whenever the dialog service exists, regardless of any
 * action brain, and Execute calls that service without a null check.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class NewBrainCommand : VulcanCommandBase
{
    static NewBrainCommand()
    {
        Ids[typeof(NewBrainCommand)] = "Brain.NewBrain";
    }

    public NewBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        return InteractionManager.GeneralBrainDialogs != null;
    }

    protected override void Execute()
    {
        InteractionManager.GeneralBrainDialogs.ShowNewBrainDialog();
    }
}
