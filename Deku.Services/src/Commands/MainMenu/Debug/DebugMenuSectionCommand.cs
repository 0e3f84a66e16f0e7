/*
 * Defines the main menu's Debug section, registering its deserialization ID once per type and
 * showing it only in debug Electron builds running as Deku desktop.
 */
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.Debug;

public class DebugMenuSectionCommand : MenuSectionCommandBase
{
    static DebugMenuSectionCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        Venus.CommandBase.Ids[typeof(DebugMenuSectionCommand)] =
            "MainMenu.Debug";
    }

    public DebugMenuSectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return WelreLio.Core.BackendPlatformInfo.IsDebug && BackendPlatformInfo.IsElectron && IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // Enabled exactly when visible, so the section can't be shown yet disabled.
        return IsVisible();
    }
}
