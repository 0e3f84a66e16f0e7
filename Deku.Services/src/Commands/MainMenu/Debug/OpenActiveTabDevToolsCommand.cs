/*
 * Debug menu command that opens developer tools for the active tab through the desktop bridge. It
 * is visible, enabled and allowed on the toolbar only in debug Electron builds running as Deku
 * desktop.
 */
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Debug;

public class OpenActiveTabDevToolsCommand : DebugCommandBase
{
    static OpenActiveTabDevToolsCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(OpenActiveTabDevToolsCommand)] =
            "MainMenu.Debug.OpenActiveTabDevTools";
    }

    public OpenActiveTabDevToolsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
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
        await DekuBridge.OpenActiveTabDevToolsAsync();
    }
}
