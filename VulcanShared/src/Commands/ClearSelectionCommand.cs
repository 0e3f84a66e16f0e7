/*
 * Command that empties the thought selection by handing an empty id list to the interaction
 * context; it is enabled only while at least one thought is selected.
 */
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public class ClearSelectionCommand : VulcanCommandBaseAsync
{
    static ClearSelectionCommand()
    {
        // The static constructor fills in this type's id in the shared CommandBase.Ids table
        // before the first instance is built.
        CommandBase.Ids[typeof(ClearSelectionCommand)] = "Select.Clear";
    }

    public ClearSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute() => HasSelectedThoughts;

    protected override async Task ExecuteAsync()
    {
        await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(new List<Guid>(), true, false);
    }
}
