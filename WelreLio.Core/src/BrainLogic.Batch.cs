using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using Color = WelreLio.Graphics.Color;

namespace WelreLio.Core;

/// <summary>
/// Simple reads and single-property changes. A change loads the entity, records undo/redo around
/// it, marks it for sync and for refresh, and logs it where a log entry kind exists.
/// </summary>
public partial class BrainLogic
{
    private void Evict(BrainTransaction tx, SyncEntityBase entity)
    {
        switch (entity)
        {
            case Thought: tx.Evictor.WithThoughts(entity.Id); break;
            case Link: tx.Evictor.WithLinks(entity.Id); break;
            case Attachment: tx.Evictor.WithAttachments(entity.Id); break;
            case CalendarEvent: tx.Evictor.WithCalendarEvents(entity.Id); break;
            case FieldInstance: tx.Evictor.WithFieldInstances(entity.Id); break;
            case FieldDefinition: tx.Evictor.WithFieldDefinitions(entity.Id); break;
            case BrainSetting: tx.Evictor.WithBrainSettingsRefresh(); break;
        }
    }

    private async Task<T?> ChangeAsync<T>(BrainTransaction tx, Guid id, Action<T> change) where T : SyncEntityBase
    {
        var entity = await tx.Conn.GetAsync<T>(id);
        if (entity == null)
            return null;
        await UpdateWithUndoAsync(tx, entity, change, true);
        Evict(tx, entity);
        return entity;
    }

    /// <summary>
    /// Inserts the entity, or updates it when its row exists; undo restores what was there.
    /// </summary>
    private async Task SaveAsync<T>(BrainTransaction tx, T entity) where T : SyncEntityBase
    {
        var existing = await tx.Conn.GetAsync<T>(entity.Id);
        entity.BrainId = tx.BrainId;
        if (existing == null)
        {
            if (entity.CreationDateTime == default)
                entity.CreationDateTime = DateTime.UtcNow;
            entity.ModificationDateTime = DateTime.UtcNow;
            await tx.Conn.InsertAsync(entity);
            tx.UndoRedoAction?.AddUndoCommand(entity, UndoRedoCommandType.Delete);
            tx.UndoRedoAction?.AddRedoCommand(entity, UndoRedoCommandType.Insert);
        }
        else
        {
            tx.UndoRedoAction?.AddUndoCommand(existing, UndoRedoCommandType.Update);
            tx.Conn.UpdateSyncable(entity);
            tx.UndoRedoAction?.AddRedoCommand(entity, UndoRedoCommandType.Update);
        }
        Evict(tx, entity);
    }

    private async Task<BasicResponse> DeleteByIdAsync<T>(BrainTransaction tx, Guid id) where T : SyncEntityBase
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var entity = await tx.Conn.GetAsync<T>(id);
        if (entity != null)
        {
            await DeleteWithTombstoneAsync(tx, entity);
            Evict(tx, entity);
        }
        return BasicResponse.CreateSuccess();
    }

    private async Task<GenericResponse<T>> ReadAsync<T>(AccessContext accessContext, Func<Data.BrainDataConnection, Task<T>> read, string caller)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<T>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, caller);
        return GenericResponse<T>.CreateSuccess(await read(conn));
    }

    #region Thoughts

    public async Task<ThoughtResponse> SetThoughtNameAsync(BrainTransaction tx, Guid thoughtId, string newName)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        tx.InitUndoRedo("Undo.RenameThought");
        string oldName = null;
        var thought = await ChangeAsync<Thought>(tx, thoughtId, t => { oldName = t.Name; t.Name = newName; });
        if (thought == null)
            return Response<ThoughtResponse>.CreateError("Thought not found");
        await LogModificationAsync(tx, thought, ModificationLog.ModificationType.ChangedName, oldName, newName);
        tx.Evictor.WithThoughtRename();
        return ThoughtResponse.CreateSuccess(thought);
    }

    public async Task<ThoughtResponse> SetThoughtsNamesAsync(BrainTransaction tx, Dictionary<Guid, string> newThoughtNames)
    {
        ThoughtResponse last = Response<ThoughtResponse>.CreateError("No thoughts");
        foreach (var (id, name) in newThoughtNames)
        {
            last = await SetThoughtNameAsync(tx, id, name);
            if (last.HasErrors())
                return last;
        }
        return last;
    }

    public async Task<ThoughtResponse> SetThoughtLabelAsync(BrainTransaction tx, Guid thoughtId, string label)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        string oldLabel = null;
        var thought = await ChangeAsync<Thought>(tx, thoughtId, t => { oldLabel = t.Label; t.Label = label; });
        if (thought == null)
            return Response<ThoughtResponse>.CreateError("Thought not found");
        await LogModificationAsync(tx, thought, ModificationLog.ModificationType.ChangedLabel, oldLabel, label);
        return ThoughtResponse.CreateSuccess(thought);
    }

    public async Task<ThoughtResponse> SetThoughtColorAsync(BrainTransaction tx, Guid thoughtId, Color? color, bool isForegroundColor)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        var thought = await ChangeAsync<Thought>(tx, thoughtId, t =>
        {
            if (isForegroundColor)
                t.ForegroundColorInt = color?.ToArgb();
            else
                t.BackgroundColorInt = color?.ToArgb();
        });
        if (thought == null)
            return Response<ThoughtResponse>.CreateError("Thought not found");
        await LogModificationAsync(tx, thought, isForegroundColor ? ModificationLog.ModificationType.ChangedColor2 : ModificationLog.ModificationType.ChangedColor,
            null, color?.ToArgb().ToString());
        return ThoughtResponse.CreateSuccess(thought);
    }

    public async Task<BasicResponse> PasteThoughtColorsAsync(BrainTransaction tx, List<Guid> thoughtIds, Color? backgroundColor, Color? foregroundColor)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in thoughtIds)
            await ChangeAsync<Thought>(tx, id, t =>
            {
                t.BackgroundColorInt = backgroundColor?.ToArgb();
                t.ForegroundColorInt = foregroundColor?.ToArgb();
            });
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> SetThoughtAcTypeAsync(BrainTransaction tx, List<Guid> thoughtIds, int acType)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in thoughtIds)
            await ChangeAsync<Thought>(tx, id, t => t.ACType = acType);
        return BasicResponse.CreateSuccess();
    }

    public async Task<ThoughtResponse> SetThoughtKindAsync(BrainTransaction tx, Guid thoughtId, ThoughtKind kind)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        var thought = await ChangeAsync<Thought>(tx, thoughtId, t => t.Kind = kind);
        if (thought == null)
            return Response<ThoughtResponse>.CreateError("Thought not found");
        tx.Evictor.WithTypesRefresh().WithTagsRefresh();
        return ThoughtResponse.CreateSuccess(thought);
    }

    /// <summary>
    /// Records when the thought was last activated; this is no content change, so it is not
    /// marked for sync and has no undo.
    /// </summary>
    public async Task<ThoughtResponse> SetThoughtActivatedAsync(BrainTransaction tx, Guid thoughtId, DateTime activated)
    {
        var thought = await tx.Conn.GetAsync<Thought>(thoughtId);
        if (thought == null)
            return Response<ThoughtResponse>.CreateError("Thought not found");
        thought.ActivationDateTime = activated;
        tx.Conn.UpdateSyncable(thought, false, false);
        return ThoughtResponse.CreateSuccess(thought);
    }

    public async Task<BasicResponse> ForgetThoughtsAsync(BrainTransaction tx, List<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in thoughtIds)
            await ChangeAsync<Thought>(tx, id, t => t.ForgottenDateTime = DateTime.UtcNow);
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> RememberThoughtsAsync(BrainTransaction tx, List<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in thoughtIds)
            await ChangeAsync<Thought>(tx, id, t => t.ForgottenDateTime = null);
        return BasicResponse.CreateSuccess();
    }

    public async Task<ThoughtResponse> GetFirstThoughtStartingWithAsync(AccessContext accessContext, string query, bool includeForgottenThoughts,
        bool shouldHidePrivateThoughts)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetFirstThoughtStartingWithAsync));
        var thought = conn.Query<Thought>().Where(t => t.Kind == ThoughtKind.Normal)
            .Where(t => includeForgottenThoughts || t.ForgottenDateTime == null)
            .Where(t => !shouldHidePrivateThoughts || t.ACType != 1)
            .AsEnumerable()
            .Where(t => (t.Name ?? "").StartsWith(query ?? "", StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(t => t.Name.Length).FirstOrDefault();
        return thought == null ? Response<ThoughtResponse>.CreateError("No thought found") : ThoughtResponse.CreateSuccess(thought);
    }

    /// <summary>
    /// Ids of the thought's children, parents and/or jumps, as asked.
    /// </summary>
    public async Task<GenericResponse<HashSet<Guid>>> GetRelatedThoughtIdsAsync(AccessContext accessContext, Guid thoughtId, bool child, bool parent, bool jump)
    {
        var response = await GetThoughtGraphAsync(accessContext, thoughtId, false, true, false, false, null);
        if (!response.IsSuccess())
            return GenericResponse<HashSet<Guid>>.CreateError(response.Errors);
        var graph = response.Data;
        var ids = new HashSet<Guid>();
        if (child) ids.UnionWith(graph.Children.Select(t => t.Id));
        if (parent) ids.UnionWith(graph.Parents.Select(t => t.Id));
        if (jump) ids.UnionWith(graph.Jumps.Select(t => t.Id));
        return GenericResponse<HashSet<Guid>>.CreateSuccess(ids);
    }

    /// <summary>
    /// What kind of attachment source the id is: a thought, a link or the brain itself.
    /// </summary>
    public async Task<GenericResponse<Attachment.EntityType>> GetEntityTypeAsync(AccessContext accessContext, Guid id)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<Attachment.EntityType>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetEntityTypeAsync));
        var type = id == accessContext.BrainId ? Attachment.EntityType.Brain
            : await conn.ExistsAsync<Thought>(id) ? Attachment.EntityType.Thought
            : await conn.ExistsAsync<Link>(id) ? Attachment.EntityType.Link
            : Attachment.EntityType.Unknown;
        return GenericResponse<Attachment.EntityType>.CreateSuccess(type);
    }

    #endregion

    #region Links

    private async Task<LinkResponse> ChangeLinkAsync(BrainTransaction tx, Guid linkId, Action<Link> change)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<LinkResponse>.CreateUnauthorizedError();
        var link = await ChangeAsync(tx, linkId, change);
        return link == null ? Response<LinkResponse>.CreateError("Link not found") : LinkResponse.CreateSuccess(link);
    }

    public Task<LinkResponse> SetLinkNameAsync(BrainTransaction tx, Guid linkId, string? name) => ChangeLinkAsync(tx, linkId, l => l.Name = name);

    public Task<LinkResponse> SetLinkColorAsync(BrainTransaction tx, Guid linkId, Color? color) => ChangeLinkAsync(tx, linkId, l => l.ColorInt = color?.ToArgb());

    public Task<LinkResponse> SetLinkThicknessAsync(BrainTransaction tx, Guid linkId, int thickness) => ChangeLinkAsync(tx, linkId, l => l.Thickness = thickness);

    public Task<LinkResponse> SetLinkDirValAsync(BrainTransaction tx, Guid linkId, int direction) => ChangeLinkAsync(tx, linkId, l => l.Direction = direction);

    public Task<LinkResponse> SetLinkTypeAsync(BrainTransaction tx, Guid linkId, Guid typeId) =>
        ChangeLinkAsync(tx, linkId, l => l.TypeId = typeId == Guid.Empty ? null : typeId);

    public async Task<BasicResponse> PasteLinkPropertiesAsync(BrainTransaction tx, List<Guid> linkIds, int? colorInt, int thickness, int direction)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var id in linkIds)
            await ChangeAsync<Link>(tx, id, l => { l.ColorInt = colorInt; l.Thickness = thickness; l.Direction = direction; });
        return BasicResponse.CreateSuccess();
    }

    public async Task<Dictionary<Guid, List<Link>>> GetLinksForThoughtsBatchAsync(AccessContext accessContext, HashSet<Guid> thoughtIds)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinksForThoughtsBatchAsync));
        var ids = thoughtIds.ToList();
        var links = conn.Query<Link>().Where(l => ids.Contains(l.ThoughtIdA) || ids.Contains(l.ThoughtIdB)).ToList();
        return thoughtIds.ToDictionary(id => id, id => links.Where(l => l.ThoughtIdA == id || l.ThoughtIdB == id).ToList());
    }

    public async Task<LinkListResponse> GetLinksByTypeAsync(AccessContext accessContext, Guid linkTypeId)
    {
        if (!accessContext.CanRead)
            return Response<LinkListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinksByTypeAsync));
        return LinkListResponse.CreateSuccess(conn.Query<Link>().Where(l => l.TypeId == linkTypeId).ToList());
    }

    /// <summary>
    /// The link between the two thoughts in either direction; isReversed when it runs from B to A.
    /// </summary>
    public async Task<(LinkResponse response, bool isReversed)> GetLinkBetweenThoughtsAsync(AccessContext accessContext, Guid thoughtAId, Guid thoughtBId)
    {
        if (!accessContext.CanRead)
            return (Response<LinkResponse>.CreateUnauthorizedError(), false);
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinkBetweenThoughtsAsync));
        var link = await conn.GetLinkBetweenThoughtsAsync(thoughtAId, thoughtBId);
        if (link != null)
            return (LinkResponse.CreateSuccess(link), false);
        link = await conn.GetLinkBetweenThoughtsAsync(thoughtBId, thoughtAId);
        return link != null ? (LinkResponse.CreateSuccess(link), true) : (Response<LinkResponse>.CreateError("Link not found"), false);
    }

    #endregion

    #region Attachments

    private async Task<AttachmentsResponse> ChangeAttachmentAsync(BrainTransaction tx, Guid attachmentId, Action<Attachment> change)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        var attachment = await ChangeAsync(tx, attachmentId, change);
        return attachment == null ? Response<AttachmentsResponse>.CreateError("Attachment not found") : AttachmentsResponse.CreateSuccess(attachment);
    }

    public Task<AttachmentsResponse> SetAttachmentPositionAsync(BrainTransaction tx, Guid attachmentId, double position) =>
        ChangeAttachmentAsync(tx, attachmentId, a => a.Position = position);

    public async Task<BasicResponse> SetAttachmentFileInfoAsync(BrainTransaction tx, Guid attachmentId, DateTime fileModificationTime, long fileLength)
    {
        var response = await ChangeAttachmentAsync(tx, attachmentId, a => { a.FileModificationDateTime = fileModificationTime; a.DataLength = fileLength; });
        return response.IsSuccess() ? BasicResponse.CreateSuccess() : BasicResponse.CreateError(response.Errors);
    }

    public async Task<BasicResponse> SetAttachmentLocationAsync(BrainTransaction tx, Guid attachmentId, AttachmentType newType, string newLocation)
    {
        var response = await ChangeAttachmentAsync(tx, attachmentId, a => { a.Type = newType; a.Location = newLocation; });
        if (response.HasErrors())
            return BasicResponse.CreateError(response.Errors);
        // The entity showing the attachment reads its list again.
        tx.Evictor.WithContentRefresh(response.Data.Attachments[0].SourceId, false);
        return BasicResponse.CreateSuccess();
    }

    private static readonly AttachmentType[] SubAttachmentTypes = [AttachmentType.SubFile, AttachmentType.SubDirectory, AttachmentType.NotesAsset, AttachmentType.MarkdownImage];

    /// <summary>
    /// The source's attachments without those inside folders or notes.
    /// </summary>
    public async Task<AttachmentsResponse> GetTopLevelAttachmentsAsync(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType)
    {
        var response = await GetAllAttachmentsAsync(accessContext, sourceId, sourceType);
        return response.IsSuccess()
            ? AttachmentsResponse.CreateSuccess(response.Data.Attachments.Where(a => !SubAttachmentTypes.Contains(a.Type)).OrderBy(a => a.Position).ToList())
            : response;
    }

    public async Task<Dictionary<Guid, List<Attachment>>> GetTopLevelAttachmentsBatchAsync(AccessContext accessContext, HashSet<Guid> sourceIds)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetTopLevelAttachmentsBatchAsync));
        var ids = sourceIds.ToList();
        var attachments = conn.Query<Attachment>().Where(a => ids.Contains(a.SourceId)).AsEnumerable()
            .Where(a => !SubAttachmentTypes.Contains(a.Type)).ToList();
        return sourceIds.ToDictionary(id => id, id => attachments.Where(a => a.SourceId == id).OrderBy(a => a.Position).ToList());
    }

    public async Task<GenericResponse<double>> GetMinimumAttachmentPositionAsync(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType)
    {
        var response = await GetAllAttachmentsAsync(accessContext, sourceId, sourceType);
        return response.IsSuccess()
            ? GenericResponse<double>.CreateSuccess(response.Data.Attachments.Select(a => a.Position).DefaultIfEmpty(0).Min())
            : GenericResponse<double>.CreateError(response.Errors);
    }

    public async Task<BlobReadResponse> ReadAttachmentFileAsync(AccessContext accessContext, Guid attachmentId)
    {
        if (!accessContext.CanRead)
            return Response<BlobReadResponse>.CreateUnauthorizedError();
        Attachment? attachment;
        await using (var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(ReadAttachmentFileAsync)))
            attachment = await conn.GetAsync<Attachment>(attachmentId);
        return attachment == null ? Response<BlobReadResponse>.CreateError("Attachment not found") : await blobStore.ReadAttachmentAsync(accessContext, attachment);
    }

    public async Task<BlobWriteResponse> WriteAttachmentFileAsync(BrainTransaction tx, Guid attachmentId, Stream fileStream, bool overwrite = false)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BlobWriteResponse>.CreateUnauthorizedError();
        var attachment = await tx.Conn.GetAsync<Attachment>(attachmentId);
        if (attachment == null)
            return Response<BlobWriteResponse>.CreateError("Attachment not found");
        var written = await blobStore.WriteAttachmentAsync(tx.AccessContext, attachment, fileStream, overwrite);
        if (written.IsSuccess())
        {
            await UpdateWithUndoAsync(tx, attachment, a => a.DataLength = written.Length, true);
            Evict(tx, attachment);
        }
        return written;
    }

    private async Task<GenericResponse<int>> CountAttachmentsWhereAsync(AccessContext accessContext, Func<Attachment, bool> filter, string caller)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, caller);
        return GenericResponse<int>.CreateSuccess(conn.Query<Attachment>().AsEnumerable().Count(filter));
    }

    public Task<GenericResponse<int>> CountAttachmentsAsync(AccessContext accessContext) => CountAttachmentsWhereAsync(accessContext, _ => true, nameof(CountAttachmentsAsync));

    public Task<GenericResponse<int>> CountAttachmentsAsync(AccessContext accessContext, AttachmentType type) =>
        CountAttachmentsWhereAsync(accessContext, a => a.Type == type, nameof(CountAttachmentsAsync));

    public Task<GenericResponse<int>> CountAttachmentsAsync(AccessContext accessContext, HashSet<AttachmentType> types) =>
        CountAttachmentsWhereAsync(accessContext, a => types.Contains(a.Type), nameof(CountAttachmentsAsync));

    public Task<GenericResponse<int>> CountInternalFileAttachmentsAsync(AccessContext accessContext) =>
        CountAttachmentsWhereAsync(accessContext, a => a.Type == AttachmentType.InternalFile && !a.IsNote, nameof(CountInternalFileAttachmentsAsync));

    public Task<GenericResponse<int>> CountNotesAttachmentsAsync(AccessContext accessContext) =>
        CountAttachmentsWhereAsync(accessContext, a => a.IsNote, nameof(CountNotesAttachmentsAsync));

    private async Task<GenericResponse<long>> SumAttachmentSizesAsync(AccessContext accessContext, Func<Attachment, bool> filter, string caller)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, caller);
        return GenericResponse<long>.CreateSuccess(conn.Query<Attachment>().AsEnumerable().Where(filter).Sum(a => a.DataLength));
    }

    public Task<GenericResponse<long>> GetInternalFilesSizeAsync(AccessContext accessContext) =>
        SumAttachmentSizesAsync(accessContext, a => FileAttachmentTypes.Contains(a.Type) && a.Type != AttachmentType.Icon, nameof(GetInternalFilesSizeAsync));

    public Task<GenericResponse<long>> GetIconFilesSizeAsync(AccessContext accessContext) =>
        SumAttachmentSizesAsync(accessContext, a => a.Type == AttachmentType.Icon || a.IsIcon, nameof(GetIconFilesSizeAsync));

    #endregion

    #region Counts, fields, users, calendar, logs

    public async Task<GenericResponse<int>> CountForgottenThoughtsAsync(AccessContext accessContext)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(CountForgottenThoughtsAsync));
        return GenericResponse<int>.CreateSuccess((await conn.GetForgottenThoughtsAsync()).Count);
    }

    public async Task<BasicResponse> SaveFieldInstanceAsync(BrainTransaction tx, FieldInstance fieldInstance)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        await SaveAsync(tx, fieldInstance);
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> SaveFieldDefinitionAsync(BrainTransaction tx, FieldDefinition fieldDefinition)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        await SaveAsync(tx, fieldDefinition);
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> SaveBrainUserAsync(BrainTransaction tx, BrainUser user)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        await SaveAsync(tx, user);
        return BasicResponse.CreateSuccess();
    }

    public Task<BasicResponse> DeleteFieldInstanceAsync(BrainTransaction tx, Guid fieldInstanceId) => DeleteByIdAsync<FieldInstance>(tx, fieldInstanceId);

    public Task<BasicResponse> DeleteFieldDefinitionAsync(BrainTransaction tx, Guid fieldDefinitionId) => DeleteByIdAsync<FieldDefinition>(tx, fieldDefinitionId);

    public Task<GenericResponse<FieldInstance>> GetFieldInstanceAsync(AccessContext accessContext, Guid id) =>
        ReadAsync(accessContext, c => c.GetAsync<FieldInstance>(id), nameof(GetFieldInstanceAsync));

    public Task<GenericResponse<FieldInstance>> GetFieldInstanceFromSourceAsync(AccessContext accessContext, Guid sourceId, Guid fieldDefinitionId) =>
        ReadAsync(accessContext, c => c.GetFieldInstanceFromSourceAsync(sourceId, fieldDefinitionId), nameof(GetFieldInstanceFromSourceAsync));

    public Task<GenericResponse<FieldDefinition>> GetFieldDefinitionAsync(AccessContext accessContext, Guid id) =>
        ReadAsync(accessContext, c => c.GetAsync<FieldDefinition>(id), nameof(GetFieldDefinitionAsync));

    public async Task<CalendarEventResponse> GetCalendarEventAsync(AccessContext accessContext, Guid eventId)
    {
        if (!accessContext.CanRead)
            return Response<CalendarEventResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetCalendarEventAsync));
        var calendarEvent = await conn.GetAsync<CalendarEvent>(eventId);
        return calendarEvent == null ? Response<CalendarEventResponse>.CreateError("Event not found") : CalendarEventResponse.CreateSuccess(calendarEvent);
    }

    /// <summary>
    /// The events in the span: single events that overlap it and the occurrences of repeating
    /// ones that fall in it.
    /// </summary>
    public async Task<CalendarEventListResponse> GetCalendarEventsAsync(AccessContext accessContext, DateTime startTime, DateTime endTime)
    {
        if (!accessContext.CanRead)
            return Response<CalendarEventListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetCalendarEventsAsync));
        var events = conn.Query<CalendarEvent>().ToList();
        var result = new List<CalendarEvent>();
        foreach (var e in events)
        {
            if (string.IsNullOrEmpty(e.RecurrenceData))
            {
                if (e.StartDateTime <= endTime && e.EndDateTime >= startTime)
                    result.Add(e);
            }
            else
            {
                result.AddRange(e.GenerateRecurrenceInstances(startTime, endTime));
            }
        }
        return CalendarEventListResponse.CreateSuccess(result);
    }

    public async Task<CalendarEventListResponse> GetCalendarEventsForSourceAsync(AccessContext accessContext, Guid sourceId, bool includeRecurring)
    {
        if (!accessContext.CanRead)
            return Response<CalendarEventListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetCalendarEventsForSourceAsync));
        var events = conn.Query<CalendarEvent>().Where(e => e.SourceId == sourceId).AsEnumerable()
            .Where(e => e.IsActive && (includeRecurring || string.IsNullOrEmpty(e.RecurrenceData))).ToList();
        return CalendarEventListResponse.CreateSuccess(events);
    }

    public async Task<CalendarEventListResponse> GetRecurringCalendarEventsAsync(AccessContext accessContext)
    {
        if (!accessContext.CanRead)
            return Response<CalendarEventListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetRecurringCalendarEventsAsync));
        return CalendarEventListResponse.CreateSuccess(conn.Query<CalendarEvent>().Where(e => e.RecurrenceData != null && e.RecurrenceData != "").ToList());
    }

    /// <summary>
    /// The log of an entity, newest first; with related logs also the entries naming it as an
    /// extra party (e.g. a link's ends).
    /// </summary>
    public async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(AccessContext accessContext, Guid id, int maxLogs, bool includeRelatedLogs)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<List<ModificationLog>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetModificationLogsAsync));
        var logs = conn.Query<ModificationLog>()
            .Where(l => l.SourceId == id || (includeRelatedLogs && (l.ExtraAId == id || l.ExtraBId == id)))
            .OrderByDescending(l => l.ModificationDateTime).Take(maxLogs).ToList();
        return GenericResponse<List<ModificationLog>>.CreateSuccess(logs);
    }

    public async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(AccessContext accessContext, DateTime startTime, DateTime endTime, int maxLogs)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<List<ModificationLog>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetModificationLogsAsync));
        var logs = conn.Query<ModificationLog>().Where(l => l.ModificationDateTime >= startTime && l.ModificationDateTime <= endTime)
            .OrderByDescending(l => l.ModificationDateTime).Take(maxLogs).ToList();
        return GenericResponse<List<ModificationLog>>.CreateSuccess(logs);
    }

    private async Task<HashSet<Guid>> ChangedAfterAsync<T>(AccessContext accessContext, DateTime dateTime, string caller) where T : SyncEntityBase
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, caller);
        return conn.Query<T>().Where(e => e.ModificationDateTime > dateTime || e.SyncUpdateDateTime > dateTime).Select(e => e.Id).ToHashSet();
    }

    public Task<HashSet<Guid>> GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync(AccessContext accessContext, DateTime dateTime) =>
        ChangedAfterAsync<Thought>(accessContext, dateTime, nameof(GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync));

    public Task<HashSet<Guid>> GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync(AccessContext accessContext, DateTime dateTime) =>
        ChangedAfterAsync<Link>(accessContext, dateTime, nameof(GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync));

    public Task<HashSet<Guid>> GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync(AccessContext accessContext, DateTime dateTime) =>
        ChangedAfterAsync<Attachment>(accessContext, dateTime, nameof(GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync));

    public Task<HashSet<Guid>> GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync(AccessContext accessContext, DateTime dateTime) =>
        ChangedAfterAsync<CalendarEvent>(accessContext, dateTime, nameof(GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync));

    public Task<HashSet<Guid>> GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync(AccessContext accessContext, DateTime dateTime) =>
        ChangedAfterAsync<Tombstone>(accessContext, dateTime, nameof(GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync));

    /// <summary>
    /// Runs the action on each entity in id order, starting after <paramref name="lastId"/> (to
    /// continue an earlier pass), until cancelled.
    /// </summary>
    private async Task PerformActionOnAllAsync<T>(AccessContext accessContext, Guid lastId, Func<T, Task> action, CancellationTokenSource cts,
        Func<IQueryable<T>, IQueryable<T>>? filter, string caller) where T : SyncEntityBase
    {
        List<T> entities;
        await using (var conn = brainDataConnectionManager.GetConnection(accessContext, caller))
            entities = (filter?.Invoke(conn.Query<T>()) ?? conn.Query<T>()).ToList();
        foreach (var entity in entities.OrderBy(e => e.Id).Where(e => lastId == Guid.Empty || e.Id.CompareTo(lastId) > 0))
        {
            if (cts?.IsCancellationRequested == true)
                return;
            await action(entity);
        }
    }

    public Task PerformActionOnAllThoughtsAsync(AccessContext accessContext, Guid lastThoughtId, Func<Thought, Task> action, CancellationTokenSource cts) =>
        PerformActionOnAllAsync(accessContext, lastThoughtId, action, cts, null, nameof(PerformActionOnAllThoughtsAsync));

    public Task PerformActionOnAllTagsAsync(AccessContext accessContext, Func<Thought, Task> action, CancellationTokenSource cts) =>
        PerformActionOnAllAsync<Thought>(accessContext, Guid.Empty, action, cts, q => q.Where(t => t.Kind == ThoughtKind.Tag), nameof(PerformActionOnAllTagsAsync));

    public Task PerformActionOnAllLinksAsync(AccessContext accessContext, Guid lastLinkId, Func<Link, Task> action, CancellationTokenSource cts) =>
        PerformActionOnAllAsync(accessContext, lastLinkId, action, cts, null, nameof(PerformActionOnAllLinksAsync));

    public Task PerformActionOnAllAttachmentsAsync(AccessContext accessContext, Guid lastAttachmentId, Func<Attachment, Task> action, CancellationTokenSource cts) =>
        PerformActionOnAllAsync(accessContext, lastAttachmentId, action, cts, null, nameof(PerformActionOnAllAttachmentsAsync));

    public Task PerformActionOnAllEventsAsync(AccessContext accessContext, Guid lastEventId, Func<CalendarEvent, Task> action, CancellationTokenSource cts) =>
        PerformActionOnAllAsync(accessContext, lastEventId, action, cts, null, nameof(PerformActionOnAllEventsAsync));

    #endregion

    #region Brain

    private async Task<BasicResponse> SetBrainSettingAsync(BrainTransaction tx, BrainSettingKey key, string value)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var setting = await tx.Conn.GetAsync<BrainSetting>(BrainSetting.GetId(tx.BrainId, key)) ?? BrainSetting.CreateNew(tx.BrainId, key);
        setting.Value = value;
        await SaveAsync(tx, setting);
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> SetBrainNameAsync(BrainTransaction tx, string name)
    {
        var response = await SetBrainSettingAsync(tx, BrainSettingKey.BrainName, name);
        tx.Evictor.WithTabNameRefresh();
        return response;
    }

    public Task<BasicResponse> SetHomeThoughtAsync(BrainTransaction tx, Guid homeId) => SetBrainSettingAsync(tx, BrainSettingKey.HomeThoughtId, homeId.ToString());

    public async Task<BasicResponse> UpdateBrainThumbnailDateAsync(BrainTransaction tx)
    {
        var setting = await tx.Conn.GetAsync<BrainSetting>(BrainSetting.GetId(tx.BrainId, BrainSettingKey.ThumbnailDate)) ?? BrainSetting.CreateNew(tx.BrainId, BrainSettingKey.ThumbnailDate);
        setting.Value = Utils.GetPersistedDateTimeString(DateTime.UtcNow);
        await SaveAsync(tx, setting);
        return BasicResponse.CreateSuccess();
    }

    #endregion
}
