using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

/// <summary>
/// The reading side of a brain's logic: thoughts, links, attachments, settings, trees and graphs,
/// each read through a short-lived connection for the access context, and the helpers the
/// reports share.
/// </summary>
public partial class BrainLogic
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.BrainLogic");

    /// <summary>
    /// Report filter markers, not real thoughts: "no type" and "no tag".
    /// </summary>
    public static readonly Guid UntypedThoughtId = new("00000000-0000-0000-0000-00000000000a");
    public static readonly Guid UntaggedThoughtId = new("00000000-0000-0000-0000-00000000000b");

    /// <summary>Lower-case extensions (with the dot) of files shown as images.</summary>
    public static readonly HashSet<string> IMAGE_FILE_EXTENSIONS = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp"];

    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly ICoreBlobStore blobStore;
    private readonly ICoreCache coreCache;
    private readonly ICoreQueue coreQueue;

    public BrainLogic(IBrainDataConnectionManager brainDataConnectionManager, ICoreBlobStore blobStore, ICoreCache coreCache, ICoreQueue coreQueue)
    {
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.blobStore = blobStore;
        this.coreCache = coreCache;
        this.coreQueue = coreQueue;
    }

    public async Task<ThoughtResponse> GetThoughtAsync(AccessContext accessContext, Guid thoughtId)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtAsync));
        var thought = await conn.GetAsync<Thought>(thoughtId);
        return thought == null ? Response<ThoughtResponse>.CreateError("Thought not found") : ThoughtResponse.CreateSuccess(thought);
    }

    /// <summary>
    /// The thoughts with these ids; system thoughts only when asked for.
    /// </summary>
    public async Task<ThoughtListResponse> GetThoughtsAsync(AccessContext accessContext, HashSet<Guid> thoughtIds, bool includeForgotten,
        bool includeSystemThoughts = false, CancellationTokenSource? cts = null)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsAsync));
        var thoughts = await conn.GetThoughtsAsync(thoughtIds, includeForgotten, false, cts);
        if (!includeSystemThoughts)
            thoughts.RemoveAll(t => t.Kind == ThoughtKind.System);
        return ThoughtListResponse.CreateSuccess(thoughts);
    }

    /// <summary>
    /// The thoughts with these ids; with <paramref name="loadTags"/> each gets the ids of its tags
    /// (from its tag links).
    /// </summary>
    public async Task<ThoughtListResponse> GetThoughtsAsync(AccessContext accessContext, IEnumerable<Guid> thoughtIds, bool loadTags, bool loadLinkTypes)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsAsync));
        var thoughts = await conn.GetThoughtsAsync(thoughtIds);
        if (loadTags)
        {
            var tagLinks = (await conn.GetLinksByMeaningAsync(LinkMeaning.HasTag)).Select(ThoughtGraphBuilder.TagLinkEnds).ToLookup(e => e.Thought, e => e.Tag);
            foreach (var thought in thoughts)
                thought.TagIds = tagLinks[thought.Id].ToList();
        }
        return ThoughtListResponse.CreateSuccess(thoughts);
    }

    private async Task<ThoughtListResponse> GetThoughtsOfKindAsync(AccessContext accessContext, ThoughtKind kind)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsOfKindAsync));
        return ThoughtListResponse.CreateSuccess(conn.Query<Thought>().Where(t => t.Kind == kind).ToList());
    }

    public Task<ThoughtListResponse> GetTagsAsync(AccessContext accessContext) => GetThoughtsOfKindAsync(accessContext, ThoughtKind.Tag);

    public Task<ThoughtListResponse> GetTypesAsync(AccessContext accessContext) => GetThoughtsOfKindAsync(accessContext, ThoughtKind.Type);

    /// <summary>
    /// The types (or tags) as a tree under an empty root: a type sits under the type it is a
    /// subtype of (its TypeId), a tag under the tag it is a sub-tag of.
    /// </summary>
    public async Task<GenericResponse<KeyedTreeNode<Thought, Guid>>> GetThoughtTreeAsync(AccessContext accessContext, ThoughtKind kind)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<KeyedTreeNode<Thought, Guid>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtTreeAsync));
        var items = conn.Query<Thought>().Where(t => t.Kind == kind).ToList();
        Dictionary<Guid, Guid> parents;
        if (kind == ThoughtKind.Tag)
            // A sub-tag link runs from the parent tag to the sub-tag.
            parents = (await conn.GetLinksByMeaningAsync(LinkMeaning.SubTagOf)).Select(ThoughtGraphBuilder.TagLinkEnds)
                .GroupBy(e => e.Thought).ToDictionary(g => g.Key, g => g.First().Tag);
        else
            parents = items.Where(t => t.TypeId is { } p && p != Guid.Empty).ToDictionary(t => t.Id, t => t.TypeId!.Value);
        return GenericResponse<KeyedTreeNode<Thought, Guid>>.CreateSuccess(BuildTree(items, parents));
    }

    public async Task<GenericResponse<KeyedTreeNode<Link, Guid>>> GetLinkTypeTreeAsync(AccessContext accessContext)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<KeyedTreeNode<Link, Guid>>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinkTypeTreeAsync));
        var items = conn.Query<Link>().Where(l => l.Kind == LinkKind.Type).ToList();
        var parents = items.Where(l => l.TypeId is { } p && p != Guid.Empty).ToDictionary(l => l.Id, l => l.TypeId!.Value);
        return GenericResponse<KeyedTreeNode<Link, Guid>>.CreateSuccess(BuildTree(items, parents));
    }

    /// <summary>
    /// Items whose parent is missing (or would close a loop) go under the root.
    /// </summary>
    private static KeyedTreeNode<T, Guid> BuildTree<T>(List<T> items, Dictionary<Guid, Guid> parentIds) where T : IKeyedItem<Guid>
    {
        var root = new KeyedTreeNode<T, Guid>();
        var nodes = items.ToDictionary(i => i.Key, i => new KeyedTreeNode<T, Guid>(i));
        foreach (var (id, node) in nodes)
        {
            var parent = parentIds.TryGetValue(id, out var parentId) && nodes.TryGetValue(parentId, out var p) && !IsAncestor(node, p, parentIds, nodes) ? p : root;
            parent.AddChild(node);
        }
        return root;

        static bool IsAncestor(KeyedTreeNode<T, Guid> node, KeyedTreeNode<T, Guid> candidate, Dictionary<Guid, Guid> parentIds, Dictionary<Guid, KeyedTreeNode<T, Guid>> nodes)
        {
            var seen = new HashSet<Guid>();
            for (var id = candidate.Key; seen.Add(id); )
            {
                if (EqualityComparer<Guid>.Default.Equals(id, node.Key))
                    return true;
                if (!parentIds.TryGetValue(id, out id) || !nodes.ContainsKey(id))
                    return false;
            }
            return true;
        }
    }

    public async Task<ThoughtGraphResponse> GetThoughtGraphAsync(AccessContext accessContext, Guid thoughtId, bool includeSiblings, bool includeForgottenThoughts,
        bool shouldExcludePrivateThoughts, bool shouldValidateVisibleParentTypes, CancellationTokenSource? cts)
    {
        if (!accessContext.CanRead)
            return Response<ThoughtGraphResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtGraphAsync));
        var graph = await new DataStoreThoughtGraphBuilder(accessContext.BrainId, conn)
            .GetThoughtGraphAsync(thoughtId, true, includeForgottenThoughts, !includeSiblings, false, shouldExcludePrivateThoughts, cts);
        return graph == null ? Response<ThoughtGraphResponse>.CreateError("Thought not found") : ThoughtGraphResponse.CreateSuccess(graph);
    }

    /// <summary>
    /// The graph around a thought as the clipboard and exports need it. Type and tags are always
    /// part of the graph; <paramref name="onlyTagAndTypeLinks"/> keeps only the links to them and
    /// without <paramref name="loadAttachments"/> the attachments are left out.
    /// </summary>
    public async Task<ThoughtGraphResponse> GetThoughtGraphAsync(AccessContext accessContext, Guid thoughtId, bool loadTags, bool loadType,
        bool onlyTagAndTypeLinks, bool loadAttachments)
    {
        var response = await GetThoughtGraphAsync(accessContext, thoughtId, true, true, false, false, null);
        if (!response.IsSuccess())
            return response;
        var graph = response.Data;
        if (!loadTags)
            graph.Tags.Clear();
        if (!loadType)
            graph.Type = null;
        if (onlyTagAndTypeLinks)
        {
            var keep = graph.Tags.Select(t => t.Id).Append(graph.Type?.Id ?? Guid.Empty).ToHashSet();
            graph.Links.RemoveAll(l => !keep.Contains(l.ThoughtIdA) && !keep.Contains(l.ThoughtIdB));
        }
        if (!loadAttachments)
            graph.Attachments.Clear();
        return response;
    }

    public async Task<GenericResponse<HashSet<Guid>>> GetParentThoughtIdsAsync(AccessContext accessContext, Guid thoughtId, bool includeForgottenThoughts)
    {
        var response = await GetThoughtGraphAsync(accessContext, thoughtId, false, includeForgottenThoughts, false, false, null);
        return response.IsSuccess()
            ? GenericResponse<HashSet<Guid>>.CreateSuccess(response.Data.Parents.Select(t => t.Id).ToHashSet())
            : GenericResponse<HashSet<Guid>>.CreateError(response.Errors);
    }

    public async Task<LinkResponse> GetLinkAsync(AccessContext accessContext, Guid linkId)
    {
        if (!accessContext.CanRead)
            return Response<LinkResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinkAsync));
        var link = await conn.GetAsync<Link>(linkId);
        return link == null ? Response<LinkResponse>.CreateError("Link not found") : LinkResponse.CreateSuccess(link);
    }

    public async Task<LinkListResponse> GetLinksAsync(AccessContext accessContext, IEnumerable<Guid> linkIds)
    {
        if (!accessContext.CanRead)
            return Response<LinkListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinksAsync));
        return LinkListResponse.CreateSuccess(await conn.GetManyAsync<Link>(linkIds));
    }

    public async Task<LinkListResponse> GetLinksForThoughtAsync(AccessContext accessContext, Guid thoughtId)
    {
        if (!accessContext.CanRead)
            return Response<LinkListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetLinksForThoughtAsync));
        return LinkListResponse.CreateSuccess(await conn.GetLinksAsync(thoughtId));
    }

    public async Task<GenericResponse<int>> CountThoughtsAsync(AccessContext accessContext)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(CountThoughtsAsync));
        return GenericResponse<int>.CreateSuccess(await conn.CountThoughtsAsync());
    }

    public async Task<GenericResponse<int>> CountLinksAsync(AccessContext accessContext)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(CountLinksAsync));
        return GenericResponse<int>.CreateSuccess(await conn.CountAsync<Link>());
    }

    public async Task<AttachmentsResponse> GetAllAttachmentsAsync(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType)
    {
        if (!accessContext.CanRead)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetAllAttachmentsAsync));
        return AttachmentsResponse.CreateSuccess(conn.Query<Attachment>().Where(a => a.SourceId == sourceId && a.SourceType == sourceType).ToList());
    }

    public async Task<AttachmentsResponse> GetAttachmentsByNameAsync(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType, string name)
    {
        var response = await GetAllAttachmentsAsync(accessContext, sourceId, sourceType);
        return response.IsSuccess()
            ? AttachmentsResponse.CreateSuccess(response.Data.Attachments.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToList())
            : response;
    }

    public async Task<AttachmentsResponse> GetAttachmentAsync(AccessContext accessContext, Guid attachmentId)
    {
        if (!accessContext.CanRead)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetAttachmentAsync));
        var attachment = await conn.GetAsync<Attachment>(attachmentId);
        return attachment == null ? Response<AttachmentsResponse>.CreateError("Attachment not found") : AttachmentsResponse.CreateSuccess(attachment);
    }

    public async Task<AttachmentsResponse> GetAttachmentsByLocationAsync(AccessContext accessContext, AttachmentType type, string location)
    {
        if (!accessContext.CanRead)
            return Response<AttachmentsResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetAttachmentsByLocationAsync));
        return AttachmentsResponse.CreateSuccess(conn.Query<Attachment>().Where(a => a.Type == type && a.Location == location).ToList());
    }

    public async Task<BrainSettingListResponse> GetBrainSettingListAsync(AccessContext accessContext)
    {
        if (!accessContext.CanRead)
            return Response<BrainSettingListResponse>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetBrainSettingListAsync));
        return BrainSettingListResponse.CreateSuccess(await conn.GetAllInBrainAsync<BrainSetting>());
    }

    public async Task<BrainSettingsResponse> GetBrainSettingsAsync(AccessContext accessContext)
    {
        var list = await GetBrainSettingListAsync(accessContext);
        return list.IsSuccess()
            ? BrainSettingsResponse.CreateSuccess(BrainSettings.Build(list.Data, accessContext.BrainId))
            : Response<BrainSettingsResponse>.CreateError(list.Errors);
    }

    public async Task<GenericResponse<BrainUser>> GetBrainUserAsync(AccessContext accessContext, Guid userId)
    {
        if (!accessContext.CanRead)
            return Response<GenericResponse<BrainUser>>.CreateUnauthorizedError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetBrainUserAsync));
        return GenericResponse<BrainUser>.CreateSuccess(conn.Query<BrainUser>().FirstOrDefault(u => u.UserId == userId));
    }

    #region Report helpers

    private async Task<HashSet<Guid>> ThoughtIdsAsync(AccessContext accessContext, Func<IQueryable<Thought>, IQueryable<Thought>> filter, string caller)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, caller);
        return filter(conn.Query<Thought>()).Select(t => t.Id).ToHashSet();
    }

    private Task<HashSet<Guid>> GetUntypedThoughtsAsync(AccessContext accessContext) =>
        ThoughtIdsAsync(accessContext, q => q.Where(t => t.Kind == ThoughtKind.Normal && (t.TypeId == null || t.TypeId == Guid.Empty)), nameof(GetUntypedThoughtsAsync));

    private Task<HashSet<Guid>> GetThoughtsOfTypeAsync(AccessContext accessContext, Guid typeId) =>
        ThoughtIdsAsync(accessContext, q => q.Where(t => t.TypeId == typeId), nameof(GetThoughtsOfTypeAsync));

    /// <summary>
    /// Thoughts at either end of a link of this link type.
    /// </summary>
    private async Task<HashSet<Guid>> GetThoughtsUsingLinkTypeAsync(AccessContext accessContext, Guid linkTypeId)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsUsingLinkTypeAsync));
        return conn.Query<Link>().Where(l => l.TypeId == linkTypeId).AsEnumerable().SelectMany(l => new[] { l.ThoughtIdA, l.ThoughtIdB }).ToHashSet();
    }

    /// <summary>
    /// Thoughts that have every one of <paramref name="tags"/> and none of
    /// <paramref name="excludeTags"/>.
    /// </summary>
    private async Task<HashSet<Guid>> GetThoughtsWithTagsAsync(AccessContext accessContext, List<Guid> tags, List<Guid> excludeTags)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsWithTagsAsync));
        var tagsByThought = (await conn.GetLinksByMeaningAsync(LinkMeaning.HasTag)).Select(ThoughtGraphBuilder.TagLinkEnds).ToLookup(e => e.Thought, e => e.Tag);
        var candidates = tags.Count > 0
            ? tagsByThought.Where(g => tags.All(g.Contains)).Select(g => g.Key)
            : conn.Query<Thought>().Where(t => t.Kind == ThoughtKind.Normal).Select(t => t.Id).ToList();
        return candidates.Where(id => !tagsByThought[id].Any(excludeTags.Contains)).ToHashSet();
    }

    private async Task<HashSet<Guid>> GetThoughtsWithoutTagsAsync(AccessContext accessContext, List<Guid> tagIds)
    {
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsWithoutTagsAsync));
        var tagged = (await conn.GetLinksByMeaningAsync(LinkMeaning.HasTag)).Select(ThoughtGraphBuilder.TagLinkEnds)
            .Where(e => tagIds.Contains(e.Tag)).Select(e => e.Thought).ToHashSet();
        return conn.Query<Thought>().Where(t => t.Kind == ThoughtKind.Normal).Select(t => t.Id).AsEnumerable().Where(id => !tagged.Contains(id)).ToHashSet();
    }

    /// <summary>
    /// Every normal thought except the given ones.
    /// </summary>
    private async Task<HashSet<Guid>> GetThoughtsExcludeAsync(AccessContext accessContext, HashSet<Guid> excludedIds)
    {
        var ids = await ThoughtIdsAsync(accessContext, q => q.Where(t => t.Kind == ThoughtKind.Normal), nameof(GetThoughtsExcludeAsync));
        ids.ExceptWith(excludedIds);
        return ids;
    }

    /// <summary>
    /// Thoughts created, modified or (for events) with an event in the span; the filter option
    /// picks forgotten or not, or only types or tags.
    /// </summary>
    private async Task<HashSet<Guid>> GetThoughtsByTimeAsync(AccessContext accessContext, DateTime startTime, DateTime endTime,
        ReportTimeFilterType timeFilterType, FilterOption filterOption, HashSet<Guid> thoughtsWithEventsInRange)
    {
        if (endTime == DateTime.MinValue)
            endTime = DateTime.MaxValue;
        return await ThoughtIdsAsync(accessContext, q =>
        {
            q = filterOption switch
            {
                FilterOption.OnlyForgotten => q.Where(t => t.ForgottenDateTime != null),
                FilterOption.OnlyNotForgotten => q.Where(t => t.ForgottenDateTime == null && t.Kind == ThoughtKind.Normal),
                FilterOption.Tags => q.Where(t => t.Kind == ThoughtKind.Tag),
                FilterOption.Types => q.Where(t => t.Kind == ThoughtKind.Type),
                _ => q,
            };
            return timeFilterType switch
            {
                ReportTimeFilterType.Created => q.Where(t => t.CreationDateTime >= startTime && t.CreationDateTime <= endTime),
                ReportTimeFilterType.Modified => q.Where(t => t.ModificationDateTime >= startTime && t.ModificationDateTime <= endTime),
                ReportTimeFilterType.Event => q.Where(t => thoughtsWithEventsInRange != null && thoughtsWithEventsInRange.Contains(t.Id)),
                _ => q,
            };
        }, nameof(GetThoughtsByTimeAsync));
    }

    /// <summary>
    /// Applies access and search filters to the report's thoughts, sorts them, keeps the sorted ids
    /// under <paramref name="reportId"/> for the report's later pages (GetThoughtListRange) and
    /// returns the first <paramref name="maxResult"/> ids with the total count.
    /// </summary>
    private async Task<ReportResultResponse> SortFilterCacheAndReturnReportResultAsync(AccessContext accessContext, Guid reportId, int maxResult,
        ReportSortOrder sorting, ReportThoughtAccessType accessType, string searchFilter, HashSet<Guid> thoughtIds)
    {
        if (thoughtIds == null)
            return Response<ReportResultResponse>.CreateError();
        await using var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(SortFilterCacheAndReturnReportResultAsync));
        IEnumerable<Thought> thoughts = await conn.GetThoughtsAsync(thoughtIds);
        thoughts = accessType switch
        {
            ReportThoughtAccessType.Public => thoughts.Where(t => !t.IsPrivate),
            ReportThoughtAccessType.Private => thoughts.Where(t => t.IsPrivate),
            _ => thoughts,
        };
        if (!string.IsNullOrWhiteSpace(searchFilter))
            thoughts = thoughts.Where(t => (t.CleanedUpName ?? "").Contains(searchFilter.Trim(), StringComparison.CurrentCultureIgnoreCase));
        thoughts = sorting == ReportSortOrder.ModificationDate
            ? thoughts.OrderByDescending(t => t.ModificationDateTime)
            : thoughts.OrderBy(t => t.Name, Comparer<string>.Create(Utils.NumberCompareString));
        var list = thoughts.Select(t => t.Id).ToList();
        coreCache.SaveThoughtList(reportId, list);
        return ReportResultResponse.CreateSuccess(maxResult > 0 ? list.Take(maxResult).ToList() : list, list.Count);
    }

    #endregion
}
