using System.Collections.Concurrent;
using WelreLio.Sys.Logging;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared.Model;
using Venus;
using Venus.Model;
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Services
{
    /// <summary>
    /// Helper class for consistently downloading non-local attachments at every download touchpoint.
    /// Centralizes download logic for reliability.
    /// </summary>
    public class AttachmentDownloadHelper
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly VulcanClientInfo _clientInfo;
        private readonly ILocalizer _localizer;
        private readonly BackendPlatformInfo _backendPlatformInfo;
        private readonly IClientLogic _clientLogic;

        public AttachmentDownloadHelper(
            IServiceProvider serviceProvider,
            VulcanClientInfo clientInfo,
            ILocalizer localizer,
            BackendPlatformInfo backendPlatformInfo,
            IClientLogic clientLogic)
        {
            _serviceProvider = serviceProvider;
            _clientInfo = clientInfo;
            _localizer = localizer;
            _backendPlatformInfo = backendPlatformInfo;
            _clientLogic = clientLogic;
        }

        // Static queue to track ongoing downloads and prevent duplicates
        private class DownloadTask
        {
            public bool IsDownloading { get; set; }
            public TaskCompletionSource<string> CompletionSource { get; } = new TaskCompletionSource<string>();
            public List<Action<string>> QueuedActions { get; } = [];
        }
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.AttachmentDownloadHelper");
        /// <summary>
        /// Keyed by attachment id and static, so every helper instance shares it; an entry lives
        /// only while one caller is downloading and is removed in the finally block, so a later
        /// call after completion starts fresh.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DownloadTask> _activeDownloads = new();

        /// <summary>
        /// Ensures a single attachment is downloaded if needed, then executes the provided action.
        /// Duplicate calls for the same attachment while a download is in progress will be queued and executed once the download completes.
        /// </summary>
        /// <param name="attachment">The attachment to download</param>
        /// <param name="brainContext">Welrelio context containing welrelio and access context</param>
        /// <param name="fileAction">Optional action to execute with the local file path once downloaded (or immediately if already local). If null, just ensures download.</param>
        /// <param name="actionText">Optional text to display in the attachment download notification (e.g., "Executing" for scripts/video). If null, shows default "saving to file" text.</param>
        /// <param name="enableNotificationsAndAlerts">Enable notifications and alerts for download progress. Default is true.</param>
        /// <returns>Task that completes when download and action are complete</returns>
        public async Task EnsureAttachmentDownloadedAsync(
            Attachment attachment,
            BrainContext brainContext,
            Action<string> fileAction = null,
            string actionText = null,
            bool enableNotificationsAndAlerts = true)
        {
            if (!_backendPlatformInfo.IsDeku)
            {
                // Non-Deku platform: just execute the action (platform handles on-demand)
                if (fileAction != null)
                {
                    IBrainFilePathResolverFactory resolverFactory = _serviceProvider.GetRequiredService<IBrainFilePathResolverFactory>();
                    var resolver = resolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);
                    string fileAttachmentFilePath = resolver.ResolveFullAttachmentLocation(attachment);
                    fileAction(fileAttachmentFilePath);
                }
                return;
            }

            // Generic download-needed check for every attachment type.
            IBrainFilePathResolverFactory localResolverFactory = _serviceProvider.GetRequiredService<IBrainFilePathResolverFactory>();
            var localResolver = localResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

            bool isLocal;
            switch (attachment.Type)
            {
                case AttachmentType.InternalFile:
                case AttachmentType.FileThatOpensInline:
                    isLocal = attachment.DoesLocalFileExist(localResolver, out _, out _);
                    break;
                case AttachmentType.InternalDirectory:
                case AttachmentType.FolderThatOpensInline:
                    isLocal = attachment.DoesLocalFolderExist(localResolver, out _, out _);
                    break;
                default:
                    // Other attachment types have no backing file. Always treat as local here.
                    isLocal = true;
                    break;
            }

            if (isLocal)
            {
                if (fileAction != null)
                {
                    string localPath = localResolver.ResolveFullAttachmentLocation(attachment);
                    fileAction(localPath);
                }
                return;
            }

            // On Deku platform and file doesn't exist locally
            var downloadTask = _activeDownloads.GetOrAdd(attachment.Id, _ => new DownloadTask());

            // Queue the action to execute when download completes (if there is one)
            if (fileAction != null)
            {
                // The list is shared between callers that may run on different threads, so every
                // add and snapshot takes this lock.
                lock (downloadTask.QueuedActions)
                {
                    downloadTask.QueuedActions.Add(fileAction);
                }
            }

            // If another download is already in progress for this attachment, wait for it to complete
            if (downloadTask.IsDownloading)
            {
                // A waiting caller returns when the owner finishes, and rethrows the owner's
                // exception if the owner called SetException.
                await downloadTask.CompletionSource.Task;
                return;
            }

            downloadTask.IsDownloading = true;
            try
            {
                // Get notification helper using the already-logged-in user
                var helperFactory = _serviceProvider.GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>();

                // Create a callback that executes queued actions once download completes
                Action<string> executeQueuedActions = null;
                // The callback is always created before the download starts; an action queued after
                // this point is still run by the callback, because the snapshot is taken when the
                // callback runs.
                {
                    // If the attachment arrives without a download, queued actions are not run by
                    // this path.
                    executeQueuedActions = (localPath) =>
                    {
                        // Execute queued actions with the local path (snapshot the list to avoid enumeration issues)
                        List<Action<string>> actionsToExecute;
                        lock (downloadTask.QueuedActions)
                        {
                            // The snapshot is copied under the lock, so an action added while the
                            // loop runs is not run and does not break the enumeration.
                            actionsToExecute = new List<Action<string>>(downloadTask.QueuedActions);
                        }

                        foreach (var queuedAction in actionsToExecute)
                        {
                            try
                            {
                                queuedAction(localPath);
                            }
                            catch (Exception ex)
                            {
                                // Log but don't fail if a queued action errors
                                logger.Error(LogMessage.Create($"Error executing action after download: {ex.Message}"));
                            }
                        }
                    };
                }

                // The helper is created per call with this callback, so the callback sees exactly
                // this download's queue.
                var helper = await helperFactory.CreateAsync(
                    _clientInfo.UserId,
                    fileAction: executeQueuedActions);

                await helper.BeginTakeActionOnAttachmentAsync(
                    attachment,
                    takeActionText: actionText,
                    enableNotificationsAndAlerts: enableNotificationsAndAlerts);

                // Get the downloaded file path
                string localFilePath = localResolver.ResolveFullAttachmentLocation(attachment);

                // Note: The fileAction callback will be called by BeginTakeActionOnAttachmentAsync
                // if files were actually downloaded. We mark the task as complete.
                downloadTask.CompletionSource.SetResult(localFilePath);
            }
            catch (Exception ex)
            {
                // Ensure CompletionSource is completed if an exception occurs before SetResult is called
                downloadTask.CompletionSource.SetException(ex);
                // The exception is rethrown to the owner after the waiters are faulted, so both
                // sides see the same failure.
                throw;
            }
            finally
            {
                // Remove from active downloads
                _activeDownloads.TryRemove(attachment.Id, out var _);
            }
        }

        /// <summary>
        /// Ensures all non-text attachments in a ThoughtClipboardBundle are available locally before pasting.
        /// On non-Deku platforms, returns true immediately (AttachmentVisualizer handles on-demand loading).
        /// On Deku platform, checks each non-text attachment, prompts user if any are missing, and batch downloads.
        /// </summary>
        /// <param name="bundle">The ThoughtClipboardBundle to check</param>
        /// <param name="brainContext">The target brain context</param>
        /// <param name="promptUser">Whether to prompt the user before downloading. Default is true.</param>
        /// <returns>True if all attachments are local (or already were), false if download cancelled or failed.</returns>
        public async Task<bool> EnsureBundleAttachmentsLocalAsync(
            ThoughtClipboardBundle bundle,
            BrainContext brainContext,
            bool promptUser = true)
        {
            // On non-Deku platforms, AttachmentVisualizer handles on-demand loading
            if (!_backendPlatformInfo.IsDeku)
            {
                return true;
            }

            // If the bundle's source brain is different from the target brain, there is nothing to check here
            if (bundle.SourceAccessContext.BrainId != brainContext.Brain.AccessContext.BrainId)
            {
                return true;
            }

            // Get non-text attachments only - text attachments are embedded in JSON
            var nonTextAttachments = bundle.Attachments
                .Where(a => a.Type == AttachmentType.InternalFile
                    || a.Type == AttachmentType.InternalDirectory
                    || a.Type == AttachmentType.FileThatOpensInline
                    || a.Type == AttachmentType.FolderThatOpensInline)
                .ToList();

            if (nonTextAttachments.Count == 0)
            {
                return true; // No attachments to check
            }

            return await DownloadNonLocalAttachmentsAsync(
                nonTextAttachments,
                brainContext,
                promptUser,
                declineButtonLabelKey: "Button.Cancel");
        }

        /// <summary>
        /// Checks a list of attachments, identifies non-local ones, optionally prompts user, and batch downloads.
        /// </summary>
        /// <param name="attachments">Attachments to check and download if needed</param>
        /// <param name="brainContext">Welrelio context for resolving file paths</param>
        /// <param name="promptUser">Whether to prompt the user before downloading. Default is true.</param>
        /// <returns>True if all attachments are local (or already were), false if download cancelled or failed.</returns>
        public async Task<bool> DownloadNonLocalAttachmentsAsync(
            List<Attachment> attachments,
            BrainContext brainContext,
            bool promptUser = true,
            string declineButtonLabelKey = "Button.Cancel")
        {
            // A null or empty list counts as all local and returns true without a prompt or a
            // server check.
            if (attachments == null || attachments.Count == 0)
            {
                return true; // No attachments to check
            }

            // Find which attachments are not local
            IBrainFilePathResolverFactory resolverFactory = _serviceProvider.GetRequiredService<IBrainFilePathResolverFactory>();
            var resolver = resolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);
            var nonLocalAttachments = new List<Attachment>();

            foreach (var attachment in attachments)
            {
                // Starts as true so that types with no backing file are never added to the
                // download list.
                bool isLocal = true;
                switch (attachment.Type)
                {
                    case AttachmentType.InternalFile:
                    case AttachmentType.FileThatOpensInline:
                    {
                        isLocal = attachment.DoesLocalFileExist(resolver, out _, out _);
                        break;
                    }
                    case AttachmentType.InternalDirectory:
                    case AttachmentType.FolderThatOpensInline:
                    {
                        isLocal = attachment.DoesLocalFolderExist(resolver, out _, out _);
                        break;
                    }
                }

                if (!isLocal)
                {
                    nonLocalAttachments.Add(attachment);
                }
            }

            if (nonLocalAttachments.Count == 0)
            {
                return true; // All attachments are local
            }

            // Check if server is available before attempting downloads
            bool serverAvailable = await _clientLogic.IsServerAvailableAsync(_clientInfo.UserId);
            if (!serverAvailable)
            {
                // Server unavailable, return false
                return false;
            }

            // Prompt user if enabled
            if (promptUser)
            {
                // The alert's buttons complete this source, so the method waits here until the
                // user picks one; the order of the labels matches the order of the callbacks.
                var downloadConfirmed = new TaskCompletionSource<bool>();
                var venusSession = _serviceProvider.GetRequiredService<VenusSession>();

                venusSession.DisplayAlert(
                    _localizer["DownloadAttachments.DownloadNonLocalAttachmentsPrompt"],
                    null,
                    [_localizer["Button.Download"], _localizer[declineButtonLabelKey]],
                    new[] {
                        new Func<Task>(async () => { downloadConfirmed.SetResult(true); await Task.CompletedTask; }),
                        new Func<Task>(async () => { downloadConfirmed.SetResult(false); await Task.CompletedTask; })
                    });

                var userChoice = await downloadConfirmed.Task;
                if (!userChoice)
                {
                    return false; // User cancelled download
                }
            }

            // Create download notification for batch
            var notificationId = Guid.NewGuid();
            var downloadNotification = new VenusNotification(NotificationType.Info, notificationId)
            {
                Title = _localizer["DownloadAttachments.DownloadingAttachments"],
                Description = _localizer.Format("DownloadAttachments.DownloadingAttachmentsProgress", "1", nonLocalAttachments.Count.ToString("N0")),
                IsProgressNotification = true
            };
            _clientInfo.AddNotification(downloadNotification);

            try
            {
                // Download each non-local attachment using the helper
                var helperFactory = _serviceProvider.GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>();

                // One helper is shared by the whole batch and has no callback, so queued actions
                // are run below, in this loop.
                var helper = await helperFactory.CreateAsync(brainContext.Brain.UserId, null);

                int current = 1;
                foreach (var attachment in nonLocalAttachments)
                {
                    // Use the same queueing mechanism as EnsureAttachmentDownloadedAsync to handle
                    // simultaneous inline downloads of the same attachment
                    var downloadTask = _activeDownloads.GetOrAdd(attachment.Id, _ => new DownloadTask());

                    // If another download is already in progress for this attachment, wait for it to complete
                    if (downloadTask.IsDownloading)
                    {
                        // A failure of the other download is rethrown, so the batch reports it.
                        await downloadTask.CompletionSource.Task;
                        // Download completed by the other task, continue to next attachment
                        continue;
                    }

                    downloadTask.IsDownloading = true;
                    try
                    {
                        await helper.BeginTakeActionOnAttachmentAsync(
                            attachment,
                            takeActionText: null, // No action for batch downloads
                            enableNotificationsAndAlerts: false); // Disable notifications for batch

                        // Get the downloaded file path
                        string localFilePath = resolver.ResolveFullAttachmentLocation(attachment);
                        // The result is set before the queued actions run, so waiting callers
                        // resume even if an action then throws.
                        downloadTask.CompletionSource.SetResult(localFilePath);

                        // Snapshot the list before invoking queued actions
                        List<Action<string>> actionsToExecute;
                        lock (downloadTask.QueuedActions)
                        {
                            actionsToExecute = new List<Action<string>>(downloadTask.QueuedActions);
                        }

                        foreach (var queuedAction in actionsToExecute)
                        {
                            try
                            {
                                queuedAction(localFilePath);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(LogMessage.Create($"Error executing queued action: {ex.Message}"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure faults this attachment's source and is rethrown, so the batch
                        // reports the failure.
                        downloadTask.CompletionSource.SetException(ex);
                        throw;
                    }
                    finally
                    {
                        // Remove from active downloads
                        _activeDownloads.TryRemove(attachment.Id, out _);
                    }

                    // Update progress notification
                    current++;
                    // After the last item current is N+1, so the description is updated only while
                    // an item is still pending. With N=3 it shows 1, 2, 3 and then stops.
                    if (current <= nonLocalAttachments.Count)
                    {
                        downloadNotification.Description = _localizer.Format("DownloadAttachments.DownloadingAttachmentsProgress", current.ToString("N0"), nonLocalAttachments.Count.ToString("N0"));
                        _clientInfo.UpdateNotifications();
                    }
                }

                // Remove progress notification and show completion
                _clientInfo.RemoveNotification(notificationId);
                var completionNotification = new VenusNotification(NotificationType.Success)
                {
                    Title = _localizer["DownloadAttachments.DownloadComplete"],
                    Description = _localizer.Format("DownloadAttachments.DownloadedAttachmentsCount", nonLocalAttachments.Count.ToString("N0"))
                };
                // Fire-and-forget: the method returns true without waiting for the three-second
                // hide.
                _ = _clientInfo.ShowNotificationAndAutoHideAsync(completionNotification, 3000);

                return true;
            }
            catch (Exception ex)
            {
                // Remove progress notification and show error
                _clientInfo.RemoveNotification(notificationId);
                var errorNotification = new VenusNotification(NotificationType.Error)
                {
                    Title = _localizer["DownloadAttachments.DownloadFailed"],
                    Description = ex.Message
                };
                _clientInfo.AddNotification(errorNotification);
                return false;
            }
        }
    }
}
