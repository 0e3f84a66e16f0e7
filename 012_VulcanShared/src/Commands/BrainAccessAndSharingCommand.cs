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
        if ( !IsActionBrainAvailable )
        {
            return false;
        }

        // On Deku, only brains with a received status can manage sharing.
        if ( BackendPlatformInfo.IsDeku && ActionBrain.BrainStatus is not ( BrainStatus.ReceivedNotSent or BrainStatus.ReceivedSent ) )
        {
            return false;
        }

        var accessType = ActionBrain.AccessContext.AccessType;
        // Sharing is managed only for the listed private and public access types.
        return IsVisible () && accessType is AccessType.ReadOnlyPrivate or AccessType.ReadWritePrivate or AccessType.ReadWritePublic;
    }

    protected override async Task ExecuteAsync ()
    {
        await InteractionManager.PageContainer.ShowBrainAccessDialogAsync ( ActionBrain );
    }
}
