using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;

namespace WelreLio.Core;

/// <summary>
/// Changes to the structure of a brain: thoughts, their links, types, tags and pins. A link runs
/// from its parent end (A) to its child end (B); type and tag links run from the type or tag to
/// the thought.
/// </summary>
public partial class BrainLogic
{
    private async Task<Link> CreateLinkAsync(BrainTransaction tx, Guid thoughtIdA, Guid thoughtIdB, LinkRelation relation, LinkMeaning meaning)
    {
        var now = DateTime.UtcNow;
        var link = new Link
        {
            Id = Guid.NewGuid(), BrainId = tx.BrainId, ThoughtIdA = thoughtIdA, ThoughtIdB = thoughtIdB, Relation = relation,
            Meaning = meaning, Kind = LinkKind.Normal, CreationDateTime = now, ModificationDateTime = now,
        };
        await tx.Conn.InsertAsync(link);
        tx.UndoRedoAction?.AddUndoCommand(link, UndoRedoCommandType.Delete);
        tx.UndoRedoAction?.AddRedoCommand(link, UndoRedoCommandType.Insert);
        AddUndoRedoResult(tx, link);
        await LogModificationAsync(tx, link, ModificationLog.ModificationType.Created, null, null);
        tx.Evictor.WithLinks(link.Id).WithThoughts(thoughtIdA, thoughtIdB);
        return link;
    }

    private static bool IsParentLinkOf(Link l, Guid thoughtId) => l.Meaning is LinkMeaning.Normal or LinkMeaning.Undefined
        && (l.ThoughtIdB == thoughtId && l.Relation == LinkRelation.Child || l.ThoughtIdA == thoughtId && l.Relation == LinkRelation.Parent);

    private async Task<List<Guid>> GetParentIdsAsync(BrainTransaction tx, Guid thoughtId) =>
        (await tx.Conn.GetLinksAsync(thoughtId)).Where(l => IsParentLinkOf(l, thoughtId))
            .Select(l => l.ThoughtIdA == thoughtId ? l.ThoughtIdB : l.ThoughtIdA).ToList();

    private async Task<Thought> CreateThoughtRowAsync(BrainTransaction tx, string name, ThoughtKind kind)
    {
        var thought = Thought.CreateNew(name);
        thought.BrainId = tx.BrainId;
        thought.Kind = kind;
        thought.ThoughtIconInfo = new Model.Transient.ThoughtIconInfo(ThoughtIconType.NoIcon, null, 0);
        await tx.Conn.InsertAsync(thought);
        tx.UndoRedoAction?.AddUndoCommand(thought, UndoRedoCommandType.Delete);
        tx.UndoRedoAction?.AddRedoCommand(thought, UndoRedoCommandType.Insert);
        AddUndoRedoResult(tx, thought, insertedOrDeleted: true);
        await LogModificationAsync(tx, thought, ModificationLog.ModificationType.Created, null, name);
        tx.CreatedThoughtIds.Add(thought.Id);
        tx.Evictor.WithThoughts(thought.Id);
        return thought;
    }

    /// <summary>
    /// Creates a thought (or, with <paramref name="processForMultiplesAndLabels"/>, one per
    /// ';'-separated name), linked to the source thought with the relation and of the type when
    /// given.
    /// </summary>
    public async Task<ThoughtListResponse> CreateThoughtAsync(BrainTransaction tx, string name, LinkRelation linkDirection, ThoughtKind thoughtKind,
        Guid? sourceThoughtId, Guid? thoughtTypeId, bool autoCapitalize, bool processForMultiplesAndLabels)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<ThoughtListResponse>.CreateUnauthorizedError();
        var names = processForMultiplesAndLabels ? name.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [name.Trim()];
        tx.InitUndoRedo("Undo.CreateThought");
        var created = new List<Thought>();
        foreach (var n in names.Where(n => n.Length > 0))
        {
            var thought = await CreateThoughtRowAsync(tx, autoCapitalize ? Utils.CapitalizeFirstLetter(n) : n, thoughtKind == ThoughtKind.Undefined ? ThoughtKind.Normal : thoughtKind);
            if (sourceThoughtId is { } source && source != Guid.Empty && linkDirection == LinkRelation.Sibling)
            {
                foreach (var parent in await GetParentIdsAsync(tx, source))
                    await CreateLinkAsync(tx, parent, thought.Id, LinkRelation.Child, LinkMeaning.Normal);
            }
            else if (sourceThoughtId is { } child && child != Guid.Empty && linkDirection == LinkRelation.Parent)
                await CreateLinkAsync(tx, thought.Id, child, LinkRelation.Child, LinkMeaning.Normal);
            else if (sourceThoughtId is { } source2 && source2 != Guid.Empty && linkDirection != LinkRelation.NoValue)
                await CreateLinkAsync(tx, source2, thought.Id, linkDirection, LinkMeaning.Normal);
            if (thoughtTypeId is { } typeId && typeId != Guid.Empty)
                await AssignTypeAsync(tx, thought, typeId);
            created.Add(thought);
        }
        return created.Count == 0 ? Response<ThoughtListResponse>.CreateError("No name given") : ThoughtListResponse.CreateSuccess(created);
    }

    /// <summary>
    /// Deletes the thoughts with their links and attachments (files to the trash).
    /// </summary>
    public async Task<BasicResponse> DeleteThoughtsAsync(Guid clientId, BrainTransaction tx, List<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        tx.InitUndoRedo("Undo.DeleteThoughts");
        foreach (var thought in await tx.Conn.GetManyAsync<Thought>(thoughtIds))
        {
            foreach (var link in await tx.Conn.GetLinksAsync(thought.Id))
            {
                await DeleteWithTombstoneAsync(tx, link);
                tx.Evictor.WithDeletedLinks(link.Id);
            }
            foreach (var attachment in await tx.Conn.GetAttachmentsAsync(thought.Id))
            {
                var removed = await RemoveAttachmentAsync(tx, attachment.Id, true);
                if (removed.HasErrors())
                    return BasicResponse.CreateError(removed.Errors);
            }
            await DeleteWithTombstoneAsync(tx, thought);
            tx.Evictor.WithDeletedThoughts(thought.Id);
        }
        return BasicResponse.CreateSuccess();
    }

    #region Types and tags

    private async Task AssignTypeAsync(BrainTransaction tx, Thought thought, Guid typeId)
    {
        foreach (var link in (await tx.Conn.GetLinksAsync(thought.Id)).Where(l => l.Meaning is LinkMeaning.InstanceOf or LinkMeaning.TypeOf
                     && ThoughtGraphBuilder.TypeLinkEnds(l).Instance == thought.Id))
            await DeleteWithTombstoneAsync(tx, link);
        await UpdateWithUndoAsync(tx, thought, t => t.TypeId = typeId, true);
        await LogModificationAsync(tx, thought, ModificationLog.ModificationType.SetType, null, typeId.ToString());
        await CreateLinkAsync(tx, typeId, thought.Id, LinkRelation.Child, LinkMeaning.InstanceOf);
    }

    private async Task<(Guid Id, bool IsNew)> FindOrCreateByNameAsync(BrainTransaction tx, string name, ThoughtKind kind, bool autoCapitalize)
    {
        var existing = tx.Conn.Query<Thought>().Where(t => t.Kind == kind).AsEnumerable()
            .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
            return (existing.Id, false);
        var created = await CreateThoughtRowAsync(tx, autoCapitalize ? Utils.CapitalizeFirstLetter(name) : name, kind);
        return (created.Id, true);
    }

    public async Task<IdResponse> SetThoughtTypeAsync(BrainTransaction tx, List<Guid> thoughtIds, Guid typeId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<IdResponse>.CreateUnauthorizedError();
        foreach (var thought in await tx.Conn.GetManyAsync<Thought>(thoughtIds))
            await AssignTypeAsync(tx, thought, typeId);
        tx.Evictor.WithTypesRefresh();
        return IdResponse.CreateSuccess(typeId, false);
    }

    public async Task<IdResponse> SetThoughtTypeAsync(BrainTransaction tx, List<Guid> thoughtIds, string typeName, bool autoCapitalize)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<IdResponse>.CreateUnauthorizedError();
        var (typeId, isNew) = await FindOrCreateByNameAsync(tx, typeName, ThoughtKind.Type, autoCapitalize);
        var response = await SetThoughtTypeAsync(tx, thoughtIds, typeId);
        return response.IsSuccess() ? IdResponse.CreateSuccess(typeId, isNew) : response;
    }

    public async Task<BasicResponse> ClearThoughtTypeAsync(BrainTransaction tx, List<Guid> thoughtIds)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var thought in await tx.Conn.GetManyAsync<Thought>(thoughtIds))
        {
            foreach (var link in (await tx.Conn.GetLinksAsync(thought.Id)).Where(l => l.Meaning is LinkMeaning.InstanceOf or LinkMeaning.TypeOf
                         && ThoughtGraphBuilder.TypeLinkEnds(l).Instance == thought.Id))
                await DeleteWithTombstoneAsync(tx, link);
            await UpdateWithUndoAsync(tx, thought, t => t.TypeId = null, true);
            tx.Evictor.WithThoughts(thought.Id);
        }
        return BasicResponse.CreateSuccess();
    }

    public async Task<IdResponse> SetThoughtTagAsync(BrainTransaction tx, List<Guid> thoughtIds, Guid tagId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<IdResponse>.CreateUnauthorizedError();
        foreach (var thoughtId in thoughtIds)
        {
            var tagged = (await tx.Conn.GetLinksAsync(thoughtId))
                .Any(l => l.Meaning == LinkMeaning.HasTag && ThoughtGraphBuilder.TagLinkEnds(l) == (thoughtId, tagId));
            if (!tagged)
                await CreateLinkAsync(tx, tagId, thoughtId, LinkRelation.Child, LinkMeaning.HasTag);
        }
        tx.Evictor.WithTagsRefresh();
        return IdResponse.CreateSuccess(tagId, false);
    }

    public async Task<IdResponse> SetThoughtTagAsync(BrainTransaction tx, List<Guid> thoughtIds, string tagName, bool autoCapitalize)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<IdResponse>.CreateUnauthorizedError();
        var (tagId, isNew) = await FindOrCreateByNameAsync(tx, tagName, ThoughtKind.Tag, autoCapitalize);
        var response = await SetThoughtTagAsync(tx, thoughtIds, tagId);
        return response.IsSuccess() ? IdResponse.CreateSuccess(tagId, isNew) : response;
    }

    public async Task<BasicResponse> RemoveThoughtTagAsync(BrainTransaction tx, List<Guid> thoughtIds, Guid tagId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var thoughtId in thoughtIds)
            foreach (var link in (await tx.Conn.GetLinksAsync(thoughtId))
                         .Where(l => l.Meaning == LinkMeaning.HasTag && ThoughtGraphBuilder.TagLinkEnds(l) == (thoughtId, tagId)))
            {
                await DeleteWithTombstoneAsync(tx, link);
                tx.Evictor.WithDeletedLinks(link.Id).WithThoughts(thoughtId);
            }
        tx.Evictor.WithTagsRefresh();
        return BasicResponse.CreateSuccess();
    }

    public async Task<LinkResponse> CreateLinkTypeAsync(BrainTransaction tx, string typeName)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<LinkResponse>.CreateUnauthorizedError();
        var now = DateTime.UtcNow;
        var linkType = new Link
        {
            Id = Guid.NewGuid(), BrainId = tx.BrainId, Name = typeName, Kind = LinkKind.Type, Meaning = LinkMeaning.Normal,
            Relation = LinkRelation.NoValue, CreationDateTime = now, ModificationDateTime = now,
        };
        await tx.Conn.InsertAsync(linkType);
        tx.UndoRedoAction?.AddUndoCommand(linkType, UndoRedoCommandType.Delete);
        tx.UndoRedoAction?.AddRedoCommand(linkType, UndoRedoCommandType.Insert);
        tx.Evictor.WithLinks(linkType.Id).WithTypesRefresh();
        return LinkResponse.CreateSuccess(linkType);
    }

    /// <summary>
    /// Deletes the link type; links of this type lose it.
    /// </summary>
    public async Task<BasicResponse> DeleteLinkTypeAsync(BrainTransaction tx, Guid linkTypeId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var link in tx.Conn.Query<Link>().Where(l => l.TypeId == linkTypeId).ToList())
        {
            await UpdateWithUndoAsync(tx, link, l => l.TypeId = null, true);
            tx.Evictor.WithLinks(link.Id);
        }
        return await DeleteByIdAsync<Link>(tx, linkTypeId);
    }

    #endregion

    #region Links and pins

    /// <summary>
    /// Makes the target related to each source thought by the relation (seen from the source, so
    /// Child makes the target a child of each source): an existing link between them is turned
    /// that way, otherwise a link is made.
    /// </summary>
    public async Task<GenericResponse<List<Guid>>> CreateOrMoveLinksAsync(BrainTransaction tx, List<Guid> sourceThoughts, Guid targetThought, LinkRelation relation)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<GenericResponse<List<Guid>>>.CreateUnauthorizedError();
        tx.InitUndoRedo("Undo.CreateLinks");
        var ids = new List<Guid>();
        // A sibling is a child of the source thought's parents.
        if (relation == LinkRelation.Sibling)
        {
            var parents = new List<Guid>();
            foreach (var source in sourceThoughts)
                parents.AddRange(await GetParentIdsAsync(tx, source));
            (sourceThoughts, relation) = (parents, LinkRelation.Child);
        }
        foreach (var source in sourceThoughts.Where(s => s != targetThought))
        {
            // A parent is linked from its own end, as the parent of the source.
            var (a, b, linkRelation) = relation == LinkRelation.Parent ? (targetThought, source, LinkRelation.Child) : (source, targetThought, relation);
            var existing = (await tx.Conn.GetLinkBetweenThoughtsAsync(targetThought, source)) ?? await tx.Conn.GetLinkBetweenThoughtsAsync(source, targetThought);
            if (existing != null && (existing.Meaning is LinkMeaning.Normal or LinkMeaning.Undefined))
            {
                await UpdateWithUndoAsync(tx, existing, l => { l.ThoughtIdA = a; l.ThoughtIdB = b; l.Relation = linkRelation; }, true);
                tx.Evictor.WithLinks(existing.Id).WithThoughts(targetThought, source);
                ids.Add(existing.Id);
            }
            else
            {
                ids.Add((await CreateLinkAsync(tx, a, b, linkRelation, LinkMeaning.Normal)).Id);
            }
        }
        return GenericResponse<List<Guid>>.CreateSuccess(ids);
    }

    public async Task<LinkResponse> MoveLinkAsync(BrainTransaction tx, Guid linkId, Guid thoughtA, Guid thoughtB, LinkRelation relation)
    {
        var response = await ChangeLinkAsync(tx, linkId, l => { l.ThoughtIdA = thoughtA; l.ThoughtIdB = thoughtB; l.Relation = relation; });
        if (response.IsSuccess())
            tx.Evictor.WithThoughts(thoughtA, thoughtB);
        return response;
    }

    /// <summary>
    /// The link's order position as seen from the active thought's end.
    /// </summary>
    public Task<LinkResponse> SetLinkPositionAsync(BrainTransaction tx, Guid linkId, Guid activeThoughtId, double position) =>
        ChangeLinkAsync(tx, linkId, l =>
        {
            if (l.ThoughtIdA == activeThoughtId)
                l.PositionAToB = position;
            else
                l.PositionBToA = position;
        });

    public async Task<LinkListResponse> SetLinkPositionsAsync(BrainTransaction tx, Guid activeThoughtId, List<(Guid linkId, double position)> linkPositions)
    {
        var links = new List<Link>();
        foreach (var (linkId, position) in linkPositions)
        {
            var response = await SetLinkPositionAsync(tx, linkId, activeThoughtId, position);
            if (response.HasErrors())
                return LinkListResponse.CreateError(response.Errors);
            links.Add(response.Link);
        }
        return LinkListResponse.CreateSuccess(links);
    }

    public async Task<BasicResponse> ClearLinkPositionsAsync(BrainTransaction tx, Guid activeThoughtId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var link in await tx.Conn.GetLinksAsync(activeThoughtId))
            await SetLinkPositionAsync(tx, link.Id, activeThoughtId, 0);
        return BasicResponse.CreateSuccess();
    }

    private async Task<List<Link>> GetPinLinksAsync(Data.BrainDataConnection conn, Guid brainId)
    {
        var pinThoughtId = CoreUtilities.GetPinThoughtId(brainId);
        return (await conn.GetLinksAsync(pinThoughtId)).Where(l => l.ThoughtIdA == pinThoughtId).OrderBy(l => l.PositionAToB).ToList();
    }

    /// <summary>
    /// The pinned thoughts in order: the children of the brain's pin thought.
    /// </summary>
    public async Task<GenericResponse<List<Guid>>> GetPinIdsAsync(AccessContext accessContext)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<List<Guid>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetPinIdsAsync));
        return GenericResponse<List<Guid>>.CreateSuccess((await GetPinLinksAsync(conn, accessContext.BrainId)).Select(l => l.ThoughtIdB).ToList());
    }

    public async Task<IdResponse> CreatePinAsync(BrainTransaction tx, Guid thoughtId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<IdResponse>.CreateUnauthorizedError();
        var pinThoughtId = CoreUtilities.GetPinThoughtId(tx.BrainId);
        if (await tx.Conn.GetAsync<Thought>(pinThoughtId) == null)
            await tx.Conn.InsertAsync(CoreUtilities.CreatePinThought(tx.BrainId));
        var pins = await GetPinLinksAsync(tx.Conn, tx.BrainId);
        var existing = pins.FirstOrDefault(l => l.ThoughtIdB == thoughtId);
        if (existing != null)
            return IdResponse.CreateSuccess(existing.Id, false);
        var link = await CreateLinkAsync(tx, pinThoughtId, thoughtId, LinkRelation.Child, LinkMeaning.System);
        link.PositionAToB = pins.Count == 0 ? 0 : pins.Max(l => l.PositionAToB) + 1;
        tx.Evictor.WithPinsRefresh();
        return IdResponse.CreateSuccess(link.Id, true);
    }

    public async Task<BasicResponse> RemovePinAsync(BrainTransaction tx, Guid thoughtId)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        foreach (var link in (await GetPinLinksAsync(tx.Conn, tx.BrainId)).Where(l => l.ThoughtIdB == thoughtId))
            await DeleteWithTombstoneAsync(tx, link);
        tx.Evictor.WithPinsRefresh();
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Moves the pin to the index and numbers all pins 0, 1, 2, ... in their new order.
    /// </summary>
    public async Task<BasicResponse> SetPinToIndexAsync(BrainTransaction tx, Guid thoughtId, int targetIndex)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var pins = await GetPinLinksAsync(tx.Conn, tx.BrainId);
        var pin = pins.FirstOrDefault(l => l.ThoughtIdB == thoughtId);
        if (pin == null)
            return BasicResponse.CreateError("Thought is not pinned");
        pins.Remove(pin);
        pins.Insert(Math.Clamp(targetIndex, 0, pins.Count), pin);
        return await NumberPinsAsync(tx, pins);
    }

    public async Task<BasicResponse> MigratePinPositionsAsync(BrainTransaction tx)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        return await NumberPinsAsync(tx, await GetPinLinksAsync(tx.Conn, tx.BrainId));
    }

    private async Task<BasicResponse> NumberPinsAsync(BrainTransaction tx, List<Link> pins)
    {
        for (int i = 0; i < pins.Count; i++)
            if (pins[i].PositionAToB != i)
            {
                var position = i;
                await UpdateWithUndoAsync(tx, pins[i], l => l.PositionAToB = position, true);
            }
        tx.Evictor.WithPinsRefresh();
        return BasicResponse.CreateSuccess();
    }

    #endregion

    #region Brain, sync points, calendar

    /// <summary>
    /// A new brain: its name, a home thought of that name, and the pin thought.
    /// </summary>
    public async Task<BasicResponse> InitializeNewBrainAsync(BrainTransaction tx, string name)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<BasicResponse>.CreateUnauthorizedError();
        var home = await CreateThoughtRowAsync(tx, name, ThoughtKind.Normal);
        await SetBrainNameAsync(tx, name);
        await SetHomeThoughtAsync(tx, home.Id);
        if (await tx.Conn.GetAsync<Thought>(CoreUtilities.GetPinThoughtId(tx.BrainId)) == null)
            await tx.Conn.InsertAsync(CoreUtilities.CreatePinThought(tx.BrainId));
        tx.ClearUndoRedoAction();
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// A brain that has never synced gets its first sync point (at the start of time), from which
    /// the first sync sends everything.
    /// </summary>
    public async Task<BasicResponse> CreateSyncPointIfNeededAsync(BrainTransaction tx)
    {
        if (await tx.Conn.CountAsync<SyncPoint>() == 0)
            await tx.Conn.InsertAsync(SyncPoint.CreateNew(GuidUtility.Create(tx.BrainId, "InitialSyncPoint"), tx.BrainId, Utils.UNIX_EPOCH));
        return BasicResponse.CreateSuccess();
    }

    public async Task<CalendarEventResponse> CreateCalendarEventAsync(BrainTransaction tx, CalendarEvent calendarEvent)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<CalendarEventResponse>.CreateUnauthorizedError();
        if (calendarEvent.Id == Guid.Empty)
            calendarEvent.Id = Guid.NewGuid();
        await SaveAsync(tx, calendarEvent);
        if (calendarEvent.SourceId is { } sourceId)
        {
            tx.Evictor.WithThoughts(sourceId);
            // The thought's event count tells its content area to list its events.
            await CalculateThoughtIconAsync(tx, sourceId);
        }
        return CalendarEventResponse.CreateSuccess(calendarEvent);
    }

    public async Task<GenericResponse<int>> DeleteCalendarEventsAsync(Guid clientId, BrainTransaction tx, List<CalendarEvent> calendarEvents, Action<int> updateProgress)
    {
        if (!tx.AccessContext.CanWrite)
            return Response<GenericResponse<int>>.CreateUnauthorizedError();
        int count = 0;
        foreach (var calendarEvent in calendarEvents)
        {
            var stored = await tx.Conn.GetAsync<CalendarEvent>(calendarEvent.Id);
            if (stored == null)
                continue;
            await DeleteWithTombstoneAsync(tx, stored);
            tx.Evictor.WithDeletedCalendarEvents(stored.Id);
            if (stored.SourceId is { } sourceId)
                await CalculateThoughtIconAsync(tx, sourceId);
            updateProgress?.Invoke(++count * 100 / calendarEvents.Count);
        }
        return GenericResponse<int>.CreateSuccess(count);
    }

    public async Task<GenericResponse<List<Guid>>> GetRecurringInstancesForCalendarEventAsync(AccessContext accessContext, Guid calendarEventId)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<List<Guid>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetRecurringInstancesForCalendarEventAsync));
        return GenericResponse<List<Guid>>.CreateSuccess(conn.Query<CalendarEvent>().Where(e => e.RecurringEventId == calendarEventId).Select(e => e.Id).ToList());
    }

    #endregion
}
