/*
 * Opens the activity dialog for the action brain. This is allowed only for admins of a local or
 * synced brain that is not the user's meta brain.
 */
using WelreLio.Client;
using Venus;
using VulcanShared.Pages;
using static WelreLio.Core.UserMetaBrainHelper;

namespace VulcanShared.Commands;

public class ActivityReportCommand : VulcanCommandBaseAsync
{
    static ActivityReportCommand() => CommandBase.Ids[typeof(ActivityReportCommand)] = "Brain.ActivityReport";

    public ActivityReportCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool CanExecute ()
    {
        // Admin rights and local-or-synced state affect only enabling; visibility depends just on
        // the brain existing and not being the meta brain.
        return IsActionBrainAdminable && IsActionBrainLocalOrSynced && IsVisible ();
    }

    public override bool IsVisible ()
    {
        return IsActionBrainAvailable && !IsUserMetaBrainId ( ActionBrain.Id , ActionBrain.UserId );
    }

    protected override async Task ExecuteAsync ()
    {
        await InteractionManager.PageContainer.ShowBrainActivityDialogAsync ( ActionBrain.Id );
    }
}
