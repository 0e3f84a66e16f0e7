/*
 * Toggles a brain between light and full attachment sync as a menu or action-bar command.
 * Execution first makes sure the brain is synced and has a BrainContext, borrowing one from
 * ShortUseBrainContextCache when the command supplies none and releasing it at the end. Enabling
 * light sync switches full sync off, sets the Deku minimum app version and shows a success notice.
 * Disabling it first waits up to ten minutes for the brain's client sync job, then downloads
 * light-synced attachments with retries. Full sync and the legacy app version are restored only
 * once none of those attachments remain.
 */
using System.Runtime.ExceptionServices;
using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using Venus;
using Venus.Model;

namespace Deku.Services.Commands.Brain
{ 
    /// <summary>
    /// The command id is registered in the static constructor, and the two services it calls are
    /// resolved once per instance in the constructor.
    /// </summary>
    public class AttachmentsLightSyncCommand : VulcanCommandBaseAsync
    {
        #region static

        /// <summary>
        /// Runs once per closed type, before any instance exists, so the logger and the command id
        /// are ready before the first execution.
        /// </summary>
        static AttachmentsLightSyncCommand()
        {
            logger = LogManager.GetLogger("Deku.Commands.AttachmentsLightSyncCommand");
            // Keys the shared Ids table by this type, so the id string is looked up by the
            // command's runtime type.
            Ids[typeof(AttachmentsLightSyncCommand)] = "Brain.AttachmentsLightSync";
        }

        #endregion static

        #region ctor

        /// <summary>
        /// Both services come from the interaction manager's resolver and are held for the
        /// instance's lifetime. ExecuteAsync has no null checks on them.
        /// </summary>
        public AttachmentsLightSyncCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
            _clientLogic = interactionManager.DependencyResolver.Resolve<IClientLogic>();
            _clientSyncOrchestrator = interactionManager.DependencyResolver.Resolve<IClientSyncOrchestrator>();
        }

        #endregion ctor

        #region Properties

        /// <summary>
        /// Light sync counts as on when an action brain exists and full attachment sync is off for
        /// it. With no action brain it reads false, so IsChecked shows unchecked.
        /// </summary>
        private bool IsLightSyncEnabled => IsActionBrainAvailable && (!_clientLogic.IsAttachmentsFullSyncBrain(ActionBrain));

        /// <summary>
        /// Keeps the command off keyboard shortcuts, so it runs only from UI surfaces that supply
        /// or omit a BrainContext.
        /// </summary>
        public override bool IsKeyboardBindable => false;

        #endregion Properties

        #region Methods

        public override bool IsChecked() => IsLightSyncEnabled; 
        public override bool IsVisible() => BackendPlatformInfo.IsDeku && IsActionBrainAvailable;
        /// <summary>
        /// The Synced requirement is checked again at the start of ExecuteAsync, because the status
        /// can change between this check and execution.
        /// </summary>
        public override bool CanExecute() => BackendPlatformInfo.IsDeku && IsActionBrainAvailable && ActionBrain.BrainStatus == BrainStatus.Synced;

        protected override async Task ExecuteAsync()
        {
            // Declared at method scope because the progress handler closure and the finally block
            // further down both use this instance.
            Venus.Model.VenusNotification? syncNotification = null;

            if (ActionBrain.BrainStatus != BrainStatus.Synced)
            {
                logger.Error(LogMessage.Create($"Cannot toggle light sync for brain {ActionBrain.Id} because it is not synced."));
                return;
            }

            ShortUseBrainContextCache? brainContextCache = null;
            // A non-null BrainContext from the command is used as is and is not released later.
            // Only a context borrowed from the cache is handed back in the outer finally.
            var brainContext = BrainContext;
            if (brainContext == null)
            {
                // This happens when we click the button in the action bar, as opposed to 
                // clicking it from the Attachments explorer context menu. This because the 
                // BrainContext is null when executing commands from the coordinator
                brainContextCache = InteractionManager.DependencyResolver.Resolve<ShortUseBrainContextCache>();
                brainContext = await brainContextCache.TryGetBrainContextAsync(ActionBrain.Id, InteractionManager.ClientInfo.UserId);
            }
            // Either source can yield null. Returning here, before the try, means the outer
            // finally never sees a null context.
            if (brainContext == null)
            {
                logger.Error(LogMessage.Create($"Failed to get BrainContext for brain {ActionBrain.Id}"));
                return;
            }

            try
            {
                // The branch depends on the state read now: off means the user is turning it on,
                // and on means the user is turning it off.
                if (!IsLightSyncEnabled)
                {
                    // Enable light sync
                    await _clientLogic.DisableAttachmentsFullSyncAsync(brainContext.Brain.AccessContext);
                    // Light sync turns off full sync and marks welrelio as needing Deku.
                    await brainContext.SetBrainMinimumAppVersionToDekuAsync();
                    // The enable path does no downloads, so this success notice is its only
                    // feedback.
                    await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(
                        new VenusNotification
                        {
                            Title = Localizer["AttachmentSyncHelper.LightSyncEnabled"],
                            Type = NotificationType.Success
                        }, 3000);
                }
                else
                { 
                    // Disable light sync (no confirmation needed)
                    var clientSyncJobs = await _clientSyncOrchestrator.GetClientSyncJobsAsync();
                    // Only a running job for this brain counts here. A finished job for the same
                    // brain is treated as no job, and a new sync is requested below.
                    var syncJob = clientSyncJobs.FirstOrDefault(j => j.BrainId == brainContext.BrainId && j.IsRunning);

                    // An indeterminate wait notice. The progress handler rewrites its Description
                    // in place as status events arrive.
                    syncNotification = new VenusNotification
                    {
                        Title = Localizer["AttachmentSyncHelper.WaitingForSync"],
                        Description = Localizer["AttachmentSyncHelper.WaitingForSyncToComplete"],
                        Type = NotificationType.Info,
                        IsProgressNotification = true
                    };
                    InteractionManager.ClientInfo.AddNotification(syncNotification);

                    // Holds a bool result: true when the job ended Finished, false when it ended
                    // any other way. Several sources race to set it, so every setter uses
                    // TrySetResult and only the first result counts.
                    var syncCompletionSource = new TaskCompletionSource<bool>();
                    // Despite the name, this is the single overall wait limit of
                    // MAX_WAIT_TIME_MINUTES, 10 minutes. It is not a polling period.
                    var syncCheckInterval = TimeSpan.FromMinutes(MAX_WAIT_TIME_MINUTES);
                    EventHandler<SyncJobStartingOrEndingEventArgs>? jobStatusChangedHandler = null;
                    EventHandler<SyncJobStatusEventArgs>? jobProgressHandler = null;

                    // SyncEnded reports the final job for any brain. Jobs for other brains are
                    // ignored, and any status other than Finished resolves to false.
                    jobStatusChangedHandler = (sender, e) =>
                    {
                        if (e.ClientSyncJob.BrainId == brainContext.BrainId)
                        {
                            syncCompletionSource.TrySetResult(e.ClientSyncJob.Status == ClientSyncJobStatus.Finished);
                        }
                    };

                    // Finished and Failed end the wait. Any other status only refreshes the
                    // percentage shown on the wait notice.
                    jobProgressHandler = (sender, e) =>
                    {
                        if (e.BrainId == brainContext.BrainId)
                        {
                            if (e.Status == ClientSyncJobStatus.Finished || e.Status == ClientSyncJobStatus.Failed)
                            {
                                // Job ended
                                syncCompletionSource.TrySetResult(e.Status == ClientSyncJobStatus.Finished);
                            }
                            else
                            {
                                // Job is in progress, update notification with latest progress.
                                var statusMessage = ClientSyncJob.GetUserNotificationMessage(e.Status);
                                // OverallProgress is formatted with N0, so a value of 42.7 shows
                                // as "(43%)" after the localized text.
                                syncNotification.Description = $"{Localizer["AttachmentSyncHelper.WaitingForSyncToComplete"]} ({e.OverallProgress:N0}%)";
                                InteractionManager.ClientInfo.AddNotification(syncNotification);
                            }
                        }
                    };

                    try
                    { 
                        // Subscribing before the sync is requested or rechecked means an end event
                        // raised during RequestSyncAsync, or right after the recheck, still
                        // reaches the completion source.
                        _clientSyncOrchestrator.SyncEnded += jobStatusChangedHandler;
                        _clientSyncOrchestrator.JobStatusChanged += jobProgressHandler;
                        if (syncJob == null)
                        {
                            // No job was running, so a new sync is requested. The flow then waits
                            // for it through the events subscribed above.
                            await _clientSyncOrchestrator.RequestSyncAsync(brainContext.Brain, false, true);
                        }
                        else
                        {
                            // Get the job again, it may have finished in the meantime
                            clientSyncJobs = await _clientSyncOrchestrator.GetClientSyncJobsAsync();
                            // This lookup drops the IsRunning filter and takes the first job for
                            // the brain in any state. This covers a job that ended between the
                            // first lookup and the subscription.
                            syncJob = clientSyncJobs.FirstOrDefault(j => j.BrainId == brainContext.BrainId);

                            // If sync job has already completed or doesn't exist, we can continue
                            if (syncJob == null || !syncJob.IsRunning)
                            {
                                // A missing job gives null, which is not Finished, so the result
                                // is false. That case is logged below as a failed sync.
                                syncCompletionSource.TrySetResult(syncJob?.Status == ClientSyncJobStatus.Finished);
                            }
                        }

                        // The delay and the token share the 10-minute span. Disposing the source
                        // at scope end stops the token once the wait is over.
                        using var timeoutCancellationTokenSource = new CancellationTokenSource(syncCheckInterval);

                        // Wait for sync to complete or timeout
                        var completedTask = await Task.WhenAny(syncCompletionSource.Task, Task.Delay(syncCheckInterval, timeoutCancellationTokenSource.Token));

                        // Reaching the else branch means the delay won first. The flow shows a
                        // timeout warning but still goes on to the download phase; only an
                        // exception skips it.
                        if (completedTask == syncCompletionSource.Task)
                        {
                            var syncSucceeded = await syncCompletionSource.Task;
                            if (!syncSucceeded)
                            {
                                // A failed or missing job is only logged. The download phase still
                                // runs after it.
                                logger.Warn(LogMessage.Create($"Sync failed for brain {brainContext.BrainId}"));
                            }
                        }
                        else
                        {
                            await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(
                                new VenusNotification
                                {
                                    Title = Localizer["AttachmentSyncHelper.SyncTimeout"],
                                    Description = Localizer["AttachmentSyncHelper.SyncTimeoutDescription"],
                                    Type = NotificationType.Warning
                                }, 3000);
                        }
                    }
                    finally
                    {
                        // Unsubscribing in finally ensures the handlers, which capture this brain
                        // context and notification, never outlive the wait, even when the wait
                        // throws.
                        _clientSyncOrchestrator.SyncEnded -= jobStatusChangedHandler;
                        _clientSyncOrchestrator.JobStatusChanged -= jobProgressHandler;
                        InteractionManager.ClientInfo.RemoveNotification(syncNotification.Id);
                    }

                    var factory = InteractionManager.DependencyResolver.Resolve<LightSyncedBrainAttachmentHelper.Factory>();
                    // If the factory reports a full sync already in progress for this brain, the
                    // command shows a notice and stops. Settings stay in light-sync mode.
                    if (factory.IsBrainBeingFullSynced(brainContext.BrainId))
                    {
                        await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(new VenusNotification
                        {
                            Title = Localizer["AttachmentSyncHelper.AlreadySyncing"],
                            Type = NotificationType.Info
                        }, 3000);
                        return;
                    }

                    // A second progress notification for the download phase. Only the success path
                    // removes it. Error paths turn it into an error notice and leave it shown.
                    var notification = new VenusNotification
                    {
                        Title = Localizer["AttachmentSyncHelper.Syncing"],
                        Description = Localizer.Format("AttachmentSyncHelper.Syncing", 1, 0),
                        Type = NotificationType.Info,
                        IsProgressNotification = true
                    };
                    InteractionManager.ClientInfo.AddNotification(notification);

                    var attemptCount = 0;
                    // Each pass recounts and redownloads. The loop ends only with a break when no
                    // light-synced attachments remain, or with a return on a blocking error or
                    // when attempts run out.
                    while (true)
                    {
                        try
                        {
                            // Recounted each pass, so progress is measured against what is still
                            // light-synced at the start of that pass.
                            var totalLightAttsCount = await factory.CountLightSyncedAttachmentsAsync(brainContext);
                            var downloadCount = 0;

                            // Called once per progress step from the helper. With 8 attachments
                            // counted, the third call shows (int)(300.0 / 8) = 37 percent. A count
                            // of 0 always shows 100.
                            void countChanged()
                            {
                                downloadCount++;
                                var percentage = totalLightAttsCount > 0
                                    ? (int)((downloadCount * 100.0) / totalLightAttsCount) : 100;
                                notification.Description = Localizer.Format("AttachmentSyncHelper.Syncing", 1, percentage);
                                InteractionManager.ClientInfo.AddNotification(notification);
                            }

                            // Disable light sync by doing a full attachment sync
                            var syncHelper = await factory.CreateAsync(brainContext.Brain.UserId, null);
                            // Returns a collection of key/value pairs, with attachment ids as keys
                            // per the log text, and each failed attachment's reason as the value.
                            // Its count, 0 or more, decides the rest of the pass.
                            var downloadFailedReasons = await syncHelper.PerformFullAttachmentsSyncAsync(brainContext, enableNotificationsAndAlerts: false, onProgress: countChanged, onCompletionAsync: null);

                            if (downloadFailedReasons.Count > 0)
                            {
                                // Blocking reasons are checked in priority order: connection
                                // error, then insufficient space, then unexpected error. The first
                                // one found ends the command; later reasons in the same result are
                                // not reported.
                                if (downloadFailedReasons.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.ConnectionError))
                                {
                                    // Connection error - can't continue. Do not reset sync settings.
                                    logger.Error(LogMessage.Create($"Failed to disable light sync for brain {brainContext.BrainId}: connection error"));
                                    notification.Title = Localizer["AttachmentSyncHelper.Failed"];
                                    notification.Description = Localizer["AttachmentSyncHelper.ConnectionError"];
                                    notification.Type = NotificationType.Error;
                                    notification.IsProgressNotification = false;
                                    InteractionManager.ClientInfo.AddNotification(notification);
                                    return;
                                }
                                else if (downloadFailedReasons.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.InsufficientSpace))
                                {
                                    // Insufficient space - can't continue. Do not reset sync settings.
                                    var count = downloadFailedReasons.Count(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.InsufficientSpace);
                                    logger.Error(LogMessage.Create($"Failed to disable light sync for brain {brainContext.BrainId}: insufficient space for {count} attachments"));
                                    notification.Title = Localizer["AttachmentSyncHelper.InsufficientSpace"];
                                    notification.Description = Localizer.Format("AttachmentSyncHelper.NotEnoughSpaceMultiple", count);
                                    notification.Type = NotificationType.Error;
                                    notification.IsProgressNotification = false;
                                    InteractionManager.ClientInfo.AddNotification(notification);
                                    return;
                                }
                                else if (downloadFailedReasons.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.UnexpectedError))
                                {
                                    // Unexpected error - can't continue. Do not reset sync settings.
                                    var ids = downloadFailedReasons.Where(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.UnexpectedError).ToList();
                                    logger.Error(LogMessage.Create($"Failed to disable light sync for brain {brainContext.BrainId}: unexpected error for {ids.Count} attachments. Attachment IDs: {string.Join(", ", ids.Select(kvp => kvp.Key))}"));
                                    notification.Title = Localizer["AttachmentSyncHelper.Failed"];
                                    notification.Description = Localizer["AttachmentSyncHelper.FullSyncFailedUnexpectedError"];
                                    notification.Type = NotificationType.Error;
                                    notification.IsProgressNotification = false;
                                    InteractionManager.ClientInfo.AddNotification(notification);
                                    return;
                                }
                                else if (downloadFailedReasons.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.ServerError))
                                {
                                    var ids = downloadFailedReasons.Where(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.ServerError).ToList();
                                    logger.Error(LogMessage.Create($"{ids.Count} attachments failed to download due to server error. Attachment IDs: {string.Join(", ", ids.Select(kvp => kvp.Key))}"));
                                }
                                // A separate if, not part of the chain above, so not-found
                                // attachments are logged whether or not server errors were also
                                // present.
                                if (downloadFailedReasons.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.NotFoundOnServer))
                                {
                                    var count = downloadFailedReasons.Count(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.NotFoundOnServer);
                                    logger.Warn(LogMessage.Create($"{count} attachments failed to download because they were not found on server."));
                                }
                            }

                            // Repeat while light-synced attachments remain.
                            var succeeded = await factory.BrainHasLightSyncedAttachmentsAsync(brainContext);
                            // When nothing light-synced remains, the loop ends even if some
                            // downloads failed, for example attachments not found on the server.
                            if (!succeeded)
                                break;
                            // A pass that left attachments behind after download failures counts
                            // as a failed attempt.
                            if (downloadFailedReasons.Count > 0)
                                throw new InvalidOperationException($"{downloadFailedReasons.Count} attachments could not be downloaded for brain {brainContext.BrainId}.");
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from counting, creating the helper, downloading or the
                            // throw above all land here. The early returns above do not pass
                            // through this block.
                            attemptCount++;
                            // With MAX_FAILED_ATTEMPTS at 3, the first and second failures wait
                            // 1000 ms and retry, and the third failure ends the command.
                            if (attemptCount >= MAX_FAILED_ATTEMPTS)
                            {
                                logger.Error(LogMessage.Create($"Failed to perform full attachments sync after {MAX_FAILED_ATTEMPTS} attempts. {ex.Message}"));
                                notification.Title = Localizer["AttachmentSyncHelper.Failed"];
                                notification.Description = Localizer["AttachmentSyncHelper.FullSyncFailedUnexpectedError"];
                                notification.Type = NotificationType.Error;
                                notification.IsProgressNotification = false;
                                InteractionManager.ClientInfo.AddNotification(notification);
                                return;
                            }
                            else
                                await Task.Delay(1000);
                        }
                    };
                    // Full sync is switched on, and the minimum app version is reset, only after
                    // no light-synced attachments remain. An early return leaves welrelio in
                    // light-sync mode.
                    InteractionManager.ClientInfo.RemoveNotification(notification.Id);

                    // Runs only after the loop breaks. The order reverses the enable path: full
                    // sync is switched back on first, then the minimum app version is reset to
                    // legacy.
                    await _clientLogic.EnableAttachmentsFullSyncAsync(brainContext.Brain.AccessContext);
                    await brainContext.SetBrainMinimumAppVersionToLegacyAsync();
                    await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(
                        new VenusNotification
                        {
                            Title = Localizer["AttachmentSyncHelper.LightSyncDisabled"],
                            Description = Localizer["AttachmentSyncHelper.SyncComplete"],
                            Type = NotificationType.Success
                        }, 3000);
                }
            }
            catch (Exception ex)
            {
                // IsLightSyncEnabled is read again when this catch runs, so the word in the log
                // and the choice of message resource follow the state at that moment.
                logger.Error(LogMessage.Create($"Failed to {(IsLightSyncEnabled ? "disable" : "enable")} light attachments sync. {ex.Message}"));
                var notification = new VenusNotification
                {
                    Title = Localizer["UserAlert.UnexpectedError"],
                    Description = Localizer[IsLightSyncEnabled ? "AttachmentSyncHelper.DisableLightSyncFailed" : "AttachmentSyncHelper.EnableLightSyncFailed"],
                    Type = NotificationType.Error
                };
                InteractionManager.ClientInfo.AddNotification(notification);
            }
            finally
            {
                // Only a context borrowed from the cache is released. One supplied by the command
                // is left to its owner.
                if (brainContextCache != null)
                    await brainContextCache.ReleaseBrainContextAsync(brainContext);
            }
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// Assigned once in the static constructor and shared by every instance of the command.
        /// </summary>
        private static readonly ILogger logger;
        private IClientLogic _clientLogic;
        private IClientSyncOrchestrator _clientSyncOrchestrator;
        /// <summary>
        /// The number of failed download passes allowed before the disable path gives up, with 1000
        /// ms between passes.
        /// </summary>
        private const int MAX_FAILED_ATTEMPTS = 3;
        /// <summary>
        /// Minutes to wait for the brain's client sync job before the download phase starts anyway.
        /// </summary>
        private const int MAX_WAIT_TIME_MINUTES = 10;

        #endregion Fields
    }
}
