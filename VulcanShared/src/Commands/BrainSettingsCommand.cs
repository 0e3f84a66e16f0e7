/*
 * Opens the settings dialog for the action brain; the command is hidden when no brain is available
 * or the brain is the user's meta brain.
 */
using WelreLio.Client;
using Venus;
using VulcanShared.Pages;
using static WelreLio.Core.UserMetaBrainHelper;

namespace VulcanShared.Commands;

public class BrainSettingsCommand : VulcanCommandBase
{
    static BrainSettingsCommand() => CommandBase.Ids[typeof(BrainSettingsCommand)] = "Brain.BrainSettings";

    public override bool IsVisible ()
    {
        // ActionBrain.Id is read only after IsActionBrainAvailable has passed, because &&
        // short-circuits.
        return IsActionBrainAvailable && !IsUserMetaBrainId ( ActionBrain.Id , ActionBrain.UserId );
    }

    public override bool CanExecute ()
    {
        // Settings stay visible but are disabled while welrelio status is ReceivedNotSent.
        return IsVisible () && ActionBrain.BrainStatus != BrainStatus.ReceivedNotSent;
    }

    public BrainSettingsCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    protected override void Execute ()
    {
        InteractionManager.PageContainer.ShowBrainSettingsDialog ( ActionBrain );
    }
}
