using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

/// <summary>
/// Dev-only command for flipping between internal and production mode. Toggles the server's
/// internal/cloud URL, refreshes <see cref="VulcanShared.Model.VulcanClientInfo.IsInternalMode"/>,
/// and prompts for restart — RestClient baseAddress and any caches don't re-read at runtime, so
/// the toggle only takes effect cleanly after restart.
/// </summary>
public class ToggleInternalModeCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.MainMenu.File.ToggleInternalModeCommand");
    private readonly IClientLogic _clientLogic;
    private readonly VulcanShared.Model.VulcanClientInfo _clientInfo;

    static ToggleInternalModeCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(ToggleInternalModeCommand)] = "MainMenu.File.ToggleInternalMode";
    }

    public ToggleInternalModeCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        // The client logic is resolved once, when the command is built, and reused on every run.
        _clientLogic = interactionManager.DependencyResolver.Resolve<IClientLogic>();
        _clientInfo = interactionManager.ClientInfo;
    }

    private bool IsInternalUser
    {
        get { return InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false; }
    }

    public override bool IsVisible()
    {
        return IsInternalUser;
    }

    public override bool CanExecute()
    {
        return IsInternalUser;
    }

    /// <summary>
    /// Only internal users can find the command through search.
    /// </summary>
    public override bool IsSearchable => IsInternalUser;

    /// <summary>
    /// Keyboard shortcuts registered would also fire for non-internal users if searchable stays
    /// true, so we gate it out separately. Search-based discovery is still available for internal
    /// users via <see cref="IsSearchable"/>.
    /// </summary>
    public override bool IsKeyboardBindable => false;

    public override string LocalizationId
    {
        // The label names the mode you would switch to, so it is the opposite of the current mode.
        get { return _clientInfo.IsInternalMode ? "InternalMode.SwitchToProductionMode" : "InternalMode.SwitchToInternalMode"; }
    }

    protected override async Task ExecuteAsync()
    {
        try
        {
            // Only toggle the cloud endpoint; base/ZCloud stay at Production regardless — this
            // is meant as a narrow debug switch, not an environment swap.
            var endpoint = await _clientLogic.GetEndpointByIdAsync(Endpoint.ENDPOINT_DEAULT_CLOUD);
            // A null endpoint value counts as not internal, so the toggle then sets the internal
            // URL. The comparison ignores case.
            var currentlyInternal = string.Equals(
                endpoint.Value ?? string.Empty, Endpoint.INTERNAL_URL, System.StringComparison.OrdinalIgnoreCase);
            endpoint.Value = currentlyInternal ? Endpoint.PRODUCTION_URL : Endpoint.INTERNAL_URL;
            // The new URL is saved here, but requests already set up keep the old one until the
            // app restarts.
            await _clientLogic.UpdateEndpointAsync(endpoint);

            // Re-read IsInternalMode before updating the menu label so the label reflects the
            // just-applied state on the next paint.
            await _clientInfo.RefreshInternalModeAsync();
            // The status notice is sent only after the refresh, so the redrawn label reads the new
            // mode.
            CommandStatusHub?.NotifyStatusChanged(Id);

            InteractionManager.VenusSession.DisplayAlert(
                Localizer["DeviceEndpointsSettingsWidget.ServerUpdatedRestartRequired"]);
        }
        catch (System.Exception ex)
        {
            // Any failure, including a missing endpoint, is logged and shown as a generic error;
            // the setting may be partly changed.
            logger.Error(LogMessage.Create($"Failed toggling internal mode: {ex}"));
            InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.UnexpectedError"]);
        }
    }
}
