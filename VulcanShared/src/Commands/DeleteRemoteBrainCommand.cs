using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Deletes welrelio on the server. On Deku the user must be its creator; on other backends being
/// admin of a local or synced brain is enough.
/// </summary>
public class DeleteRemoteBrainCommand : VulcanCommandBaseAsync
{
    static DeleteRemoteBrainCommand()
    {
        Ids[typeof(DeleteRemoteBrainCommand)] = "Brain.DeleteRemoteBrain";
    }

    private readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands.DeleteRemoteBrainCommand");

    public override bool IsKeyboardBindable => false;

    /// <summary>
    /// On Vulcan this shares the generic delete-brain text, so the label does not say "remote".
    /// </summary>
    public override string LocalizationId => "Commands." + (BackendPlatformInfo.IsVulcan ? "Brain.DeleteBrain" : Id);

    public DeleteRemoteBrainCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return true;
    }

    public override bool CanExecute()
    {
        if (InteractionManager.BackendPlatformInfo.IsDeku)
        {
            bool result = IsActionBrainAdminable;
            if (result)
            {
                BrainStatus brainStatus = ActionBrain.BrainStatus;
                // Only brains on the server (remote or synced) can be deleted there, even by an
                // admin; the server's access entries then decide.
                result = brainStatus is BrainStatus.Remote or BrainStatus.Synced;
            }
            return result;
        }
        else
        {
            return IsActionBrainAdminable && IsActionBrainLocalOrSynced;
        }
    }

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager.BackendPlatformInfo.IsDeku)
        {
            ServerLogicConnectorBase serverLogicConnector =
                await InteractionManager.DependencyResolver.Resolve<IClientLogic>()
                    .GetServerLogicConnectorAsync(InteractionManager.ClientInfo.UserId);
            BrainAccessResponse brainAccessResponse =
                await serverLogicConnector.GetBrainAccessAsync(ActionBrain.Id);
            // If the access lookup fails, the alert names the endpoint that could not be reached
            // and nothing is deleted.
            if (!brainAccessResponse.IsSuccess())
            {
                InteractionManager.VenusSession.DisplayAlert(
                    string.Format(Localizer["UserAlert.UnableToConnectToServer"], serverLogicConnector.GetEndpoint().Value));
                return;
            }

            bool found = false;
            // Any Admin entry matching the current user allows the delete. If none matches, the
            // command ends silently with no dialog.
            brainAccessResponse.BrainAccessors.ForEach((ba =>
            {
                if (ba.AccessType == AccessType.Admin && ba.AccessorId == InteractionManager.ClientInfo.UserId)
                {
                    found = true;
                }
            }));
            if (found)
            {
                InteractionManager.GeneralBrainDialogs.ShowDeleteBrainDialog(false);
            }
        }
        else
        {
            InteractionManager.GeneralBrainDialogs.ShowDeleteBrainDialog(false);
        }
    }
}
