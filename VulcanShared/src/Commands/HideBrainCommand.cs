/*
 * Toggles whether the action brain is in the current user's hidden-brain list, and reads its check
 * state from that same list.
 */
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus.CommandManager;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class HideBrainCommand : VulcanCommandBaseFullyAsync
{
    static HideBrainCommand()
    {
        Ids[typeof(HideBrainCommand)] = "Brain.HideBrain";
    }

    public override bool IsKeyboardBindable => false;

    public HideBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override async Task<bool> IsCheckedAsync()
    {
        if (!IsActionBrainAvailable)
        {
            return false;
        }

        List<Guid> hiddenBrains =
            await InteractionManager.UserMetaDataManager.GetHiddenBrainsAsync(InteractionManager.ClientInfo.UserId);
        return hiddenBrains.Contains(ActionBrain.Id);
    }

    public override Task<bool> CanExecuteAsync()
    {
        // Demo brains cannot be hidden. The result is computed synchronously and wrapped in a
        // completed task.
        return Task.FromResult(IsActionBrainAvailable && !IsActionBrainDemoBrain);
    }

    protected override async Task ExecuteAsync()
    {
        await InteractionManager.UserMetaDataManager.ToggleHideBrainAsync(ActionBrain.Id,
            InteractionManager.ClientInfo.UserId);
        // The list is rebuilt only after the toggle has been awaited, so it is built from the
        // updated hidden set.
        await InteractionManager.BrainsListPage.RebuildBrainsListAsync();
    }
}
