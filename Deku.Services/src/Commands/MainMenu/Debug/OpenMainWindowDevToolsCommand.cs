/*
 * Debug menu command that opens developer tools for the main window through the desktop bridge. It
 * is visible, enabled and allowed on the toolbar only in debug Electron builds running as Deku
 * desktop.
 */
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Debug;

public class OpenMainWindowDevToolsCommand : DebugCommandBase
{
    static OpenMainWindowDevToolsCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(OpenMainWindowDevToolsCommand)] =
            "MainMenu.Debug.OpenMainWindowDevTools";
    }

    public OpenMainWindowDevToolsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    /// <summary>
    /// Toolbar placement follows visibility, so outside those builds the command isn't allowed on
    /// the toolbar.
    /// </summary>
    public override bool IsAllowedOnToolbar => IsVisible();
    
    public override bool IsVisible()
    {
        return WelreLio.Core.BackendPlatformInfo.IsDebug && BackendPlatformInfo.IsElectron && IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override async Task ExecuteAsync()
    {
        await DekuBridge.OpenMainWindowDevToolsAsync();
    }
}
