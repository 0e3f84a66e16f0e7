/*
 * Deletes the selected thoughts except the brain's home thought. The command is enabled when at
 * least one selected thought is both non-home and editable. It is always shown on the toolbar; in
 * menus it appears when some selected thought cannot be forgotten or when alternate commands are
 * showing.
 */
using VulcanShared.Pages;
using Venus;
using Venus.CommandManager;

namespace VulcanShared.Commands;

[ModifierUpdate]
public class DeleteThoughtsCommand : VulcanCommandBaseAsync
{
    static DeleteThoughtsCommand()
    {
        CommandBase.Ids[typeof(DeleteThoughtsCommand)] = "Select.DeleteThoughts";
    }

    public DeleteThoughtsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        if (!IsBrainContextAvailable || InteractionManager.SelectedThoughts == null)
        {
            return false;
        }

        bool hasThoughtsToDelete = false;
        foreach (var thought in InteractionManager.SelectedThoughts)
        {
            // The loop stops at the first match, so a single editable non-home thought is enough
            // to enable the command.
            if (thought.Id != BrainContext.Brain.HomeThoughtId && BrainContext.CanEditThought(thought.Id))
            {
                hasThoughtsToDelete = true;
                break;
            }
        }

        return hasThoughtsToDelete;
    }

    public override bool IsAlternativeShowing() => ShowAlternateCommands;

    public override bool IsVisible()
    {
        if(IsBrainContextAvailable && InteractionManager.SelectedThoughts?.Any(t
                                            => !BrainContext.CanForgetThought(t)) == true)
        {
            return true;
        }

        return ShowAlternateCommands;
    }

    public override bool IsVisibleForToolbar() => true;

    protected override async Task ExecuteAsync()
    {
        // The home thought is removed from the id list before deletion.
        var thoughtIds = InteractionManager.SelectedThoughts
            .Where(t => t.Id != BrainContext.Brain.HomeThoughtId)
            .Select(t => t.Id)
            .ToList();

        await BrainContext.DeleteThoughtsAsync(thoughtIds);
    }
}
