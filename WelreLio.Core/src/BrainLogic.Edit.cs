using System.Text;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

/// <summary>
/// Changes made inside a brain transaction: each records how to undo and redo it, marks what
/// must be refreshed, and leaves a tombstone for what it deletes so sync passes the deletion on.
/// </summary>
public partial class BrainLogic
{
    private static readonly AttachmentType[] FileAttachmentTypes =
    [
        AttachmentType.InternalFile, AttachmentType.InternalDirectory, AttachmentType.NotesV9, AttachmentType.NotesAsset, AttachmentType.Icon,
        AttachmentType.SubFile, AttachmentType.SubDirectory, AttachmentType.MarkdownImage, AttachmentType.DynamicWallpaperImage,
        AttachmentType.HiddenAttachmentsText,
    ];

    private static EntityType EntityTypeOf(SyncEntityBase entity) => entity switch
    {
        Thought => EntityType.Thought,
        Link => EntityType.Link,
        Attachment => EntityType.Attachment,
        BrainSetting => EntityType.BrainSetting,
        CalendarEvent => EntityType.CalendarEvent,
        FieldInstance => EntityType.FieldInstance,
        FieldDefinition => EntityType.FieldDefinition,
        _ => EntityType.Unknown,
    };

    /// <summary>
    /// Records what an undo or redo of the entity's change takes out of the clients' caches: the
    /// thought, or the link with the thoughts at its ends.
    /// </summary>
    private static void AddUndoRedoResult(BrainTransaction tx, SyncEntityBase entity, bool insertedOrDeleted = false)
    {
        var result = tx.UndoRedoAction?.Result;
        if (entity is Thought thought)
            result?.AddThoughtUpdateRequest(insertedOrDeleted ? Request.ThoughtUpdateRequest.ForEvictionWithDelete(thought.Id) : Request.ThoughtUpdateRequest.ForEviction(thought.Id));
        else if (entity is Link link && result != null)
        {
            result.AddLinkUpdateRequest(new Request.EntityUpdateRequest(link.Id));
            result.AddThoughtUpdateRequest(Request.ThoughtUpdateRequest.ForEviction(link.ThoughtIdA));
            result.AddThoughtUpdateRequest(Request.ThoughtUpdateRequest.ForEviction(link.ThoughtIdB));
        }
    }

    public async Task LogModificationAsync(BrainTransaction tx, SyncEntityBase entity, ModificationLog.ModificationType modificationType,
        string oldValue, string newValue)
    {
        var log = ModificationLog.CreateNew(tx.BrainId, entity.Id, tx.AccessContext.UserId, EntityTypeOf(entity), modificationType,
            oldValue, newValue, Guid.Empty, EntityType.Unknown, Guid.Empty, EntityType.Unknown);
        await tx.Conn.InsertAsync(log);
    }

    private async Task DeleteWithTombstoneAsync<T>(BrainTransaction tx, T entity) where T : SyncEntityBase
    {
        tx.UndoRedoAction?.AddUndoCommand(entity, UndoRedoCommandType.Insert);
        tx.UndoRedoAction?.AddRedoCommand(entity, UndoRedoCommandType.Delete);
        AddUndoRedoResult(tx, entity, insertedOrDeleted: true);
        tx.Conn.Delete(entity);

        var tombstone = Tombstone.CreateNew(entity);
        var existing = await tx.Conn.GetAsync<Tombstone>(tombstone.Id);
        if (existing == null)
        {
            await tx.Conn.InsertAsync(tombstone);
            tx.UndoRedoAction?.AddUndoCommand(tombstone, UndoRedoCommandType.Delete);
            tx.UndoRedoAction?.AddRedoCommand(tombstone, UndoRedoCommandType.Insert);
        }
        await LogModificationAsync(tx, entity, ModificationLog.ModificationType.Deleted, null, null);
    }

    public async Task<BasicResponse> DeleteLinksAsync(BrainTransaction tx, List<Guid> linkIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        tx.InitUndoRedo("Undo.DeleteLinks");
        foreach (var link in await tx.Conn.GetManyAsync<Link>(linkIds))
        {
            await DeleteWithTombstoneAsync(tx, link);
            tx.Evictor.WithLinks(link.Id).WithThoughts(link.ThoughtIdA, link.ThoughtIdB);
        }
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Links the thought to each of the others with the relation (seen from the thought).
    /// </summary>
    public async Task<LinkListResponse> ThoughtManager_CreateLinkAsync(BrainTransaction tx, Thought thought, List<Thought> otherThoughts, LinkRelation relation)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<LinkListResponse>.CreateUnauthorizedError();
        var links = new List<Link>();
        foreach (var other in otherThoughts)
        {
            var now = DateTime.UtcNow;
            var link = new Link
            {
                Id = Guid.NewGuid(),
                BrainId = tx.BrainId,
                ThoughtIdA = thought.Id,
                ThoughtIdB = other.Id,
                Relation = relation,
                Meaning = LinkMeaning.Normal,
                Kind = LinkKind.Normal,
                CreationDateTime = now,
                ModificationDateTime = now,
            };
            await tx.Conn.InsertAsync(link);
            tx.UndoRedoAction?.AddUndoCommand(link, UndoRedoCommandType.Delete);
            tx.UndoRedoAction?.AddRedoCommand(link, UndoRedoCommandType.Insert);
            await LogModificationAsync(tx, link, ModificationLog.ModificationType.Created, null, null);
            links.Add(link);
        }
        tx.Evictor.WithThoughts(otherThoughts.Select(t => t.Id).Append(thought.Id).ToArray());
        tx.Evictor.WithLinks(links.Select(l => l.Id).ToArray());
        return LinkListResponse.CreateSuccess(links);
    }

    /// <summary>
    /// Removes the attachment; with <paramref name="moveFileToTrash"/> its file (for kinds kept
    /// in the brain) goes to the trash, from where undo brings it back.
    /// </summary>
    public async Task<AttachmentsResponse> RemoveAttachmentAsync(BrainTransaction tx, Guid attachmentId, bool moveFileToTrash)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var attachment = await tx.Conn.GetAsync<Attachment>(attachmentId);
        if (attachment == null)
            return AttachmentsResponse.CreateSuccess(new List<Attachment>());

        if (moveFileToTrash && FileAttachmentTypes.Contains(attachment.Type) && blobStore.AttachmentExists(tx.AccessContext, attachment))
        {
            var trashId = Guid.NewGuid();
            var moved = blobStore.MoveAttachmentToTrash(tx.AccessContext, attachment, trashId);
            if (moved.HasErrors())
                return Response<AttachmentsResponse>.CreateError(moved.Errors);
            tx.UndoRedoAction?.AddUndoCommand(attachment, UndoRedoCommandType.RestoreAttachmentFromTrash, trashId);
            tx.UndoRedoAction?.AddRedoCommand(attachment, UndoRedoCommandType.MoveAttachmentToTrash, trashId);
        }
        await DeleteWithTombstoneAsync(tx, attachment);
        tx.Evictor.WithDeletedAttachments(attachment.Id).WithContentRefresh(attachment.SourceId, false);
        if (attachment.SourceType == Attachment.EntityType.Thought)
            await CalculateThoughtIconAsync(tx, attachment.SourceId);
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// Removes the attachments, their files going to the trash (a user action can be undone).
    /// </summary>
    public async Task<AttachmentsResponse> RemoveAttachmentsAsync(BrainTransaction tx, List<Guid> attachmentIds, bool isUserAction, Action<int>? updateProgress = null)
    {
        if (isUserAction)
            tx.InitUndoRedo("Undo.RemoveAttachments");
        var removed = new List<Attachment>();
        for (var i = 0; i < attachmentIds.Count; i++)
        {
            var result = await RemoveAttachmentAsync(tx, attachmentIds[i], true);
            if (result.HasErrors())
                return result;
            removed.AddRange(result.Data.Attachments);
            updateProgress?.Invoke((i + 1) * 100 / attachmentIds.Count);
        }
        return AttachmentsResponse.CreateSuccess(removed);
    }

    private async Task UpdateWithUndoAsync<T>(BrainTransaction tx, T entity, Action<T> change, bool raiseEvents) where T : SyncEntityBase
    {
        tx.UndoRedoAction?.AddUndoCommand(entity, UndoRedoCommandType.Update);
        change(entity);
        tx.Conn.UpdateSyncable(entity, raiseEvents);
        tx.UndoRedoAction?.AddRedoCommand(entity, UndoRedoCommandType.Update);
        AddUndoRedoResult(tx, entity);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Renames the attachment. A file kept in the brain is renamed with it; when another
    /// attachment of the source already has that file name, it is replaced (moved to the trash)
    /// with <paramref name="replaceExistingAttachment"/>, otherwise the rename is refused.
    /// </summary>
    public async Task<AttachmentsResponse> SetAttachmentNameAsync(BrainTransaction tx, Guid attachmentId, string name, bool replaceExistingAttachment = false,
        bool raiseEvents = true)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var attachment = await tx.Conn.GetAsync<Attachment>(attachmentId);
        if (attachment == null)
            return Response<AttachmentsResponse>.CreateError("Attachment not found");
        var oldName = attachment.Name;
        var newLocation = attachment.Location;
        if (attachment.Type == AttachmentType.InternalFile && !attachment.IsNote && !string.IsNullOrEmpty(attachment.Location) && name != oldName)
        {
            var folder = Path.GetDirectoryName(attachment.Location);
            newLocation = string.IsNullOrEmpty(folder) ? name : folder.Replace('\\', '/') + "/" + name;
            var existing = (await tx.Conn.GetAttachmentsAsync(attachment.SourceId)).FirstOrDefault(a => a.Id != attachment.Id && a.Type == attachment.Type && a.Location == newLocation);
            if (existing != null)
            {
                if (!replaceExistingAttachment)
                    return Response<AttachmentsResponse>.CreateError(AttachmentsResponse.ErrorAttachmentAlreadyExists);
                var removed = await RemoveAttachmentAsync(tx, existing.Id, true);
                if (removed.HasErrors())
                    return removed;
            }
            if (blobStore.AttachmentExists(tx.AccessContext, attachment))
                await blobStore.RenameAttachmentFileAsync(tx.AccessContext, attachment, name);
        }
        await UpdateWithUndoAsync(tx, attachment, a => { a.Name = name; a.Location = newLocation; }, raiseEvents);
        await LogModificationAsync(tx, attachment, ModificationLog.ModificationType.ChangedName, oldName, name);
        // The entity showing the attachment reads its list again.
        tx.Evictor.WithAttachments(new[] { attachment.Id }).WithContentRefresh(attachment.SourceId, false);
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    /// <summary>
    /// Replaces the attachment's file content with the stream.
    /// </summary>
    public async Task<BasicResponse> ChangeAttachmentFileAsync(BrainTransaction tx, Attachment attachment, Stream stream)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, stream, true);
        if (written.HasErrors())
            return BasicResponse.CreateError(written.Errors);
        await UpdateWithUndoAsync(tx, attachment, a => a.DataLength = written.Length, true);
        tx.Evictor.WithAttachments(new[] { attachment.Id });
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Adds an attachment kept in the brain: its file is written from the stream, else copied
    /// from <paramref name="sourcePath"/> (a folder with its content), else the row alone is
    /// added (the file is already in place, or it is a folder). With <paramref name="isMove"/>
    /// the source at <paramref name="sourcePath"/> is deleted afterwards.
    /// </summary>
    public async Task<AttachmentsResponse> AttachInternalFileAsync(BrainTransaction tx, Attachment attachment, bool raiseEvents, Stream? stream,
        bool isMove, string sourcePath)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        BasicResponse inserted;
        if (stream == null && !string.IsNullOrEmpty(sourcePath) && Directory.Exists(sourcePath))
            inserted = await AttachDirectoryAsync(tx, attachment, sourcePath);
        else
        {
            if (stream != null)
            {
                var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, stream, true);
                if (written.HasErrors())
                    return Response<AttachmentsResponse>.CreateError(written.Errors);
                attachment.DataLength = written.Length;
            }
            else if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
            {
                await using var source = File.OpenRead(sourcePath);
                var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, source, true);
                if (written.HasErrors())
                    return Response<AttachmentsResponse>.CreateError(written.Errors);
                attachment.DataLength = written.Length;
            }
            inserted = await InsertAttachmentAsync(tx, attachment);
        }
        if (inserted.HasErrors())
            return Response<AttachmentsResponse>.CreateError(inserted.Errors);
        if (isMove && !string.IsNullOrEmpty(sourcePath))
            RemoveSource(tx, sourcePath);
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    private void RemoveSource(BrainTransaction tx, string sourcePath)
    {
        AsdvIgnoreSetAdd(tx, sourcePath);
        try
        {
            if (Directory.Exists(sourcePath))
                Directory.Delete(sourcePath, true);
            else if (File.Exists(sourcePath))
                File.Delete(sourcePath);
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create("Could not remove attachment source {0}: {1}", sourcePath, e.Message));
        }
    }

    /// <summary>
    /// Adds an attachment that points outside the brain (a file, folder or web address). A web
    /// address is queued for the file downloader, which fetches what <paramref name="urlUpdateType"/>
    /// asks for (favicon, attachment name, thought name).
    /// </summary>
    public async Task<BasicResponse> AddExternalAttachmentAsync(BrainTransaction tx, Attachment attachment, UrlUpdateType urlUpdateType)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var inserted = await InsertAttachmentAsync(tx, attachment);
        if (inserted.IsSuccess() && attachment.Type == AttachmentType.ExternalUrl)
            coreQueue.EnqueueFileDownloader(new UrlInfoUpdateRequest(tx.AccessContext, attachment.Location, attachment.Id, urlUpdateType), false);
        return inserted;
    }

    private async Task<BasicResponse> InsertAttachmentAsync(BrainTransaction tx, Attachment attachment)
    {
        var now = DateTime.UtcNow;
        attachment.BrainId = tx.BrainId;
        attachment.ModificationDateTime = now;
        if (attachment.CreationDateTime == default)
            attachment.CreationDateTime = now;
        await tx.Conn.InsertAsync(attachment);
        tx.UndoRedoAction?.AddUndoCommand(attachment, UndoRedoCommandType.Delete);
        tx.UndoRedoAction?.AddRedoCommand(attachment, UndoRedoCommandType.Insert);
        await LogModificationAsync(tx, attachment, ModificationLog.ModificationType.Created, null, attachment.Name);
        tx.Evictor.WithAttachments(new[] { attachment.Id });
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// A copy of pasted notes that points at the pasted attachments (instead of the originals)
    /// and at the target brain (instead of the source brain).
    /// </summary>
    public Stream UpdateGuidsInsideOfNotes(Stream notes, IEnumerable<Tuple<Attachment, Attachment>> pastedAndOriginalAttachments, Guid oldBrainId,
        Guid newBrainId, NoteType noteType)
    {
        string text;
        using (var reader = new StreamReader(notes, Encoding.UTF8, true, 4096, leaveOpen: true))
            text = reader.ReadToEnd();

        foreach (var (pasted, original) in pastedAndOriginalAttachments)
            if (original != null && pasted.Id != original.Id)
                text = text.Replace(original.Id.ToString(), pasted.Id.ToString(), StringComparison.OrdinalIgnoreCase);
        if (oldBrainId != newBrainId)
        {
            text = text.Replace(oldBrainId.ToString(), newBrainId.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace(oldBrainId.ToShortGuid(), newBrainId.ToShortGuid());
        }
        return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
}
