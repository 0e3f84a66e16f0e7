using System.Text;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;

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
        foreach (var link in await tx.Conn.GetManyAsync<Link>(linkIds))
        {
            await DeleteWithTombstoneAsync(tx, link);
            tx.Evictor.WithLinks(new[] { link.Id });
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
        tx.Evictor.WithDeletedAttachments(attachment.Id);
        return AttachmentsResponse.CreateSuccess(attachment);
    }

    public async Task<BasicResponse> RemoveAttachmentsAsync(BrainTransaction tx, List<Guid> attachmentIds, bool moveFilesToTrash)
    {
        foreach (var id in attachmentIds)
        {
            var result = await RemoveAttachmentAsync(tx, id, moveFilesToTrash);
            if (result.HasErrors())
                return BasicResponse.CreateError(result.Errors);
        }
        return BasicResponse.CreateSuccess();
    }

    private async Task UpdateWithUndoAsync<T>(BrainTransaction tx, T entity, Action<T> change, bool raiseEvents) where T : SyncEntityBase
    {
        tx.UndoRedoAction?.AddUndoCommand(entity, UndoRedoCommandType.Update);
        change(entity);
        tx.Conn.UpdateSyncable(entity, raiseEvents);
        tx.UndoRedoAction?.AddRedoCommand(entity, UndoRedoCommandType.Update);
        await Task.CompletedTask;
    }

    public async Task<BasicResponse> SetAttachmentNameAsync(BrainTransaction tx, Guid attachmentId, string name, bool raiseEvents = true)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var attachment = await tx.Conn.GetAsync<Attachment>(attachmentId);
        if (attachment == null)
            return BasicResponse.CreateError("Attachment not found");
        var oldName = attachment.Name;
        await UpdateWithUndoAsync(tx, attachment, a => a.Name = name, raiseEvents);
        await LogModificationAsync(tx, attachment, ModificationLog.ModificationType.ChangedName, oldName, name);
        tx.Evictor.WithAttachments(new[] { attachment.Id });
        return BasicResponse.CreateSuccess();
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
    /// Adds an attachment kept in the brain: its file is written from the stream (a directory is
    /// just made), then the row is added.
    /// </summary>
    public async Task<BasicResponse> AttachInternalFileAsync(BrainTransaction tx, Attachment attachment, bool raiseEvents, Stream? stream,
        bool isDirectory, string sourcePath)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        if (stream != null)
        {
            var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, stream, true);
            if (written.HasErrors())
                return BasicResponse.CreateError(written.Errors);
            attachment.DataLength = written.Length;
        }
        else if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
        {
            await using var source = File.OpenRead(sourcePath);
            var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, source, true);
            if (written.HasErrors())
                return BasicResponse.CreateError(written.Errors);
            attachment.DataLength = written.Length;
        }
        return await InsertAttachmentAsync(tx, attachment);
    }

    /// <summary>
    /// Adds an attachment that points outside the brain (a file, folder or web address).
    /// </summary>
    public async Task<BasicResponse> AddExternalAttachmentAsync(BrainTransaction tx, Attachment attachment, UrlUpdateType urlUpdateType)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        return await InsertAttachmentAsync(tx, attachment);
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
