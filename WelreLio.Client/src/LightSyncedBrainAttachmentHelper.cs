/*
 * Decides which file attachments of a brain are stale on this device and downloads them from the
 * server, either one at a time when the user opens an attachment or in bulk for a whole brain or a
 * set of thoughts. A Factory holds two concurrent sets shared by every helper it creates: brains
 * whose full sync is running, and attachments to skip after the server failed to provide them.
 * Each helper is built per user by Factory.CreateAsync and consults those sets before it does any
 * work. Opening and syncing both go through TakeActionOnAttachmentFileAsync, which checks the
 * server's modification date and the free space, writes the file, stamps its times and, on
 * success, passes the local path to fileAction. Bulk syncs start one task per attachment, let at
 * most 8 run at once and collect failures by attachment id.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Keza.Model;
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

using WelreLio.Core.FileSystem;
namespace WelreLio.Client
{
    /// <summary>
    /// Per-user helper that can only be built through Factory.CreateAsync, because its constructor
    /// is private. It carries that user's server connector and reports download progress and local
    /// file changes on the shared LocalAttachmentStateEventBus.
    /// </summary>
    public sealed class LightSyncedBrainAttachmentHelper
    {
        /// <summary>
        /// Window in RaiseAlertAsync during which an alert with the same title and message and at
        /// most one button is not shown again.
        /// </summary>
        private const int SECONDS_TO_IGNORE_DUPLICATE_MESSAGES = 5;
        /// <summary>
        /// Outcome that the sync methods record per attachment and that
        /// TakeActionOnAttachmentFileAsync returns with its success flag. ConnectionError comes
        /// from a failed date request that is not a not-found answer, and ServerError from a failed
        /// file read that is not a not-found answer. NotFoundOnServer comes from either request
        /// answering not found, InsufficientSpace from either free-space check, and UnexpectedError
        /// from a failed write or a caught exception.
        /// </summary>
        public enum DownloadFailedReason
        {
            None,
            ConnectionError,
            ServerError,
            NotFoundOnServer,
            InsufficientSpace,
            UnexpectedError,
        }

        // ┌──────────────────────────────────────────────────────────────────────┐
        // │ FACTORY                                                              │
        // └──────────────────────────────────────────────────────────────────────┘

        public sealed class Factory
        {
            /// <summary>
            /// Services handed on to every helper the factory creates; the factory's own staleness
            /// queries use only clientLogic and brainFilePathResolverFactory.
            /// </summary>
            private readonly NotificationManager notificationManager;
            private readonly IClientLogic clientLogic;
            private readonly IGraphicsManager graphicsManager;
            private readonly CoreFilePathResolver coreFilePathResolver;
            private readonly INativeCoreUtilities nativeCoreUtils;
            private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
            private readonly LocalAttachmentStateEventBus _localAttachmentStateEventBus;
            private readonly IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier;
            /// <summary>
            /// Brains with a full attachment sync running. Both sync methods return early for a
            /// brain found here, and the set is shared by every helper made by this factory.
            /// </summary>
            private readonly ConcurrentSet<Guid> _brainsBeingFullSynced = new ConcurrentSet<Guid>();
            /// <summary>
            /// Attachments marked to be skipped after certain failed downloads. The staleness
            /// queries and both sync paths pass over them until RemoveFromAttachmentsToIgnore takes
            /// them out.
            /// </summary>
            private readonly ConcurrentSet<Guid> _attachmentsToIgnore = new ConcurrentSet<Guid>();

            /// <summary>
            /// Raised only when the in-progress set actually changes, that is, after an add or a
            /// remove that succeeded.
            /// </summary>
            public event Func<Task>? OnBrainsBeingFullSyncedChangedAsync;

            public Factory(NotificationManager notificationManager, IClientLogic clientLogic,
                IGraphicsManager graphicsManager, CoreFilePathResolver coreFilePathResolver,
                INativeCoreUtilities nativeCoreUtils,
                IBrainFilePathResolverFactory brainFilePathResolverFactory,
                LocalAttachmentStateEventBus localAttachmentStateEventBus,
                IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier)
            {
                this.notificationManager = notificationManager;
                this.clientLogic = clientLogic;
                this.graphicsManager = graphicsManager;
                this.coreFilePathResolver = coreFilePathResolver;
                this.nativeCoreUtils = nativeCoreUtils;
                this.brainFilePathResolverFactory = brainFilePathResolverFactory;
                _localAttachmentStateEventBus = localAttachmentStateEventBus;
                this.attachmentSourceDirectoryVerifier = attachmentSourceDirectoryVerifier;
            }

            /// <summary>
            /// Fetches the server connector for userId before building the helper, so each helper
            /// talks to the server as exactly one user.
            /// </summary>
            public async Task<LightSyncedBrainAttachmentHelper> CreateAsync(Guid userId, Action<string> fileAction)
            {
                ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(userId);

                return new LightSyncedBrainAttachmentHelper(this, notificationManager, clientLogic,
                    serverLogicConnector, graphicsManager, coreFilePathResolver, nativeCoreUtils,
                    brainFilePathResolverFactory, userId, fileAction, _localAttachmentStateEventBus,
                    attachmentSourceDirectoryVerifier);
            }

            public bool IsBrainBeingFullSynced(Guid brainId)
            {
                return _brainsBeingFullSynced.Contains(brainId);
            }

            /// <summary>
            /// TryAdd returns false for a brain already in the set, and then no event is raised.
            /// The result tells the caller whether this call was the one that marked the brain.
            /// </summary>
            public async Task<bool> AddToBrainBeingFullSyncedAsync(Guid brainId)
            {
                bool res = _brainsBeingFullSynced.TryAdd(brainId);
                if (res)
                {
                    await OnBrainsBeingFullSyncedChangedAsync.RaiseParallelAsync();
                }

                return res;
            }

            /// <summary>
            /// Works like the add: the event fires only when the brain was present and has now been
            /// removed.
            /// </summary>
            public async Task<bool> RemoveFromBrainBeingFullSyncedAsync(Guid brainId)
            {
                bool res = _brainsBeingFullSynced.TryRemove(brainId);
                if (res)
                {
                    await OnBrainsBeingFullSyncedChangedAsync.RaiseParallelAsync();
                }

                return res;
            }

            /// <summary>
            /// Checked before every staleness test and download, so an ignored attachment is
            /// neither counted nor fetched.
            /// </summary>
            public bool ShouldIgnoreAttachment(Guid attachmentId)
            {
                return _attachmentsToIgnore.Contains(attachmentId);
            }

            public bool AddToAttachmentsToIgnore(Guid attachmentId)
            {
                return _attachmentsToIgnore.TryAdd(attachmentId);
            }

            public bool RemoveFromAttachmentsToIgnore(Guid attachmentId)
            {
                return _attachmentsToIgnore.TryRemove(attachmentId);
            }

            /// <summary>
            /// An attachment counts as stale when it is a transferrable file that
            /// IsLightTransferrableFile(false) rejects, and either its local file is missing or its
            /// recorded FileModificationDateTime is later than the local last write time, with both
            /// passed through PreciseToTheSecond. An existing file with no recorded
            /// FileModificationDateTime is treated as current.
            /// </summary>
            private static bool IsAttachmentLightSynced(Attachment attachment, BrainFilePathResolver resolver)
            {
                if (attachment.IsTransferrableFile && !attachment.IsLightTransferrableFile(false))
                {
                    FileInfo localFile;
                    string _;
                    if (attachment.DoesLocalFileExist(resolver, out localFile, out _))
                    {
                        if (attachment.FileModificationDateTime.HasValue)
                        {
                            if (attachment.FileModificationDateTime.Value.PreciseToTheSecond() >
                                localFile.LastWriteTimeUtc.PreciseToTheSecond())
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns false at once for brains that clientLogic reports as full-sync brains.
            /// Otherwise it walks every attachment and cancels the walk through the token as soon
            /// as it finds one stale attachment that is not ignored.
            /// </summary>
            public async Task<bool> BrainHasLightSyncedAttachmentsAsync(BrainContext brainContext)
            {
                if (clientLogic.IsAttachmentsFullSyncBrain(brainContext.Brain))
                {
                    return false;
                }

                BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);
                // Passed to the walk, so cancelling it inside the callback stops further
                // attachments from being visited.
                CancellationTokenSource cancellationToken = new CancellationTokenSource();
                bool hasLightSyncedAttachments = false;
                await brainContext.PerformActionOnAllAttachmentsAsync(Guid.Empty, async attachment =>
                {
                    if (attachment.IsTransferrableFile && !attachment.IsLightTransferrableFile(false))
                    {
                        if (ShouldIgnoreAttachment(attachment.Id))
                        {
                            return;
                        }
                        hasLightSyncedAttachments = IsAttachmentLightSynced(attachment, resolver);
                        if (hasLightSyncedAttachments)
                        {
                            await cancellationToken.CancelAsync();
                        }
                    }
                }, cancellationToken);

                return hasLightSyncedAttachments;
            }

            /// <summary>
            /// Filters a list down to its stale, non-ignored attachments with
            /// IsAttachmentLightSynced. Unlike the brain-wide query, it does not check whether the
            /// brain is a full-sync brain.
            /// </summary>
            public List<Attachment> GetLightSyncedAttachments(AccessContext accessContext, List<Attachment> attachments)
            {
                List<Attachment> lightSyncedAttachments = new List<Attachment>();
                // Grouping keeps each brain's attachments together, and each group gets a resolver
                // built from the given accessContext.
                List<IGrouping<Guid, Attachment>> attachmentsGroupedByBrain = attachments.GroupBy(a => a.BrainId).ToList();
                foreach (IGrouping<Guid, Attachment> attachmentGroup in attachmentsGroupedByBrain)
                {
                    BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
                    foreach (Attachment attachment in attachmentGroup)
                    {
                        if (ShouldIgnoreAttachment(attachment.Id))
                        {
                            continue;
                        }
                        if (IsAttachmentLightSynced(attachment, resolver))
                        {
                            lightSyncedAttachments.Add(attachment);
                        }
                    }
                }

                return lightSyncedAttachments;
            }

            /// <summary>
            /// Applies the same staleness test as IsAttachmentLightSynced, written inline, but
            /// without the full-sync-brain shortcut, so it also counts for a brain set to full
            /// sync. For example, three attachments with missing local files plus one whose
            /// recorded date is newer than its local file give 4.
            /// </summary>
            public async Task<int> CountLightSyncedAttachmentsAsync(BrainContext brainContext)
            {
                BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);
                int count = 0;
                await brainContext.PerformActionOnAllAttachmentsAsync(Guid.Empty, attachment =>
                {
                    if (attachment.IsTransferrableFile && !attachment.IsLightTransferrableFile(false))
                    {
                        if (ShouldIgnoreAttachment(attachment.Id))
                        {
                            return Task.CompletedTask;
                        }
                        if (attachment.DoesLocalFileExist(resolver, out FileInfo localFile, out string _))
                        {
                            if (attachment.FileModificationDateTime.HasValue)
                            {
                                if (attachment.FileModificationDateTime.Value.PreciseToTheSecond() > localFile.LastWriteTimeUtc.PreciseToTheSecond())
                                {
                                    count++;
                                }
                            }
                        }
                        else
                        {
                            count++;
                        }
                    }
                    return Task.CompletedTask;
                }, new CancellationTokenSource());
                return count;
            }
        }

        // ┌──────────────────────────────────────────────────────────────────────┐
        // │ BRAIN ATTACHMENT HELPER                                              │
        // └──────────────────────────────────────────────────────────────────────┘

        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.MobileAttachmentHelper");
        /// <summary>
        /// State of the last alert shown and when it was shown. These fields are static, so
        /// duplicate suppression spans every helper instance in the process.
        /// </summary>
        private static string? _lastTitle;
        private static string? _lastMessage;
        private static DateTime _lastAlertTime;
        private readonly ServerLogicConnectorBase serverLogicConnector;
        private readonly NotificationManager notificationManager;
        private readonly IClientLogic clientLogic;
        private readonly IGraphicsManager graphicsManager;
        private readonly INativeCoreUtilities nativeCoreUtils;
        private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
        private readonly Guid userId;
        /// <summary>
        /// Receives the local path whenever a file is ready to act on. Every call to it is
        /// null-conditional, so with a null action the helper only downloads.
        /// </summary>
        private readonly Action<string>? fileAction;
        /// <summary>
        /// Read from disk once at construction and passed with every alert to the notification
        /// manager.
        /// </summary>
        private readonly Guid _clientId;
        private readonly Factory _factory;
        private readonly LocalAttachmentStateEventBus _localAttachmentStateEventBus;
        private readonly IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier;

        private LightSyncedBrainAttachmentHelper(Factory factory, NotificationManager notificationManager,
            IClientLogic clientLogic, ServerLogicConnectorBase serverLogicConnector, IGraphicsManager graphicsManager,
            CoreFilePathResolver coreFilePathResolver, INativeCoreUtilities nativeCoreUtilities,
            IBrainFilePathResolverFactory brainFilePathResolverFactory,
            Guid userId, Action<string>? fileAction, LocalAttachmentStateEventBus localAttachmentStateEventBus,
            IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier)
        {
            _factory = factory;
            this.notificationManager = notificationManager;
            this.clientLogic = clientLogic;
            this.serverLogicConnector = serverLogicConnector;
            this.graphicsManager = graphicsManager;
            this.userId = userId;
            this.fileAction = fileAction;
            _localAttachmentStateEventBus = localAttachmentStateEventBus;
            nativeCoreUtils = nativeCoreUtilities;
            this.brainFilePathResolverFactory = brainFilePathResolverFactory;
            this.attachmentSourceDirectoryVerifier = attachmentSourceDirectoryVerifier;
            _clientId = coreFilePathResolver.GetClientIdFromDisk();
        }

        /// <summary>
        /// Skips a repeat of the last alert when it has the same title and message, at most one
        /// button, and comes within SECONDS_TO_IGNORE_DUPLICATE_MESSAGES of it. For example, two
        /// CouldNotDownload alerts for the same name 3 seconds apart show only once, and the second
        /// returns an empty string. Alerts with two buttons are always shown. Callers compare the
        /// returned string with a button text.
        /// </summary>
        private Task<string> RaiseAlertAsync(string title, string message, params string[] actions)
        {
            if (!(actions.Length > 1) && _lastTitle == title && _lastMessage == message && DateTime.UtcNow - _lastAlertTime < TimeSpan.FromSeconds(SECONDS_TO_IGNORE_DUPLICATE_MESSAGES))
            {
                return Task.FromResult("");
            }

            // The state is updated only for alerts that are passed on, so the 5-second window runs
            // from the last alert actually shown.
            _lastTitle = title;
            _lastMessage = message;
            _lastAlertTime = DateTime.UtcNow;
            return notificationManager.RaiseAlertAsync(_clientId, title, message, actions);
        }

        /// <summary>
        /// Resolves the brain's access context for this user to build the path resolver, then
        /// branches on the attachment type. Stored files, media, external URLs and internal
        /// articles go through the download-and-open path. An external file is only opened from its
        /// local path and never downloaded, and false means it is not on disk.
        /// </summary>
        public async Task<bool> BeginTakeActionOnAttachmentAsync(Attachment attachment, string takeActionText, bool enableNotificationsAndAlerts)
        {
            AccessContext accessContext = await clientLogic.GetAccessContextAsync(userId, attachment.BrainId);
            BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);

            if (attachment.Type == AttachmentType.InternalFile ||
                attachment.Type == AttachmentType.Image ||
                attachment.Type == AttachmentType.MarkdownImage ||
                attachment.Type == AttachmentType.Icon ||
                attachment.Type == AttachmentType.Audio ||
                attachment.Type == AttachmentType.Video ||
                attachment.Type == AttachmentType.ExternalUrl ||
                attachment.Type == AttachmentType.InternalArticle)
            {
                var res = await TakeActionOnAttachmentFileAsync(attachment, resolver, takeActionText, enableNotificationsAndAlerts);
                // Only the success flag is returned here; the failure reason matters only to the
                // sync methods.
                return res.Item1;
            }

            if (attachment.Type == AttachmentType.ExternalFile)
            {
                FileInfo localFile;
                string path;
                // The returned existence result is not used; localFile.Exists is checked instead,
                // and path is filled either way.
                attachment.DoesLocalFileExist(resolver, out localFile, out path);
                if (!localFile.Exists)
                    return false;

                fileAction?.Invoke(path);
                return true;
            }

            // Any attachment type not listed above makes this method throw.
            throw new Exception($"Unexpected AttachmentType {attachment.Type}");
        }

        /// <summary>
        /// Makes sure the local copy is current, then hands its path to fileAction. It returns a
        /// success flag with a DownloadFailedReason, and success can come with a reason other than
        /// None when a check or download fails but an existing local file is opened anyway.
        /// Exceptions from the body are logged, alerted and returned as UnexpectedError.
        /// </summary>
        private async Task<(bool, DownloadFailedReason)> TakeActionOnAttachmentFileAsync(
            Attachment attachment, BrainFilePathResolver resolver,
            string? takeActionText, bool enableNotificationsAndAlerts)
        {
            // Declared outside the try so the catch blocks and the finally can end a progress
            // notification that is still showing.
            Notification? notification = null;
            try
            {
                attachment.DoesLocalFileExist(resolver, out FileInfo localFile, out string path);

                // The lifted comparison is false when FileModificationDateTime is null, so a file
                // with no recorded date goes on to the server check.
                if (localFile.Exists &&
                     attachment.FileModificationDateTime <= localFile.LastWriteTimeUtc)
                {
                    fileAction?.Invoke(path);
                    return (true, DownloadFailedReason.None);
                }

                // SingleOrDefault throws if two entries match, and the outer catch then reports an
                // unexpected error.
                ClientBrain? clientBrain = clientLogic.ClientBrains.SingleOrDefault(a => a.BrainId == attachment.BrainId && a.UserId == userId);

                // If welrelio is null, this is the My Attachments brain,
                // which isn't actually known or tracked by the ClientBrain class
                if (clientBrain == null && !UserMetaBrainHelper.IsUserMetaBrainId(attachment.BrainId, userId))
                {
                    throw new Exception($"Failed to find client brain for brain {attachment.BrainId} and user {userId}");
                }

                // The server is contacted only when the file is missing or the attachment was
                // created before welrelio's last sync. An existing file for an attachment created
                // after the last sync is opened as it is, even if it is older than
                // FileModificationDateTime.
                if (!localFile.Exists || attachment.CreationDateTime < (clientBrain?.LastSyncDate ?? DateTime.MinValue))
                {
                    // Wait to see if the request returns within a specified amount
                    // of time. If it doesn't, we will create a notification and
                    // display it once the request returns.
                    Task notificationDelayTask = Task.Delay(500);
                    // The request is already running while WhenAny races it against the 500 ms
                    // delay.
                    Task<GenericResponse<DateTime>> remoteModifiedDateTimeResponseTask = serverLogicConnector.GetAttachmentModifiedDateTimeAsync(
                        attachment.BrainId, attachment.Id);

                    if (remoteModifiedDateTimeResponseTask == await Task.WhenAny(remoteModifiedDateTimeResponseTask, notificationDelayTask))
                    {
                        // Doesn't matter if successful or not
                    }
                    else if (enableNotificationsAndAlerts)
                    {
                        // Shown only when the date check is still running after 500 ms, so a fast
                        // answer produces no notification.
                        notification = Notification.CreateSystemNotification(
                            Localization.GetText("AttachmentSyncHelper.CheckingForLatestVersion"),
                            Notification.DurationType.UntilDimiss, NotificationProgressIndicator.Indeterminate);
                        notificationManager.BroadcastNotification(notification);
                    }

                    // Awaited whether or not a notification was raised; the race above only
                    // decides whether to show one.
                    GenericResponse<DateTime> remoteModifiedDateTimeResponse = await remoteModifiedDateTimeResponseTask;

                    if (remoteModifiedDateTimeResponse.HasErrors())
                    {
                        // Setting the duration to Short and broadcasting the notification again
                        // replaces its until-dismissed duration before any alert appears.
                        if (notification != null)
                        {
                            notification.Duration = Notification.DurationType.Short;
                            notificationManager.BroadcastNotification(notification);
                            notification = null;
                        }
                        DownloadFailedReason modifiedDateFailedReason = remoteModifiedDateTimeResponse.Status == ResponseStatus.NotFound ? DownloadFailedReason.NotFoundOnServer : DownloadFailedReason.ConnectionError;
                        if (modifiedDateFailedReason == DownloadFailedReason.NotFoundOnServer)
                        {
                            // Only a not-found answer marks the attachment to be skipped; after a
                            // connection error it is tried again later.
                            _factory.AddToAttachmentsToIgnore(attachment.Id);
                        }

                        if (enableNotificationsAndAlerts)
                        {
                            if (localFile.Exists)
                            {
                                // With two buttons this alert is never suppressed. The stale local
                                // copy is opened only when the user picks takeActionText.
                                if (await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"), Localization.GetText("AttachmentSyncHelper.ErrorChecking"),
                                        takeActionText, Localization.GetText("Button.Cancel")) == takeActionText)
                                {
                                    fileAction?.Invoke(path);
                                    return (true, modifiedDateFailedReason);
                                }
                            }
                            else
                            {
                                await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                                    string.Format(Localization.GetText("AttachmentSyncHelper.CouldNotDownload"), attachment.Name));
                            }
                        }
                        else if (localFile.Exists)
                        {
                            // With alerts off, an existing stale file is opened without asking,
                            // and the call counts as a success with the failure reason attached.
                            fileAction?.Invoke(path);
                            return (true, modifiedDateFailedReason);
                        }

                        return (false, modifiedDateFailedReason);
                    }
                    else
                    {
                        // From here on, the server's date rather than
                        // attachment.FileModificationDateTime decides whether to download.
                        DateTime remoteModifiedDateTime = remoteModifiedDateTimeResponse.Item;

                        // If the file exists and the server copy is not newer, nothing is
                        // downloaded and control goes on to open the existing file.
                        if (!localFile.Exists ||
                            remoteModifiedDateTime.PreciseToTheSecond() > localFile.LastWriteTimeUtc.PreciseToTheSecond())
                        {
                            // Requires twice the attachment size free in the target directory. For
                            // example, a 40,000,000-byte attachment needs 80,000,000 bytes free.
                            long spaceNeeded = attachment.DataLength * 2;
                            long spaceAvailable = nativeCoreUtils.GetFreeSpace(Path.GetDirectoryName(path));
                            if (spaceAvailable < spaceNeeded)
                            {
                                logger.Error(LogMessage.Create(
                                    $"Not enough space to download attachment \"{attachment.Name}\" of size {attachment.DataLength:N0} bytes. Space needed: {spaceNeeded}. Free space: {spaceAvailable:N0} bytes"));
                                if (enableNotificationsAndAlerts)
                                {
                                    await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                                        Localization.GetText("AttachmentSyncHelper.NotEnoughSpace"),
                                        Localization.GetText("Button.OK"));
                                }

                                // Fails before any download request is made and does not mark the
                                // attachment to be skipped.
                                return (false, DownloadFailedReason.InsufficientSpace);
                            }
                            // Forwards the connector's progress callbacks to the event bus, tagged
                            // as a download of this attachment.
                            Func<bool, double, Task> onAttachmentDownload = async (isInProgress, progressPercent) =>
                            {
                                await _localAttachmentStateEventBus.FireDownloadProgressAsync(
                                    new AttachmentProgressEventArgs
                                    {
                                        AttachmentId = attachment.Id,
                                        BrainId = attachment.BrainId,
                                        AttachmentName = attachment.Name,
                                        IsInProgress = isInProgress,
                                        ProgressPercent = progressPercent,
                                        ProgressType = AttachmentProgressType.Download
                                    });
                            };
                            Task<BlobReadResponse> blobReadResponseTask = serverLogicConnector.GetAttachmentFileAsync(attachment.BrainId, attachment.Id, onAttachmentDownload);

                            // Reuses the delay task from the date check, so the 500 ms count
                            // started before that check. If the time has already passed, the
                            // download notification is shown at once unless the read has already
                            // finished.
                            if (blobReadResponseTask == await Task.WhenAny(blobReadResponseTask, notificationDelayTask))
                            {
                                // Do nothing
                            }
                            else if (enableNotificationsAndAlerts)
                            {
                                // Reuses the notification left over from a slow date check and
                                // changes only its message, or creates one if the check was fast.
                                notification ??= Notification.CreateSystemNotification("",
                                    Notification.DurationType.UntilDimiss,
                                    NotificationProgressIndicator.Indeterminate);

                                notification.Message = Localization.GetText("AttachmentSyncHelper.DownloadingLatestVersion");
                                notificationManager.BroadcastNotification(notification);
                            }

                            BlobReadResponse blobReadResponse = await blobReadResponseTask;
                            if (blobReadResponse.HasErrors())
                            {
                                if (notification != null)
                                {
                                    notification.Duration = Notification.DurationType.Short;
                                    notificationManager.BroadcastNotification(notification);
                                    notification = null;
                                }

                                string decision;
                                if (localFile.Exists)
                                {
                                    // Ask the user if they'd like to take action on the
                                    // existing local file, or cancel the action
                                    if (enableNotificationsAndAlerts)
                                    {
                                        decision = await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"), Localization.GetText("AttachmentSyncHelper.ErrorDownloading"),
                                            takeActionText, Localization.GetText("Button.Cancel"));
                                    }
                                    else
                                    {
                                        // With alerts off, the existing copy is opened as if the
                                        // user had chosen to.
                                        decision = takeActionText;
                                    }

                                    if (decision == takeActionText)
                                    {
                                        fileAction?.Invoke(path);
                                        return (true, DownloadFailedReason.ServerError);
                                    }
                                }
                                else if (enableNotificationsAndAlerts)
                                {
                                    await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                                        string.Format(Localization.GetText("AttachmentSyncHelper.CouldNotDownload"), attachment.Name));
                                }

                                DownloadFailedReason failedReason = DownloadFailedReason.ServerError;
                                if (blobReadResponse.Status == ResponseStatus.NotFound)
                                {
                                    failedReason = DownloadFailedReason.NotFoundOnServer;
                                }
                                // Any failed read that did not end in opening the local copy marks
                                // the attachment to be skipped, whether the answer was not found
                                // or a server error.
                                _factory.AddToAttachmentsToIgnore(attachment.Id);
                                return (false, failedReason);
                            }
                            else
                            {
                                // Connection was successful
                                Directory.CreateDirectory(Path.GetDirectoryName(path));
                                // The using disposes the response stream on every exit, including
                                // the early return for insufficient space.
                                using (blobReadResponse.Stream)
                                {
                                    long contentLength = blobReadResponse.Stream.Length;
                                    // A second space check, this time against the actual stream
                                    // length; the earlier one used attachment.DataLength doubled.
                                    if (nativeCoreUtils.GetFreeSpace(Path.GetDirectoryName(path)) < contentLength)
                                    {
                                        logger.Error(LogMessage.Create("Not enough space to download attachment \"" + attachment.Name + "\""));
                                        if (enableNotificationsAndAlerts)
                                        {
                                            await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                                                Localization.GetText("AttachmentSyncHelper.NotEnoughSpace"),
                                                Localization.GetText("Button.OK"));
                                        }

                                        return (false, DownloadFailedReason.InsufficientSpace);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // File.Create overwrites any existing stale copy at
                                            // the path.
                                            await using (Stream destinationStream = File.Create(path))
                                            {
                                                await blobReadResponse.Stream.CopyToAsync(destinationStream);
                                            }
                                        }
                                        catch (Exception ce)
                                        {
                                            logger.Error(LogMessage.Create(
                                                $"Exception downloading attachment {attachment.Id}. \nException: {ce}"));
                                            // A partly written file would count as current by its
                                            // write time, so it is removed for a later check to
                                            // download again.
                                            File.Delete(path);
                                            if (enableNotificationsAndAlerts)
                                            {
                                                await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                                                    Localization.GetText("AttachmentSyncHelper.UnexpectedError"),
                                                    Localization.GetText("Button.OK"));
                                            }

                                            // A failed write does not mark the attachment to be
                                            // skipped, so later checks may try it again.
                                            return (false, DownloadFailedReason.UnexpectedError);
                                        }
                                    }
                                }

                                // Drops cached images for this path in both image managers so that
                                // a replaced image file is read again.
                                graphicsManager.ImageManager.RemoveImage(path);
                                KezaImageManager.Instance.ForceImageReload(path, null);
                                if (!BackendPlatformInfo.IsLinux && !BackendPlatformInfo.IsAndroid)
                                {
                                    // Xamarin doesn't have a way to set file creation time independently of
                                    // modified time, so we won't worry about that for Android (for now)
                                    File.SetCreationTimeUtc(path, attachment.CreationDateTime);
                                }
                                // Stamping the server's modification date, instead of keeping the
                                // download time, lets later staleness checks compare a server date
                                // with a server date.
                                File.SetLastWriteTimeUtc(path, remoteModifiedDateTime);
                                // Fired only after the file is complete and its times are set.
                                await _localAttachmentStateEventBus.FireStatusChangedAsync(new AttachmentStatusEventArgs
                                {
                                    AttachmentId = attachment.Id,
                                    BrainId = attachment.BrainId,
                                    AttachmentName = attachment.Name,
                                    StatusType = AttachmentStatusType.LocalFileAdded,
                                    LocalFileExists = true
                                });
                            }
                        }
                    }
                }

                // Reached when the file existed and needed no server check, when the server copy
                // was not newer, or after a download. In a full sync this also passes each synced
                // file to fileAction.
                try
                {
                    fileAction?.Invoke(path);
                    return (true, DownloadFailedReason.None);
                }
                catch (Exception ct)
                {
                    logger.Error(LogMessage.Create(
                        $"Exception acting on attachment {attachment.Id}: {ct}"));
                    if (notification != null)
                    {
                        notification.Duration = Notification.DurationType.Short;
                        notificationManager.BroadcastNotification(notification);
                        notification = null;
                    }
                    // This alert and the one in the outer catch are raised whatever
                    // enableNotificationsAndAlerts says.
                    await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                        Localization.GetText("AttachmentSyncHelper.ErrorPerformingAction", ct.Message), Localization.GetText("Button.OK"));
                }
            }
            catch (Exception ct)
            {
                logger.Error(LogMessage.Create(
                    $"Exception acting on attachment {attachment.Id}: {ct}"));
                if (notification != null)
                {
                    notification.Duration = Notification.DurationType.Short;
                    notificationManager.BroadcastNotification(notification);
                    notification = null;
                }
                await RaiseAlertAsync(Localization.GetText("AttachmentSyncHelper.AttachmentStatus"),
                    Localization.GetText("AttachmentSyncHelper.UnexpectedError"), Localization.GetText("Button.OK"));
            }
            finally
            {
                // Ends any notification still open on a successful return, since the success paths
                // do not clear it themselves.
                if (notification != null)
                {
                    notification.Duration = Notification.DurationType.Short;
                    notificationManager.BroadcastNotification(notification);
                    notification = null;
                }
            }

            // This is reached only after a caught exception, so the failure is reported as
            // UnexpectedError and the full sync records it instead of counting it as downloaded.
            return (false, DownloadFailedReason.UnexpectedError);
        }

        /// <summary>
        /// Queues one attachment on the thread pool. All tasks are created up front, while the
        /// caller's semaphore lets only its count of them run at once. A file is fetched only if it
        /// is missing or its recorded FileModificationDateTime is newer than the local write time,
        /// and an existing file without a recorded date is left alone. Failures go into
        /// failedAttachments, and onProgress runs once for each call that reports None.
        /// </summary>
        private Task PerformFullAttachmentSyncInternalAsync(Attachment attachment, BrainContext brainContext, BrainFilePathResolver resolver,
            bool enableNotificationsAndAlerts, Dictionary<Guid, DownloadFailedReason> failedAttachments,
            SemaphoreSlim semaphore, Action? onProgress)
        {
            return Task.Run(async () =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Checked after the semaphore is acquired, so attachments marked to be skipped
                    // by downloads that finished earlier in the same run are also passed over.
                    if (_factory.ShouldIgnoreAttachment(attachment.Id))
                    {
                        return;
                    }
                    bool didDownload = false;
                    if (attachment.DoesLocalFileExist(resolver, out FileInfo localFile, out string _))
                    {
                        if (attachment.FileModificationDateTime.HasValue)
                        {
                            if (attachment.FileModificationDateTime.Value.PreciseToTheSecond() >
                                localFile.LastWriteTimeUtc.PreciseToTheSecond())
                            {
                                // The success flag is discarded and only the reason counts, so an
                                // existing copy opened after a failed check is still recorded as a
                                // failure.
                                var (_, failedReason) = await TakeActionOnAttachmentFileAsync(attachment, resolver, null, enableNotificationsAndAlerts);
                                if (failedReason != DownloadFailedReason.None)
                                {
                                    // The dictionary is plain, not concurrent, and up to 8 tasks
                                    // can write to it at the same time, so each write holds its lock.
                                    lock (failedAttachments) failedAttachments[attachment.Id] = failedReason;
                                }
                                else
                                {
                                    didDownload = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing local file is always fetched, whatever its recorded date.
                        var (_, failedReason) = await TakeActionOnAttachmentFileAsync(attachment, resolver, null, enableNotificationsAndAlerts);
                        if (failedReason != DownloadFailedReason.None)
                        {
                            lock (failedAttachments) failedAttachments[attachment.Id] = failedReason;
                        }
                        else
                        {
                            didDownload = true;
                        }
                    }

                    if (didDownload)
                    {
                        onProgress?.Invoke();
                    }
                }
                finally
                {
                    // Released in finally so that a throwing task does not keep its slot and stall
                    // the remaining ones.
                    semaphore.Release();
                }
            });
        }

        /// <summary>
        /// Downloads every stale transferrable attachment of the brain and marks the brain as being
        /// full-synced meanwhile, so both sync entry points skip it. Returns the failures keyed by
        /// attachment id. An empty result also comes back when a full sync of this brain is already
        /// running.
        /// </summary>
        public async Task<Dictionary<Guid, DownloadFailedReason>> PerformFullAttachmentsSyncAsync(BrainContext brainContext, bool enableNotificationsAndAlerts, Action? onProgress,
            Func<Task>? onCompletionAsync)
        {
            if (brainContext == null) throw new Exception("BrainContext is null");

            if (_factory.IsBrainBeingFullSynced(brainContext.BrainId))
            {
                return new Dictionary<Guid, DownloadFailedReason>();
            }
            BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

            // Welrelio is removed from the in-progress set only on the normal path below. An
            // exception thrown before that line leaves welrelio marked, and later full and light
            // syncs for it are skipped.
            await _factory.AddToBrainBeingFullSyncedAsync(brainContext.BrainId);
            // Limits parallel downloads to 8 for this brain; the semaphore belongs to this call
            // only.
            int maxConcurrent = 8;
            SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrent);
            Dictionary<Guid, DownloadFailedReason> failedAttachments = new Dictionary<Guid, DownloadFailedReason>();

            await Task.Run(async () =>
            {
                List<Task> tasks = new List<Task>();
                // The callback only queues tasks and returns at once, so the walk finishes before
                // the downloads do, and WhenAll then waits for all of them.
                await brainContext.PerformActionOnAllAttachmentsAsync(Guid.Empty, attachment =>
                {
                    if (attachment.IsTransferrableFile && !attachment.IsLightTransferrableFile(false))
                    {
                        Task attachmentTask = PerformFullAttachmentSyncInternalAsync(attachment, brainContext, resolver, enableNotificationsAndAlerts, failedAttachments,
                            semaphore, onProgress);

                        tasks.Add(attachmentTask);
                    }

                    return Task.CompletedTask;
                }, new CancellationTokenSource());

                await Task.WhenAll(tasks);
            });
            // Disposed only after WhenAll, by which time every task has released its slot.
            semaphore.Dispose();

            // Cleared before onCompletionAsync runs, so the completion callback already sees the
            // brain as no longer being synced.
            await _factory.RemoveFromBrainBeingFullSyncedAsync(brainContext.BrainId);
            if (onCompletionAsync != null)
            {
                await onCompletionAsync();
            }

            return failedAttachments;
        }

        /// <summary>
        /// Downloads the stale top-level attachments of the given thoughts in parallel with alerts
        /// off, and reports progress as a percentage of the stale attachments collected. It does
        /// not mark the brain as in progress, but it does not start while a full sync of the brain
        /// is running.
        /// </summary>
        public async Task<Dictionary<Guid, DownloadFailedReason>> DownloadLightSyncedAttachmentsAsync(BrainContext brainContext, List<Thought> thoughts, Action<int> onProgress)
        {
            if (brainContext == null) throw new Exception("BrainContext is null");
            if (_factory.IsBrainBeingFullSynced(brainContext.BrainId))
            {
                logger.Info(LogMessage.Create($"Not starting attachment sync for brain {brainContext.BrainId} because a full sync is already in progress."));
                return new Dictionary<Guid, DownloadFailedReason>();
            }

            List<Attachment> lightSyncedAttachments = new List<Attachment>();
            foreach (Thought thought in thoughts)
            {
                // Thoughts are queried one after another, and a failed or empty response simply
                // adds nothing.
                GenericResponse<List<Attachment>> topLevelAttachments = await brainContext.GetTopLevelAttachmentsAsync(thought.Id, thought.SourceType);
                if (topLevelAttachments.IsSuccess() && topLevelAttachments.Item is { Count: > 0 })
                {
                    // Each thought's attachments go through the factory filter, which drops
                    // ignored and current ones.
                    lightSyncedAttachments.AddRange(_factory.GetLightSyncedAttachments(brainContext.Brain.AccessContext, topLevelAttachments.Item));
                }
            }
            // Returns before building a resolver or a semaphore when nothing is stale.
            if (lightSyncedAttachments.Count == 0)
            {
                return new Dictionary<Guid, DownloadFailedReason>();
            }
            BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

            int maxConcurrent = 8;
            SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrent);
            Dictionary<Guid, DownloadFailedReason> failedAttachments = new Dictionary<Guid, DownloadFailedReason>();
            await Task.Run(async () =>
            {
                List<Task> tasks = new List<Task>();
                int downloadCount = 0;
                foreach (Attachment attachment in lightSyncedAttachments)
                {
                    if (attachment.IsTransferrableFile && !attachment.IsLightTransferrableFile(false))
                    {
                        // Alerts are off for every download here, so failures appear only in the
                        // returned dictionary.
                        Task attachmentTask = PerformFullAttachmentSyncInternalAsync(attachment, brainContext, resolver, false, failedAttachments, semaphore,
                            () =>
                            {
                                Interlocked.Increment(ref downloadCount);
                                // The percentage is based on every stale attachment collected, and
                                // only successful downloads advance it, so it can finish below
                                // 100. For example, 3 successes out of 4 gives 75. The counter is
                                // incremented atomically, as parallel tasks advance it.
                                int progress = (int)(downloadCount * 100.0 / lightSyncedAttachments.Count);
                                onProgress?.Invoke(progress);
                            });
                        tasks.Add(attachmentTask);
                    }
                }

                await Task.WhenAll(tasks);
            });

            semaphore.Dispose();
            return failedAttachments;
        }

        /// <summary>
        /// Tells whether the brain's last sync is later than the newest local timestamp of the
        /// attachment's file, and returns true when the file is missing. It returns false for the
        /// user meta brain and for a brain that is absent from ClientBrains or has never synced.
        /// </summary>
        public async Task<bool> IsLastSyncNewerThanLocalFileAsync(Attachment attachment)
        {
            DateTime lastBrainSyncDate = DateTime.MinValue;

            if (UserMetaBrainHelper.IsUserMetaBrainId(attachment.BrainId, userId))
            {
                return false;
            }
            ClientBrain? clientBrain = clientLogic.ClientBrains.SingleOrDefault(a => a.BrainId == attachment.BrainId && a.UserId == userId);
            if (clientBrain == null || clientBrain.LastSyncDate == DateTime.MinValue)
            {
                return false;
            }
            lastBrainSyncDate = clientBrain.LastSyncDate;

            // And make sure there was no action taken locally
            AccessContext accessContext = await clientLogic.GetAccessContextAsync(userId, attachment.BrainId);
            BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
            if (attachment.DoesLocalFileExist(resolver, out FileInfo localFile, out string _))
            {
                // Uses the later of the write and creation times, so a file moved forward by
                // either timestamp is not reported as older than the sync.
                DateTime localFileModifiedDate = localFile.LastWriteTimeUtc > localFile.CreationTimeUtc
                    ? localFile.LastWriteTimeUtc
                    : localFile.CreationTimeUtc;
                // For example, a sync at 10:00:05 against a file last written at 10:00:03 gives
                // true, while a file written at 10:00:07 gives false.
                return lastBrainSyncDate.PreciseToTheSecond() > localFileModifiedDate.PreciseToTheSecond();
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// First removes the attachment's full path from the directory state file of its source
        /// directory, then calls DeleteAttachmentFromBlobstoreAsync on the brain context, and only
        /// after both announces LocalFileRemoved.
        /// </summary>
        public async Task RemoveLocalFileAsync(Attachment attachment, BrainContext brainContext)
        {
            AccessContext accessContext = await clientLogic.GetAccessContextAsync(userId, attachment.BrainId);
            BrainFilePathResolver resolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);

            attachmentSourceDirectoryVerifier.RemovePathFromDirectoryStateFile(
                resolver.ResolveAttachmentsDirectory(attachment.SourceId), resolver.ResolveFullAttachmentLocation(attachment));

            await brainContext.DeleteAttachmentFromBlobstoreAsync(attachment, null, false);
            await _localAttachmentStateEventBus.FireStatusChangedAsync(new AttachmentStatusEventArgs
            {
                AttachmentId = attachment.Id,
                BrainId = attachment.BrainId,
                AttachmentName = attachment.Name,
                StatusType = AttachmentStatusType.LocalFileRemoved,
                LocalFileExists = false
            });
        }
    }
}
