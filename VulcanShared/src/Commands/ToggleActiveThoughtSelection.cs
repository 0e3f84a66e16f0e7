/*
 * Adds the command's thought to the current selection, or removes it if it is already selected,
 * then writes the whole id list back through the interaction context.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ToggleActiveThoughtSelection(VulcanInteractionManager interactionManager) : VulcanCommandBaseAsync(interactionManager)
{
    static ToggleActiveThoughtSelection()
    {
        Ids[typeof(ToggleActiveThoughtSelection)] = "Select.ToggleActiveThought";
    }

    public override bool CanExecute()
    {
        return IsThoughtAvailable;
    }

    protected override async Task ExecuteAsync()
    {
        // The selection is copied into a new list so it can be edited before being set again.
        var selectedIds = InteractionManager.InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
        if (selectedIds.Contains(Thought.Id))
        {
            selectedIds.Remove(Thought.Id);
        }
        else
        {
            selectedIds.Add(Thought.Id);
        }

        await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(selectedIds, true, false);
    }
}
