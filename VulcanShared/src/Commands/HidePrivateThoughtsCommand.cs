/*
 * Toggles whether the current brain context hides private thoughts. The command is visible,
 * enabled and checkable whenever a brain context exists. Executing it flips the flag and then
 * reports a status change for its id.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class HidePrivateThoughtsCommand : VulcanCommandBaseAsync
{
    public HidePrivateThoughtsCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }
    
    static HidePrivateThoughtsCommand()
    {
        Ids[typeof(HidePrivateThoughtsCommand)] = "View.HidePrivateThoughts";
    }

    public override bool CanExecute()
    {
        return IsBrainContextAvailable;
    }

    public override bool IsVisible()
    {
        return IsBrainContextAvailable;
    }

    public override bool IsChecked()
    {
        return IsBrainContextAvailable && BrainContext.ShouldHidePrivateThoughts;
    }

    protected override async Task ExecuteAsync()
    {
        // Guards against execution without a brain context, when there is nothing to toggle.
        if (BrainContext == null)
            return;

        var status = !BrainContext.ShouldHidePrivateThoughts;
        await BrainContext.SetHidePrivateThoughtsAsync(status);
        // Signals the change only after the new value has been stored.
        CommandStatusHub.NotifyStatusChanged(Id);
    }
}
