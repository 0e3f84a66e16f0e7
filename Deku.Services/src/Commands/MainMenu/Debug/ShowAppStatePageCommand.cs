using System.Threading.Tasks;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Debug;

/// <summary>
/// Opens the app-state page, for debug desktop builds or for internal user accounts.
/// </summary>
public class ShowAppStatePageCommand : DebugCommandBase
{
    static ShowAppStatePageCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(ShowAppStatePageCommand)] =
            "MainMenu.Debug.ShowAppStatePage";
    }

    public ShowAppStatePageCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // Internal users see it in any build; everyone else needs a debug Electron desktop build.
        return (BackendPlatformInfo.IsElectron && IsDekuDesktop && WelreLio.Core.BackendPlatformInfo.IsDebug)
               || (InteractionManager.ClientInfo.Account?.IsWelreLioInternalUser ?? false);
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        // Goes to the page through welrelio-navigation path with a fixed relative URL.
        await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(
            route: "/app-state"
        ));
    }
}
