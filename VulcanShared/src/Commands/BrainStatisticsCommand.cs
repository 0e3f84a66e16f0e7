/*
 * Opens the statistics dialog for the action brain. It is visible for any available non-meta brain
 * but enabled only when the brain is local or synced.
 */
using WelreLio.Client;
using Venus;
using VulcanShared.Pages;
using static WelreLio.Core.UserMetaBrainHelper;

namespace VulcanShared.Commands;

public class BrainStatisticsCommand : VulcanCommandBase
{
    static BrainStatisticsCommand() => CommandBase.Ids[typeof(BrainStatisticsCommand)] = "Brain.BrainStatistics";

    public BrainStatisticsCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool IsVisible ()
    {
        return IsActionBrainAvailable && !IsUserMetaBrainId ( ActionBrain.Id , ActionBrain.UserId );
    }

    public override bool CanExecute ()
    {
        // A brain that is neither local nor synced still shows the item, but disabled.
        return IsActionBrainLocalOrSynced && IsVisible ();
    }

    protected override void Execute ()
    {
        InteractionManager.PageContainer.ShowBrainStatisticsDialog ( ActionBrain );
    }
}
