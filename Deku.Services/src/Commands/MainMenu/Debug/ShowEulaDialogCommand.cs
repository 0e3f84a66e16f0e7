/*
 * Debug menu command that, in a debug build on the Deku backend, asks the current Deku container
 * to show the EULA dialog.
 */
using System.Threading.Tasks;
using VulcanShared.Commands;

namespace Deku.Services.Commands.MainMenu.Debug;

public class ShowEulaDialogCommand : DebugCommandBase
{
    static ShowEulaDialogCommand()
    {
        Ids[typeof(ShowEulaDialogCommand)] = "MainMenu.Debug.ShowEulaDialog";
    }

    public ShowEulaDialogCommand(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager)
    { }

    /// <summary>
    /// Null when the interaction manager is not a DekuInteractionManager, in which case
    /// ExecuteAsync does nothing and still completes.
    /// </summary>
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;

    public override bool IsVisible() => BackendPlatformInfo.IsDeku && WelreLio.Core.BackendPlatformInfo.IsDebug;
    public override bool CanExecute() => IsVisible();

    protected override Task ExecuteAsync()
    {
        _dekuInteractionManager?.DekuContainerLocator.Current?.ShowEulaDialog();
        return Task.CompletedTask;
    }
}
