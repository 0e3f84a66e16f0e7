using WelreLio.Client;

using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus.Model;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace Deku.Services.Commands.Brain;

/// <summary>
/// Command to sync the current brain (if remote)
/// </summary>
public class SyncCommand : VulcanCommandBaseAsync
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Commands.SyncCommand");

    static SyncCommand()
    {
        Venus.CommandBase.Ids[typeof(SyncCommand)] = "Brain.Sync";
    }
    private DekuStateManager _dekuStateManager;
    private DekuUserManager _dekuUserManager;

    /// <summary>
    /// When true, auto-sync scenarios (sync on open, foreground resume) will skip the download/upload
    /// alert dialogs and automatically proceed with the sync. User-initiated syncs and initial setup
    /// scenarios (reassociating brains, no account available) still show their dialogs.
    /// </summary>
    public bool DisableUploadDownloadAlerts { get; set; }

    /// <summary>
    /// Direct cast, so this throws if the command runs under a manager that is not a
    /// DekuInteractionManager.
    /// </summary>
    private DekuInteractionManager _dekuInteractionManager => (DekuInteractionManager)InteractionManager;

    public SyncCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
        _dekuStateManager = interactionManager.DependencyResolver.Resolve<DekuStateManager>();
        _dekuUserManager = interactionManager.DependencyResolver.Resolve<DekuUserManager>();
    }

    public override bool CanExecute() => IsActionBrainAvailable;
    public override string? GetToolbarRenderFragmentId()
    {
        return "SyncButtonsCustomRenderFragment";
    }

    protected override Task ExecuteAsync() => SyncAsync(ActionBrain);

    private async Task SyncAsync(ExtendedBrainInfo brain)
    {
        // A brain on the server only (a download) is let through even without sync permission; its
        // path below still shows a download dialog first unless alerts are disabled.
        if (brain.BrainStatus != BrainStatus.Remote && !_dekuUserManager.AllowSync)
        {
            // ADDITIONAL SAFETY, These sync actions should not be shown when sync is not permitted, but just in case
            InteractionManager.ClientInfo.AddNotification(new VenusNotification(NotificationType.Error, Guid.NewGuid())
            {
                Title = Localizer["Sync.Failed"],
                Description = Localizer["Sync.Error.ProServicesRequired"],
            });
            return;
        }

        // Pre-sync check: warn if attachments have paths exceeding the maximum length
        if (await HasPathsToTrimAsync())
        {
            ((Venus.InteractionManager)InteractionManager).VenusSession.DisplayAlert(Localizer.Format("Sync.Error.PathsToTrimPreSync", 150),
                null,
                [Localizer["Button.OpenReport"], Localizer["Button.Cancel"]],
                [
                    () => { InteractionContext?.RequestReportExclusiveFilter(SearchFilterPrefix.PathsToTrim); return Task.CompletedTask; },
                    null
                ]);
            return;
        }

        // A synced brain syncs straight away with no confirmation, whatever
        // DisableUploadDownloadAlerts holds.
        if (brain.BrainStatus == BrainStatus.Synced)
        {
            await GetAccountAndSyncAsync(brain);
        }
        else if (brain.BrainStatus == BrainStatus.Remote)
        {
            if (!DisableUploadDownloadAlerts)
            {
                _dekuInteractionManager.DekuContainerLocator.Current?.ShowDownloadRemoteBrainDialog(brain, async () => await GetAccountAndSyncAsync(brain));
            }
            else
            {
                await GetAccountAndSyncAsync(brain);
            }
        }
        else if (brain.BrainStatus == BrainStatus.Local)
        {
            if (!DisableUploadDownloadAlerts)
            {
                ((Venus.InteractionManager)InteractionManager).VenusSession.DisplayAlert(Localizer["Sync.ConfirmUploadLocalBrain"], Localizer["Sync.LocalBrain"],
                    [Localizer["Button.Upload"], Localizer["Button.Cancel"]],
                    [
                        async () => await GetAccountAndSyncAsync(brain),
                        null
                    ]);
            }
            else
            {
                await GetAccountAndSyncAsync(brain);
            }
        }
    }

    private async Task GetAccountAndSyncAsync(ExtendedBrainInfo brain)
    {
        // Identify account associated with welrelio. In most cases it's the same account as the one logged in
        var brainAccount = _dekuStateManager.ClientLogic.Accounts.SingleOrDefault(a => a.UserId == brain.UserId);
        if (brainAccount != null)
        {
            // "True fire and forget." sync
            var isTimeConstrainted = !_dekuStateManager.ClientLogic.IsAttachmentsFullSyncBrain(brain);
            await _dekuStateManager.ClientSyncOrchestrator.RequestSyncAsync(brain, false, isTimeConstrainted);
        }
        else
        {
            // When sync is manually triggered by user or via brain choose panel, ask if brain
            // should be associated with the active account and if syncing should start right away
            var account = InteractionManager.ClientInfo.Account;
            // With no signed-in account the user can only be told, and no sync happens.
            if (account != null)
            {
                ((Venus.InteractionManager)InteractionManager).VenusSession.DisplayAlert(Localizer.Format("Dialog.Sync.ConfirmAssociateWithAccount", account.EmailAddress),
                    Localizer["Dialog.Sync.LocalBrain"],
                    [Localizer["Button.Upload"], Localizer["Button.Cancel"]],
                    [
                    async () => await AssociateBrainAndSyncAsync(brain, account),
                    null
                    ]);
            }
            else
            {
                ((Venus.InteractionManager)InteractionManager).VenusSession.DisplayAlert(Localizer["Dialog.Sync.NoAccountAvailable", 1], Localizer["Dialog.Sync.NoAccountAvailable"],
                    [Localizer["Button.OK"]],
                    [null]);
            }
        }
    }

    /// <summary>
    /// Checks if any attachments in welrelio have paths exceeding the maximum allowed length.
    /// Uses a PathsToTrim report limited to one result, which is enough to tell whether any exist.
    /// </summary>
    private async Task<bool> HasPathsToTrimAsync()
    {
        // Without a brain context the check reports no over-long paths and sync continues.
        if (!IsBrainContextAvailable)
        {
            return false;
        }

        try
        {
            // A fresh request id and the widest possible date range ensure every attachment is
            // covered by the check.
            var response = await BrainContext.GetThoughtsByAttachmentsAsync(
                Guid.NewGuid(), AttachmentFilterType.PathsToTrim, "", 0,
                DateTime.MinValue, DateTime.MaxValue, ReportTimeFilterType.Created, 1,
                ReportSortOrder.Name, ReportThoughtAccessType.All, "");
            if (response.IsSuccess())
            {
                if (response.Thoughts?.Count > 0)
                {
                    logger.Warn(LogMessage.Create("Pre-sync check found attachments with paths exceeding the maximum length"));
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Pre-sync paths-to-trim check failed: " + ex.Message));
            return false;
        }
    }
    private async Task AssociateBrainAndSyncAsync(ExtendedBrainInfo brain, WelreLio.Client.Model.Account account)
    {
        var windowTabManager = _dekuInteractionManager.WindowTabManager;

        var notificationId = Guid.NewGuid();
        // Progress notification shown for the whole association; the finally block removes it even
        // when a step throws.
        InteractionManager.ClientInfo.AddNotification(new VenusNotification(NotificationType.Info, notificationId)
        {
            Title = Localizer["Sync.AssociatingBrain"], Description = brain.Name,
            IsProgressNotification = true
        });
        try
        {
            // Close welrelio tab first to release LiteDB and Lucene index file handles,
            // so the move can proceed without "file is open in another application" locks
            var openTabIds = windowTabManager.Tabs.Where(t => t.BrainId == brain.Id).Select(t => t.Id).ToList();
            foreach (var tabId in openTabIds)
            {
                // false keeps another tab from being activated as each of this brain's tabs
                // closes.
                await windowTabManager.RemoveTabAsync(tabId, false);
            }
            // Keeps at least one tab open by falling back to the brains list page.
            if (windowTabManager.Tabs.Count == 0)
            {
                await windowTabManager.CreateBrainsTabAsync(true);
            }

            // Runs only after welrelio's tabs are closed so its files are free to move.
            await _dekuStateManager.ClientLogic.AssociateBrainAsync(brain.AccessContext, account);

            // Refresh the in-memory brain list so the new account gets local brains inserted,
            // and the old account gets remotes for brains moved to the new account's folder
            await ((DekuBrainProvider)InteractionManager.BrainProvider).RefreshLocalBrainsCacheAsync(account.UserId);

            // Re-resolve welrelio from the new account context and open a tab for it
            var updatedBrain = await InteractionManager.BrainProvider.TryGetBrainAsync(account.UserId, brain.Id);
            // If welrelio cannot be re-resolved under the new account, no tab is opened and no
            // sync is requested.
            if (updatedBrain != null)
            {
                // Remember any brains list tab so we can close it and replace with welrelio tab
                var brainsListTabToClose = windowTabManager.GetActiveTab() is { IsBrainsListPageTab: true } activeTab ? activeTab.Id : (Guid?)null;
                await windowTabManager.CreateTabAsync(updatedBrain, Guid.Empty, true);
                if (brainsListTabToClose.HasValue)
                {
                    await windowTabManager.RemoveTabAsync(brainsListTabToClose.Value, false);
                }

                // Start sync as fire-and-forget - registers in the queue for progress tracking
                // and guest login cleanup, but doesn't block the caller or cause deadlocks
                var isTimeConstrainted = !_dekuStateManager.ClientLogic.IsAttachmentsFullSyncBrain(updatedBrain);
                await _dekuStateManager.ClientSyncOrchestrator.RequestSyncAsync(updatedBrain, false, isTimeConstrainted);
            }            
        }
        finally
        {
            InteractionManager.ClientInfo.RemoveNotification(notificationId);
        }
    }
}
