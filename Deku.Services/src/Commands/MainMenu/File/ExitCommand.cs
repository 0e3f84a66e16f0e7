/*
 * Desktop-only menu command that asks the resolved window manager to close all windows and exit
 * the application.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

public class ExitCommand : VulcanCommandBaseAsync
{
    static ExitCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(ExitCommand)] =
            "MainMenu.File.Exit";
    }

    public ExitCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // Enabled under the same desktop-only condition as visibility, whatever number of windows
        // or tabs is open.
        return IsDekuDesktop;
    }

    protected override async Task ExecuteAsync()
    {
        var windowManager = InteractionManager.DependencyResolver.Resolve<IWindowManager>();
        await windowManager.CloseAllWindowsAndExitAsync();
    }
}
