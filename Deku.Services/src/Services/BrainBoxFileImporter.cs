/*
 * Attaches local files to the logged-in user's meta-brain Inbox thought, or holds them until an
 * account change arrives. AddFilesToBrainBoxAsync filters the paths, then either attaches them at
 * once or queues them under _pendingLock and subscribes once to account changes. When the account
 * changes, the handler takes the whole queue and attaches it. AttachAsync opens the meta-brain
 * context, attaches the files one by one, starts a sync without awaiting it and ends with a
 * success or error notification.
 */
using Venus.Model;
using WelreLio.Client;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Deku.Services.Services;

/// <summary>
/// Imports a batch of local files into the user's BrainBox (meta-brain Inbox thought).
/// Used by the install-time "Send to WelreLio BrainBox" shell verb on Windows and macOS.
/// </summary>
public class BrainBoxFileImporter
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.BrainBoxFileImporter");

    private readonly BrainProvider _brainProvider;
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;
    private readonly IClientSyncOrchestrator _clientSyncOrchestrator;
    private readonly IClientLogic _clientLogic;
    private readonly ILocalizerSingleton _localizer;

    /// <summary>
    /// Set the first time files are queued, so the account-changed handler is registered only once.
    /// It is never reset, and the handler is never unsubscribed.
    /// </summary>
    private bool _subscribedToAccountChanged;
    private readonly object _pendingLock = new();
    /// <summary>
    /// Paths waiting for an account. They are read and written only while _pendingLock is held,
    /// because the account-changed handler can run apart from the caller.
    /// </summary>
    private readonly List<string> _pendingPaths = [];

    public BrainBoxFileImporter(
        BrainProvider brainProvider,
        VulcanClientInfo clientInfo,
        EventBus eventBus,
        IClientSyncOrchestrator clientSyncOrchestrator,
        IClientLogic clientLogic,
        ILocalizerSingleton localizer)
    {
        _brainProvider = brainProvider;
        _clientInfo = clientInfo;
        _eventBus = eventBus;
        _clientSyncOrchestrator = clientSyncOrchestrator;
        _clientLogic = clientLogic;
        _localizer = localizer;
    }

    /// <summary>
    /// Attach the given local files to the logged-in user's BrainBox Inbox thought.
    /// If the user is not yet logged in, the files are queued and will be attached once login completes.
    /// </summary>
    public async Task AddFilesToBrainBoxAsync(IEnumerable<string> paths)
    {
        var attachable = BrainBoxFileImportHelper.FilterAttachablePaths(paths);
        if (attachable.Count == 0)
        {
            logger.Info(LogMessage.Create("Send-to-BrainBox: no attachable files in request."));
            return;
        }

        // With no account, the files are queued, not attached. The subscription is made inside the
        // same lock, so two callers at once cannot both register the handler.
        if (_clientInfo.Account is null)
        {
            logger.Info(LogMessage.Create($"Send-to-BrainBox: not logged in, queueing {attachable.Count} file(s)."));
            lock (_pendingLock)
            {
                _pendingPaths.AddRange(attachable);
                EnsureSubscribedToAccountChanged();
            }
            return;
        }

        await AttachAsync(attachable);
    }

    private void EnsureSubscribedToAccountChanged()
    {
        if (_subscribedToAccountChanged) return;
        _subscribedToAccountChanged = true;

        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }

    private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        // An empty NewUserId is skipped, and the queue stays in place for a later account change.
        if (e.NewUserId == Guid.Empty) return;

        List<string> batch;
        lock (_pendingLock)
        {
            if (_pendingPaths.Count == 0) return;
            // The queue is copied and cleared inside the lock, so each queued path is taken once.
            // Files queued during the attach go into the next batch.
            batch = [.. _pendingPaths];
            _pendingPaths.Clear();
        }

        await AttachAsync(batch);
    }

    /// <summary>
    /// Attach the specified files to the currently logged-in user's BrainBox Inbox thought.
    /// </summary>
    private async Task AttachAsync(IReadOnlyList<string> files)
    {
        // Checked again because the event handler also reaches this method. With no account it
        // returns without any notification.
        if (_clientInfo.Account is null) return;

        var userId = _clientInfo.Account.UserId;
        // The meta-brain id and the Inbox id are both computed from the user id, so no lookup is
        // needed to find them.
        var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);
        var inboxThoughtId = UserMetaBrainHelper.GetInboxThoughtId(userId);

        // The context is disposed when the method returns, after the sync request has been started
        // with its Brain.
        using var metaBrainContext = await _brainProvider.TryGetBrainContextAsync(_clientInfo.ClientId, userId, metaBrainId);
        if (metaBrainContext is null)
        {
            logger.Error(LogMessage.Create("Send-to-BrainBox: could not open meta-brain context."));
            await ShowErrorAsync();
            return;
        }

        int added = 0;
        bool activateLastCreatedThought = _clientInfo.UserSettings.ActivateLastCreatedThought;
        // The Inbox entity is fetched once, with system thoughts included, and reused for every
        // file.
        var inboxEntity = await metaBrainContext.GetThoughtOrLinkAsync(inboxThoughtId, includeSystemThoughts: true);

        // Each file is tried on its own: an error or exception is logged and the loop moves on, so
        // one bad path does not stop the rest.
        foreach (var path in files)
        {
            try
            {
                var proposedName = Path.GetFileName(path);
                var response = await metaBrainContext.AttachPathToExistingEntityWithProposedNameAsync(
                    proposedName,
                    inboxEntity,
                    AttachmentDisposition.InternalAndLeaveSource,
                    AttachmentConflictResolution.KeepBoth,
                    true,
                    activateLastCreatedThought,
                    path);

                // A first error of "Attachment already exists" still counts as added, and only
                // other errors are logged. For example, three files where one already exists and
                // one throws give added = 2.
                if (response.HasErrors() && response.Errors[0] != "Attachment already exists")
                {
                    response.Errors.ForEach(err => logger.Error(LogMessage.Create($"Send-to-BrainBox attach error for '{path}': {err}")));
                }
                else
                {
                    added++;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Send-to-BrainBox: exception attaching '{path}': {ex.Message}"));
            }
        }

        // Sync (full download if the BrainBox only syncs Attachments On Demand).
        _ = _clientSyncOrchestrator.RequestSyncAsync(
            metaBrainContext.Brain, false,
            !_clientLogic.IsAttachmentsFullSyncBrain(metaBrainContext.Brain)).EnableExceptionLogging();

        // One counted file is enough for the success notification. If none counted, the error
        // notification shows, and the per-file details are only in the log.
        if (added > 0)
            await ShowSuccessAsync(added);
        else
            await ShowErrorAsync();
    }

    private async Task ShowSuccessAsync(int count)
    {
        // For a single file the localized text is used as it is. For more, the count is formatted
        // with group separators, so 1500 becomes "1,500" under an en-US culture.
        var messageKey = BrainBoxFileImportHelper.SuccessMessageKey(count);
        var notification = new VenusNotification(NotificationType.Success)
        {
            Title = _localizer["BrainBox.SendToSuccessTitle"],
            Description = count == 1
                ? _localizer[messageKey]
                : _localizer.Format(messageKey, count.ToString("N0"))
        };
        await _clientInfo.ShowNotificationAndAutoHideAsync(notification, 3000);
    }

    private async Task ShowErrorAsync()
    {
        var notification = new VenusNotification(NotificationType.Error)
        {
            Title = _localizer["BrainBox.SendToErrorTitle"],
            Description = _localizer["BrainBox.SendToError"]
        };
        await _clientInfo.ShowNotificationAndAutoHideAsync(notification, 3000);
    }
}
