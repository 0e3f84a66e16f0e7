/*
 * Offers access and sharing management for an available brain whose ids IsUserMetaBrainId rejects.
 * It is enabled only for reader, writer or admin access, and on Deku only when the brain is synced
 * or remote. Running it awaits the page container's access dialog for the action brain.
 */
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;
using static WelreLio.Core.UserMetaBrainHelper;

namespace VulcanShared.Commands;

public class BrainAccessAndSharingCommand : VulcanCommandBaseAsync
{
    static BrainAccessAndSharingCommand() => CommandBase.Ids[typeof(BrainAccessAndSharingCommand)] = "Brain.BrainAccessAndSharing";

    public BrainAccessAndSharingCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool IsVisible ()
    {
        return IsActionBrainAvailable && !IsUserMetaBrainId ( ActionBrain.Id , ActionBrain.UserId );
    }

    public override bool CanExecute ()
    {
        // This check runs first because the later steps read ActionBrain's status and access
        // context.
        if ( !IsActionBrainAvailable )
        {
            return false;
        }

        // On Deku, only brains on the server (synced or not downloaded) can manage sharing.
        if ( BackendPlatformInfo.IsDeku && ActionBrain.BrainStatus is not ( BrainStatus.Synced or BrainStatus.Remote ) )
        {
            return false;
        }

        var accessType = ActionBrain.AccessContext.AccessType;
        // Sharing is shown to the brain's readers, writers and admins.
        return IsVisible () && accessType is AccessType.Reader or AccessType.Writer or AccessType.Admin;
    }

    protected override async Task ExecuteAsync ()
    {
        await InteractionManager.PageContainer.ShowBrainAccessDialogAsync ( ActionBrain );
    }
}
