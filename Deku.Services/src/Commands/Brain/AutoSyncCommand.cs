using WelreLio.Core;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.Brain;

/// <summary>
/// Command to indicate sync should be done for the current remote brain when active. No user interaction is required for the syncs
/// useful for when zimple brains are open that have no need to check for updates so they get syncs when opened but stop syncing
/// when closed
/// </summary>
public class AutoSyncCommand : VulcanCommandBaseAsync
{
    /// <summary>
    /// Registers the command id once per type; the id string is what bindings and menus look the
    /// command up by, so renaming it breaks existing references.
    /// </summary>
    static AutoSyncCommand()
    {
        Venus.CommandBase.Ids[typeof(AutoSyncCommand)] = "Brain.AutoSync";
    }
    private DekuStateManager _dekuStateManager;

    public AutoSyncCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        _dekuStateManager = interactionManager.DependencyResolver.Resolve<DekuStateManager>();
    }

    public override bool IsKeyboardBindable => false;

    private Guid UserId => InteractionManager.ClientInfo.UserId;

    private bool IsAutoSyncBrain => _dekuStateManager.ClientLogic.IsAutoSyncBrain(AccessContext);

    /// <summary>
    /// Blocks synchronously on the async lookup because property getters cannot await; every access
    /// to IsAutoSyncBrain or AccessContext repeats the lookup.
    /// </summary>
    private AccessContext AccessContext => _dekuStateManager.ClientLogic.GetAccessContextAsync(UserId, ActionBrain.Id).GetAwaiter().GetResult();

    public override bool CanExecute() => IsActionBrainAvailable;

    public override bool IsChecked() => IsActionBrainAvailable && IsAutoSyncBrain;

    /// <summary>
    /// Toggles the setting: a brain not yet marked for auto-sync is saved as one, otherwise the
    /// mark is removed.
    /// </summary>
    protected override async Task ExecuteAsync()
    {
        if (!IsAutoSyncBrain)
        {
            await _dekuStateManager.ClientLogic.SaveAutoSyncBrainAsync(AccessContext);
        }
        else
        {
            await _dekuStateManager.ClientLogic.RemoveBrainAutoSyncAsync(AccessContext);
        }
    }
}
