using System;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Sys;
using Venus;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.MainMenu.File;

/// <summary>
/// Opens a new window showing welrelio list, sized like the current window and shifted 30 pixels
/// down and to the right.
/// </summary>
public class NewWindowCommand : VulcanCommandBaseAsync
{
    static NewWindowCommand()
    {
        // Must set it here to get guaranteed unique ID (for deserialization)
        CommandBase.Ids[typeof(NewWindowCommand)] =
            "MainMenu.File.NewWindow";
    }

    public NewWindowCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        return IsDekuDesktop;
    }

    public override bool CanExecute()
    {
        // Disabled while the search UI is showing.
        return IsDekuDesktop && !InteractionManager.FocusManager.IsSearchUIShowing;
    }

    protected override async Task ExecuteAsync()
    {
        var windowManager = InteractionManager.DependencyResolver.Resolve<IWindowManager>();
        if (windowManager == null)
        {
            return;
        }

        // Get main window bounds and calculate offset for new window
        double offset = 30; // 30px offset from main window
        double x = 100;     // default x fallback
        double y = 100;     // default y fallback
        double width = 1200;  // default width fallback
        double height = 800;  // default height fallback

        // Calculate offset position and size from main window (reflection-safe for no-build environments)
        var dekuTabManager = InteractionManager as DekuInteractionManager;
        if (dekuTabManager?.WindowTabManager is IWindowTabManager tabManager)
        {
            // The bounds method is looked up by name through reflection, so the command still
            // builds when the tab manager type lacks it.
            var getBoundsMethod = tabManager.GetType().GetMethod("GetCurrentWindowFullBoundsAsync");
            if (getBoundsMethod != null)
            {
                try
                {
                    var invokedResult = getBoundsMethod.Invoke(tabManager, null);
                    // The result is used only if it is a Task of an (x, y, width, height) tuple;
                    // any other return type keeps the defaults.
                    if (invokedResult is Task<(int x, int y, int width, int height)> boundsTask)
                    {
                        var windowBounds = await boundsTask;
                        // Example: a current window at (200, 150) opens the new one at (230, 180),
                        // with the same width and height.
                        x = windowBounds.x + (int)offset;
                        y = windowBounds.y + (int)offset;
                        // Use same width/height as main window
                        width = windowBounds.width;
                        height = windowBounds.height;
                    }
                }
                catch
                {
                    // silently fail and use defaults
                }
            }
        }

        windowManager.CreateNewWindow(
            x: x,
            y: y,
            width: width,
            height: height,
            startPath: Utils.GetBrainRoute(Guid.Empty)
        );
    }
}
