/*
 * Adds files, folders and URLs to a brain as attachments, and handles a few related brain and
 * thought updates. A group of attachment creation operations first passes a Pro licence check and
 * a file readability probe. Its alerts are then shown to the user, and each operation is carried
 * out in order, with top-level folders first. URLs and external items are linked by path. Internal
 * files and folders are checked for name conflicts, created through the brain logic connector,
 * and, when the disposition asks for it, have their source removed. The other methods set the
 * brain name and home thought, create thoughts (a URL name goes through the attachment path), and
 * forget thoughts. Several of them share the instance past-thoughts list, the navigation stack and
 * the derived-thought caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Thought = WelreLio.Core.Model.Thought;

namespace WelreLio.Client
{

    public abstract partial class BrainContext : IDisposable
    {

        /// <summary>
        /// Runs every operation in the group and returns all attachments created, or an error
        /// response. Errors are returned as responses, except for two cases that throw: the Pro
        /// limit and a source path missing from the disposition dictionary. A non-Pro brain may add
        /// one note, but may not add files or folders as part of any larger group. Only after the
        /// access probe and the alerts does the method touch the brain. The created and success
        /// events fire only when the loop finishes without returning early.
        /// </summary>
        private async Task<AttachmentsResponse> ProcessAttachmentCreationOperationGroupAsync(AttachmentCreationOperationGroup operationGroup, bool activateThought)
        {
            using var _ = this.BeginOperation(nameof(ProcessAttachmentCreationOperationGroupAsync));
            if (!this.Brain.AccessContext.AllowPro)
            {
                // A group made of exactly one operation whose destination is a thought note passes
                // without any Pro check.
                if (operationGroup.Operations.Count == 1 && operationGroup.Operations.Single().Destination.EntityType == WelreLio.Core.Model.Attachment.EntityType.ThoughtNote)
                {
                    // allow adding one -only- note for the user.
                }
                else
                {
                    // Without Pro, only file and folder operations are refused; a group holding
                    // only URLs still goes through.
                    if (operationGroup.Operations.Any(o => o.BasicAttachmentType == BasicAttachmentType.File || o.BasicAttachmentType == BasicAttachmentType.Directory))
                    {
                        throw new ProUpgradeNoticeException(ProUpgradeReason.AddLinkBrainLimitReached);
                    }
                }
            }

            // Each continuable file is opened and closed at once, so an unreadable source stops
            // the whole group before anything is created.
            foreach (AttachmentCreationOperation operation in operationGroup.Operations.Where(o => o.BasicAttachmentType == BasicAttachmentType.File))
            {
                try
                {
                    if (operation.CanContinue)
                    {
                        File.OpenRead(operation.SourcePath).Dispose();
                    }
                }
                catch (IOException)
                {
                    // The user is alerted and the failure is logged before the error is returned,
                    // so no attachment from this group exists yet.
                    await this.notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Error.ErrorAccessingFile"), Localization.GetText("Error.ErrorAccessingFile", 1)
                        , new string[] { Localization.GetText("Button.OK") });
                    logger.Warn(LogMessage.Create("IO Exception while trying to read from " + operation.SourcePath));
                    return Response<AttachmentsResponse>.CreateError("IO Exception while trying to read from " + operation.SourcePath);
                }
            }

            List<Attachment> createdAttachments = new List<Attachment>();

            // The pause handle is held for all creation and source deletion, and the using block
            // releases it on every exit, including early returns.
            using (this.fileSystemEventProcessor.GetPauseHandle())
            {
                // Alerts are raised before the group's CanContinue check, so the user still learns
                // why a group is about to stop.
                if (operationGroup.Alerts.Contains(AttachmentOperationAlert.ExternalPathExceedsMaximumLength))
                {
                    // The URL message is chosen only when at least one URL operation cannot
                    // continue; otherwise the file message is shown.
                    var base_key = operationGroup.Operations.Any(o => !o.CanContinue && o.BasicAttachmentType == BasicAttachmentType.Url) ? "Error.UrlExceededMaxLength" : "Error.FileExceededMaxLength";
                    await this.notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Error.ErrorTitle"), Localization.GetText(base_key));
                }
                if (operationGroup.Alerts.Contains(AttachmentOperationAlert.UrlWasTruncated))
                {
                    await this.notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Error.ErrorTitle"), Localization.GetText("Error.UrlWasTruncated"));
                }
                if (operationGroup.Alerts.Contains(AttachmentOperationAlert.FileNotFound))
                {
                    await this.notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Error.ErrorAccessingFile"), Localization.GetText("Error.ErrorAccessingFile", 1));
                }
                if (operationGroup.Alerts.Contains(AttachmentOperationAlert.InternalPathExceedsMaximumLength))
                {
                    // Lists the location of every file or folder operation that cannot continue,
                    // one per line, under the localized message.
                    StringBuilder sb = new StringBuilder();
                    foreach (AttachmentCreationOperation operation in operationGroup.Operations.Where(o => o.BasicAttachmentType == BasicAttachmentType.File || o.BasicAttachmentType == BasicAttachmentType.Directory))
                    {
                        if (!operation.CanContinue)
                        {
                            sb.Append(operation.AttachmentLocation + "\n");
                        }
                    }

                    await this.notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Error.ErrorTitle"), Localization.GetText("Error.FileFolderNamesExceedMax", 0, $"{(150)}") + "\n\n" + sb.ToString());
                }

                // Once a group cannot continue, the alerts above are its only effect; the error is
                // returned inside the pause block.
                if (!operationGroup.CanContinue)
                {
                    return Response<AttachmentsResponse>.CreateError("operationGroup.CanContinue was false");
                }

                // 1. First, do folder operations

                foreach (var operation in operationGroup.Operations.OrderByDescending(o => !o.IsSubOperation && o.BasicAttachmentType == BasicAttachmentType.Directory))
                {
                    // Operations skipped here or by an earlier conflict choice are passed over
                    // without any lookup.
                    if (!operation.WasSkipped)
                    {
                        AttachmentDisposition disposition;
                        // The disposition is looked up by source path, then by the same path with
                        // spaces written as %20; for example "C:\My Docs\a.txt" is retried as
                        // "C:\My%20Docs\a.txt". If neither key exists, an exception is thrown.
                        if (operationGroup.AttachmentDispositionDict.ContainsKey(operation.SourcePath))
                        {
                            disposition = operationGroup.AttachmentDispositionDict[operation.SourcePath];
                        }
                        else
                        {
                            var sourcePathWithSpaces = operation.SourcePath.Replace(" ", "%20");
                            if (operationGroup.AttachmentDispositionDict.ContainsKey(sourcePathWithSpaces))
                            {
                                disposition = operationGroup.AttachmentDispositionDict[sourcePathWithSpaces];
                            }
                            else
                            {
                                throw new Exception($"AttachmentDispositionDict is missing key `{operation.SourcePath}` - first key is `{operationGroup.AttachmentDispositionDict.Keys.FirstOrDefault()}`");
                            }
                        }
                        // URLs always take the external path route, whatever their disposition.
                        if (operation.BasicAttachmentType == BasicAttachmentType.Url || disposition == AttachmentDisposition.External)
                        {
                            // A new destination entity does not exist yet, so its parent thought
                            // is used; an existing destination is itself the thought.
                            Guid parentThoughtId = operation.Destination.IsNewEntity ? operation.Destination.ParentThoughtId : operation.Destination.EntityId;

                            AttachmentsResponse externalPathResponse = await AttachExternalPathAsync(operation.AttachmentName,
                                        operation.EffectiveSourcePath,
                                        operation.Destination.EntityType,
                                        parentThoughtId,
                                        operation.BasicAttachmentType,
                                        operation.Destination.IsNewEntity,
                                        operationGroup.IgnoreExisting,
                                        activateThought,
                                        operation.UrlUpdateType);
                            if (externalPathResponse.IsSuccess())
                            {
                                Guid? oldPtl = InstancePtl.Peek();
                                createdAttachments.AddRange(externalPathResponse.Data.Attachments);
                                InstancePtl.Push(externalPathResponse.Data.Attachments[0].SourceId);
                                NavigationStack.Push(externalPathResponse.Data.Attachments[0].SourceId);
                                if (oldPtl != null)
                                {
                                    // The above call to AttachExternalPath may navigate to a different thought. 
                                    // To account for this, push back the original thought n times, 
                                    // where n is the number of new attachments to the ptl.
                                    // This matters in cases where we created attachments for both the basic destination thought
                                    // and an active thought. If the user operated on the active thought, in order to not lose 
                                    // the user's ptl state, we push the proper thoughts to the ptl here. 
                                    InstancePtl.Push(oldPtl.Value);
                                    NavigationStack.Push(oldPtl.Value);
                                }
                            }
                            else
                            {
                                // A failed external attach does not end the group: the operation
                                // is marked skipped and the loop goes on.
                                operation.WasSkipped = true;
                                continue;
                            }
                        }
                        else
                        {
                            // Only top-level operations into an existing entity can clash with an
                            // attachment already there; sub-operations follow their parent's
                            // choice.
                            if (!operation.IsSubOperation && !operation.Destination.IsNewEntity)
                            {
                                string conflictingAttachmentPath = null;
                                List<Attachment> destinationAttachments = null;

                                // The existing attachments come from the connector's full list in
                                // one context, and from the top-level attachment list otherwise.
                                if (this.IsVulcanBrainContext)
                                {
                                    AttachmentsResponse getAllAttachmentsResponse = await BrainLogicConnector.GetAllAttachmentsAsync(Brain.Id, operation.Destination.EntityId, operation.Destination.EntityType);
                                    if (getAllAttachmentsResponse.HasErrors())
                                    {
                                        return Response<AttachmentsResponse>.CreateError(getAllAttachmentsResponse.Errors);
                                    }
                                    destinationAttachments = getAllAttachmentsResponse.Data.Attachments;
                                }
                                else
                                {
                                    GenericResponse<List<Attachment>> getTopLevelAttachments = await GetTopLevelAttachmentsAsync(operation.Destination.EntityId, operation.Destination.EntityType, false);
                                    if (getTopLevelAttachments.HasErrors())
                                    {
                                        return Response<AttachmentsResponse>.CreateError(getTopLevelAttachments.Errors);
                                    }
                                    destinationAttachments = getTopLevelAttachments.Item;
                                }

                                // A conflict is an internal file or folder whose name equals the
                                // filtered new name, ignoring case. SingleOrDefault throws if more
                                // than one attachment matches.
                                Attachment conflictingAttachment = destinationAttachments.SingleOrDefault(a => (a.Type == AttachmentType.InternalFile || a.Type == AttachmentType.InternalDirectory) && a.Name.ToLower() == operation.AttachmentNameWithIllegalCharactersFiltered.ToLower());
                                var conflictingAttachmentId = conflictingAttachment switch
                                {
                                    null => Guid.Empty,
                                    var ca => ca.Id
                                };
                                // The conflict counts only when its full location resolves to a
                                // non-empty path.
                                if (conflictingAttachment != null)
                                {
                                    conflictingAttachmentPath = BrainFilePathResolver.ResolveFullAttachmentLocation(conflictingAttachment);
                                }

                                if (!String.IsNullOrEmpty(conflictingAttachmentPath))
                                {
                                    AttachmentConflictResolution resolution = operationGroup.AttachmentConflictResolution;

                                    // Only this operation's local copy of the resolution is
                                    // changed, so a group set to AskUser asks again for each
                                    // conflict. Any answer other than replace or keep both,
                                    // including stop, becomes Skip.
                                    if (resolution == AttachmentConflictResolution.AskUser)
                                    {
                                        string dialogTitle = Localization.GetText("Dialog.FileExistConflict.Title");
                                        string replaceText = Localization.GetText("Dialog.FileExistConflict.Replace");
                                        string stopText = Localization.GetText("Dialog.FileExistConflict.Stop");
                                        string keepBothText = Localization.GetText("Dialog.FileExistConflict.KeepBoth");
                                        string text = Localization.GetText("Dialog.FileExistConflict.Text", operation.AttachmentName);

                                        string dialogResponse = await this.notificationManager.RaiseAlertAsync(AlertClientId, dialogTitle, text, new string[] { stopText, keepBothText, replaceText });

                                        if (dialogResponse == replaceText)
                                        {
                                            resolution = AttachmentConflictResolution.Replace;
                                        }
                                        else if (dialogResponse == keepBothText)
                                        {
                                            resolution = AttachmentConflictResolution.KeepBoth;
                                        }
                                        else
                                        {
                                            resolution = AttachmentConflictResolution.Skip;
                                        }
                                    }

                                    if (resolution == AttachmentConflictResolution.Replace)
                                    {
                                        // The existing attachment is removed before the new one is
                                        // created; if the removal fails, the whole group ends with
                                        // those errors.
                                        AttachmentsResponse removeAttachmentResponse = await RemoveAttachmentAsync(conflictingAttachmentId, true);
                                        if (removeAttachmentResponse.HasErrors())
                                        {
                                            return Response<AttachmentsResponse>.CreateError(removeAttachmentResponse.Errors);
                                        }
                                    }
                                    else if (resolution == AttachmentConflictResolution.KeepBoth)
                                    {
                                        // Only the file name part of the duplicate-free path is
                                        // kept, so the new attachment stays beside the one it
                                        // clashed with.
                                        string newAttachmentPath = Path.GetFileName(Utils.GetNewPathIfDuplicateNameExists(conflictingAttachmentPath));
                                        if (operation.BasicAttachmentType == BasicAttachmentType.Directory)
                                        {
                                            // Sub-operations are re-prefixed while the parent
                                            // still has its old location, which their StartsWith
                                            // match depends on. With parent location "Photos" and
                                            // new name N, "Photos/a.jpg" becomes N + "/a.jpg".
                                            foreach (AttachmentCreationOperation sub_operation in operationGroup.Operations.Where(o => o.IsSubOperation && o.AttachmentLocation.StartsWith(operation.AttachmentLocation)))
                                            {
                                                sub_operation.AttachmentLocation = newAttachmentPath + sub_operation.AttachmentLocation.Substring(operation.AttachmentLocation.Length);
                                            }
                                        }
                                        operation.AttachmentLocation = newAttachmentPath;
                                        operation.AttachmentName = newAttachmentPath;
                                    }
                                    else // skip
                                    {
                                        if (operation.BasicAttachmentType == BasicAttachmentType.Directory)
                                        {
                                            // Skipping a folder also marks every sub-operation
                                            // under its location as skipped, so the main loop
                                            // passes over them later.
                                            foreach (AttachmentCreationOperation sub_operation in operationGroup.Operations.Where(o => o.IsSubOperation && o.AttachmentLocation.StartsWith(operation.AttachmentLocation)))
                                            {
                                                sub_operation.WasSkipped = true;
                                            }
                                        }
                                        operation.WasSkipped = true;
                                        continue;
                                    }
                                }

                                conflictingAttachmentPath = null;
                            }

                            // The destination is prepared only after the conflict handling, so a
                            // skipped operation never prepares one.
                            if (!await operation.PrepareDestinationAsync(this, activateThought))
                            {
                                return Response<AttachmentsResponse>.CreateError("PrepareDestination failed");
                            }

                            // Any type other than File is treated as a directory; sub-operations
                            // get the Sub variants, and top-level operations get the Internal
                            // ones.
                            WelreLio.Core.Model.AttachmentType attachmentType = operation.BasicAttachmentType switch
                            {
                                BasicAttachmentType.File => operation.IsSubOperation ? WelreLio.Core.Model.AttachmentType.SubFile : WelreLio.Core.Model.AttachmentType.InternalFile,
                                _ => operation.IsSubOperation ? WelreLio.Core.Model.AttachmentType.SubDirectory : WelreLio.Core.Model.AttachmentType.InternalDirectory
                            };

                            // The position is one below the current minimum, so the new attachment
                            // sorts lowest; for example, a minimum of 3.0 gives 2.0.
                            double minPosition = (await BrainLogicConnector.GetMinimumAttachmentPositionAsync(Brain.Id, operation.Destination.EntityId, operation.Destination.EntityType)).Item - 1.0;

                            Attachment attachment = new Attachment(Brain.Id, operation.Destination.EntityId, operation.Destination.EntityType, operation.AttachmentNameWithIllegalCharactersFiltered,
                                operation.AttachmentLocation, operation.AttachmentLength, operation.AttachmentLastWriteTimeUtc, attachmentType, minPosition);

                            AttachmentsResponse response;
                            if (operation.BasicAttachmentType == BasicAttachmentType.File)
                            {
                                // The source stream is disposed before the source is deleted, so
                                // this process's own handle does not hold the file open.
                                await using (FileStream sourceFileStream = File.OpenRead(operation.SourcePath))
                                {
                                    response = await BrainLogicConnector.CreateAttachmentAsync(Brain.Id, attachment, true, disposition, sourceFileStream, operation.SourcePath);
                                };
                                // For a move into the brain, the copy takes the source's
                                // timestamps before the source is deleted. The creation time is
                                // copied only when the platform is neither Linux nor Android.
                                if (response.IsSuccess() && disposition == AttachmentDisposition.InternalAndRemoveSource)
                                {
                                    if (!this.IsVulcanBrainContext)
                                    {
                                        var path = BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
                                        if (!BackendPlatformInfo.IsLinux && !BackendPlatformInfo.IsAndroid)
                                        {
                                            File.SetCreationTime(path, File.GetCreationTime(operation.SourcePath));
                                        }
                                        File.SetLastWriteTime(path, File.GetLastWriteTime(operation.SourcePath));
                                        File.SetLastAccessTime(path, File.GetLastAccessTime(operation.SourcePath));
                                    }
                                    try
                                    {
                                        File.Delete(operation.SourcePath);
                                    }
                                    catch (Exception e)
                                    {
                                        // The warning is shown only when the source still exists,
                                        // meaning the file was copied but not moved. In every case
                                        // the exception is logged and the group goes on.
                                        if (!IsVulcanBrainContext && File.Exists(operation.SourcePath))
                                        {
                                            await this.notificationManager.RaiseAlertAsync(AlertClientId,
                                                Localization.GetText("Error.WarningTitle"),
                                                Localization.GetText("Error.CopiedInsteadOfMovedFileMaybeLocked"));
                                        }
                                        logger.Error(LogMessage.Create($"Unexpected exception while deleting {operation.SourcePath}: {e}"));
                                    }
                                }
                            }
                            else
                            {
                                response = await BrainLogicConnector.CreateAttachmentAsync(Brain.Id, attachment, true, disposition, source: operation.SourcePath);
                            }

                            if (response.IsSuccess())
                            {
                                createdAttachments.AddRange(response.Data.Attachments);
                            }
                            else
                            {
                                // A failed creation returns the connector's response as it is;
                                // later operations and the created event do not run.
                                return response;
                            }

                        }
                    }
                }

                // Top-level folders moved into the brain have their whole source tree deleted, but
                // only after every operation, sub-files included, has been created.
                foreach (var operation in operationGroup.Operations.Where(o => o.BasicAttachmentType == BasicAttachmentType.Directory && !o.IsSubOperation && !o.WasSkipped && operationGroup.AttachmentDispositionDict[o.SourcePath] == AttachmentDisposition.InternalAndRemoveSource))
                {
                    Directory.Delete(operation.SourcePath, true);
                }
            }

            // The created event fires whenever the group had operations, even if all were skipped
            // and the list is empty.
            if (operationGroup.Operations.Any())
            {
                this.OnAttachmentAdded(new AttachmentEvent
                {
                    EventType = AttachmentEventType.Created,
                    Attachments = createdAttachments
                });
            }

            OnProcessAttachmentCreationOperationGroupSuccess?.Invoke(this, operationGroup);
            return AttachmentsResponse.CreateSuccess(createdAttachments);
        }

        public async Task<BasicResponse> SetBrainNameAsync(string name)
        {
            using var _ = this.BeginOperation(nameof(SetBrainNameAsync));
            // Null and empty names are refused before the connector is called.
            if (string.IsNullOrEmpty(name))
            {
                return Response<BasicResponse>.CreateError("Brain name empty!");
            }
            return await this.BrainLogicConnector.SetBrainNameAsync(this.BrainId, name);
        }

        public async Task<BasicResponse> SetHomeThoughtAsync(Guid thoughtId)
        {
            using var _ = this.BeginOperation(nameof(SetHomeThoughtAsync));
            // Once the connector call returns, the home thought id is written to both the cached
            // settings and the brain record, so local reads see it without a reload.
            var result = await this.BrainLogicConnector.SetHomeThoughtAsync(this.BrainId, thoughtId);
            this.BrainGraph.BrainSettings.HomeThoughtId = thoughtId;
            this.BrainGraph.Brain.HomeThoughtId = thoughtId;
            return result;
        }

        /// <summary>
        /// When the name, with semicolons removed, is a valid URL, the thought is created by
        /// attaching that URL to a new thought, and the type and links are then fixed up. Any other
        /// name goes straight to the connector. The created thoughts are then either activated or
        /// pushed onto the past-thoughts lists.
        /// </summary>
        public async Task<ThoughtListResponse> CreateThoughtAsync(Guid sourceId, LinkRelation linkDirection, string name, ThoughtKind thoughtKind, Guid? thoughtTypeId, bool autoCapitalize, bool processForMultiplesAndLabels, bool activate)
        {
            using var _ = this.BeginOperation(nameof(CreateThoughtAsync));
            ThoughtListResponse ret = new ThoughtListResponse();

            var nameWithoutQuotes = name.Replace(";", "");
            if (!string.IsNullOrEmpty(nameWithoutQuotes) && Utils.IsValidURL(nameWithoutQuotes))
            {
                AttachmentsResponse attachmentResponse = await AttachPathsToNewThoughtAsync(GetAttachmentsDispositionDictionary(AttachmentDisposition.External, nameWithoutQuotes), AttachmentConflictResolution.AskUser, linkDirection == LinkRelation.NoValue, false, activate, new[] { nameWithoutQuotes });
                if (attachmentResponse.HasErrors())
                {
                    ret.Errors.AddRange(attachmentResponse.Errors);
                }
                else
                {
                    List<Thought> attachmentThoughts = new List<Thought>();
                    foreach (Attachment attachment in attachmentResponse.Data.Attachments)
                    {
                        // A thought that cannot be loaded for an attachment is left out of the
                        // result without an error.
                        Thought attachmentThought = (await GetThoughtAsync(attachment.SourceId)).Thought;
                        if (attachmentThought != null)
                        {
                            if (thoughtTypeId != null)
                            {
                                attachmentThought.TypeId = thoughtTypeId;
                                // The type thought is linked as a parent of the new thought.
                                await CreateOrModifyLinkAsync(thoughtTypeId.Value, attachmentThought.Id, LinkRelation.Child);
                            }
                            Guid currentThoughtId = this.ActiveThoughtId;
                            if (currentThoughtId != sourceId)
                            {
                                // When the active thought is not the source, parent links other
                                // than the source are removed, so the new thought hangs only from
                                // the source.
                                await DeleteOtherParentLinksAsync(attachmentThought.Id, sourceId);
                            }
                            if (linkDirection != LinkRelation.NoValue)
                            {
                                // A child link is not made again when the source is the active
                                // thought; any other direction is always linked from the source.
                                if (linkDirection != LinkRelation.Child || currentThoughtId != sourceId)
                                {
                                    await CreateOrModifyLinkAsync(sourceId, attachmentThought.Id, linkDirection);
                                }
                            }
                            attachmentThoughts.Add(attachmentThought);
                        }
                    }
                    ret.Thoughts = new List<Thought>();
                    ret.Thoughts.AddRange(attachmentThoughts);
                }
            }
            else
            {
                ret = await this.BrainLogicConnector.CreateThoughtAsync(this.Brain.Id, name, linkDirection, thoughtKind,
                    sourceId, thoughtTypeId, autoCapitalize, processForMultiplesAndLabels);
            }
            // once all the thoughts are created, add them to the PTL if the thought isn't created because we follow it.
            if (!ret.HasErrors())
            {
                // Activation uses only the first created thought; the other branch pushes every
                // created thought onto the global list, the instance list and the navigation
                // stack.
                if (activate && ret.Thoughts.Any())
                {
                    await this.ActivateThoughtAsync(ret.Thoughts.First().Id, trackHistory: true);
                }
                else
                {
                    Guid? oldPtl = InstancePtl.Peek();
                    foreach (var thought in ret.Thoughts)
                    {
                        this.BrainGraph.GlobalPtl.Push(thought.Id);
                        this.InstancePtl.Push(thought.Id);
                        this.NavigationStack.Push(thought.Id);
                        this.OnAddToRecentThoughts?.Invoke(this, thought);
                    }

                    if (oldPtl != null)
                    {
                        // The above call to AttachPathsToNewThought may navigate to a different thought. 
                        // To account for this, push back the original thought n times, 
                        // where n is the number of new attachments to the ptl.
                        // This matters in cases where we created attachments for both the basic destination thought
                        // and an active thought. If the user operated on the active thought, in order to not lose 
                        // the user's ptl state, we push the proper thoughts to the ptl here. 
                        InstancePtl.Push(oldPtl.Value);
                        NavigationStack.Push(oldPtl.Value);
                        // The restored thought is reloaded so that it is also reported as a recent
                        // thought.
                        this.OnAddToRecentThoughts?.Invoke(this, (await GetThoughtAsync(oldPtl.Value)).Thought);
                    }

                    // The global past-thoughts list is saved only in the non-activating branch,
                    // after all the pushes.
                    await this.BrainGraph.SaveGlobalPastThoughtsListAsync();
                }
            }

            // PERF
            if (ret.Thoughts is { Count: > 0 })
            {
                InvalidateDerivedThoughtCaches();
            }

            return ret;
        }

        public bool CanForgetThought(Thought thought)
        {
            // The home thought, thoughts already forgotten and any thought that is not of the
            // normal kind cannot be forgotten.
            return thought.Id != Brain.HomeThoughtId && thought.IsForgotten == false && thought.Kind == ThoughtKind.Normal;
        }

        public async Task<BasicResponse> ForgetThoughtsAsync(List<Guid> thoughtIds)
        {
            using var _ = this.BeginOperation(nameof(ForgetThoughtsAsync));

            // Caches are cleared after the connector call so derived data does not show the
            // forgotten thoughts.
            await this.BrainLogicConnector.ForgetThoughtsAsync(this.Brain.Id, thoughtIds);

            // PERF
            InvalidateDerivedThoughtCaches();


            // Runs after the cache reset, so the active-thought check sees the updated state; the
            // method then returns success.
            await CheckIfActiveThoughtWillBeHiddenAsync();

            return BasicResponse.CreateSuccess();


        }
    }
}
