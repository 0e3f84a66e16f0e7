/*
 * Removes a thought's custom child ordering, asking for confirmation first when many entries would
 * be lost. Visibility depends on an async query for custom ordering, and execution requires write
 * access. The clear removes stored link positions and the navigation state's natural ordering,
 * resets cached command state, reactivates the thought and forces a rerender.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.View;

public class ClearCustomOrderCommand : VulcanCommandBaseFullyAsync
{
    static ClearCustomOrderCommand()
    {
        Venus.CommandBase.Ids[typeof(ClearCustomOrderCommand)] = "View.ClearCustomOrder";
    }

    public ClearCustomOrderCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override async Task<bool> IsVisibleAsync()
    {
        if (!IsBrainContextAvailable) return false;
        // Visible only when the active thought has custom ordering.
        return await BrainContext!.HasAnyCustomOrdering(BrainContext.ActiveThoughtId);
    }

    public override Task<bool> CanExecuteAsync()
    {
        bool canWrite = IsBrainContextAvailable && CanWrite;
        return Task.FromResult(canWrite);
    }

    protected override async Task ExecuteAsync()
    {
        // Captured once so the confirmed action clears this thought even if the active thought
        // changes while the alert is open.
        Guid activeId = BrainContext!.ActiveThoughtId;
        int customCount = await BrainContext.CountCustomOrdering(activeId);

        // For example, a count of 4 clears at once, while 5 shows the confirmation with the count
        // filled in.
        if (customCount >= 5)
        {
            // The actions line up with the buttons: OK runs the clear, and Cancel's null action
            // does nothing.
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("Commands.View.ClearCustomOrderConfirm", customCount),
                null, [Localizer["Button.OK"], Localizer["Button.Cancel"]],
                [() => { return DoClearAsync(activeId); }, null]);
            return;
        }

        await DoClearAsync(activeId);
    }

    private async Task DoClearAsync(Guid activeId)
    {
        await BrainContext!.ClearLinkPositionsAsync(activeId);
        NavState?.RemoveNaturalOrdering(activeId);

        // Reset after the clear, since IsVisibleAsync depends on whether custom ordering still
        // exists.
        _commandStatusHub?.ResetAsyncStateCaches(null);

        if (NavState != null)
            await NavState.ActivateThoughtAsync(activeId, false);

        // Forced so the new order is drawn even if the rerender would otherwise be skipped.
        await RerenderAsync(force: true);
    }
}
