/*
 * Adds an account command that opens the sync status dialog on the current Deku container. Its
 * title shows how many syncs are active, and it is visible only on the Deku backend for a
 * logged-in user.
 */
using WelreLio.Core;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Model;

namespace Deku.Services.Commands.Account;

/// <summary>
/// Command to trigger the sync activity panel
/// </summary>
public class SyncStatusCommand : VulcanCommandBase
{
    static SyncStatusCommand()
    {
        Venus.CommandBase.Ids[typeof(SyncStatusCommand)] = "Account.SyncStatus";
    }

    private readonly IRecentSyncsInfo _recentSyncsInfo;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    /// <summary>
    /// This is null when the interaction manager is not a Deku one, and Execute then does nothing.
    /// </summary>
    private DekuInteractionManager? _dekuInteractionManager => InteractionManager as DekuInteractionManager;

    public SyncStatusCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        _recentSyncsInfo = interactionManager.DependencyResolver.Resolve<IRecentSyncsInfo>();
        _backendPlatformInfo = interactionManager.DependencyResolver.Resolve<BackendPlatformInfo>();
    }

    /// <summary>
    /// A null ClientInfo counts as logged out, so the command is hidden.
    /// </summary>
    public override bool IsVisible() => _backendPlatformInfo.IsDeku && (InteractionManager.ClientInfo?.IsLoggedIn ?? false);

    public override bool CanExecute()
    {
        return InteractionManager.ClientInfo != null;
    }

    public override string Title()
    {
        // The active sync count is read on each Title call, so the label tracks the current count.
        return Localizer.Format("Commands.Account.SyncStatus", _recentSyncsInfo.ActiveSyncCount);
    }

    protected override void Execute()
    {
        _dekuInteractionManager?.DekuContainerLocator.Current?.ShowSyncStatusDialog();
    }
}
