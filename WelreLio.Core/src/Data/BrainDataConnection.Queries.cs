using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;

namespace WelreLio.Core.Data;

public sealed partial class BrainDataConnection
{
    public async Task InsertIfMissingAsync<T>(T entity) where T : SyncEntityBase
    {
        if (!await ExistsAsync<T>(entity.Id))
            await ctx.AddAsync(entity);
    }

    /// <summary>
    /// Removes every row of this entity type from the brain's store, at once.
    /// </summary>
    public Task<int> DeleteAllInBrainAsync<T>() where T : SyncEntityBase => ctx.Set<T>().ExecuteDeleteAsync();

    /// <summary>
    /// Rows of this type that belong to any of the brains (for stores that hold several brains).
    /// </summary>
    public Task<List<T>> GetAllForBrainsAsync<T>(IEnumerable<Guid> brainIds) where T : SyncEntityBase
    {
        var ids = brainIds.ToList();
        return ctx.Set<T>().Where(e => ids.Contains(e.BrainId)).ToListAsync();
    }

    /// <summary>
    /// A page of sync point ids in a stable order.
    /// </summary>
    public Task<List<Guid>> GetSyncPointIdsAsync(int start, int count) =>
        ctx.Set<SyncPoint>().OrderBy(s => s.CreationDateTime).ThenBy(s => s.Id).Skip(start).Take(count).Select(s => s.Id).ToListAsync();

    public bool IsDeleted<T>(Guid entityId) where T : SyncEntityBase =>
        ctx.ChangeTracker.Entries<T>().Any(e => e.State == EntityState.Deleted && e.Entity.Id == entityId);

    /// <summary>
    /// All links from the first thought to the second.
    /// </summary>
    public Task<List<Link>> GetLinksBetweenThoughtsAsync(Guid thoughtIdA, Guid thoughtIdB) =>
        ctx.Set<Link>().Where(l => l.ThoughtIdA == thoughtIdA && l.ThoughtIdB == thoughtIdB).ToListAsync();

    public Task<int> CountAllInBrainAsync<T>() where T : SyncEntityBase => ctx.Set<T>().CountAsync();

    public IAsyncEnumerable<T> EnumerateAllInBrainAsync<T>() where T : SyncEntityBase => ctx.Set<T>().AsAsyncEnumerable();

    public Task<int> CountThoughtsAsync() => ctx.Set<Thought>().CountAsync();

    public Task<List<FieldInstance>> GetFieldInstancesForDefinitionAsync(Guid fieldDefinitionId) =>
        ctx.Set<FieldInstance>().Where(f => f.FieldDefinitionId == fieldDefinitionId).ToListAsync();

    public Task<FieldInstance?> GetFieldInstanceFromSourceAsync(Guid sourceId, Guid fieldDefinitionId) =>
        ctx.Set<FieldInstance>().FirstOrDefaultAsync(f => f.SourceId == sourceId && f.FieldDefinitionId == fieldDefinitionId);

    /// <summary>
    /// The links with the thought at either end.
    /// </summary>
    public Task<List<Link>> GetLinksAsync(Guid thoughtId) =>
        ctx.Set<Link>().Where(l => l.ThoughtIdA == thoughtId || l.ThoughtIdB == thoughtId).ToListAsync();

    /// <summary>
    /// The link from the first thought to the second (in that direction), or null.
    /// </summary>
    public Task<Link?> GetLinkBetweenThoughtsAsync(Guid thoughtIdA, Guid thoughtIdB) =>
        ctx.Set<Link>().FirstOrDefaultAsync(l => l.ThoughtIdA == thoughtIdA && l.ThoughtIdB == thoughtIdB);

    public Task<List<Link>> GetLinksByMeaningAsync(LinkMeaning meaning) => ctx.Set<Link>().Where(l => l.Meaning == meaning).ToListAsync();

    /// <summary>
    /// The parent-to-child links that start at one of the thoughts.
    /// </summary>
    public Task<List<Link>> GetChildLinksByParentIdsAsync(HashSet<Guid> parentIds)
    {
        var ids = parentIds.ToList();
        return ctx.Set<Link>().Where(l => l.Relation == LinkRelation.Child && ids.Contains(l.ThoughtIdA)).ToListAsync();
    }

    /// <summary>
    /// The source's attachments as this unit of work leaves them: those added, changed or removed
    /// in it and not yet written count as they will be.
    /// </summary>
    public async Task<List<Attachment>> GetAttachmentsAsync(Guid sourceId)
    {
        var pending = ctx.ChangeTracker.Entries<Attachment>().Where(e => e.Entity.SourceId == sourceId).ToList();
        var stored = await ctx.Set<Attachment>().Where(a => a.SourceId == sourceId).ToListAsync();
        stored.RemoveAll(a => pending.Any(e => e.Entity.Id == a.Id));
        stored.AddRange(pending.Where(e => e.State != EntityState.Deleted).Select(e => e.Entity));
        return stored;
    }

    public Task<Attachment?> GetAttachmentAsync(Guid attachmentId) => GetAsync<Attachment>(attachmentId);

    public Task<Attachment?> GetAttachmentAsync(Guid sourceId, string location) =>
        ctx.Set<Attachment>().FirstOrDefaultAsync(a => a.SourceId == sourceId && a.Location == location);

    /// <summary>The thought's own icon attachment (<see cref="AttachmentType.Icon"/>), or null.</summary>
    public Task<Attachment?> GetIconAttachmentAsync(Guid thoughtId) =>
        ctx.Set<Attachment>().FirstOrDefaultAsync(a => a.SourceId == thoughtId && a.Type == AttachmentType.Icon);

    public Task<List<Attachment>> GetAttachmentsAsync(AttachmentType type, string location) =>
        ctx.Set<Attachment>().Where(a => a.Type == type && a.Location == location).ToListAsync();

    public Task<BrainUser?> GetBrainUserAsync(Guid userId) => ctx.Set<BrainUser>().FirstOrDefaultAsync(u => u.UserId == userId);

    /// <summary>
    /// A thought to open when the home thought can't be: the oldest normal thought that is
    /// neither forgotten nor private, or null.
    /// </summary>
    public Task<Thought?> GetSubstituteHomeThoughtAsync() =>
        ctx.Set<Thought>()
            .Where(t => t.Kind == ThoughtKind.Normal && t.ForgottenDateTime == null && t.ACType != (int)ACType.Private)
            .OrderBy(t => t.CreationDateTime)
            .FirstOrDefaultAsync();

    public Task<List<Attachment>> GetAllAttachmentsAsync() => ctx.Set<Attachment>().ToListAsync();

    public Task<List<Attachment>> GetAllAttachmentsAsync(Guid sourceId) => GetAttachmentsAsync(sourceId);

    /// <summary>
    /// The thoughts with these ids, leaving out forgotten ones unless asked for and private ones
    /// when asked to.
    /// </summary>
    public async Task<List<Thought>> GetThoughtsAsync(IEnumerable<Guid> thoughtIds, bool includeForgotten = true, bool hidePrivate = false,
        CancellationTokenSource? cts = null)
    {
        var ids = thoughtIds.ToList();
        var query = ctx.Set<Thought>().Where(t => ids.Contains(t.Id));
        if (!includeForgotten)
            query = query.Where(t => t.ForgottenDateTime == null);
        if (hidePrivate)
            query = query.Where(t => t.ACType != (int)ACType.Private);
        return await query.ToListAsync(cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// What a sync sends: with no common sync point everything; otherwise what was changed in the
    /// sync window, leaving out what came in from a sync the other side shares unless it was
    /// changed here after it came in, and what went out with such a sync (its SyncSentId, which
    /// the export marks) unless it was changed here after that sync's point.
    /// </summary>
    public IAsyncEnumerable<T> GetEntitiesForDataExchangeAsync<T>(DataExchange.EntityQuery query) where T : SyncEntityBase =>
        ForDataExchange<T>(query).AsAsyncEnumerable();

    public IAsyncEnumerable<T> GetEntitiesForDataExchangeAsync<T>(DataExchange.EntityQuery query, System.Linq.Expressions.Expression<Func<T, bool>> filter)
        where T : SyncEntityBase => ForDataExchange<T>(query).Where(filter).AsAsyncEnumerable();

    public Task<bool> GetAnyEntitiesForDataExchangeAsync<T>(DataExchange.EntityQuery query) where T : SyncEntityBase => ForDataExchange<T>(query).AnyAsync();

    private IQueryable<T> ForDataExchange<T>(DataExchange.EntityQuery query) where T : SyncEntityBase
    {
        if (query.CommonSyncPointId == null)
            return ctx.Set<T>();
        var common = query.AllCommonSyncPointIds.ToList();
        var commonSyncPoints = ctx.Set<SyncPoint>().Where(s => common.Contains(s.Id));
        return ctx.Set<T>()
            .Where(e => e.ModificationDateTime >= query.WindowOpenDateTime && e.ModificationDateTime < query.WindowCloseDateTime)
            .Where(e => e.SyncReceivedId == null || !common.Contains(e.SyncReceivedId.Value) || e.ModificationDateTime > e.SyncUpdateDateTime)
            .Where(e => !commonSyncPoints.Any(s => s.Id == e.SyncSentId && e.ModificationDateTime <= s.NullableSyncPointDateTime));
    }

    /// <summary>
    /// Ids of the entities changed here after the sync started (the new sync point's time).
    /// </summary>
    public Task<List<Guid>> GetEntityIdsModifiedSinceSyncStartAsync<T>(DataExchange.EntityQuery query) where T : SyncEntityBase =>
        ctx.Set<T>().Where(e => e.ModificationDateTime > query.NewSyncPointDateTime).Select(e => e.Id).ToListAsync();

    /// <summary>
    /// Records that the entities went out with this export; returns how many rows changed.
    /// </summary>
    internal Task<int> UpdateSyncSentIdsAsync<T>(DataExchange.ExportRequest exportRequest, IEnumerable<DataExchange.ExportedEntity> entities) where T : SyncEntityBase
    {
        var ids = entities.Select(e => e.EntityId).ToList();
        return ctx.Set<T>().Where(e => ids.Contains(e.Id)).ExecuteUpdateAsync(s => s.SetProperty(e => e.SyncSentId, exportRequest.Id));
    }
}
