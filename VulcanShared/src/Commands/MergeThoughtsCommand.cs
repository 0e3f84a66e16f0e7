/*
 * Merges the currently selected thoughts into one after a chain of checks. ExecuteAsync first
 * verifies access, then, on Deku backends whose brain is not fully attachment-synced, looks for
 * LightSynced attachments and offers to download them instead of merging. Otherwise
 * BeginPreMergeChecksAsync rejects the home thought, takes Types and Tags out of the selection,
 * and collects attribute conflicts and the link types used toward each neighbour. It asks the user
 * through LinkMergeConflictDialog when a neighbour is reached through more than one link type.
 * ContinuePreMergeChecksAsync then picks or asks for a primary thought, and PerformMergeAsync
 * sends the merge and clears the selection on success. Steps hand off by direct calls or dialog
 * submit callbacks, so the chain stops wherever a dialog is not submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using Venus;
using Venus.Model;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Client.Model;
using WelreLio.Sys.Logging;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Command that the host shows and enables through IsVisible and CanExecute and runs through
    /// ExecuteAsync; the private steps are reached from ExecuteAsync or from the alert and dialog
    /// callbacks it sets up.
    /// </summary>
    public class MergeThoughtsCommand : VulcanCommandBaseAsync
    {
        /// <summary>
        /// Logger named with the command namespace prefix followed by the class name, shared by all
        /// instances.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands."+typeof(MergeThoughtsCommand).Name);

        /// <summary>
        /// Number of exceptions tolerated while downloading LightSynced attachments; the third one
        /// ends the retry loop with an error notification. Failures reported through the returned
        /// dictionary do not count toward it.
        /// </summary>
        private const int MAX_FAILED_ATTEMPTS = 3;

        /// <summary>
        /// Runs once before the class is first used and registers the command identifier in the
        /// shared Ids map under this type.
        /// </summary>
        static MergeThoughtsCommand()
        {
            Venus.CommandBase.Ids[typeof(MergeThoughtsCommand)] = "Select.MergeThoughts";
        }

        public MergeThoughtsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        /// <summary>
        /// Shown only with a brain context, a Deku backend and at least two selected thoughts.
        /// </summary>
        public override bool IsVisible() => IsBrainContextAvailable && InteractionManager.SelectedThoughts.Count > 1 && IsDeku;

        /// <summary>
        /// Enabled when the brain is writeable on a Deku backend and at least one selected thought
        /// is neither a Type, a Tag nor the home thought. A selection that also contains such
        /// thoughts still passes; BeginPreMergeChecksAsync rejects the home thought and takes out
        /// Types and Tags later.
        /// </summary>
        public override bool CanExecute()
        {
            return IsBrainWriteable && InteractionManager.SelectedThoughts.Any(t => t.Kind != ThoughtKind.Type && t.Kind != ThoughtKind.Tag && t.Id != BrainContext.Brain.HomeThoughtId) && IsDeku;
        }

        protected async override Task ExecuteAsync()
        {
            List<Thought> selectedThoughts = InteractionManager.SelectedThoughts;
            // This id list is what the access check and the pre-merge checks receive.
            List<Guid> selectedThoughtIds = selectedThoughts.Select(t => t.Id).ToList();

            // ACCESS CHECK - bail out if any selected thought is no longer accessible
            var removedIds = await BrainContext.VerifyAccessToSelectedThoughtsAsync(
                selectedThoughtIds, 
                silent: false);

            // If any selected thought is no longer accessible, the whole merge is abandoned.
            // The call only reports the refused ids, so the selection itself is left as it was.
            if (removedIds.Count > 0)
                return;

            // ========== ATTACHMENT SYNC CHECK ==========
            //
            // Merging thoughts that still hold LightSynced attachments would orphan those
            // attachments. If any are found in the selection, the user is offered to
            // download them first; the merge is not started in that case.
            if (BackendPlatformInfo.IsDeku & !InteractionManager.DependencyResolver.Resolve<IClientLogic>().IsAttachmentsFullSyncBrain(BrainContext.Brain))
            {
                // Check the merge selection for LightSynced attachments.
                LightSyncedBrainAttachmentHelper.Factory attachmentSyncHelperFactory = InteractionManager.DependencyResolver.Resolve<LightSyncedBrainAttachmentHelper.Factory>();
                // Every selected thought is checked here, Types and Tags included, since they are
                // only taken out of the selection later.
                if (await HasLightSyncedAttachmentsAsync(attachmentSyncHelperFactory, selectedThoughts))
                {
                    // Button labels and callbacks line up by position: Download starts
                    // DownloadLightSyncedAttachmentsAsync, Cancel has no callback. The download
                    // ends with a notification only, so the command has to be run again to merge.
                    InteractionManager.VenusSession.DisplayAlert(Localizer[StringResources.UserAlert_MergeThoughtsErrorLightSynced], Localizer[StringResources.UserAlert_MergeThoughtsErrorTitle], 
                            [Localizer[StringResources.Button_Download], Localizer[StringResources.Button_Cancel]], 
                            [async () => await DownloadLightSyncedAttachmentsAsync(attachmentSyncHelperFactory), null],
                            false, false);
                    return;
                }
            }
            // If no LightSynced attachments found (or brain already uses full sync),
            // proceed directly to pre-merge checks without bothering the user.
            await BeginPreMergeChecksAsync(selectedThoughtIds);
        }

        /// <summary>
        /// Checks whether any of the specified thoughts have top-level attachments
        /// that are currently LightSynced.
        /// </summary>
        private async Task<bool> HasLightSyncedAttachmentsAsync(LightSyncedBrainAttachmentHelper.Factory factory, List<Thought> thoughts)
        {
            // Stops at the first thought with a LightSynced top-level attachment, so with thoughts
            // A, B, C and a match on B, C is never queried. A failed or empty response counts as
            // none for that thought.
            foreach (Thought thought in thoughts)
            {
                GenericResponse<List<Attachment>> response = await BrainContext.GetTopLevelAttachmentsAsync(thought.Id, thought.SourceType);
                if (response.IsSuccess() && response.Item != null && response.Item.Count > 0)
                {
                    // The helper picks out the LightSynced attachments from the returned list,
                    // using the brain's access context.
                    if (factory.GetLightSyncedAttachments(BrainContext.Brain.AccessContext, response.Item).Count > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Downloads LightSynced attachments for the current merge selection and
        /// repeats until none remain, reporting insufficient space or server errors
        /// through a notification.
        /// </summary>
        private async Task DownloadLightSyncedAttachmentsAsync(LightSyncedBrainAttachmentHelper.Factory factory)
        {
            // Read when the Download button is pressed, so it covers the selection at that moment
            // rather than the list checked in ExecuteAsync.
            List<Thought> selectedThoughts = InteractionManager.SelectedThoughts;
            try
            {
                // One progress notification is created and then changed in place; each change is
                // pushed by passing the same object to AddNotification again.
                VenusNotification notification = new VenusNotification
                {
                    Title = Localizer[StringResources.AttachmentSyncHelper_Syncing],
                    Description = Localizer.Format(StringResources.AttachmentSyncHelper_Syncing, 1, 0),
                    Type = NotificationType.Info,
                    IsProgressNotification = true,
                };
                InteractionManager.ClientInfo.AddNotification(notification);
                int failedAttempts = 0;
                // Starts true so at least one download pass runs; after each pass it is recomputed
                // by HasLightSyncedAttachmentsAsync, so the loop ends normally only when none are
                // left.
                bool hasLightSyncedAtts = true;
                while (hasLightSyncedAtts)
                {
                    try
                    {
                        // A new helper is created on every pass, retries included.
                        var downloadAllAttachments = await factory.CreateAsync(BrainContext.Brain.UserId, null);
                        Dictionary<Guid, LightSyncedBrainAttachmentHelper.DownloadFailedReason> failedAttachments = await downloadAllAttachments.DownloadLightSyncedAttachmentsAsync(BrainContext, selectedThoughts, progress =>
                        {
                            notification.Description = Localizer.Format(StringResources.AttachmentSyncHelper_Syncing, 1, progress);
                            InteractionManager.ClientInfo.AddNotification(notification);
                        });
                        // Reasons are checked in priority order: any insufficient-space failure
                        // ends the download, then any server or unexpected error, and only when
                        // neither is present are not-found failures logged. Example: two space
                        // failures and one server error give the space message with a count of 2.
                        if (failedAttachments.Count > 0)
                        {
                            if (failedAttachments.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.InsufficientSpace))
                            {
                                int failedDueToSpaceCount = failedAttachments.Count(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.InsufficientSpace);
                                notification.Title = Localizer[StringResources.AttachmentSyncHelper_InsufficientSpace];
                                notification.Description = Localizer.Format(StringResources.AttachmentSyncHelper_NotEnoughSpaceMultiple, failedDueToSpaceCount);
                                notification.Type = NotificationType.Error;
                                notification.IsProgressNotification = false;
                                InteractionManager.ClientInfo.AddNotification(notification);
                                return;
                            }
                            else if (failedAttachments.Any(kvp => kvp.Value ==  LightSyncedBrainAttachmentHelper.DownloadFailedReason.ServerError || kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.UnexpectedError))
                            {
                                notification.Title = Localizer[StringResources.AttachmentSyncHelper_Failed];
                                notification.Description = Localizer[StringResources.AttachmentSyncHelper_ServerError];
                                notification.Type = NotificationType.Error;
                                notification.IsProgressNotification = false;
                                InteractionManager.ClientInfo.AddNotification(notification);
                                return;
                            }
                            else if (failedAttachments.Any(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.NotFoundOnServer))
                            {
                                int notFoundOnServerCount = failedAttachments.Count(kvp => kvp.Value == LightSyncedBrainAttachmentHelper.DownloadFailedReason.NotFoundOnServer);
                                // Not-found failures do not stop the loop; the recheck below
                                // decides whether another pass runs.
                                logger.Warn(LogMessage.Create($"{notFoundOnServerCount} attachments failed to download because they were not found on server. They will be ignored in future syncs."));
                            }
                        }
                        hasLightSyncedAtts = await HasLightSyncedAttachmentsAsync(factory, selectedThoughts);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are counted across all passes; before the third, each is
                        // followed by a one second wait and a full new pass.
                        failedAttempts++;
                        if (failedAttempts >= MAX_FAILED_ATTEMPTS)
                        {
                            logger.Error(LogMessage.Create($"Failed to perform full attachments sync after {MAX_FAILED_ATTEMPTS} attempts. {ex.Message}"));
                            notification.Title = Localizer[StringResources.AttachmentSyncHelper_Failed];
                            notification.Description = Localizer[StringResources.AttachmentSyncHelper_FullSyncFailedUnexpectedError];
                            notification.Type = NotificationType.Error;
                            notification.IsProgressNotification = false;
                            InteractionManager.ClientInfo.AddNotification(notification);
                            return;
                        }
                        // Retry sync a few times
                        await Task.Delay(1000);
                    }
                }
                // Reached only when no LightSynced attachments remain: the progress notification
                // is removed and a success notice is shown with an auto-hide value of 3000.
                InteractionManager.ClientInfo.RemoveNotification(notification.Id);
                await InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification() { Title = Localizer[StringResources.AttachmentSyncHelper_SyncComplete], Type = NotificationType.Success }, 3000);
            }
            catch (Exception ex)
            {
                // Catches what the loop's own handler does not, such as failures while creating or
                // adding the progress notification, and reports them in a separate error
                // notification.
                logger.Error(LogMessage.Create("Failed to download light synced attachments prior to merge. "+ex.Message));
                VenusNotification notification = new VenusNotification
                {
                    Title = Localizer[StringResources.UserAlert_UnexpectedError],
                    Description = Localizer[StringResources.AttachmentSyncHelper_Failed],
                    Type = NotificationType.Error,
                };
                InteractionManager.ClientInfo.AddNotification(notification);
            }
        }

        private async Task BeginPreMergeChecksAsync(List<Guid> selectedThoughtIds)
        {
            // A. Need to proactively check for some things prior to the actual merge
            // 1. Determing if the user is trying to merge the home thought...(MUST BE PREVENTED!)
            if (selectedThoughtIds.Any(i => BrainContext.Brain.HomeThoughtId == i))
            {
                InteractionManager.VenusSession.DisplayAlert(Localizer[StringResources.UserAlert_MergeThoughtsErrorHomeThought], Localizer[StringResources.UserAlert_MergeThoughtsErrorTitle]);
                return;
            }
            // 2. Determine if primary attrs are conflicting in selected thoughts...
            // 3. Determine if Link Type's are conflicting across thoughts...
            List<Thought> thoughtsWithConflictAttributes = new();
            // Maps each neighbour thought, the far end of a link, to the distinct link-type ids
            // seen on links between it and the selected thoughts.
            Dictionary<Guid, List<Guid>> possibleLinkTypeIds = new();
            // Neighbours with a single link type are filled in below; conflicted ones get their
            // entry from the link dialog.
            Dictionary<Guid, Guid> primaryLinkTypeId = new();
            List<Guid> typeOrTagIdsInSelection = new();
            foreach (Thought selectedThought in InteractionManager.SelectedThoughts)
            {
                if (selectedThought != null)
                {
                    // If encountering a Type or Tag, remove it from selection, as deku can not merge these...
                    if (selectedThought.Kind == ThoughtKind.Type || selectedThought.Kind == ThoughtKind.Tag)
                    {
                        typeOrTagIdsInSelection.Add(selectedThought.Id);
                        continue;
                    }
                    // An empty path means no icon attachment, so this thought is left out of the
                    // icon comparison.
                    string selectedThoughtIconPath = "";
                    if (selectedThought.ThoughtIconInfo.ThoughtIconType == ThoughtIconType.IconAttachment)
                    {
                        selectedThoughtIconPath = BrainContext.Brain.BrainFilePathResolver.ResolveThoughtIconFilePath(selectedThought.Id);
                    }
                    // 3.1 Compare core attrs...
                    if (!thoughtsWithConflictAttributes.Contains(selectedThought))
                    {
                        // A thought joins the conflict list when it has a type, background colour,
                        // foreground colour or icon that no thought already in the list shares.
                        // Example with only types set: A (type X) joins the empty list, B (type X)
                        // does not, C (type Y) joins, giving two entries and a master-thought
                        // dialog later.
                        if ((selectedThought.TypeId != null && !thoughtsWithConflictAttributes.Any(t => t.TypeId == selectedThought.TypeId)) ||
                            (selectedThought.BackgroundColorInt != null && !thoughtsWithConflictAttributes.Any(t => t.BackgroundColorInt == selectedThought.BackgroundColorInt)) ||
                            (selectedThought.ForegroundColorInt != null && !thoughtsWithConflictAttributes.Any(t => t.ForegroundColorInt == selectedThought.ForegroundColorInt)) ||
                            (!string.IsNullOrEmpty(selectedThoughtIconPath) && !thoughtsWithConflictAttributes.Any(t => BrainContext.Brain.BrainFilePathResolver.ResolveThoughtIconFilePath(t.Id) == selectedThoughtIconPath)))
                        {
                            thoughtsWithConflictAttributes.Add(selectedThought);
                        }
                    }
                    // 4. Get all linktypes currently in selected thoughts
                    ThoughtGraph thoughtGraph = (await BrainContext.GetThoughtGraphAsync(selectedThought.Id)).Data;
                    foreach (Link lnk in thoughtGraph.Links)
                    {
                        if (lnk.TypeId != null)
                        {
                            // The link's TypeId is looked up with GetLinkAsync, and the id of the
                            // returned link is what gets recorded.
                            Link? link = (await BrainContext.GetLinkAsync(lnk.TypeId.Value)).Link;
                            // The neighbour is whichever end of the link is not the current
                            // thought.
                            Guid linkedThoughtId = lnk.ThoughtIdA == selectedThought.Id ? lnk.ThoughtIdB : lnk.ThoughtIdA;
                            if (link != null)
                            {
                                // Each id is stored once per neighbour: two selected thoughts
                                // linked to the same neighbour through one type give one entry,
                                // through different types give two and therefore a conflict.
                                if (possibleLinkTypeIds.Keys.Contains(linkedThoughtId))
                                {
                                    if (!possibleLinkTypeIds[linkedThoughtId].Contains(link.Id))
                                    {
                                        possibleLinkTypeIds[linkedThoughtId].Add(link.Id);
                                    }
                                }
                                else
                                {
                                    possibleLinkTypeIds.Add(linkedThoughtId, new List<Guid>() { link.Id });
                                }
                            }
                        }
                    }
                }
            }

            if (typeOrTagIdsInSelection.Count > 0)
            {
                // Types and Tags are taken out of the selection and the user gets an info notice;
                // ContinuePreMergeChecksAsync builds its id list from the selection again rather
                // than from selectedThoughtIds.
                List<Guid> tempSelection = new(selectedThoughtIds.Except(typeOrTagIdsInSelection));
                await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(tempSelection);
                InteractionManager.ClientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification() { Title = Localizer[StringResources.UserAlert_MergeThoughtsErrorTagTypeNotification], Type = NotificationType.Info }, 3000);
            }
            // 4.1 Sort through the selected thoughts links...
            Dictionary<Guid, List<Guid>> conflictingLinkTypes = new();
            // Example: neighbour N reached through link types L1 and L2 goes to
            // conflictingLinkTypes, while neighbour M reached only through L1 gets M mapped to L1
            // in primaryLinkTypeId.
            for (int index = 0; index < possibleLinkTypeIds.Keys.Count; index++)
            {
                Guid linkedThoughtId = possibleLinkTypeIds.Keys.ElementAt(index);
                if (possibleLinkTypeIds[linkedThoughtId].Count > 1)
                {
                    conflictingLinkTypes.Add(linkedThoughtId, possibleLinkTypeIds[linkedThoughtId]);
                }
                else
                {
                    primaryLinkTypeId.Add(linkedThoughtId, possibleLinkTypeIds[linkedThoughtId][0]);
                }
            }
            // 5.0 Show dialogs of choice if required...
            if (conflictingLinkTypes.Count > 0)
            {
                LinkMergeConflictDialog linkMergeConflictDialog = InteractionManager.ActiveBrainDialogs.LinkMergeConflictDialog;
                linkMergeConflictDialog.ConflictLinksTypeIds = conflictingLinkTypes;
                // The resolved pairs from the dialog are added before the remaining checks run;
                // without a submit, nothing after this point runs.
                linkMergeConflictDialog.OnSubmitButtonClicked = async () =>
                {
                    foreach (KeyValuePair<Guid, Guid> resolvedLinkType in linkMergeConflictDialog.ResolvedLinkTypes)
                    {
                        primaryLinkTypeId.Add(resolvedLinkType.Key, resolvedLinkType.Value);
                    }
                    await ContinuePreMergeChecksAsync(thoughtsWithConflictAttributes, primaryLinkTypeId);
                };
                await linkMergeConflictDialog.ShowAsync();
            }
            else
            {
                await ContinuePreMergeChecksAsync(thoughtsWithConflictAttributes, primaryLinkTypeId);
            }
        }

        private async Task ContinuePreMergeChecksAsync(List<Thought> thoughtsWithConflictAttributes, Dictionary<Guid, Guid> primaryLinkTypeId)
        {
            // Built from the selection as it stands at this call, not from the ids ExecuteAsync
            // captured.
            List<Guid> thtIds = InteractionManager.SelectedThoughts.Select(t => t.Id).ToList();
            ThoughtListResponse response = new ThoughtListResponse();
            Thought? masterThought = null;
            // Two or more thoughts with differing attributes need the user to pick a master in
            // ThoughtMergeConflictDialog; exactly one makes that thought the master; none leaves
            // the master empty.
            if (thoughtsWithConflictAttributes.Count > 1)
            {
                ThoughtMergeConflictDialog mergeConflictDialog = InteractionManager.ActiveBrainDialogs.ThoughtMergeConflictDialog;
                mergeConflictDialog.ThoughtsWithConflictAttributes = thoughtsWithConflictAttributes;
                mergeConflictDialog.Show();
                mergeConflictDialog.OnSubmitButtonClicked = async () =>
                {
                    // With no master chosen, no merge is performed.
                    if (mergeConflictDialog.MasterThought != null)
                    {
                        await PerformMergeAsync(mergeConflictDialog.MasterThought.Id, thtIds, primaryLinkTypeId, true);
                    }
                    else
                    {
                        response.Errors.Add("Attribute conflict in selection and no primary Thought chosen.");
                    }
                };
                // Returning here leaves the merge to the dialog's submit callback.
                return;
            }
            else if (thoughtsWithConflictAttributes.Count == 1)
            {
                masterThought = thoughtsWithConflictAttributes.ElementAt(0);
            }

            // With no conflicting thought the master id is Guid.Empty.
            await PerformMergeAsync(masterThought?.Id ?? Guid.Empty, thtIds, primaryLinkTypeId, true);
        }

        private async Task PerformMergeAsync(Guid primaryThoughtId, List<Guid> thtIds, Dictionary<Guid, Guid> primaryLinkTypeId, bool clearSelectionOnSuccess)
        {
            ThoughtListResponse response = new ThoughtListResponse();
            // The merge request carries the primary id (Guid.Empty when none was needed), the link
            // type chosen for each neighbour and the user's ActivateLastCreatedThought setting.
            if (primaryThoughtId != Guid.Empty)
            {
                response = await BrainContext.MergeSelectedThoughtsAsync(new(thtIds), primaryThoughtId, primaryLinkTypeId, InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought);
            }
            else
            {
                response = await BrainContext.MergeSelectedThoughtsAsync(new(thtIds), Guid.Empty, primaryLinkTypeId, InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought);
            }
            // The selection is cleared by setting an empty id list, only on success and when the
            // caller asks for it; both callers here pass true.
            if (response.IsSuccess() & clearSelectionOnSuccess)
            {
                await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(new());
            }
        }
    }
}
