/*
 * Opens the change-kind dialog for the current thought, but only for a writeable thought in an
 * available brain that is not the brain's home thought, is not forgotten and has an ACType other
 * than 1.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ChangeThoughtKindCommand(VulcanInteractionManager interactionManager)
    : VulcanCommandBase(interactionManager)
{

    static ChangeThoughtKindCommand()
    {
        Ids[typeof(ChangeThoughtKindCommand)] = "Thought.ChangeThoughtKind";
    }

    public override bool CanExecute()
    {
        return IsBrainContextAvailable && IsActionThoughtWriteable
            && Thought.Id != BrainContext.Brain.HomeThoughtId
            && Thought.ACType != 1
            && Thought.ForgottenDateTime is null;
    }

    protected override void Execute()
    {
        InteractionManager.ActiveBrainDialogs.ShowChangeThoughtKindDialog(Thought);
    }
}
