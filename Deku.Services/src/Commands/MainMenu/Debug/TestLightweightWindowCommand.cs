/*
 * Debug menu command that, in a debug build running on Electron as the Deku desktop app, asks the
 * Deku bridge to open a lightweight test window.
 */
using System.Threading.Tasks;
using VulcanShared.Commands;

namespace Deku.Services.Commands.MainMenu.Debug;

/// <summary>
/// Debug command to test the LightweightWindow feature
/// </summary>
public class TestLightweightWindowCommand : DebugCommandBase
{
    static TestLightweightWindowCommand()
    {
        // Runs once for this type and registers the command's id in the Ids map, keyed by type.
        Ids[typeof(TestLightweightWindowCommand)] = "MainMenu.Debug.TestLightweightWindow";
    }

    public TestLightweightWindowCommand(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager)
    { }

    public override bool IsVisible() => WelreLio.Core.BackendPlatformInfo.IsDebug && BackendPlatformInfo.IsElectron && IsDekuDesktop;

    public override bool CanExecute() => IsVisible();

    protected override async Task ExecuteAsync()
    {
        await DekuBridge.TestLightweightWindowAsync();
    }
}
