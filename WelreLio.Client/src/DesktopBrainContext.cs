/*
 * Gives desktop and mobile clients attachment and notes operations on top of the shared brain
 * context: resolving attachment records to local file paths, keeping markdown image files and
 * their attachment records in step when notes are saved, and moving attachments into or out of the
 * brain's folders. Saving markdown notes gathers the note text and the text of any sheet files,
 * restores or re-registers images they reference, removes attachments for images no longer
 * referenced, and only then passes the notes to BrainLogicConnector. The move methods check
 * whether files are ready to move, ask the user through notificationManager when a name already
 * exists, and pause fileSystemEventProcessor while the connector moves files. Most methods open a
 * BeginOperation scope that lasts until they return.
 */
using System.Text;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using static WelreLio.Core.Localization;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Search;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using CoreAttachmentType = WelreLio.Core.Model.AttachmentType;

namespace WelreLio.Client
{
    /// <summary>
    /// This is a client implementation of BrainContext for Desktop applications - such as the Avalonia UI app, MauiClient (Mobile), (MyBrainAdmin, etc).
    /// Client contexts wrap welrelio context and manages things like exceptions, small workflows, background processing, performance, UI notifications and alerts, etc.
    /// </summary>
    public class DesktopBrainContext : BrainContext
    {
        /// <summary>
        /// Stored from the constructor and not passed to the base context like the other services.
        /// </summary>
        readonly IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier;

        /// <summary>
        /// Hands every service except the verifier to the base context and fixes
        /// isVulcanBrainContext to false.
        /// </summary>
        public DesktopBrainContext(NotificationManager notificationManager,
                                   BrainDataManager brainDataManager,
                                   IClientLogic clientLogic,
                                   ISyncDataStore syncDataStore, CoreFilePathResolver coreFilePathResolver, IAttachmentSourceDirectoryVerifier attachmentSourceDirectoryVerifier,
                                   IFileSystemEventProcessor fileSystemEventProcessor, BackendPlatformInfo backendPlatformInfo,
                                   IBrainFilePathResolverFactory brainFilePathResolverFactory, ISearcher searcher,
                                   UndoRedoManager undoRedoManager,
                                   IActivationPreventer activationPreventer,
                                   EventBus eventBus)
            : base(notificationManager, brainDataManager, clientLogic, syncDataStore, coreFilePathResolver, backendPlatformInfo, undoRedoManager,
                   fileSystemEventProcessor, brainFilePathResolverFactory, searcher, activationPreventer, eventBus, isVulcanBrainContext: false)
        {
            this.attachmentSourceDirectoryVerifier = attachmentSourceDirectoryVerifier;
        }

        public async Task<GenericResponse<List<ResolvedAttachment>>> GetResolvedAttachmentsAsync(Guid sourceId, Attachment.EntityType sourceType)
        {
            // The using declaration keeps the operation scope open for the whole method, awaits
            // included, and disposes it on return or on an exception.
            using var op = BeginOperation();
            // The false third argument is passed through to the top-level fetch, the same value
            // the move methods use.
            var resp = await GetTopLevelAttachmentsAsync(sourceId, sourceType, false);
            // On a failed fetch the errors are carried over to the typed response and nothing is
            // resolved.
            if (resp.HasErrors())
                return resp.ConvertTo<GenericResponse<List<ResolvedAttachment>>>();

            // Resolution is synchronous and keeps the fetched order, giving one resolved item per
            // attachment.
            return GenericResponse<List<ResolvedAttachment>>.CreateSuccess(ResolveAttachments(resp.Item));
        }

        public ResolvedAttachment ResolveAttachment(Attachment attachment)
        {
            using var op = BeginOperation();
            // A null attachment gives a null result rather than an exception, and
            // RestoreMissingMarkdownImagesAsync depends on this when a lookup finds nothing.
            if (attachment == null)
                return null;

            // The local path is an empty string when the brain is remote-only or the attachment
            // has no Location, so callers must handle "" as "no local file"; File.Exists("") is
            // false, which makes the callers below skip such attachments.
            string localFilePath = Brain.IsRemoteOnly || attachment.Location == null ? "" : BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
            var resolvedAttachment = new ResolvedAttachment(attachment, localFilePath);

            return resolvedAttachment;
        }

        /// <summary>
        /// Applies the same empty-path rule as ResolveAttachment to every item, but the list and
        /// its elements are assumed non-null here.
        /// </summary>
        public List<ResolvedAttachment> ResolveAttachments(List<Attachment> attachments)
        {
            using var op = BeginOperation();
            var resolvedAttachments = new List<ResolvedAttachment>();
            foreach (var a in attachments)
            {
                string localFilePath = Brain.IsRemoteOnly || a.Location == null ? "" : BrainFilePathResolver.ResolveFullAttachmentLocation(a);
                var resolvedAttachment = new ResolvedAttachment(a, localFilePath);
                resolvedAttachments.Add(resolvedAttachment);
            }

            return resolvedAttachments;
        }

        HashSet<string> GetLocalImagePathsFromMarkdown(string notes)
        {
            var existingImagePaths = new HashSet<string>();
            // Captures a file name made of a hyphenated GUID plus a lower-case png, webp, jpg, svg
            // or gif extension after "data/md-images/" inside parentheses; the character before
            // "data" is matched by '.', so any single character is accepted there. Group 1 is the
            // bare file name, for example "(.data/md-images/<guid>.png)" yields "<guid>.png".
            var regex = new System.Text.RegularExpressions.Regex(@"\(.data\/md-images\/([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\.(png|webp|jpg|svg|gif)).*\)", System.Text.RegularExpressions.RegexOptions.None);
            var matches = regex.Matches(notes);
            foreach (var m in matches)
            {
                string file = ((System.Text.RegularExpressions.Match)m).Groups[1].Value;
                // The HashSet collapses an image referenced several times into a single entry.
                existingImagePaths.Add(file);
            }
            return existingImagePaths;
        }

        /// <summary>
        /// Shared by all instances; only the unused-image cleanup writes to it here.
        /// </summary>
        protected static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.DesktopBrainContext");
        /// <summary>
        /// Registers images that the notes reference and that exist on disk in the markdown images
        /// folder but have no attachment record yet; images that are missing or already registered
        /// are left alone.
        /// </summary>
        protected override async Task RegisterOrphanedMarkdownImagesAsync(Guid sourceId, Attachment.EntityType sourceType, string notes)
        {
            using var op = BeginOperation();
            HashSet<string> existingImagePaths = GetLocalImagePathsFromMarkdown(notes);

            // No referenced images means there is nothing to register, so the folder is never
            // resolved.
            if (existingImagePaths.Count == 0)
                return;

            string imagesFolder = BrainFilePathResolver.ResolveMarkdownImagesDirectory(sourceId);
            foreach (string filename in existingImagePaths)
            {
                Guid attachmentId;
                // The regex already requires a GUID-shaped name, so the parsed GUID is the id the
                // image's attachment would carry.
                if (Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(filename), out attachmentId))
                {
                    var attachment = await GetAttachmentAsync(attachmentId);
                    if (attachment == null) //Let attachment verification handle it properly
                    {
                        // The folder is the one resolved for sourceId, so only images stored
                        // beside this source's notes are considered.
                        string path = System.IO.Path.Combine(imagesFolder, filename);
                        if (System.IO.File.Exists(path))
                            await AttachMarkdownImageAsync(path, sourceId, sourceType);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to restore images from the trash in markdown notes.
        /// If the image is not there, then check the outside folder with the attachment ID. If it's not there, it's not our issue.
        /// </summary>
        async Task<Dictionary<Guid, Guid>> RestoreMissingMarkdownImagesAsync(Guid sourceId, Attachment.EntityType sourceType, string notes)
        {
            // Returns a map from an old image id to the new id of a copy made in its place;
            // callers rewrite the note text with it. An empty map means no image needed a new
            // name.
            using var op = BeginOperation();
            var replacedImageGuids = new Dictionary<Guid, Guid>();
            HashSet<string> existingImages = GetLocalImagePathsFromMarkdown(notes);
            // All referenced images are expected directly in this source's markdown images folder;
            // the bare file name from the regex is joined to it.
            string destFolder = BrainFilePathResolver.ResolveMarkdownImagesDirectory(sourceId);
            foreach (string localPath in existingImages)
            {
                string destPath = System.IO.Path.Combine(destFolder, localPath);
                Guid attachmentId;
                // Only images missing from the folder are handled, and the GUID in the name is
                // taken as the attachment id to restore.
                if (!System.IO.File.Exists(destPath) && Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(destPath), out attachmentId))
                {
                    // First try to bring the attachment back at its expected path through the
                    // connector, which lets the note keep its current image id.
                    var resp = await BrainLogicConnector.RestoreAttachmentAsync(BrainId, sourceId, sourceType, destPath, attachmentId, AttachmentType.MarkdownImage);
                    if (!resp.IsSuccess())
                    {
                        // Restore failed, so look for an attachment record with that id whose file
                        // still exists elsewhere; a missing record resolves to null and is
                        // skipped.
                        var a = await GetAttachmentAsync(attachmentId);
                        var resolvedAttachment = ResolveAttachment(a);

                        if (resolvedAttachment != null && System.IO.File.Exists(resolvedAttachment.LocalFilePath))
                        {
                            // The copy gets a fresh GUID as its file name, so it is registered as
                            // a separate image and the note's reference to the old id must be
                            // rewritten; for example old id A with file A.png elsewhere gives a
                            // new B.png here and the pair A → B.
                            var newGuid = Guid.NewGuid();
                            replacedImageGuids.Add(attachmentId, newGuid);
                            string destName = newGuid.ToString() + System.IO.Path.GetExtension(resolvedAttachment.LocalFilePath);
                            string destAttPath = System.IO.Path.Combine(destFolder, destName);
                            // The images folder may not exist yet; creating it first keeps
                            // File.Copy from failing on a missing directory.
                            System.IO.Directory.CreateDirectory(destFolder);
                            System.IO.File.Copy(resolvedAttachment.LocalFilePath, destAttPath);
                            // Registering after the copy gives the new file its own attachment
                            // record, so the unused-image pass does not treat it as unknown.
                            await AttachMarkdownImageAsync(destAttPath, sourceId, sourceType);
                        }
                    }
                }
            }
            return replacedImageGuids;
        }

        protected override string GetNotesDirectory(Guid id)
        {
            return BrainFilePathResolver.ResolveNotesDirectory(id);
        }

        /// <summary>
        /// Returns a list of all files in the Notes folder (excluding hidden files such as .DS_Store)
        /// </summary>
        protected override HashSet<string> GetPathsToFilesInNotesFolder(Guid sourceId)
        {
            // A missing notes directory gives an empty set rather than an exception.
            var pathsToNotesFiles = new HashSet<string>();

            string notesDirectory = BrainFilePathResolver.ResolveNotesDirectory(sourceId);
            if (!Directory.Exists(notesDirectory))
                return pathsToNotesFiles;

            foreach (string path in Directory.GetFiles(notesDirectory))
            {
                string filename = Path.GetFileName(path);
                // Besides dot-files, any file whose name starts with the plain-text notes file
                // name is excluded, so the note file itself never counts as a notes asset.
                if (filename.StartsWith(".", StringComparison.InvariantCultureIgnoreCase) ||
                    filename.StartsWith(FileManager.GetNotesFileName(NoteType.PlainText), StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // Paths are normalized the same way as the note text, so later comparisons between
                // them stay consistent.
                pathsToNotesFiles.Add(NormalizePathForNotesAttachment(path));
            }

            return pathsToNotesFiles;
        }

        /// <summary>
        /// Prepares the note text according to its type and then saves it through the connector;
        /// plain-text and rich notes are cleaned up against their directory, markdown notes have
        /// their images reconciled first.
        /// </summary>
        public override async Task<BasicResponse> SaveNotesAsync(Guid sourceId, Attachment.EntityType sourceType, string notes, bool useInternalProtocol, NoteType noteType, bool registerUndo = false)
        {
            using var op = BeginOperation();

            // An Unknown source type is looked up before anything else, since the image helpers
            // and the save call need the real type.
            if (sourceType == Attachment.EntityType.Unknown)
                sourceType = await GetEntityTypeAsync(sourceId);

            if (noteType == NoteType.PlainText || noteType == NoteType.RichNoteWithParagraphGaps)
            {
                string notesDirectory = GetNotesDirectory(sourceId);
                // Cleanup runs before the unused-asset deletion, so that deletion sees the final
                // text.
                notes = BrainContext.GetCleanedUpNotesContent(notes, notesDirectory, useInternalProtocol);

                await DeleteUnusedHtmlNotesAssetAttachmentsAsync(sourceId, notes);
            }

            if (noteType == NoteType.MarkdownText)
            {
                // Item2 of the result is the note text after the copy, and that text is what the
                // rest of this branch works on.
                var paths = await CopyNotesAssetAttachmentsToMarkdownImagesAsync(sourceId, sourceType, notes, "Notes");
                notes = paths.Item2; ;

                var toplevelAttachments = await BrainLogicConnector.GetAllAttachmentsAsync(Brain.Id, sourceId, sourceType);
                // Sheets are internal .md file attachments that are not the note itself; their
                // images count as used even though they are not in the note text.
                var sheetAttachments = toplevelAttachments.Data.Attachments.Where(a => a.Type == AttachmentType.InternalFile && a.Location.EndsWith(".md", StringComparison.InvariantCultureIgnoreCase) && a.IsNote == false);

                string allNotes = "";
                if (sheetAttachments.Any())
                {
                    var sb = new StringBuilder();
                    sb.Append(notes);

                    foreach (var a in sheetAttachments)
                    {
                        // Each sheet's content is read in full; the StreamReader disposes the
                        // returned stream when its block ends.
                        var resp = await ReadAttachmentFileAsync(a.Id);

                        string c = "";
                        using (var sr = new StreamReader(resp.Stream))
                            c = sr.ReadToEnd();
                        sb.Append(c);
                        // A newline after each sheet keeps the end of one text from running into
                        // the start of the next.
                        sb.Append("\n");
                    }

                    allNotes = sb.ToString();
                }
                else
                    allNotes = notes;

                // Restoring runs over the note and all sheets, so images referenced only from a
                // sheet are restored too.
                var replacedGuids = await RestoreMissingMarkdownImagesAsync(sourceId, sourceType, allNotes);
                foreach (var g in replacedGuids.Keys)
                {
                    // Only the note text is saved; for a pair A → B every occurrence of A's text
                    // in the note becomes B, which matches the copied B file.
                    notes = notes.Replace(g.ToString(), replacedGuids[g].ToString());
                    // allNotes is updated as well, otherwise the deletion pass below would not
                    // find the new id in the text and would remove the copy just made.
                    allNotes = allNotes.Replace(g.ToString(), replacedGuids[g].ToString());
                }

                // Images referenced by neither the note nor any sheet lose their attachment
                // records here.
                await DeleteUnusedMarkdownNotesImagesAttachmentsAsync(sourceId, allNotes);
                // Code-fence cleanup runs last, so it works on the final text with replaced ids.
                notes = CleanupCodeFences(notes);
            }

            // The registerUndo flag is passed through to the connector together with the prepared
            // text.
            return await BrainLogicConnector.SaveNotesAsync(Brain.Id, sourceId, sourceType, notes, noteType, registerUndo);
        }

        async Task DeleteUnusedMarkdownNotesImagesAttachmentsAsync(Guid sourceId, string notes)
        {
            // Removes attachment records for files in the markdown images folder whose GUID no
            // longer appears in the given text.
            using var op = BeginOperation();

            HashSet<string> pathsToAllImageFilesInMarkdownImagesFolder = GetPathsToFilesInMarkdownImagesFolder(sourceId);
            var imagesToRemove = new HashSet<string>();
            // The text is normalized like the folder paths, keeping the two sides comparable.
            notes = BrainContext.NormalizePathForNotesAttachment(notes);

            foreach (string path in pathsToAllImageFilesInMarkdownImagesFolder)
            {
                string filename = System.IO.Path.GetFileNameWithoutExtension(path);
                // Any occurrence of the file's base name in the text counts as a use, not only an
                // image link; despite its name, imagesToRemove collects the files that are still
                // in use.
                if (notes.Contains(filename))
                    imagesToRemove.Add(path);
            }

            // What is left after subtracting the used files is the set of unreferenced ones to
            // delete.
            pathsToAllImageFilesInMarkdownImagesFolder.ExceptWith(imagesToRemove);
            foreach (string file in pathsToAllImageFilesInMarkdownImagesFolder)
            {
                Guid id;
                // Only GUID-named files map to attachment ids; other files are logged and kept.
                if (Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(file), out id))
                    await BrainLogicConnector.RemoveNotesAssetAttachmentAsync(BrainId, id);
                else
                    logger.Warn(LogMessage.Create($"Unexpected file encountered in DeleteUnusedMarkdownNotesImagesAttachments will be ignored: {file}"));
            }
        }

        HashSet<string> GetPathsToFilesInMarkdownImagesFolder(Guid sourceId)
        {
            // Lists only the top level of the folder, skips dot-files and normalizes every path; a
            // missing folder gives an empty set.
            using var op = BeginOperation();
            var path = new HashSet<string>();
            string attachmentsDirectory = BrainFilePathResolver.ResolveMarkdownImagesDirectory(sourceId);
            if (!Directory.Exists(attachmentsDirectory))
                return path;

            foreach (string file in Directory.GetFiles(attachmentsDirectory))
            {
                string filename = System.IO.Path.GetFileName(file);
                if (filename.StartsWith(".", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                path.Add(BrainContext.NormalizePathForNotesAttachment(file));
            }

            return path;
        }

        /// <summary>
        /// Moves or copies a single file or directory from outside into the source's attachments
        /// directory and returns the new path; an empty path with success means the user cancelled
        /// the name-conflict dialog.
        /// </summary>
        public async Task<GenericResponse<string>> MoveAttachmentIntoBrainAsync(Attachment attachment, InOutBrainOperation operation)
        {
            using var op = BeginOperation();
            // The outside location must exist as a file or directory; otherwise the user is
            // alerted and a not-found error is returned.
            if (!File.Exists(attachment.Location) && !Directory.Exists(attachment.Location))
            {
                await notificationManager.RaiseAlertAsync(this.AlertClientId, Localization.GetText("Message.Attachment.FileNotFound"), Localization.GetText("Message.Attachment.CannotOpenMissingFile"));
                return GenericResponse<string>.CreateError(Localization.GetText("Error.FileNotFound"));
            }

            if (attachment.Type == AttachmentType.ExternalFile || attachment.Type == AttachmentType.InternalFile)
            {
                string absoluteFilePath = BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
                // For file attachments the resolved location must be in the Ready state before
                // anything changes; otherwise an error with a null message list is returned.
                var state = await CheckPathMoveOrDeleteStateAsync(absoluteFilePath, true);
                if (state != MoveOrDeleteState.Ready)
                    return GenericResponse<string>.CreateError((List<string>)null);
            }

            string externalPath = attachment.Location;
            // Name length is checked on the outside path before any dialog is shown.
            if (BrainContext.VerifyAttachmentNameLength(attachment.Type, externalPath, out string error) == false)
                return GenericResponse<string>.CreateError(error);

            string fileOrDirectoryName = "";
            // Only ExternalFile uses the file name; every other type is named after the last part
            // of the path taken as a directory.
            if (attachment.Type == AttachmentType.ExternalFile)
                fileOrDirectoryName = System.IO.Path.GetFileName(externalPath);
            else
            {
                var directory = new DirectoryInfo(externalPath);
                fileOrDirectoryName = directory.Name;
            }

            // Existing top-level attachments of the same source are loaded to detect a name clash.
            var resp = await GetTopLevelAttachmentsAsync(attachment.SourceId, attachment.SourceType, false);
            if (resp.HasErrors())
                return GenericResponse<string>.CreateError(resp.Errors);

            var list = resp.Item;
            var resolvedAttachments = ResolveAttachments(list);

            // The clash check compares names case-insensitively through ToLower and only against
            // file attachments; SingleOrDefault expects at most one match.
            var duplicateNameAttachment = resolvedAttachments.SingleOrDefault(a => (a.Type == AttachmentType.ExternalFile || a.Type == AttachmentType.InternalFile) &&
                                                                                    a.Name.ToLower() == attachment.Name.ToLower());
            if (duplicateNameAttachment != null)
            {
                string title = Localization.GetText("Dialog.FileExistConflict.Title");
                string description = Localization.GetText("Dialog.FileExistConflict.Text", attachment.Name);
                string replace = Localization.GetText("Dialog.FileExistConflict.Replace");
                string stop = Localization.GetText("Dialog.FileExistConflict.Stop");
                string keepBoth = Localization.GetText("Dialog.FileExistConflict.KeepBoth");
                // The returned string is the label of the chosen button, so it is compared with
                // the same localized texts.
                string response = await notificationManager.RaiseAlertAsync(this.AlertClientId, title, description, new string[] { stop, keepBoth, replace });

                if (response == replace)
                {
                    // Replace removes the existing attachment before the move, and a failure there
                    // stops the operation.
                    var removeResp = await RemoveAttachmentAsync(duplicateNameAttachment.Id, true);
                    if (removeResp.HasErrors())
                        return GenericResponse<string>.CreateError(removeResp.Errors);
                }
                else if (response == keepBoth)
                    fileOrDirectoryName = System.IO.Path.GetFileName(Sys.Utils.GetNewPathIfDuplicateNameExists(duplicateNameAttachment.LocalFilePath));
                else
                    return GenericResponse<string>.CreateSuccess(""); // Neither keep both or replace was chosen. User cancelled.
            }

            // File-system events are paused while the handle is held, so the brain's own file
            // changes are not processed as outside edits.
            using (this.fileSystemEventProcessor.GetPauseHandle())
            {
                string attachmentsDirectory = Brain.BrainFilePathResolver.ResolveAttachmentsDirectory(attachment.SourceId);
                // The attachments directory is created on demand, so the first attachment of a
                // source needs no prior setup.
                System.IO.Directory.CreateDirectory(attachmentsDirectory);

                string newPath = "";

                // Only ExternalFile and InternalDirectory attachments are moved by this branch;
                // any other type returns an error.
                if (attachment.Type == AttachmentType.ExternalFile || attachment.Type == AttachmentType.InternalDirectory)
                {
                    newPath = System.IO.Path.Combine(attachmentsDirectory, fileOrDirectoryName);
                    var response = await this.BrainLogicConnector.MoveAttachmentInOrOutOfBrainAsync(this.BrainId, attachment.Id, externalPath, newPath, operation);
                    // Connector errors are shown to the user in an alert rather than being placed
                    // in the returned response.
                    if (response.HasErrors())
                        await notificationManager.RaiseAlertAsync(this.AlertClientId, Localization.GetText("Error.UnexpectedError"), response.Errors[0], new string[] { Localization.GetText("Button.OK") });
                }
                else return GenericResponse<string>.CreateError($"Invalid attachment type {attachment.Type}");

                return GenericResponse<string>.CreateSuccess(newPath);
            }
        }

        /// <summary>
        /// Processes a batch without dialogs: each attachment is checked separately, problems are
        /// added to the shared error list, and only attachments that pass every check go to a
        /// single connector call.
        /// </summary>
        public async Task<GenericResponse<string>> MoveAttachmentsIntoBrainAsync(List<Attachment> attachments, InOutBrainOperation operation, Action<int> updateProgress)
        {
            using var op = BeginOperation();
            var resp = new GenericResponse<string>();
            var attachmentIds = new List<Guid>();
            var fileOrDirectoryNames = new Dictionary<Guid, string>();
            var fileOrDirectoryOriginalPaths = new Dictionary<Guid, string>();
            foreach (var a in attachments)
            {
                bool canBeMovedOrCopied = true;
                // A missing source adds a not-found error and marks the attachment as skipped, but
                // the later checks still run for it.
                if (!File.Exists(a.Location) && !Directory.Exists(a.Location))
                {
                    resp.Errors.AddRange(GenericResponse<int>.CreateError(Localization.GetText("Error.FileNotFound")).Errors);
                    canBeMovedOrCopied = false;
                }

                // The ready-state check only applies to Move operations.
                if (operation == InOutBrainOperation.Move)
                {
                    string absoluteFilePath = BrainFilePathResolver.ResolveFullAttachmentLocation(a);
                    var state = await CheckPathMoveOrDeleteStateAsync(absoluteFilePath, true);
                    if (state != MoveOrDeleteState.Ready)
                    {
                        resp.Errors.AddRange(GenericResponse<int>.CreateError((List<string>)null).Errors);
                        canBeMovedOrCopied = false;
                    }
                }

                string externalPath = a.Location;
                if (BrainContext.VerifyAttachmentNameLength(a.Type, externalPath, out string error) == false)
                {
                    resp.Errors.Add(error);
                    canBeMovedOrCopied = false;
                }

                string fileOrDirectoryName = "";
                // Naming follows the same rule as the single-item method: ExternalFile by file
                // name, everything else by directory name.
                if (a.Type == AttachmentType.ExternalFile)
                    fileOrDirectoryName = System.IO.Path.GetFileName(externalPath);
                else
                {
                    var directory = new DirectoryInfo(externalPath);
                    fileOrDirectoryName = directory.Name;
                }

                // A failed attachment fetch ends the whole batch with that error before anything
                // is moved.
                var topLevelResp = await GetTopLevelAttachmentsAsync(a.SourceId, a.SourceType, false);
                if (topLevelResp.HasErrors())
                    return GenericResponse<string>.CreateError(topLevelResp.Errors);

                var list = topLevelResp.Item;
                var resolvedAttachments = ResolveAttachments(list);

                var duplicateNameAttachment = resolvedAttachments.SingleOrDefault(r => (r.Type == AttachmentType.ExternalFile || r.Type == AttachmentType.InternalFile) &&
                                                                                        r.Name.ToLower() == a.Name.ToLower());
                // A name clash is settled as keep-both automatically, with the new name derived
                // from the existing attachment's local path.
                if (duplicateNameAttachment != null)
                    fileOrDirectoryName = System.IO.Path.GetFileName(Sys.Utils.GetNewPathIfDuplicateNameExists(duplicateNameAttachment.LocalFilePath));

                // The id, target name and original path are recorded together under the same id so
                // the connector can match them up.
                if (canBeMovedOrCopied)
                {
                    attachmentIds.Add(a.Id);
                    fileOrDirectoryNames.Add(a.Id, fileOrDirectoryName);
                    fileOrDirectoryOriginalPaths.Add(a.Id, externalPath);
                }
            }

            using (this.fileSystemEventProcessor.GetPauseHandle())
            {
                // The false flag and the progress callback go to the connector with the collected
                // names; only the connector's first error is formatted into the unexpected-error
                // message.
                var response = await BrainLogicConnector.MoveAttachmentsInOrOutOfBrainAsync(BrainId, attachmentIds, fileOrDirectoryNames, fileOrDirectoryOriginalPaths, operation, false, updateProgress);
                if (response.HasErrors())
                    resp.Errors.AddRange(GenericResponse<int>.CreateError(string.Format(Localization.GetText("Error.UnexpectedError"), response.Errors[0])).Errors);
            }

            return resp;
        }

        public async Task<GenericResponse<string>> MoveAttachmentOutOfBrainAsync(Attachment attachment, string newPath, InOutBrainOperation operation)
        {
            using var op = BeginOperation();
            // The pause handle covers the whole method, including the conflict dialog and any
            // deletion of an existing target.
            using (this.fileSystemEventProcessor.GetPauseHandle())
            {
                if (attachment.Type == AttachmentType.ExternalFile || attachment.Type == AttachmentType.InternalFile)
                {
                    string filePath = BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
                    // File attachments must be Ready at their resolved brain location before they
                    // are moved out.
                    var state = await CheckPathMoveOrDeleteStateAsync(filePath, true);
                    if (state != MoveOrDeleteState.Ready)
                        return GenericResponse<string>.CreateError((List<string>)null);
                }

                // An existing file or directory at the target triggers the Stop, Keep Both or
                // Replace dialog.
                if (File.Exists(newPath) || Directory.Exists(newPath))
                {
                    string title = Localization.GetText("Dialog.FileExistConflict.Title");
                    string description = Localization.GetText("Dialog.FileExistConflict.Text", attachment.Name);
                    string replace = Localization.GetText("Dialog.FileExistConflict.Replace");
                    string skip = Localization.GetText("Dialog.FileExistConflict.Stop");
                    string keepBoth = Localization.GetText("Dialog.FileExistConflict.KeepBoth");
                    string response = await notificationManager.RaiseAlertAsync(this.AlertClientId, title, description, new string[] { skip, keepBoth, replace });
                    if (response == replace)
                    {
                        bool deleted;
                        // Replace deletes the target as a file for ExternalFile and as a directory
                        // for any other type; if the deletion fails an error is returned and
                        // nothing moves.
                        if (attachment.Type == AttachmentType.ExternalFile)
                            deleted = FileManager.DeleteFile(newPath);
                        else
                            deleted = FileManager.DeleteDirectory(newPath);
                        if (!deleted)
                            return GenericResponse<string>.CreateError($"Can't replace existing attachment {newPath}.");
                    }
                    else if (response == keepBoth)
                        newPath = Sys.Utils.GetNewPathIfDuplicateNameExists(newPath);
                    else return GenericResponse<string>.CreateSuccess(""); // Neither keep both or replace was chosen. User cancelled.
                }

                // The current location is resolved from the attachment record, since the record
                // stores a location relative to the brain.
                string currentPath = Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(attachment);
                // Only file attachments are moved out here; directories and other types return an
                // invalid-type error.
                if (attachment.Type == AttachmentType.ExternalFile || attachment.Type == AttachmentType.InternalFile)
                {
                    var response = await BrainLogicConnector.MoveAttachmentInOrOutOfBrainAsync(BrainId, attachment.Id, currentPath, newPath, operation);
                    if (response.HasErrors())
                        return GenericResponse<string>.CreateError(response.Errors);
                }
                else return GenericResponse<string>.CreateError($"Invalid attachment type {attachment.Type}");

                return GenericResponse<string>.CreateSuccess(newPath);
            }
        }

        public async Task<GenericResponse<string>> MoveAttachmentsOutOfBrainAsync(List<Attachment> attachments, string destinationPath, InOutBrainOperation operation, Action<int> updateProgress)
        {
            using var op = BeginOperation();
            var resp = new GenericResponse<string>();
            var attachmentIds = new List<Guid>();
            var newAttachmentsPath = new Dictionary<Guid, string>();
            var fileOrDirectoryOriginalPaths = new Dictionary<Guid, string>();
            foreach (var a in attachments)
            {
                // Each target is the destination folder plus the attachment's Name, for example
                // "/out" and "a.pdf" give "/out/a.pdf".
                string newPath = System.IO.Path.Combine(destinationPath, a.Name);
                bool canBeMovedOrCopied = true;

                if (a.Type == AttachmentType.ExternalFile || a.Type == AttachmentType.InternalFile)
                {
                    string filePath = BrainFilePathResolver.ResolveFullAttachmentLocation(a);
                    var state = await CheckPathMoveOrDeleteStateAsync(filePath, true);
                    // A file that is not Ready is reported and excluded, but its conflict dialog
                    // can still be shown.
                    if (state != MoveOrDeleteState.Ready)
                    {
                        resp.Errors.Add("File is in use " + filePath);
                        canBeMovedOrCopied = false;
                    }
                }

                if (System.IO.File.Exists(newPath) || Directory.Exists(newPath))
                {
                    string title = Localization.GetText("Dialog.FileExistConflict.Title");
                    string description = Localization.GetText("Dialog.FileExistConflict.Text", a.Name);
                    string replace = Localization.GetText("Dialog.FileExistConflict.Replace");
                    string skip = Localization.GetText("Dialog.FileExistConflict.Skip");
                    string keepBoth = Localization.GetText("Dialog.FileExistConflict.KeepBoth");
                    // Unlike the single-item method, this dialog offers Skip, and choosing it
                    // leaves only this attachment out of the batch.
                    string response = await notificationManager.RaiseAlertAsync(this.AlertClientId, title, description, new string[] { skip, keepBoth, replace });

                    if (response == replace)
                    {
                        bool deleteResponse;

                        if (a.Type == AttachmentType.ExternalFile)
                            deleteResponse = FileManager.DeleteFile(newPath);
                        else
                            deleteResponse = FileManager.DeleteDirectory(newPath);

                        // A failed deletion is logged and only this attachment is skipped; the
                        // rest of the batch goes on.
                        if (deleteResponse == false)
                        {
                            logger.Error(LogMessage.Create("Can't replace existing attachment " + newPath + "."));
                            continue;
                        }
                    }
                    else if (response == keepBoth)
                        newPath = Sys.Utils.GetNewPathIfDuplicateNameExists(newPath);
                    else
                        continue; // Neither keep both or replace was chosen. User cancelled
                }

                // Non-file types are reported as errors, and only Ready file attachments are added
                // to the batch.
                if (a.Type != AttachmentType.ExternalFile && a.Type != AttachmentType.InternalFile)
                    resp.Errors.Add($"Invalid attachment type: {a.Type}");
                else if (canBeMovedOrCopied)
                {
                    attachmentIds.Add(a.Id);
                    newAttachmentsPath.Add(a.Id, newPath);
                    fileOrDirectoryOriginalPaths.Add(a.Id, Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(a));
                }
            }

            using (this.fileSystemEventProcessor.GetPauseHandle())
            {
                // The true flag goes to the connector together with the target paths and the
                // original locations.
                var response = await this.BrainLogicConnector.MoveAttachmentsInOrOutOfBrainAsync(this.BrainId, attachmentIds, newAttachmentsPath, fileOrDirectoryOriginalPaths, operation, true, updateProgress);
                if (response.HasErrors())
                    resp.Errors.AddRange(GenericResponse<string>.CreateError(string.Format(Localization.GetText("Error.UnexpectedError"), response.Errors[0])).Errors);

                // Success returns the destination folder, not individual paths; any collected
                // error turns the whole result into an error.
                return resp.HasErrors() ? GenericResponse<string>.CreateError(resp.Errors) : GenericResponse<string>.CreateSuccess(destinationPath);
            }
        }

        public string GetThoughtFolder(Guid thoughtId)
        {
            // A thought's folder is the attachments directory resolved for its id.
            return BrainFilePathResolver.ResolveAttachmentsDirectory(thoughtId);
        }

        public string GetBrainPath()
        {
            // Welrelio's folder is taken as the parent of the attachments directory resolved for
            // welrelio's own id.
            return System.IO.Directory.GetParent(BrainFilePathResolver.ResolveAttachmentsDirectory(Brain.Id)).FullName;
        }

        protected override async Task RemoveExternalAttachmentFromLocationAsync(AttachPathResponse resp, string path, Attachment.EntityType sourceType)
        {
            using var op = BeginOperation();
            // The conflicting entity's id comes from the response; a failed attachment lookup ends
            // the method quietly.
            var serviceResponse = await GetResolvedAttachmentsAsync(resp.Data.ConflictingAttachmentEntityId.Value, sourceType);
            if (!serviceResponse.IsSuccess())
                return;

            var resolvedAttachments = serviceResponse.Item;
            foreach (var att in resolvedAttachments)
            {
                // Only the first attachment whose Location matches the path, ignoring case, is
                // removed.
                if (att.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase))
                {
                    await RemoveAttachmentAsync(att.Id, true);
                    return;
                }
            }
        }

        public async Task<List<SearchResult>> PerformSearchInCurrentBrainAsync(string inputString, int maxResults, SearchMode searchMode, Action<List<SearchResult>> displayAvailableResults, System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            using var op = BeginOperation();
            // Passes this context to the searcher, so the search runs against the current brain;
            // the callback and the cancellation source are passed through unchanged.
            var resp = await searcher.PerformSearchInCurrentBrainAsync(inputString, maxResults, this, displayAvailableResults, cancellationTokenSource, searchMode);
            return resp.SearchResults;
        }

        public async Task<List<SearchResult>> PerformSearchInOtherBrainsAsync(string inputString, int maxResults, List<Guid> otherBrainIds, SearchMode searchMode, Action<List<SearchResult>> displayAvailableResults, System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            using var op = BeginOperation();
            // Other-brain searches get the user id and the target brain ids instead of this
            // context, and only the final result list is returned.
            var resp = await searcher.PerformSearchInOtherBrainsAsync(inputString, maxResults, Brain.UserId, otherBrainIds, displayAvailableResults, cancellationTokenSource, searchMode);
            return resp.SearchResults;
        }
    }
}
