/*
 * Synchronous command that opens the device endpoints settings dialog through the page container.
 * It is shown and enabled for any Deku build, not only desktop.
 */
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

public class ManageEndpointsCommand : VulcanCommandBase
{
    static ManageEndpointsCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(ManageEndpointsCommand)] =
            "MainMenu.File.ManageEndpoints";
    }

    public ManageEndpointsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDeku;
    }

    public override bool CanExecute()
    {
        return IsDeku;
    }

    protected override void Execute()
    {
        // With no page container attached, the null-conditional call skips the dialog without
        // error.
        InteractionManager.PageContainer?.ShowDeviceEndpointsSettingsDialog();
    }
}
