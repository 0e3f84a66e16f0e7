using Microsoft.EntityFrameworkCore;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

/// <summary>
/// Changes to attachment files, notes, icons and wallpapers, thought merging and reparenting.
/// </summary>
public partial class BrainLogic
{
    /// <summary>
    /// Paths the attachment source directory verifier (ASDV) must leave alone while a change of
    /// this process is moving files there; a transaction's paths are removed once it commits.
    /// </summary>
    public ConcurrentSet<string> AsdvIgnoreSet { get; } = new();

    public void AsdvIgnoreSetAdd(BrainTransaction tx, string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        AsdvIgnoreSet.TryAdd(path);
        tx.PathsToIgnoreInAsdv.Add(path);
    }

    public void AsdvIgnoreSetRemove(IEnumerable<string> paths)
    {
        foreach (var path in paths)
            AsdvIgnoreSet.TryRemove(path);
    }

    private static AttachmentsResponse ToAttachmentsResponse(BasicResponse response, params Attachment[] attachments) =>
        response.IsSuccess() ? AttachmentsResponse.CreateSuccess(attachments.ToList()) : Response<AttachmentsResponse>.CreateError(response.Errors);

    #region Notes

    /// <summary>
    /// Writes the source's notes (making the notes attachment when it has none) and marks the
    /// thought as having notes when the text is not empty.
    /// </summary>
    public async Task<BasicResponse> SaveNotesAsync(BrainTransaction tx, Guid sourceId, Attachment.EntityType sourceType, string notes, NoteType noteType,
        bool registerUndo = false)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        if (!registerUndo)
            tx.ClearUndoRedoAction();
        else
            tx.InitUndoRedo("Undo.EditNotes");

        var fileName = FileManager.GetNotesFileName(noteType);
        var attachment = (await tx.Conn.GetAttachmentsAsync(sourceId)).FirstOrDefault(a => a.Type == AttachmentType.NotesV9 && a.NoteType == noteType)
            ?? (await tx.Conn.GetAttachmentsAsync(sourceId)).FirstOrDefault(a => a.IsNote);
        var isNew = attachment == null;
        attachment ??= new Attachment(tx.BrainId, sourceId, sourceType, fileName, fileName, 0, null, AttachmentType.NotesV9) { NoteType = noteType };

        notes ??= "";
        if (!isNew)
            blobStore.CreateNoteBackupIfSignificantChange(tx.AccessContext, attachment, notes);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(notes));
        var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, stream, true);
        if (written.HasErrors())
            return BasicResponse.CreateError(written.Errors);

        var now = DateTime.UtcNow;
        if (isNew)
        {
            attachment.DataLength = written.Length;
            attachment.FileModificationDateTime = now;
            var inserted = await InsertAttachmentAsync(tx, attachment);
            if (inserted.HasErrors())
                return inserted;
        }
        else
        {
            await UpdateWithUndoAsync(tx, attachment, a => { a.DataLength = written.Length; a.FileModificationDateTime = now; }, true);
            Evict(tx, attachment);
        }

        // The note's text as saved is part of the history of its thought or link.
        await tx.Conn.InsertAsync(ModificationLog.CreateNew(tx.BrainId, attachment.Id, tx.AccessContext.UserId, EntityType.Attachment,
            isNew ? ModificationLog.ModificationType.CreatedNote : ModificationLog.ModificationType.ChangedNote, null, notes,
            sourceId, (EntityType)(int)sourceType, Guid.Empty, EntityType.Unknown));
        if (sourceType == Attachment.EntityType.Thought)
            await SetThoughtNotesIndicatorAsync(tx, sourceId, notes.Length > 0);
        return BasicResponse.CreateSuccess();
    }

    public async Task<AttachmentsResponse> RemoveNotesAssetAttachmentAsync(BrainTransaction tx, Guid attachmentId) =>
        await RemoveAttachmentAsync(tx, attachmentId, true);

    #endregion

    #region Thought icon info

    private async Task<BasicResponse> ChangeThoughtIconInfoAsync(BrainTransaction tx, Guid thoughtId, Action<ThoughtIconInfo> change)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var thought = await ChangeAsync<Thought>(tx, thoughtId, t =>
        {
            var info = new ThoughtIconInfo(t.ThoughtIconInfoRaw ?? "");
            change(info);
            t.ThoughtIconInfo = info;
        });
        return thought == null ? BasicResponse.CreateError("Thought not found") : BasicResponse.CreateSuccess();
    }

    public Task<BasicResponse> SetThoughtNotesIndicatorAsync(BrainTransaction tx, Guid sourceId, bool hasNotes) =>
        ChangeThoughtIconInfoAsync(tx, sourceId, i => i.HasNotes = hasNotes);

    public Task<BasicResponse> SetThoughtEventCountAsync(BrainTransaction tx, Guid sourceId, int eventCount) =>
        ChangeThoughtIconInfoAsync(tx, sourceId, i => i.EventCount = eventCount);

    /// <summary>
    /// Works out the thought's icon info from its attachments and events: its own icon file
    /// first, else the one attachment (web address or file kind), else several; with
    /// <paramref name="saveChanges"/> a changed result is stored on the thought.
    /// </summary>
    public async Task<GenericResponse<ThoughtIconInfo>> CalculateThoughtIconAsync(BrainTransaction tx, Guid thoughtId, bool saveChanges = true)
    {
        var thought = await tx.Conn.GetAsync<Thought>(thoughtId);
        if (thought == null)
            return GenericResponse<ThoughtIconInfo>.CreateError("Thought not found");
        var attachments = tx.Conn.WithPendingChanges(await tx.Conn.GetAttachmentsAsync(thoughtId), a => a.SourceId == thoughtId);
        var topLevel = attachments.Where(a => !SubAttachmentTypes.Contains(a.Type) && !a.IsNote && a.Type != AttachmentType.Icon
            && a.Type != AttachmentType.DynamicWallpaperImage && a.Type != AttachmentType.HiddenAttachmentsText).ToList();
        var hasNotes = attachments.Any(a => a.IsNote && a.DataLength > 0);
        var hasExternal = topLevel.Any(a => a.Type is AttachmentType.ExternalFile or AttachmentType.ExternalDirectory or AttachmentType.ExternalUrl);
        var eventCount = tx.Conn.WithPendingChanges(await tx.Conn.Query<CalendarEvent>().Where(e => e.SourceId == thoughtId).ToListAsync(), e => e.SourceId == thoughtId).Count(e => e.IsActive);
        var old = thought.ThoughtIconInfo;

        ThoughtIconInfo info;
        var icon = attachments.FirstOrDefault(a => a.Type == AttachmentType.Icon || a.IsThoughtIcon);
        if (icon != null)
            info = new ThoughtIconInfo(ThoughtIconType.IconAttachment, icon.Location, topLevel.Count, hasNotes, hasExternal, eventCount, old?.DynamicWallpaperPath);
        else if (topLevel.Count == 1)
        {
            var only = topLevel[0];
            info = only.Type == AttachmentType.ExternalUrl
                ? new ThoughtIconInfo(ThoughtIconType.UrlIcon, Utils.GetDomain(only.Location ?? ""), 1, hasNotes, hasExternal, eventCount, old?.DynamicWallpaperPath)
                : new ThoughtIconInfo(ThoughtIconType.FileType, Path.GetExtension(only.Location ?? only.Name ?? ""), 1, hasNotes, hasExternal, eventCount, old?.DynamicWallpaperPath);
        }
        else if (topLevel.Count > 1)
            info = new ThoughtIconInfo(ThoughtIconType.MultiIcon, "", topLevel.Count, hasNotes, hasExternal, eventCount, old?.DynamicWallpaperPath);
        else
            info = new ThoughtIconInfo(ThoughtIconType.NoIcon, "", 0, hasNotes, hasExternal, eventCount, old?.DynamicWallpaperPath);

        if (saveChanges && info.Serialize() != old?.Serialize() && tx.AccessContext.CanWrite)
        {
            await UpdateWithUndoAsync(tx, thought, t => t.ThoughtIconInfo = info, true);
            Evict(tx, thought);
        }
        return GenericResponse<ThoughtIconInfo>.CreateSuccess(info);
    }

    #endregion

    #region Icons and wallpapers

    /// <summary>
    /// Writes the file of a named brain-level attachment (wallpaper, brain icon, settings files), making the
    /// attachment when the brain has none.
    /// </summary>
    public async Task<AttachmentsResponse> WriteBrainFileAsync(BrainTransaction tx, string fileKey, Stream stream)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var attachment = (await tx.Conn.GetAttachmentsAsync(tx.BrainId)).FirstOrDefault(a => a.IsBrainAttachment && a.Location == fileKey);
        if (attachment != null)
        {
            var changed = await ChangeAttachmentFileAsync(tx, attachment, stream);
            return ToAttachmentsResponse(changed, attachment);
        }
        attachment = new Attachment(tx.BrainId, tx.BrainId, Attachment.EntityType.Brain, fileKey, fileKey, 0, DateTime.UtcNow, AttachmentType.InternalFile);
        return await AttachInternalFileAsync(tx, attachment, true, stream, false, "");
    }

    public async Task<BasicResponse> ChangeWallpaperAsync(BrainTransaction tx, Stream fileStream)
    {
        var written = await WriteBrainFileAsync(tx, Attachment.WALLPAPER_FILE_KEY, fileStream);
        if (written.HasErrors())
            return BasicResponse.CreateError(written.Errors);
        return await SetBrainSettingsAsync(tx, null, new Dictionary<BrainSettingKey, string> { [BrainSettingKey.Wallpaper] = Attachment.WALLPAPER_FILE_KEY });
    }

    public async Task<BasicResponse> ChangeBrainIconAsync(BrainTransaction tx, Stream fileStream)
    {
        var written = await WriteBrainFileAsync(tx, Attachment.BRAIN_ICON_FILE_KEY, fileStream);
        return written.IsSuccess() ? BasicResponse.CreateSuccess() : BasicResponse.CreateError(written.Errors);
    }

    /// <summary>
    /// Sets the thought's own icon (Icon.png) from the image stream and points its icon info at it.
    /// </summary>
    public async Task<BasicResponse> ChangeThoughtIconAsync(BrainTransaction tx, Guid thoughtId, Stream fileStream)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        if (await tx.Conn.GetAsync<Thought>(thoughtId) == null)
            return BasicResponse.CreateError("Thought not found");
        var icon = (await tx.Conn.GetAttachmentsAsync(thoughtId)).FirstOrDefault(a => a.Type == AttachmentType.Icon);
        if (icon != null)
        {
            var changed = await ChangeAttachmentFileAsync(tx, icon, fileStream);
            if (changed.HasErrors())
                return changed;
        }
        else
        {
            icon = new Attachment(tx.BrainId, thoughtId, Attachment.EntityType.Thought, "Icon.png", "Icon.png", 0, DateTime.UtcNow, AttachmentType.Icon) { IsIcon = true };
            var added = await AttachInternalFileAsync(tx, icon, true, fileStream, false, "");
            if (added.HasErrors())
                return BasicResponse.CreateError(added.Errors);
        }
        var calculated = await CalculateThoughtIconAsync(tx, thoughtId);
        return calculated.IsSuccess() ? BasicResponse.CreateSuccess() : BasicResponse.CreateError(calculated.Errors);
    }

    /// <summary>
    /// Copies the image into the thought as its dynamic wallpaper ("wallpaper.ext", replacing an
    /// earlier one) and returns the stored location; a null path removes the dynamic wallpaper.
    /// </summary>
    public async Task<StringResponse> SetThoughtDynamicWallpaperAsync(BrainTransaction tx, Guid thoughtId, string? sourceImageFilePath)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<StringResponse>.CreateUnauthorizedError();
        if (sourceImageFilePath != null && !File.Exists(sourceImageFilePath))
            return Response<StringResponse>.CreateError("File not found");
        foreach (var old in (await tx.Conn.GetAttachmentsAsync(thoughtId)).Where(a => a.Type == AttachmentType.DynamicWallpaperImage))
        {
            var removed = await RemoveAttachmentAsync(tx, old.Id, true);
            if (removed.HasErrors())
                return Response<StringResponse>.CreateError(removed.Errors);
        }
        if (sourceImageFilePath == null)
        {
            var cleared = await ChangeThoughtIconInfoAsync(tx, thoughtId, i => i.DynamicWallpaperPath = "");
            return cleared.IsSuccess() ? StringResponse.CreateSuccess("") : Response<StringResponse>.CreateError(cleared.Errors);
        }
        var location = "wallpaper" + Path.GetExtension(sourceImageFilePath).ToLowerInvariant();
        var attachment = new Attachment(tx.BrainId, thoughtId, Attachment.EntityType.Thought, location, location, 0,
            File.GetLastWriteTimeUtc(sourceImageFilePath), AttachmentType.DynamicWallpaperImage);
        var added = await AttachInternalFileAsync(tx, attachment, true, null, false, sourceImageFilePath);
        if (added.HasErrors())
            return Response<StringResponse>.CreateError(added.Errors);
        var changed = await ChangeThoughtIconInfoAsync(tx, thoughtId, i => i.DynamicWallpaperPath = $"{thoughtId}/{location}");
        return changed.IsSuccess() ? StringResponse.CreateSuccess(location) : Response<StringResponse>.CreateError(changed.Errors);
    }

    /// <summary>
    /// Applies a theme: its values go into the brain settings, its wallpaper (when given)
    /// becomes the brain's wallpaper.
    /// </summary>
    public async Task<BasicResponse> SetBrainThemeAsync(BrainTransaction tx, List<BrainSetting> settings, ThemeData theme, Stream? wallPaperFileStream)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var values = new Dictionary<BrainSettingKey, string>();
        if (theme.FontName != null)
            values[BrainSettingKey.Plex_Font_Name] = theme.FontName;
        if (theme.MarkdownNotesStyle != null)
            values[BrainSettingKey.Markdown_Notes_Style] = theme.MarkdownNotesStyle;
        foreach (var (key, color) in theme.ColorDict ?? new Dictionary<BrainSettingKey, int>())
            values[key] = color.ToString(System.Globalization.CultureInfo.InvariantCulture);
        values[BrainSettingKey.WallpaperImageLocation] = ((int)theme.WallpaperAlignment).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (theme.FillOpacity >= 0)
            values[BrainSettingKey.Plex_Fill_Opacity] = theme.FillOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (theme.LinkThickness >= 0)
            values[BrainSettingKey.Plex_Link_Thickness] = theme.LinkThickness.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (theme.LinkOpacity >= 0)
            values[BrainSettingKey.Plex_Link_Opacity] = theme.LinkOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var saved = await SetBrainSettingsAsync(tx, settings, values);
        if (saved.HasErrors() || wallPaperFileStream == null)
            return saved;
        return await ChangeWallpaperAsync(tx, wallPaperFileStream);
    }

    #endregion

    #region Attaching and updating attachments

    /// <summary>
    /// Adds attachments kept in the brain, each from its stream or else from the path given
    /// beside it; with <see cref="AttachmentDisposition.InternalAndRemoveSource"/> the source
    /// file or folder is deleted afterwards.
    /// </summary>
    public async Task<AttachmentsResponse> AttachInternalFilesAsync(BrainTransaction tx, List<(Attachment, AttachmentDisposition, Stream?, string)> attachmentInfoList,
        bool isUserAction)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        if (isUserAction)
            tx.InitUndoRedo("Undo.AddAttachments");
        var added = new List<Attachment>();
        foreach (var (attachment, disposition, stream, sourcePath) in attachmentInfoList)
        {
            var response = await AttachInternalFileAsync(tx, attachment, true, stream, disposition == AttachmentDisposition.InternalAndRemoveSource, sourcePath);
            if (response.HasErrors())
                return response;
            added.Add(attachment);
        }
        foreach (var thoughtId in added.Where(a => a.SourceType == Attachment.EntityType.Thought).Select(a => a.SourceId).Distinct())
            await CalculateThoughtIconAsync(tx, thoughtId);
        return AttachmentsResponse.CreateSuccess(added);
    }

    /// <summary>
    /// A folder kept in the brain: the folder row, then a SubDirectory/SubFile row for each entry
    /// (location relative to the folder, '/'-separated) with its file copied.
    /// </summary>
    private async Task<BasicResponse> AttachDirectoryAsync(BrainTransaction tx, Attachment folder, string sourcePath)
    {
        folder.Type = AttachmentType.InternalDirectory;
        var inserted = await InsertAttachmentAsync(tx, folder);
        if (inserted.HasErrors())
            return inserted;
        blobStore.EnsureContainerExists(tx.AccessContext, folder);
        foreach (var entry in Directory.EnumerateFileSystemEntries(sourcePath, "*", SearchOption.AllDirectories))
        {
            var relative = Path.Combine(folder.Location ?? folder.Name ?? "", Path.GetRelativePath(sourcePath, entry)).Replace('\\', '/');
            var isDir = Directory.Exists(entry);
            var sub = new Attachment(tx.BrainId, folder.SourceId, folder.SourceType, Path.GetFileName(entry), relative, 0,
                isDir ? null : File.GetLastWriteTimeUtc(entry), isDir ? AttachmentType.SubDirectory : AttachmentType.SubFile);
            var errors = isDir ? (await InsertAttachmentAsync(tx, sub)).Errors : (await AttachInternalFileAsync(tx, sub, true, null, false, entry)).Errors;
            if (errors?.Count > 0)
                return BasicResponse.CreateError(errors);
        }
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Stores the attachment as given (inserting it when it has no row yet) with the given times,
    /// and its file from the stream when one is given.
    /// </summary>
    public async Task<AttachmentsResponse> UpdateAttachmentAsync(BrainTransaction tx, Guid sourceId, Attachment.EntityType sourceType, Attachment attachment,
        Stream? stream, DateTime creationDateTimeUtc, DateTime modificationDateTimeUtc, DateTime? fileModificationDateTimeUtc, bool isUserAction)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        if (!isUserAction)
            tx.ClearUndoRedoAction();
        attachment.BrainId = tx.BrainId;
        attachment.SourceId = sourceId;
        attachment.SourceType = sourceType;
        if (stream != null)
        {
            var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, stream, true);
            if (written.HasErrors())
                return Response<AttachmentsResponse>.CreateError(written.Errors);
            attachment.DataLength = written.Length;
        }
        if (fileModificationDateTimeUtc != null)
            attachment.FileModificationDateTime = fileModificationDateTimeUtc.Value;

        var existing = await tx.Conn.GetAsync<Attachment>(attachment.Id);
        if (existing == null)
        {
            attachment.CreationDateTime = creationDateTimeUtc;
            await tx.Conn.InsertAsync(attachment);
            tx.UndoRedoAction?.AddUndoCommand(attachment, UndoRedoCommandType.Delete);
            tx.UndoRedoAction?.AddRedoCommand(attachment, UndoRedoCommandType.Insert);
            await LogModificationAsync(tx, attachment, ModificationLog.ModificationType.Created, null, attachment.Name);
        }
        else
        {
            tx.UndoRedoAction?.AddUndoCommand(existing, UndoRedoCommandType.Update);
            if (!ReferenceEquals(existing, attachment))
                tx.Conn.StopTracking(existing);
            tx.Conn.UpdateSyncable(attachment);
            tx.UndoRedoAction?.AddRedoCommand(attachment, UndoRedoCommandType.Update);
        }
        attachment.CreationDateTime = creationDateTimeUtc;
        attachment.ModificationDateTime = modificationDateTimeUtc;
        Evict(tx, attachment);
        if (sourceType == Attachment.EntityType.Thought)
            await CalculateThoughtIconAsync(tx, sourceId);
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    public async Task<AttachmentsResponse> UpdateAttachmentsAsync(BrainTransaction tx,
        List<(Guid sourceId, Attachment.EntityType sourceType, Attachment attachment, Stream? stream, DateTime creationDateTimeUtc, DateTime modificationDateTimeUtc, DateTime? fileModificationDateTimeUtc)> attachmentsToUpdate,
        bool isUserAction, Action<int> updateProgress)
    {
        var updated = new List<Attachment>();
        for (var i = 0; i < attachmentsToUpdate.Count; i++)
        {
            var a = attachmentsToUpdate[i];
            var response = await UpdateAttachmentAsync(tx, a.sourceId, a.sourceType, a.attachment, a.stream, a.creationDateTimeUtc, a.modificationDateTimeUtc,
                a.fileModificationDateTimeUtc, isUserAction);
            if (response.HasErrors())
                return response;
            updated.Add(a.attachment);
            updateProgress?.Invoke((i + 1) * 100 / attachmentsToUpdate.Count);
        }
        return AttachmentsResponse.CreateSuccess(updated);
    }

    /// <summary>
    /// Removes the attachment (and the hidden text attachment that goes with it). With
    /// <paramref name="updateUndoRedoStack"/> the files go to the trash and the removal can be
    /// undone; otherwise the files are deleted outright.
    /// </summary>
    public async Task<AttachmentsResponse> DeleteAttachmentFromBlobstore(BrainTransaction tx, Attachment attachment, Attachment? hiddenTextAttachment,
        bool updateUndoRedoStack)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var toRemove = hiddenTextAttachment == null ? new[] { attachment } : new[] { attachment, hiddenTextAttachment };
        if (updateUndoRedoStack)
        {
            tx.InitUndoRedo("Undo.RemoveAttachment");
            foreach (var a in toRemove)
            {
                var removed = await RemoveAttachmentAsync(tx, a.Id, true);
                if (removed.HasErrors())
                    return removed;
            }
        }
        else
        {
            tx.ClearUndoRedoAction();
            var deleted = blobStore.DeleteAttachments(tx.AccessContext, toRemove.Where(a => FileAttachmentTypes.Contains(a.Type)).ToHashSet());
            if (deleted.HasErrors())
                return Response<AttachmentsResponse>.CreateError(deleted.Errors);
            foreach (var a in toRemove)
            {
                var row = await tx.Conn.GetAsync<Attachment>(a.Id);
                if (row == null)
                    continue;
                await DeleteWithTombstoneAsync(tx, row);
                tx.Evictor.WithDeletedAttachments(row.Id);
            }
        }
        if (attachment.SourceType == Attachment.EntityType.Thought)
            await CalculateThoughtIconAsync(tx, attachment.SourceId);
        return AttachmentsResponse.CreateSuccess(toRemove.ToList());
    }

    /// <summary>
    /// Brings back an attachment whose file is in the trash and stores its row again.
    /// </summary>
    public async Task<AttachmentsResponse> RestoreAttachmentAsync(BrainTransaction tx, Guid sourceId, Attachment.EntityType sourceType, string filePath,
        Guid attachmentId, AttachmentType attachmentType)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var restored = blobStore.RestoreAttachmentFromTrash(tx.AccessContext, sourceId, sourceType, attachmentId, attachmentType, filePath);
        if (restored.HasErrors() || restored.Item == null)
            return Response<AttachmentsResponse>.CreateError(restored.HasErrors() ? restored.Errors : ["Attachment not found in the trash"]);
        var attachment = restored.Item;
        var existing = await tx.Conn.GetAsync<Attachment>(attachment.Id);
        if (existing == null)
        {
            var inserted = await InsertAttachmentAsync(tx, attachment);
            if (inserted.HasErrors())
                return Response<AttachmentsResponse>.CreateError(inserted.Errors);
        }
        else
        {
            await UpdateWithUndoAsync(tx, existing, e =>
            {
                e.Location = attachment.Location;
                e.Name = attachment.Name;
                e.Type = attachment.Type;
                e.DataLength = attachment.DataLength;
            }, true);
            Evict(tx, existing);
            attachment = existing;
        }
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// Renames a web address attachment and the thought it is on (the title found for the page).
    /// </summary>
    public async Task<AttachmentsResponse> SetAttachmentThoughtNameAsync(BrainTransaction tx, Guid attId, string name)
    {
        var renamed = await SetAttachmentNameAsync(tx, attId, name, true);
        if (renamed.HasErrors())
            return Response<AttachmentsResponse>.CreateError(renamed.Errors);
        var attachment = await tx.Conn.GetAsync<Attachment>(attId);
        if (attachment == null)
            return Response<AttachmentsResponse>.CreateError("Attachment not found");
        if (attachment.SourceType == Attachment.EntityType.Thought)
        {
            var thoughtRenamed = await SetThoughtNameAsync(tx, attachment.SourceId, name);
            if (thoughtRenamed.HasErrors())
                return Response<AttachmentsResponse>.CreateError(thoughtRenamed.Errors);
        }
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// Attaches a file, folder or web address outside the brain (to a new child thought named
    /// after it with <paramref name="createChild"/>). Unless <paramref name="ignoreExisting"/>,
    /// a path already on the source is refused, and a path attached elsewhere in the brain is
    /// reported as a conflict that <see cref="ResolveAttachPathConflictsAsync"/> can go on with.
    /// </summary>
    public async Task<AttachPathResponse> AttachExternalPathAsync(BrainTransaction tx, Attachment.EntityType sourceType, Guid sourceId, string? title,
        string path, BasicAttachmentType basicAttachmentType, bool createChild, UrlUpdateType urlUpdateType, bool ignoreExisting)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachPathResponse>.CreateUnauthorizedError();
        var type = basicAttachmentType switch
        {
            BasicAttachmentType.Url => AttachmentType.ExternalUrl,
            BasicAttachmentType.Directory => AttachmentType.ExternalDirectory,
            _ => AttachmentType.ExternalFile,
        };
        if (!ignoreExisting)
        {
            var same = await tx.Conn.Query<Attachment>().Where(a => a.Type == type && a.Location == path).ToListAsync();
            if (same.Any(a => a.SourceId == sourceId && !createChild))
                return AttachPathResponse.CreateAlreadyExistsOnThoughtError();
            var elsewhere = same.FirstOrDefault();
            if (elsewhere != null)
            {
                // Kept in the cache so ResolveAttachPathConflictsAsync can go on with it.
                var info = new AttachPathInfo(title, path, sourceType, sourceId, basicAttachmentType, urlUpdateType, createChild);
                coreCache.SaveAttachPathInfo(info);
                return AttachPathResponse.CreateAlreadyExistsInBrainError(elsewhere.SourceType, elsewhere.SourceId, info.Id);
            }
        }

        var name = !string.IsNullOrWhiteSpace(title) ? title!
            : type == AttachmentType.ExternalUrl ? Utils.GuessURLTitle(path)
            : Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(name))
            name = path;
        if (createChild && sourceType == Attachment.EntityType.Thought)
        {
            var child = await CreateThoughtAsync(tx, name, LinkRelation.Child, ThoughtKind.Normal, sourceId, null, false, false);
            if (child.HasErrors())
                return Response<AttachPathResponse>.CreateError(child.Errors);
            sourceId = child.Thoughts[0].Id;
        }
        DateTime? fileTime = type == AttachmentType.ExternalFile && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        long length = type == AttachmentType.ExternalFile && File.Exists(path) ? new FileInfo(path).Length : 0;
        var attachment = new Attachment(tx.BrainId, sourceId, sourceType, name, path, length, fileTime, type);
        var added = await AddExternalAttachmentAsync(tx, attachment, urlUpdateType);
        if (added.HasErrors())
            return Response<AttachPathResponse>.CreateError(added.Errors);
        if (sourceType == Attachment.EntityType.Thought)
            await CalculateThoughtIconAsync(tx, sourceId);
        return AttachPathResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// Goes on with an attach-path operation that stopped on a conflict, attaching the path anyway.
    /// </summary>
    public async Task<AttachmentsResponse> ResolveAttachPathConflictsAsync(BrainTransaction tx, Guid operationId)
    {
        var info = coreCache.GetAttachPathInfo(operationId);
        if (info == null)
            return Response<AttachmentsResponse>.CreateError("Unknown attach operation");
        var response = await AttachExternalPathAsync(tx, info.SourceType, info.SourceId, info.Name, info.Path, info.BasicAttachmentType, info.CreateChild,
            info.UrlUpdateType, true);
        if (response.HasErrors())
            return Response<AttachmentsResponse>.CreateError(response.Errors);
        return response.Data?.CreatedAttachment is { } created
            ? AttachmentsResponse.CreateSuccess(created)
            : AttachmentsResponse.CreateSuccess(new List<Attachment>());
    }

    #endregion

    #region Moving attachments in and out of the brain

    /// <summary>
    /// Moves or copies an attachment's file across the brain's edge. A file kept in the brain
    /// goes out to <paramref name="newAttachmentPath"/> (a move turns the attachment into one
    /// pointing there; a copy leaves it as it is); a file outside (at
    /// <paramref name="originalPath"/>) comes in under the name <paramref name="newAttachmentPath"/>
    /// (a move also deletes the original).
    /// </summary>
    public async Task<AttachmentsResponse> MoveAttachmentInOrOutOfBrainAsync(BrainTransaction tx, Guid attachmentId, string originalPath, string newAttachmentPath,
        InOutBrainOperation operation)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var attachment = await tx.Conn.GetAsync<Attachment>(attachmentId);
        if (attachment == null)
            return Response<AttachmentsResponse>.CreateError("Attachment not found");
        tx.InitUndoRedo(operation == InOutBrainOperation.Move ? "Undo.MoveAttachment" : "Undo.CopyAttachment");

        var isInternal = attachment.Type is AttachmentType.InternalFile or AttachmentType.InternalDirectory;
        if (isInternal)
        {
            AsdvIgnoreSetAdd(tx, newAttachmentPath);
            if (operation == InOutBrainOperation.Copy)
            {
                var copied = blobStore.CopyAttachmentToPath(tx.AccessContext, attachment, newAttachmentPath);
                return ToAttachmentsResponse(copied, attachment);
            }
            var moved = await blobStore.MoveAttachmentToPathAsync(tx.AccessContext, attachment, newAttachmentPath);
            if (moved.HasErrors())
                return Response<AttachmentsResponse>.CreateError(moved.Errors);
            tx.UndoRedoAction?.AddUndoCommand(attachment, UndoRedoCommandType.RestoreAttachmentFromPath, newAttachmentPath);
            tx.UndoRedoAction?.AddRedoCommand(attachment, UndoRedoCommandType.MoveAttachmentToPath, newAttachmentPath);
            var isDirectory = attachment.Type == AttachmentType.InternalDirectory;
            foreach (var sub in (await tx.Conn.GetAttachmentsAsync(attachment.SourceId)).Where(a => a.Type is AttachmentType.SubFile or AttachmentType.SubDirectory
                && (a.Location ?? "").StartsWith((attachment.Location ?? "") + "/", StringComparison.Ordinal)))
            {
                await DeleteWithTombstoneAsync(tx, sub);
                tx.Evictor.WithDeletedAttachments(sub.Id);
            }
            var response = await ChangeAttachmentAsync(tx, attachment.Id, a =>
            {
                a.Type = isDirectory ? AttachmentType.ExternalDirectory : AttachmentType.ExternalFile;
                a.Location = newAttachmentPath;
            });
            return response;
        }

        // From outside into the brain.
        var sourcePath = string.IsNullOrEmpty(originalPath) ? attachment.Location ?? "" : originalPath;
        var dirIn = Directory.Exists(sourcePath);
        if (!dirIn && !File.Exists(sourcePath))
            return Response<AttachmentsResponse>.CreateError("File not found");
        AsdvIgnoreSetAdd(tx, sourcePath);
        var name = string.IsNullOrEmpty(newAttachmentPath) ? Path.GetFileName(sourcePath) : Path.GetFileName(newAttachmentPath);
        await UpdateWithUndoAsync(tx, attachment, a =>
        {
            a.Type = dirIn ? AttachmentType.InternalDirectory : AttachmentType.InternalFile;
            a.Name = name;
            a.Location = name;
        }, true);
        if (dirIn)
        {
            blobStore.EnsureContainerExists(tx.AccessContext, attachment);
            foreach (var entry in Directory.EnumerateFileSystemEntries(sourcePath, "*", SearchOption.AllDirectories))
            {
                var relative = Path.Combine(name, Path.GetRelativePath(sourcePath, entry)).Replace('\\', '/');
                var isDir = Directory.Exists(entry);
                var sub = new Attachment(tx.BrainId, attachment.SourceId, attachment.SourceType, Path.GetFileName(entry), relative, 0,
                    isDir ? null : File.GetLastWriteTimeUtc(entry), isDir ? AttachmentType.SubDirectory : AttachmentType.SubFile);
                var errors = isDir ? (await InsertAttachmentAsync(tx, sub)).Errors : (await AttachInternalFileAsync(tx, sub, true, null, false, entry)).Errors;
                if (errors?.Count > 0)
                    return Response<AttachmentsResponse>.CreateError(errors);
            }
        }
        else
        {
            await using var source = File.OpenRead(sourcePath);
            var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, source, true);
            if (written.HasErrors())
                return Response<AttachmentsResponse>.CreateError(written.Errors);
            attachment.DataLength = written.Length;
        }
        Evict(tx, attachment);
        if (operation == InOutBrainOperation.Move)
        {
            try
            {
                if (dirIn)
                    Directory.Delete(sourcePath, true);
                else
                    File.Delete(sourcePath);
            }
            catch (Exception e)
            {
                logger.Warn(LogMessage.Create("Could not remove {0} after moving it into the brain: {1}", sourcePath, e.Message));
            }
        }
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// <see cref="MoveAttachmentInOrOutOfBrainAsync"/> for several attachments: out of the brain
    /// (<paramref name="isCopyOrMoveOutOfBrain"/>) each goes to its original path's folder under
    /// its new name; into the brain each comes from its original path.
    /// </summary>
    public async Task<AttachmentsResponse> MoveAttachmentsInOrOutOfBrainAsync(BrainTransaction tx, List<Guid> attachmentIds, Dictionary<Guid, string> fileOrDirectoryNames,
        Dictionary<Guid, string> fileOrDirectoryOriginalPaths, InOutBrainOperation operation, bool isCopyOrMoveOutOfBrain, Action<int> updateProgress)
    {
        var changed = new List<Attachment>();
        for (var i = 0; i < attachmentIds.Count; i++)
        {
            var id = attachmentIds[i];
            fileOrDirectoryOriginalPaths.TryGetValue(id, out var originalPath);
            fileOrDirectoryNames.TryGetValue(id, out var name);
            string newPath;
            if (isCopyOrMoveOutOfBrain)
            {
                var folder = Path.GetDirectoryName(originalPath ?? "") ?? "";
                newPath = string.IsNullOrEmpty(name) ? originalPath ?? "" : Path.Combine(folder, name);
            }
            else
                newPath = name ?? Path.GetFileName(originalPath ?? "");
            var response = await MoveAttachmentInOrOutOfBrainAsync(tx, id, originalPath ?? "", newPath, operation);
            if (response.HasErrors())
                return response;
            changed.AddRange(response.Data.Attachments);
            updateProgress?.Invoke((i + 1) * 100 / attachmentIds.Count);
        }
        return AttachmentsResponse.CreateSuccess(changed);
    }

    #endregion

    #region Merge and reparent

    /// <summary>
    /// Merges the thoughts into the primary one: their links move over (a link to a thought the
    /// primary already links to is dropped, keeping the link type chosen in
    /// <paramref name="primaryLinkTypeId"/> for that neighbour), their attachments and events
    /// move over, their markdown notes are appended to the primary's, and they are deleted.
    /// The response holds the primary thought first.
    /// </summary>
    public async Task<ThoughtListResponse> MergeSelectedThoughtsAsync(BrainTransaction tx, List<Guid> thoughtIds, Guid primaryThoughtId,
        Dictionary<Guid, Guid> primaryLinkTypeId, Func<Guid, Task<string>> getNoteInMarkdownFunc)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtListResponse>.CreateUnauthorizedError();
        // Guid.Empty: no primary chosen (nothing sets the thoughts apart), the first one stays.
        if (primaryThoughtId == Guid.Empty)
            primaryThoughtId = thoughtIds.FirstOrDefault();
        var primary = await tx.Conn.GetAsync<Thought>(primaryThoughtId);
        if (primary == null)
            return Response<ThoughtListResponse>.CreateError("Thought not found");
        tx.InitUndoRedo("Undo.MergeThoughts");
        var merged = thoughtIds.Where(id => id != primaryThoughtId).Distinct().ToList();
        var mergedSet = merged.ToHashSet();

        var notes = new List<string>();
        var primaryNotes = await getNoteInMarkdownFunc(primaryThoughtId);
        if (!string.IsNullOrWhiteSpace(primaryNotes))
            notes.Add(primaryNotes);

        foreach (var id in merged)
        {
            var thought = await tx.Conn.GetAsync<Thought>(id);
            if (thought == null)
                continue;
            var note = await getNoteInMarkdownFunc(id);
            if (!string.IsNullOrWhiteSpace(note))
                notes.Add(note);

            var primaryLinks = await tx.Conn.GetLinksAsync(primaryThoughtId);
            foreach (var link in await tx.Conn.GetLinksAsync(id))
            {
                var other = link.ThoughtIdA == id ? link.ThoughtIdB : link.ThoughtIdA;
                var duplicate = primaryLinks.FirstOrDefault(l => (l.ThoughtIdA == other || l.ThoughtIdB == other) && l.Meaning == link.Meaning);
                if (other == primaryThoughtId || mergedSet.Contains(other) || duplicate != null)
                {
                    if (duplicate != null && primaryLinkTypeId.TryGetValue(other, out var chosenType) && duplicate.TypeId != chosenType && link.TypeId == chosenType)
                        await UpdateWithUndoAsync(tx, duplicate, l => l.TypeId = chosenType, true);
                    await DeleteWithTombstoneAsync(tx, link);
                    tx.Evictor.WithDeletedLinks(link.Id);
                    continue;
                }
                await UpdateWithUndoAsync(tx, link, l =>
                {
                    if (l.ThoughtIdA == id) l.ThoughtIdA = primaryThoughtId;
                    if (l.ThoughtIdB == id) l.ThoughtIdB = primaryThoughtId;
                    if (primaryLinkTypeId.TryGetValue(other, out var typeId)) l.TypeId = typeId;
                }, true);
                tx.Evictor.WithLinks(link.Id).WithThoughts(other);
            }

            foreach (var attachment in await tx.Conn.GetAttachmentsAsync(id))
            {
                if (attachment.IsNote || attachment.Type is AttachmentType.Icon or AttachmentType.DynamicWallpaperImage)
                {
                    var removed = await RemoveAttachmentAsync(tx, attachment.Id, true);
                    if (removed.HasErrors())
                        return Response<ThoughtListResponse>.CreateError(removed.Errors);
                    continue;
                }
                await blobStore.WriteAttachmentFromSourceAsync(tx.AccessContext, WithSource(attachment, primaryThoughtId), attachment);
                await UpdateWithUndoAsync(tx, attachment, a => a.SourceId = primaryThoughtId, true);
                Evict(tx, attachment);
            }

            foreach (var calendarEvent in await tx.Conn.Query<CalendarEvent>().Where(e => e.SourceId == id).ToListAsync())
            {
                await UpdateWithUndoAsync(tx, calendarEvent, e => e.SourceId = primaryThoughtId, true);
                Evict(tx, calendarEvent);
            }

            foreach (var field in await tx.Conn.Query<FieldInstance>().Where(f => f.SourceId == id).ToListAsync())
            {
                await DeleteWithTombstoneAsync(tx, field);
                Evict(tx, field);
            }

            await DeleteWithTombstoneAsync(tx, thought);
            tx.Evictor.WithDeletedThoughts(id);
        }

        if (notes.Count > 1)
        {
            var saved = await SaveNotesAsync(tx, primaryThoughtId, Attachment.EntityType.Thought, string.Join("\n\n---\n\n", notes), NoteType.MarkdownText, true);
            if (saved.HasErrors())
                return Response<ThoughtListResponse>.CreateError(saved.Errors);
        }
        await CalculateThoughtIconAsync(tx, primaryThoughtId);
        tx.Evictor.WithThoughts(primaryThoughtId);
        return ThoughtListResponse.CreateSuccess(primary);
    }

    /// <summary>
    /// Merges one link into another (both between the same thoughts): the destination takes the
    /// source's name, type and colour where it has none, the source's attachments move over, the
    /// markdown notes of both are joined on the destination, and the source link is deleted.
    /// </summary>
    public async Task<BasicResponse> MergeLinkIntoAsync(BrainTransaction tx, Guid sourceLinkId, Guid destinationLinkId, bool registerUndo,
        Func<Guid, Task<string>> getNoteInMarkdownFunc)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var source = await tx.Conn.GetAsync<Link>(sourceLinkId);
        var destination = await tx.Conn.GetAsync<Link>(destinationLinkId);
        if (source == null || destination == null || sourceLinkId == destinationLinkId)
            return BasicResponse.CreateError("Link not found");
        if (registerUndo)
            tx.InitUndoRedo("Undo.MergeLinks");
        else
            tx.ClearUndoRedoAction();

        var destinationNotes = await getNoteInMarkdownFunc(destinationLinkId);
        var sourceNotes = await getNoteInMarkdownFunc(sourceLinkId);
        await UpdateWithUndoAsync(tx, destination, d =>
        {
            if (string.IsNullOrEmpty(d.Name)) d.Name = source.Name;
            d.TypeId ??= source.TypeId;
            d.ColorInt ??= source.ColorInt;
        }, true);
        Evict(tx, destination);

        foreach (var attachment in await tx.Conn.GetAttachmentsAsync(sourceLinkId))
        {
            if (attachment.IsNote)
            {
                var removed = await RemoveAttachmentAsync(tx, attachment.Id, true);
                if (removed.HasErrors())
                    return BasicResponse.CreateError(removed.Errors);
                continue;
            }
            await blobStore.WriteAttachmentFromSourceAsync(tx.AccessContext, WithSource(attachment, destinationLinkId), attachment);
            await UpdateWithUndoAsync(tx, attachment, a => a.SourceId = destinationLinkId, true);
            Evict(tx, attachment);
        }

        if (!string.IsNullOrWhiteSpace(sourceNotes))
        {
            var joined = string.IsNullOrWhiteSpace(destinationNotes) ? sourceNotes : destinationNotes + "\n\n---\n\n" + sourceNotes;
            var saved = await SaveNotesAsync(tx, destinationLinkId, Attachment.EntityType.Link, joined, NoteType.MarkdownText, registerUndo);
            if (saved.HasErrors())
                return saved;
        }

        await DeleteWithTombstoneAsync(tx, source);
        tx.Evictor.WithDeletedLinks(source.Id).WithThoughts(source.ThoughtIdA, source.ThoughtIdB);
        return BasicResponse.CreateSuccess();
    }

    private static Attachment WithSource(Attachment attachment, Guid sourceId)
    {
        var copy = Attachment.FromAttachment(attachment);
        copy.SourceId = sourceId;
        return copy;
    }

    /// <summary>
    /// Makes the new target related to the thought through the gate (seen from the thought, so
    /// <see cref="LinkRelation.Parent"/> makes it the thought's parent), as the only parent of the
    /// child end: that end's other parent links are removed. Returns the ids of the links made or moved.
    /// </summary>
    public async Task<GenericResponse<List<Guid>>> ReparentThoughtAsync(BrainTransaction tx, Guid sourceThoughtId, Guid newTargetThoughtId, LinkRelation sourceGate)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<GenericResponse<List<Guid>>>.CreateUnauthorizedError();
        if (sourceThoughtId == newTargetThoughtId)
            return GenericResponse<List<Guid>>.CreateError("A thought cannot be its own parent");
        tx.InitUndoRedo("Undo.MoveThought");
        var (child, parent) = sourceGate == LinkRelation.Parent ? (sourceThoughtId, newTargetThoughtId) : (newTargetThoughtId, sourceThoughtId);
        foreach (var link in await tx.Conn.GetLinksAsync(child))
        {
            if (!IsParentLinkOf(link, child))
                continue;
            var other = link.ThoughtIdA == child ? link.ThoughtIdB : link.ThoughtIdA;
            if (other == parent)
                continue;
            await DeleteWithTombstoneAsync(tx, link);
            tx.Evictor.WithDeletedLinks(link.Id).WithThoughts(other);
        }
        return await CreateOrMoveLinksAsync(tx, [sourceThoughtId], newTargetThoughtId, sourceGate);
    }

    #endregion
}
