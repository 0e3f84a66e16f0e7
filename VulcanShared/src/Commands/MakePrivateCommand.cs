/*
 * Sets the selected normal thoughts' access type to private. The command is enabled when at least
 * one selected non-home thought is normal, currently public and editable. Execution filters only
 * by home thought and kind, then sends the remaining ids in one SetThoughtAcTypeAsync call.
 */
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public class MakePrivateCommand : VulcanCommandBaseAsync
{
    static MakePrivateCommand()
    {
        CommandBase.Ids[typeof(MakePrivateCommand)] = "Select.MakePrivate";
    }

    public MakePrivateCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        if (!IsBrainContextAvailable || !HasSelectedThoughts) { return false; }

        foreach (var thought in SelectedThoughts)
        {
            // The first qualifying thought returns true, so a mix such as one public and two
            // private thoughts still enables the command.
            if (thought.Id != BrainContext.Brain.HomeThoughtId
                && thought is not null
                && thought.Kind == ThoughtKind.Normal
                && thought.ACType == ACType.Public.AsInt()
                && BrainContext.CanEditThought(thought.Id))
            {
                return true;
            }
        }

        return false;
    }

    protected override Task ExecuteAsync() =>
        BrainContext.SetThoughtAcTypeAsync(
            InteractionManager.SelectedThoughts.Where(t => t.Id != BrainContext.Brain.HomeThoughtId && t.Kind == ThoughtKind.Normal)
                .Select(t => t.Id).ToList(),
            ACType.Private.AsInt());
}
