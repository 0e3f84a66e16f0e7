using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;

namespace WelreLio.Core;

/// <summary>
/// Builds the <see cref="ThoughtGraph"/> around a thought: its parents, children and jumps (from
/// the links, seen from the thought), its siblings (the other children of its parents), its type
/// and tags, and optionally the links among them and the thought's attachments. Where the
/// thoughts and links come from is up to the subclass (the database, or a cache).
/// </summary>
public abstract class ThoughtGraphBuilder
{
    /// <summary>
    /// The brain's system field that marks a type as not shown among a thought's parents.
    /// </summary>
    protected readonly Guid thoughtTypeIsHiddenFieldDefinitionId;

    protected ThoughtGraphBuilder(Guid brainId)
    {
        BrainId = brainId;
        thoughtTypeIsHiddenFieldDefinitionId = SystemFieldHelper.GetSystemFieldDefinitionId(brainId, SystemFieldHelper.SystemFieldEnum.ThoughtTypeIsHidden);
    }

    public Guid BrainId { get; }

    /// <summary>
    /// The ends of a tag link: the tag is the parent end (A, unless the relation is Parent).
    /// </summary>
    public static (Guid Thought, Guid Tag) TagLinkEnds(Link link) =>
        link.Relation == LinkRelation.Parent ? (link.ThoughtIdA, link.ThoughtIdB) : (link.ThoughtIdB, link.ThoughtIdA);

    /// <summary>
    /// The ends of a type link: the type is the parent end (A, unless the relation is Parent).
    /// </summary>
    public static (Guid Instance, Guid Type) TypeLinkEnds(Link link) =>
        link.Relation == LinkRelation.Parent ? (link.ThoughtIdA, link.ThoughtIdB) : (link.ThoughtIdB, link.ThoughtIdA);

    protected abstract Task<List<Link>> GetChildLinksByParentIdsAsync(HashSet<Guid> parentIds, bool canBePartial);
    protected abstract bool IsThoughtAvailable(Guid thoughtId, bool includeSiblings);
    protected abstract Task<List<Thought>> GetThoughtsAsync(HashSet<Guid> thoughtIds, CancellationTokenSource? cts = null);
    protected abstract Task<List<Link>> GetLinksByThoughtIdAsync(Guid thoughtId, bool canBePartial);
    protected abstract Task<List<Attachment>> GetAttachmentsByThoughtIdAsync(Guid thoughtId, bool canBePartial);
    protected abstract Task<bool> IsTypeHiddenAsParentAsync(Guid typeId);

    /// <summary>
    /// Null when the thought is not there. A half-baked graph (a quick first answer) has no
    /// siblings; while scrolling at most <see cref="ThoughtGraph.DefaultMaxRelatedThoughts"/>
    /// thoughts are taken per zone.
    /// </summary>
    public async Task<ThoughtGraph?> GetThoughtGraphAsync(Guid thoughtId, bool includeLinks, bool includeForgottenThoughts, bool halfbaked,
        bool takeLessWhileScrolling, bool shouldHidePrivateThoughts, CancellationTokenSource? cts = null)
    {
        bool includeSiblings = !halfbaked;
        if (!IsThoughtAvailable(thoughtId, includeSiblings))
            return null;

        var active = (await GetThoughtsAsync([thoughtId], cts)).FirstOrDefault();
        if (active == null)
            return null;

        var graph = new ThoughtGraph(includeSiblings) { ActiveThought = active };
        var links = await GetLinksByThoughtIdAsync(thoughtId, halfbaked);

        var parentIds = new HashSet<Guid>();
        var childIds = new HashSet<Guid>();
        var jumpIds = new HashSet<Guid>();
        var tagIds = new HashSet<Guid>(active.TagIds ?? []);
        Guid? typeId = active.TypeId is { } t && t != Guid.Empty ? t : null;

        foreach (var link in links)
        {
            bool fromActive = link.ThoughtIdA == thoughtId;
            var otherId = fromActive ? link.ThoughtIdB : link.ThoughtIdA;
            if (otherId == thoughtId)
                continue;

            switch (link.Meaning)
            {
                case LinkMeaning.InstanceOf or LinkMeaning.TypeOf:
                    // A type link runs from the type to its instance.
                    if (TypeLinkEnds(link).Instance == thoughtId)
                        typeId ??= otherId;
                    continue;
                case LinkMeaning.HasTag:
                    // A tag link runs from the tag to the tagged thought.
                    if (TagLinkEnds(link).Thought == thoughtId)
                        tagIds.Add(otherId);
                    continue;
                case LinkMeaning.System:
                    continue;
            }

            var relation = fromActive ? link.Relation : Link.GetOpposite(link.Relation);
            switch (relation)
            {
                case LinkRelation.Child:
                    childIds.Add(otherId);
                    break;
                case LinkRelation.Parent:
                    parentIds.Add(otherId);
                    break;
                default:
                    jumpIds.Add(otherId);
                    break;
            }
        }

        var siblingIds = new HashSet<Guid>();
        // The parents' links to the siblings belong to the graph too (the plex draws them, and the
        // cached graph finds the siblings through them).
        var siblingLinks = new List<Link>();
        if (includeSiblings && parentIds.Count > 0)
        {
            foreach (var link in await GetChildLinksByParentIdsAsync(parentIds, halfbaked))
            {
                var siblingId = parentIds.Contains(link.ThoughtIdA) ? link.ThoughtIdB : link.ThoughtIdA;
                if (siblingId != thoughtId && !parentIds.Contains(siblingId) && !childIds.Contains(siblingId))
                {
                    siblingIds.Add(siblingId);
                    siblingLinks.Add(link);
                }
            }
        }

        var allIds = new HashSet<Guid>(parentIds.Concat(childIds).Concat(jumpIds).Concat(siblingIds).Concat(tagIds));
        if (typeId != null)
            allIds.Add(typeId.Value);
        var thoughts = (await GetThoughtsAsync(allIds, cts)).ToDictionary(x => x.Id);

        bool Visible(Thought x) => (includeForgottenThoughts || !x.IsForgotten) && !(shouldHidePrivateThoughts && x.IsPrivate);
        List<Thought> Take(IEnumerable<Guid> ids)
        {
            var list = ids.Select(thoughts.GetValueOrDefault).Where(x => x != null && Visible(x)).Cast<Thought>()
                .OrderBy(x => x.Name, Comparer<string>.Create(Utils.NumberCompareString)).ToList();
            return takeLessWhileScrolling ? list.Take(ThoughtGraph.DefaultMaxRelatedThoughts).ToList() : list;
        }

        foreach (var parent in Take(parentIds))
        {
            // A type shown as the thought's type need not appear again among its parents.
            if (parent.Kind == ThoughtKind.Type && await IsTypeHiddenAsParentAsync(parent.Id))
                continue;
            graph.Parents.Add(parent);
        }
        graph.Children.AddRange(Take(childIds));
        graph.Jumps.AddRange(Take(jumpIds));
        graph.Siblings.AddRange(Take(siblingIds));
        graph.Tags.AddRange(Take(tagIds));
        if (typeId != null && thoughts.TryGetValue(typeId.Value, out var type))
            graph.Type = type;

        // The active thought's own links are always part of the graph: the plex orders each zone
        // by their positions. The siblings' links and the attachments come with includeLinks.
        var inGraph = new HashSet<Guid>(graph.AllThoughts.Select(x => x.Id));
        graph.Links.AddRange((includeLinks ? links.Concat(siblingLinks) : links).Where(l => inGraph.Contains(l.ThoughtIdA) && inGraph.Contains(l.ThoughtIdB)));
        if (includeLinks)
            graph.Attachments.AddRange(await GetAttachmentsByThoughtIdAsync(thoughtId, halfbaked));

        return graph;
    }
}
