/*
 * Restores forgotten thoughts from the current selection by passing their ids, without the brain's
 * home thought, to BrainContext.RememberThoughtsAsync.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class RememberThoughtsCommand(VulcanInteractionManager interactionManager) : VulcanCommandBaseAsync(interactionManager)
{
    static RememberThoughtsCommand()
    {
        Ids[typeof(RememberThoughtsCommand)] = "Select.RememberThoughts";
    }

    public override bool IsVisible()
    {
        if (!IsBrainContextAvailable)
            return false;

        var selected = SelectedThoughts;
        // The command is visible when at least one selected thought has a ForgottenDateTime; a
        // null selection compares as false.
        return selected?.Any(t => t.ForgottenDateTime is not null) == true;
    }

    public override bool CanExecute()
    {
        if (!IsBrainContextAvailable || !HasSelectedThoughts)
            return false;

        // CanExecute starts from visibility and also becomes true once any selected thought is not
        // the home thought and is editable, so either condition is enough.
        var canVisible = IsVisible();

        foreach (var thought in SelectedThoughts!)
        {
            if (thought.Id != BrainContext!.Brain.HomeThoughtId && BrainContext!.CanEditThought(thought.Id))
            {
                canVisible = true;
                break;
            }
        }
        return canVisible;
    }

    protected override Task ExecuteAsync()
    {
        var list = InteractionManager.SelectedThoughts
            .Where(t => t.Id != BrainContext!.Brain.HomeThoughtId)
            .Select(t => t.Id)
            .ToList();

        return BrainContext!.RememberThoughtsAsync(list);
    }
}
