/*
 * Attaches external paths, URLs, streams and batches of paths to thoughts and links, and reports
 * per-source attachment metadata. Metadata comes from the local BrainGraph cache first, and only
 * uncached sources go to BrainLogicConnector in one batch call. Conflicts are settled through
 * notificationManager alerts: the button text the user picks is compared with the same localized
 * labels to choose a branch. Path batches from the public entry points go through
 * AttachmentCreationOperationGroup.Create and then ProcessAttachmentCreationOperationGroupAsync.
 * Each operation runs inside a BeginOperation scope that is disposed when the method returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using Utils = WelreLio.Sys.Utils;
using SysUrl = System.Uri;
using WelreLio.Core;
using Attachment = WelreLio.Core.Model.Attachment;
using WelreLio.Client.Connectors;
using System.Collections.Generic;
using WelreLio.Client.AttachmentCreation;

namespace WelreLio.Client {
	public abstract partial class BrainContext : IDisposable {
		/// <summary>
		/// For each source id, returns whether it has a note with data and how many displayable
		/// non-note attachments it has. Cached sources are answered from BrainGraph, and all the
		/// rest share one server request. Ids the server does not return are left out of the
		/// result, and an empty input makes no server call. For example, a note of 0 bytes, a note
		/// of 12 bytes and one file of a displayed type give (true, 1).
		/// </summary>
		public async Task<Dictionary<Guid, (bool HasInBrainNote, int ExternalAttachmentCount)>> GetAttachmentMetadataBatchAsync(HashSet<Guid> sourceIds) {
			using var _ = BeginOperation(nameof(GetAttachmentMetadataBatchAsync));
			var result = new Dictionary<Guid, (bool, int)>();
			var missingIds = new HashSet<Guid>();
			foreach (var sourceId in sourceIds) {
				if (BrainGraph.TryGetAttachmentsBySourceId(sourceId, out var attachments)) {
					bool hasInBrainNote = attachments.Any(a => a.IsNote && a.DataLength > 0);
					int attachmentCount = attachments.Count(a => AttachmentTypesForDisplay.Contains(a.Type) && !a.IsNote);
					result[sourceId] = (hasInBrainNote, attachmentCount);
				}
				else {
					missingIds.Add(sourceId);
				}
			}
			// Only sources missing from the cache cost a round trip.
			if (missingIds.Count > 0) {
				var serverResult = await BrainLogicConnector.GetTopLevelAttachmentsBatchAsync(
					BrainId, missingIds);
				foreach (var (sourceId, attachments) in serverResult) {
					// Merging into the graph first lets a later call answer these sources from the
					// cache.
					BrainGraph.CoalesceAttachments(sourceId, attachments);
					bool hasInBrainNote = attachments.Any(a => a.IsNote && a.DataLength > 0);
					int attachmentCount = attachments.Count(a => AttachmentTypesForDisplay.Contains(a.Type) && !a.IsNote);
					result[sourceId] = (hasInBrainNote, attachmentCount);
				}
			}
			return result;
		}
		/// <summary>
		/// Mutates the caller's list in place, dropping both notes and asset-type attachments.
		/// </summary>
		private static void RemoveNotesAndAssetAttachments(List<Attachment> attachments) {
			attachments.RemoveAll(a => a.IsNote || a.IsAssetType);
		}

		public Guid ClientId { get; protected set; }
		/// <summary>
		/// Until it is assigned, alerts go to ClientId. After assignment the fallback no longer
		/// applies, because the setter stores a non-null Guid.
		/// </summary>
		public Guid AlertClientId {
			get => _alertClientId ?? ClientId;
			set => _alertClientId = value;
		}

		/// <summary>
		/// Rejects a drive root locally, then asks the server to attach the path. The result is
		/// handled in four ways: a created attachment, a path already on this source, a path
		/// elsewhere in the brain (user dialog), or plain server errors.
		/// </summary>
		protected async Task<AttachmentsResponse> AttachExternalPathAsync(string name, string path, Attachment.EntityType sourceType, Guid sourceId, BasicAttachmentType basicAttachmentType, bool createChild, bool ignoreExisting, bool activateThought, UrlUpdateType urlUpdateType) {
			using var _ = BeginOperation(nameof(AttachExternalPathAsync));
			// An explicit check for the root of drives is needed due to our UI passing you the root, say "C:/"
			// With regular Uri objects, the root of "C:/" will actually retain the slash. But the slash is
			// stripped if it's Uri.LocalPath, which is why we use a string instead.
			var drivePathRegex = new Regex(@"^[A-Z]:\\$");
			// Only an uppercase letter followed by a colon and a backslash matches. "C:\" is
			// rejected, but "c:\", "C:/" and "C:\Temp" pass through.
			if (drivePathRegex.IsMatch(path)) {
				await notificationManager.RaiseAlertAsync(
					AlertClientId,
					Localization.GetText("Attachment.RootOfDriveAttached"),
					Localization.GetText("Attachment.RootOfDriveAttached", 1),
					new string[] { Localization.GetText("Button.OK") }
				);
				return AttachmentsResponse.CreateError("Cannot attach the root directory of a hard drive");
			}

			var resp = await BrainLogicConnector.AttachExternalPathAsync(BrainId, sourceType, sourceId, name, path, basicAttachmentType, createChild, ignoreExisting, urlUpdateType);

			// A created attachment needs no dialog. Activation, when requested, targets the
			// attachment's SourceId.
			if (resp.Data.CreatedAttachment != null) {
				if (activateThought)
					await ActivateThoughtAsync(resp.Data.CreatedAttachment.SourceId);

				return AttachmentsResponse.CreateSuccess(resp.Data.CreatedAttachment);
			}

			// A duplicate on the same source is only reported, never retried. Files and folders
			// show the name, while URLs show the path.
			if (resp.Data.AttachmentPathExistsOnSource) {
				if (basicAttachmentType == BasicAttachmentType.File) {
					await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.FileAttachedToThought"),
						Localization.GetText("ExistingAttachment.FileAttachedToThought", 1, name),
						new string[] { Localization.GetText("Button.OK") }
					);
				}
				else if (basicAttachmentType == BasicAttachmentType.Directory) {
					await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.FolderAttachedToThought"),
						Localization.GetText("ExistingAttachment.FolderAttachedToThought", 1, name),
						new string[] { Localization.GetText("Button.OK") }
					);
				}
				else {
					await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.UrlAttachedToThought"),
						Localization.GetText("ExistingAttachment.UrlAttachedToThought", 1, path),
						new string[] { Localization.GetText("Button.OK") }
					);
				}

				return AttachmentsResponse.CreateError("URL already exists on source");
			}

			// Cancel, Add, Navigate and Replace are offered. The returned string is compared with
			// freshly looked-up labels, so a dismissed dialog or any unmatched answer falls
			// through to the decline branch.
			if (resp.Data.AttachmentPathExistsInBrain) {
				string action;
				if (basicAttachmentType == BasicAttachmentType.File) {
					action = await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.FileAttachedToBrain"),
						Localization.GetText("ExistingAttachment.FileAttachedToBrain", 1, name),
						new string[] { Localization.GetText("Button.Cancel"), Localization.GetText("ExistingAttachment.Add"), Localization.GetText("ExistingAttachment.Navigate"), Localization.GetText("ExistingAttachment.Replace") }
					);
				}
				else if (basicAttachmentType == BasicAttachmentType.Directory) {
					action = await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.FolderAttachedToBrain"),
						Localization.GetText("ExistingAttachment.FolderAttachedToBrain", 1, name),
						new string[] { Localization.GetText("Button.Cancel"), Localization.GetText("ExistingAttachment.Add"), Localization.GetText("ExistingAttachment.Navigate"), Localization.GetText("ExistingAttachment.Replace") }
					);
				}
				else {
					action = await notificationManager.RaiseAlertAsync(
						AlertClientId,
						Localization.GetText("ExistingAttachment.UrlAttachedToBrain"),
						Localization.GetText("ExistingAttachment.UrlAttachedToBrain", 1, path),
						new string[] { Localization.GetText("Button.Cancel"), Localization.GetText("ExistingAttachment.Add"), Localization.GetText("ExistingAttachment.Navigate"), Localization.GetText("ExistingAttachment.Replace") }
					);
				}

				if (action == Localization.GetText("ExistingAttachment.Add")) {
					// Completes the pending operation by the OperationId from the first response
					// instead of resending the path.
					var attsAddResp = await BrainLogicConnector.ResolveAttachPathConflictsAsync(BrainId, resp.Data.OperationId);
					if (attsAddResp.IsSuccess() && activateThought) {
						await ActivateThoughtAsync(attsAddResp.Data.Attachments.FirstOrDefault().SourceId);
					}
					return attsAddResp;
				}
				else if (action == Localization.GetText("ExistingAttachment.Navigate")) {
					// For a thought, the conflicting entity is activated directly. For a link, the
					// link is fetched and its ThoughtIdA is activated with focus on the link in
					// CenterPlex layout.
					if (resp.Data.ConflictingAttachmentEntityType == Attachment.EntityType.Thought) {
						await ActivateThoughtAsync(resp.Data.ConflictingAttachmentEntityId.Value);
					}
					else if (resp.Data.ConflictingAttachmentEntityType == Attachment.EntityType.Link) {
						var linkResponse = await GetLinkAsync(resp.Data.ConflictingAttachmentEntityId.Value, true);
						var link = linkResponse.Link;
						var attachmentSourceInfo = new AttachmentSourceInfo(link.Id, Attachment.EntityType.Link, LayoutType.CenterPlex);
						// To link... ;-)
						await ActivateThoughtAsync(link.ThoughtIdA, focusHere: attachmentSourceInfo);
					}
					// The response is an error so callers treat nothing as attached, but
					// DidNavigate lets them tell navigation apart from failure.
					var response = AttachmentsResponse.CreateError("Attachment already exists in brain. User asked to navigate to this thought.");
					response.Data = new AttachmentsResponseData();
					response.Data.DidNavigate = true;
					return response;
				}
				else if (action == Localization.GetText("ExistingAttachment.Replace")) {
					// The existing attachment is removed before the same pending operation is
					// resolved, so the new attachment takes its place.
					await RemoveExternalAttachmentFromLocationAsync(resp, path, sourceType);
					var attsAddResp = await BrainLogicConnector.ResolveAttachPathConflictsAsync(BrainId, resp.Data.OperationId);
					if (attsAddResp.IsSuccess() && activateThought) {
						await ActivateThoughtAsync(attsAddResp.Data.Attachments.FirstOrDefault().SourceId);
					}
					return attsAddResp;
				}
				else {
					return AttachmentsResponse.CreateError("Attachment already exists in brain. User declined to add");
				}
			}
			else {
				// Passes through the server's errors when there is neither a created attachment
				// nor a reported conflict.
				return AttachmentsResponse.CreateError(resp.Errors);
			}
		}

		/*
		 * Attach With Conflict Resolution.
		 * 
		 */

		public async Task<AttachmentsResponse> AttachPathsToExistingEntityAsync(IAttachmentSource destinationEntity, Dictionary<string, AttachmentDisposition> attachmentDispositionDict, AttachmentConflictResolution attachmentConflictResolution, bool ignoreExisting, bool activateThought, params string[] paths) {
			// A null proposed name makes the private overload use an update type that also renames
			// the thought.
			return await AttachPathsToExistingEntityAsync(null, new AttachmentSourceInfo(destinationEntity, LayoutType.Unknown), attachmentDispositionDict, attachmentConflictResolution, ignoreExisting, activateThought, paths);
		}

		public async Task<AttachmentsResponse> AttachPathToExistingEntityWithProposedNameAsync(string proposedNameIfUrl, IAttachmentSource destinationEntity, AttachmentDisposition attachmentDisposition, AttachmentConflictResolution attachmentConflictResolution, bool ignoreExisting, bool activateThought, string path) {
			// Builds a disposition dictionary holding just this one path.
			return await AttachPathsToExistingEntityAsync(proposedNameIfUrl, new AttachmentSourceInfo(destinationEntity, LayoutType.Unknown), GetAttachmentsDispositionDictionary(attachmentDisposition, path), attachmentConflictResolution, ignoreExisting, activateThought, path);
		}

		/// <summary>
		/// Stores a stream as an internal file attachment. It checks for a case-insensitive name
		/// clash among existing internal files and images, resolves the clash by policy or dialog,
		/// and then creates the attachment at the front of the list.
		/// </summary>
		public async Task<AttachmentsResponse> AttachStreamToExistingEntityWithProposedNameAsync(string fileName, long fileSize, DateTime lastWriteTimeUtc, IAttachmentSource destinationEntity, AttachmentDisposition attachmentDisposition, AttachmentConflictResolution attachmentConflictResolution, bool ignoreExisting, bool activateThought, Stream fileStream) {
			using var _ = BeginOperation(nameof(AttachStreamToExistingEntityWithProposedNameAsync));
			// No pro
			if (!Brain.AccessContext.AllowPro) {
				var attChk = await GetTopLevelAttachmentsAsync(destinationEntity.Id, destinationEntity.SourceType);
				if (!attChk.HasErrors() && attChk.Item.Any()) {
					throw new ProUpgradeNoticeException(ProUpgradeReason.ResourceLimitExceeded);
				}
				else {
					throw new ProUpgradeNoticeException(ProUpgradeReason.MSIXFeature);
				}
			}

			var createdAttachments = new List<Attachment>();

			// Pause the file watcher
			using (fileSystemEventProcessor.GetPauseHandle()) {
				var attachmentType = AttachmentType.InternalFile;

				var position_ = await BrainLogicConnector.GetMinimumAttachmentPositionAsync(Brain.Id, destinationEntity.Id, destinationEntity.SourceType);
				// One below the current minimum places the new attachment first. A minimum of 3
				// gives 2.
				var position = position_.Item - 1;

				/* Filter to create name for storage */
				var safeAttachmentName = Sys.Utils.FilterIllegalFilenameCharacters(fileName, false, true);
				var conflictingAttachmentId = Guid.Empty;
				string conflictingAttachmentPath = null;
				List<Attachment> topAttachments = null;
				// Vulcan contexts read all attachments through the connector, while others use the
				// top-level lookup. A failure in either aborts before anything is created.
				if (IsVulcanBrainContext) {
					var topAttResp = await BrainLogicConnector.GetAllAttachmentsAsync(Brain.Id, destinationEntity.Id, destinationEntity.SourceType);
					if (topAttResp.HasErrors()) {
						return AttachmentsResponse.CreateError(topAttResp.Errors);
					}
					else {
						topAttachments = topAttResp.Data.Attachments;
					}
				}
				else {
					var topAttResp = await GetTopLevelAttachmentsAsync(destinationEntity.Id, destinationEntity.SourceType);
					if (topAttResp.HasErrors()) {
						return AttachmentsResponse.CreateError(topAttResp.Errors);
					}
					else {
						topAttachments = topAttResp.Item;
					}
				}
				// The comparison ignores case, so "Report.PDF" clashes with an existing
				// "report.pdf".
				var conflictingAttachment = topAttachments.SingleOrDefault(a => (a.Type == AttachmentType.InternalFile || a.Type == AttachmentType.Image) && a.Name.ToLower() == safeAttachmentName.ToLower());

				if (conflictingAttachment != null) {
					conflictingAttachmentId = conflictingAttachment.Id;
					conflictingAttachmentPath = BrainFilePathResolver.ResolveFullAttachmentLocation(conflictingAttachment);
				}

				// A clash counts only when the existing attachment resolves to a non-empty
				// location.
				if (!string.IsNullOrEmpty(conflictingAttachmentPath)) {
					var conflictResolution = attachmentConflictResolution;

					// Stop, a dismissed dialog or any other answer becomes Skip.
					if (conflictResolution == AttachmentConflictResolution.AskUser) {
						var title = Localization.GetText("Dialog.FileExistConflict.Title");

						var text = Localization.GetText("Dialog.FileExistConflict.Text", safeAttachmentName);
						var replace = Localization.GetText("Dialog.FileExistConflict.Replace");
						var stop = Localization.GetText("Dialog.FileExistConflict.Stop");
						var keepBoth = Localization.GetText("Dialog.FileExistConflict.KeepBoth");

						var result = await notificationManager.RaiseAlertAsync(AlertClientId, title, text, new string[] { stop, keepBoth, replace });

						if (result == replace)
							conflictResolution = AttachmentConflictResolution.Replace;
						else if (result == keepBoth)
							conflictResolution = AttachmentConflictResolution.KeepBoth;
						else
							conflictResolution = AttachmentConflictResolution.Skip;
					}

					// Replace deletes the existing attachment first, and a failed delete creates
					// nothing. Skip returns success with an empty list.
					if (conflictResolution == AttachmentConflictResolution.Replace) {
						var delResult = await RemoveAttachmentAsync(conflictingAttachmentId, true);

						if (delResult.HasErrors())
							return AttachmentsResponse.CreateError(delResult.Errors);
					}
					else if (conflictResolution == AttachmentConflictResolution.KeepBoth) {
						// Derives a new name from the existing file's full path and keeps only the
						// file-name part for the new attachment.
						var filePath = Sys.Utils.GetNewPathIfDuplicateNameExists(conflictingAttachmentPath);
						safeAttachmentName = Path.GetFileName(filePath);
					}
					else
						return AttachmentsResponse.CreateSuccess(new List<Attachment>());
				}

				/* Create new attachment */
				var sourceAttachment = new Attachment(
					Brain.Id,
					destinationEntity.Id,
					destinationEntity.SourceType,
					safeAttachmentName,
					safeAttachmentName,
					fileSize,
					lastWriteTimeUtc,
					attachmentType,
					position);

				// The unfiltered fileName travels with the stream, while the attachment itself
				// carries the filtered name.
				var attachResp = await BrainLogicConnector.CreateAttachmentAsync(Brain.Id, sourceAttachment, true, attachmentDisposition, fileStream, fileName);

				if (attachResp.IsSuccess()) {
					createdAttachments.Add(attachResp.Data.Attachments[0]);

					// Activation applies only when the destination is a thought. Link destinations
					// are left as they are.
					if (activateThought && destinationEntity.SourceType == Attachment.EntityType.Thought)
						await ActivateThoughtAsync(destinationEntity.Id);
				}
				else {
					return attachResp;
				}
			}

			return AttachmentsResponse.CreateSuccess(createdAttachments);
		}

		/// <summary>
		/// Shared core for attaching paths to an existing entity. Unlike the stream path, a pro
		/// check here throws only when the entity already has attachments, and otherwise it
		/// continues.
		/// </summary>
		private async Task<AttachmentsResponse> AttachPathsToExistingEntityAsync(string proposedName, AttachmentSourceInfo destinationEntity, Dictionary<string, AttachmentDisposition> attachmentDispositionDict, AttachmentConflictResolution attachmentConflictResolution, bool ignoreExisting, bool activateThought, params string[] paths) {
			using var _ = BeginOperation(nameof(AttachPathsToExistingEntityAsync));
			// No pro
			if (!Brain.AccessContext.AllowPro) {
				var attChk = await GetTopLevelAttachmentsAsync(destinationEntity.Id, destinationEntity.SourceType);
				if (!attChk.HasErrors() && attChk.Item.Any()) {
					throw new ProUpgradeNoticeException(ProUpgradeReason.ResourceLimitExceeded);
				}
			}

			var filteredPaths = new List<string>();
			foreach (var path in paths) {
				// Drops any path that parses as a reference to this same entity in the same
				// account and brain, so an entity is not attached to itself. Paths that fail to
				// parse are kept.
				var resp = await clientLogic.TryParseAttachmentPathWithoutAccessContextAsync(path);

				if (resp.IsSuccess()) {
					var sameBrain = await clientLogic.GetBrainKeyAsync(Brain.UserId, BrainId) == resp.BrainKey;

					if (destinationEntity.Id == resp.SourceId && clientLogic.GetAccountKey(Brain.UserId) == resp.AccountKey && sameBrain)
						continue;
				}

				filteredPaths.Add(path);
			}

			// A proposed name keeps the thought's name and updates only the favicon and attachment
			// name. Without one, the thought name is updated too.
			var urlUpdateType = proposedName != null ? UrlUpdateType.FaviconAndAttachmentNameOnly : UrlUpdateType.FaviconAndAttachmentAndThoughtName;

			// The destination is passed as a factory, so Create builds destination objects as it
			// needs them.
			var attachmentCreationSet = await AttachmentCreationOperationGroup.Create(
				AlertClientId,
				filteredPaths,
				attachmentDispositionDict,
				attachmentConflictResolution,
				notificationManager,
				() => new ExistingEntityAttachmentDestination(destinationEntity.Id, destinationEntity.SourceType),
				urlUpdateType,
				proposedName,
				ignoreExisting);

			// Result handling and optional activation are delegated to
			// ProcessAttachmentCreationOperationGroupAsync.
			return await ProcessAttachmentCreationOperationGroupAsync(attachmentCreationSet, activateThought);
		}

		/// <summary>
		/// The new thought is parked with an empty parent when orphaned, and otherwise placed under
		/// the active thought. URLs get only their favicon updated.
		/// </summary>
		public async Task<AttachmentsResponse> AttachPathsToNewThoughtAsync(Dictionary<string, AttachmentDisposition> attachmentDispositionDict, AttachmentConflictResolution attachmentConflictResolution, bool createOrphan, bool ignoreExisting, bool activateThought, params string[] paths) {
			using var _ = BeginOperation(nameof(AttachPathsToNewThoughtAsync));
			Guid newThoughtParentId;

			if (createOrphan)
				newThoughtParentId = Guid.Empty;
			else
				newThoughtParentId = ActiveThoughtId;

			var attachmentCreationSet = await AttachmentCreationOperationGroup.Create(
				AlertClientId,
				paths,
				attachmentDispositionDict,
				attachmentConflictResolution,
				notificationManager,
				() => new NewThoughtAttachmentDestination(newThoughtParentId),
				UrlUpdateType.FaviconOnly,
				null,
				ignoreExisting);

			return await ProcessAttachmentCreationOperationGroupAsync(attachmentCreationSet, activateThought);
		}

		public async Task<AttachmentsResponse> AttachPathToNewThoughtWithProposedNameAsync(AttachmentDisposition attachmentDisposition, AttachmentConflictResolution attachmentConflictResolution, string proposedName, string path, bool ignoreExisting, bool activateThought, Guid? parentThoughtId = null) {
			using var _ = BeginOperation(nameof(AttachPathToNewThoughtWithProposedNameAsync));
			// An explicit parent wins. Otherwise the new thought goes under whichever thought is
			// active at call time.
			Guid newThoughtParentId = parentThoughtId ?? ActiveThoughtId;

			var attachmentCreationSet = await AttachmentCreationOperationGroup.Create(
				AlertClientId,
				new string[] { path },
				GetAttachmentsDispositionDictionary(attachmentDisposition, path),
				attachmentConflictResolution,
				notificationManager,
				() => new NewThoughtAttachmentDestination(newThoughtParentId),
				UrlUpdateType.FaviconAndAttachmentNameOnly,
				proposedName,
				ignoreExisting);

			return await ProcessAttachmentCreationOperationGroupAsync(attachmentCreationSet, activateThought);
		}
	}
}
