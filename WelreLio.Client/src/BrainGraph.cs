using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

/// <summary>
/// The client's in-memory cache of one brain for one access context, shared by every BrainContext
/// with that key (see BrainDataManager). It holds thoughts, links and attachments as they are
/// fetched, the type/tag trees, pins, settings, calendar events and the brain's global past
/// thoughts list. A cached thought whose own links are not all known counts as "remote": it was
/// only seen at the far end of a link. Data-changed events for the brain evict what they name, and
/// DataEvicted is raised afterwards.
/// </summary>
public class BrainGraph : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.BrainGraph");

    private readonly IClientLogic clientLogic;
    private readonly EventBus eventBus;
    private readonly object cacheLock = new();

    private readonly Dictionary<Guid, Thought> thoughts = [];
    private readonly Dictionary<Guid, Link> links = [];
    private readonly Dictionary<Guid, Attachment> attachments = [];
    private readonly Dictionary<Guid, HashSet<Guid>> thoughtIdToLinkIds = [];
    private readonly Dictionary<Guid, HashSet<Guid>> sourceIdToAttachmentIds = [];
    private readonly HashSet<Guid> thoughtsWithAllLinks = [];
    private long evictionCount;

    public BrainGraph(IClientLogic clientLogic, EventBus eventBus)
    {
        this.clientLogic = clientLogic;
        this.eventBus = eventBus;
    }

    public ExtendedBrainInfo Brain { get; private set; } = null!;

    public AccessContext AccessContext => Brain.AccessContext;

    public ThoughtTypeTree ThoughtTypeTree { get; private set; } = null!;

    public ThoughtTagTree ThoughtTagTree { get; private set; } = null!;

    public LinkTypeTree LinkTypeTree { get; private set; } = new();

    public CalendarEventCache CalendarEventCache { get; } = new();

    /// <summary>The brain's past thoughts list, shared by its contexts and stored in the client database.</summary>
    public PastThoughtsList GlobalPtl { get; private set; } = new();

    public List<Guid> PinIds { get; private set; } = [];

    public BrainSettings BrainSettings { get; private set; } = null!;

    public int EntityCount
    {
        get
        {
            lock (cacheLock)
                return thoughts.Count + links.Count + attachments.Count;
        }
    }

    /// <summary>Raised after a data change for this brain has been taken out of the cache.</summary>
    public event Func<object?, DataChangedEventArgs, Task>? DataEvicted;

    /// <summary>Raised when the notes style sheet of the brain changed.</summary>
    public event Action? NotesCssChanged;

    public async Task InitAsync(ExtendedBrainInfo brain)
    {
        Brain = brain;
        ThoughtTypeTree = new ThoughtTypeTree(ResolveThoughtIconImageRequest);
        ThoughtTagTree = new ThoughtTagTree(ResolveThoughtIconImageRequest);

        GlobalPtl = new PastThoughtsList();
        var pastThoughtIds = await clientLogic.GetBrainPastThoughtsAsync(brain.Id, brain.UserId);
        if (pastThoughtIds != null)
        {
            // Pushed from last to first, so the first saved id ends on top again.
            for (int i = pastThoughtIds.Count - 1; i >= 0; i--)
                GlobalPtl.Push(pastThoughtIds[i]);
        }

        eventBus.SubscribeToDataChanged(brain.Id, HandleDataChangedAsync);
    }

    public ImageRequest ResolveThoughtIconImageRequest(Thought thought)
    {
        // A thought without an icon of its own asks for none (its type or tag may still lend one);
        // one shown by the kind of its attachments asks for the image manager's icon of that kind.
        return thought.ThoughtIconInfo.ThoughtIconType switch
        {
            ThoughtIconType.NoIcon => default,
            ThoughtIconType.UrlIcon => new ImageRequest { RequestType = ImageRequestType.Icon, Path = "Url" },
            ThoughtIconType.FolderIcon => new ImageRequest { RequestType = ImageRequestType.Icon, Path = "Folder" },
            ThoughtIconType.MultiIcon => new ImageRequest { RequestType = ImageRequestType.Icon, Path = "MultipleFileTypes" },
            ThoughtIconType.FileType => new ImageRequest { RequestType = ImageRequestType.Previewable, Path = "/" + thought.ThoughtIconInfo.ExtraData },
            _ => ImageRequest.ForThoughtIcon(thought, Brain.UserId),
        };
    }

    public void OnNotesCssChanged()
    {
        NotesCssChanged?.Invoke();
    }

    public async Task LoadBrainSettingsAsync()
    {
        var response = await Brain.BrainLogicConnector.GetBrainSettingsAsync(Brain.Id);
        if (!response.IsSuccess())
        {
            logger.Warn(LogMessage.Create($"Could not load brain settings for {Brain.Id}: {string.Join(", ", response.Errors)}"));
            return;
        }

        BrainSettings = response.BrainSettings;
        Brain.UpdateFromSettings(BrainSettings);
    }

    public async Task LoadPinsAsync()
    {
        var response = await Brain.BrainLogicConnector.GetPinIdsAsync(Brain.Id);
        if (response.IsSuccess())
            PinIds = response.Item ?? [];
    }

    public Task SaveGlobalPastThoughtsListAsync()
    {
        return clientLogic.SaveBrainPastThoughtsAsync(Brain.Id, Brain.UserId, GlobalPtl.AsList());
    }

    #region Thoughts and links

    /// <summary>
    /// True when the thought is cached with all of its links; with includeRemote, any cached
    /// thought counts.
    /// </summary>
    public bool IsThoughtLoaded(Guid thoughtId, bool includeRemote)
    {
        lock (cacheLock)
            return thoughts.ContainsKey(thoughtId) && (includeRemote || thoughtsWithAllLinks.Contains(thoughtId));
    }

    /// <summary>How many data changes the cache has taken out; a reader reads it before it fetches.</summary>
    public long EvictionCount
    {
        get
        {
            lock (cacheLock)
                return evictionCount;
        }
    }

    /// <summary>
    /// Coalesces what a reader fetched at <paramref name="evictionCountAtFetch"/>, unless a data
    /// change was taken out since: the fetched data may be older than that change and would then
    /// stay in the cache.
    /// </summary>
    public void CoalesceUnlessEvictedSince(long evictionCountAtFetch, Action coalesce)
    {
        lock (cacheLock)
        {
            if (evictionCount == evictionCountAtFetch)
                coalesce();
        }
    }

    /// <summary>The cached thoughts among the ids, filtered as asked; missing ids are left out.</summary>
    public List<Thought> GetThoughts(IEnumerable<Guid> thoughtIds, bool includeForgottenThoughts, bool excludePrivateThoughts, bool includeSystemThoughts, CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = new List<Thought>();
        lock (cacheLock)
        {
            foreach (Guid id in thoughtIds)
            {
                if (cancellationTokenSource?.IsCancellationRequested == true)
                    break;
                if (!thoughts.TryGetValue(id, out var thought))
                    continue;
                if (!includeForgottenThoughts && thought.IsForgotten)
                    continue;
                if (excludePrivateThoughts && thought.IsPrivate)
                    continue;
                if (!includeSystemThoughts && thought.Kind == ThoughtKind.System)
                    continue;
                result.Add(thought);
            }
        }
        return result;
    }

    /// <summary>All links of a thought, or null when they are not all cached.</summary>
    public List<Link>? GetLinksForThought(Guid thoughtId)
    {
        lock (cacheLock)
        {
            if (!thoughtsWithAllLinks.Contains(thoughtId) || !thoughtIdToLinkIds.TryGetValue(thoughtId, out var linkIds))
                return null;
            return linkIds.Where(links.ContainsKey).Select(id => links[id]).ToList();
        }
    }

    public Link? GetLink(Guid linkId)
    {
        lock (cacheLock)
            return links.GetValueOrDefault(linkId);
    }

    public List<Link> GetLinks(IEnumerable<Guid> linkIds)
    {
        lock (cacheLock)
            return linkIds.Where(links.ContainsKey).Select(id => links[id]).ToList();
    }

    public void Coalesce(Thought thought)
    {
        if (thought == null)
            return;
        lock (cacheLock)
        {
            ThoughtTypeTree?.ApplyInheritance(thought);
            thoughts[thought.Id] = thought;
        }
    }

    public void Coalesce(IEnumerable<Thought> thoughtList)
    {
        foreach (var thought in thoughtList)
            Coalesce(thought);
    }

    public void Coalesce(Link link)
    {
        if (link == null)
            return;
        lock (cacheLock)
        {
            LinkTypeTree.ApplyInheritance(link);
            links[link.Id] = link;
            AddToIndex(thoughtIdToLinkIds, link.ThoughtIdA, link.Id);
            AddToIndex(thoughtIdToLinkIds, link.ThoughtIdB, link.Id);
        }
    }

    public void Coalesce(IEnumerable<Link> linkList)
    {
        foreach (var link in linkList)
            Coalesce(link);
    }

    /// <summary>
    /// Takes in a graph fetched for its active thought: the graph holds all of the active thought's
    /// links, so it stops being remote.
    /// </summary>
    public void Coalesce(ThoughtGraph graph)
    {
        if (graph == null)
            return;
        Coalesce(graph.AllThoughts);
        Coalesce(graph.Links);
        foreach (var attachment in graph.Attachments)
            Coalesce(attachment);
        if (graph.ActiveThought != null)
        {
            lock (cacheLock)
            {
                thoughtIdToLinkIds.TryAdd(graph.ActiveThought.Id, []);
                thoughtsWithAllLinks.Add(graph.ActiveThought.Id);
            }
        }
    }

    /// <summary>
    /// Builds the thought's graph from the cache, or null when the cache does not hold the thought
    /// with all its links.
    /// </summary>
    public async Task<ThoughtGraph?> GetThoughtGraphAsync(Guid thoughtId, bool includeLinks, bool includeForgottenThoughts, bool halfbaked, bool takeLessWhileScrolling, bool shouldHidePrivateThoughts, CancellationTokenSource? cts = null)
    {
        if (!IsThoughtLoaded(thoughtId, false))
            return null;

        CacheThoughtGraphBuilder builder;
        lock (cacheLock)
        {
            builder = new CacheThoughtGraphBuilder(new(thoughts), new(links), new(attachments),
                thoughtIdToLinkIds.ToDictionary(kvp => kvp.Key, kvp => new HashSet<Guid>(kvp.Value)),
                sourceIdToAttachmentIds.ToDictionary(kvp => kvp.Key, kvp => new HashSet<Guid>(kvp.Value)),
                this);
        }
        return await builder.GetThoughtGraphAsync(thoughtId, includeLinks, includeForgottenThoughts, halfbaked, takeLessWhileScrolling, shouldHidePrivateThoughts, cts);
    }

    #endregion

    #region Attachments

    public Attachment? GetAttachment(Guid attachmentId)
    {
        lock (cacheLock)
            return attachments.GetValueOrDefault(attachmentId);
    }

    public void Coalesce(Attachment attachment)
    {
        if (attachment == null)
            return;
        lock (cacheLock)
        {
            attachments[attachment.Id] = attachment;
            // Only a source whose complete list is stored gets the attachment in its list: one
            // attachment read alone is not its source's list (the notes would be missing from it).
            if (sourceIdToAttachmentIds.TryGetValue(attachment.SourceId, out var sourceAttachmentIds))
                sourceAttachmentIds.Add(attachment.Id);
        }
    }

    /// <summary>Stores the attachments of a source as its complete list.</summary>
    public void CoalesceAttachments(Guid sourceId, List<Attachment> sourceAttachments)
    {
        lock (cacheLock)
        {
            sourceIdToAttachmentIds[sourceId] = [];
            foreach (var attachment in sourceAttachments)
                Coalesce(attachment);
        }
    }

    /// <summary>The cached attachments of a source, if its list was stored.</summary>
    public bool TryGetAttachmentsBySourceId(Guid sourceId, out List<Attachment>? sourceAttachments)
    {
        lock (cacheLock)
        {
            if (!sourceIdToAttachmentIds.TryGetValue(sourceId, out var ids))
            {
                sourceAttachments = null;
                return false;
            }
            sourceAttachments = ids.Where(attachments.ContainsKey).Select(id => attachments[id]).ToList();
            return true;
        }
    }

    #endregion

    #region Trees

    public void CoalesceThoughtTypeTree(KeyedTreeNode<Thought, Guid> rootNode)
    {
        ThoughtTypeTree.SetRootNode(rootNode);
        lock (cacheLock)
        {
            foreach (var thought in thoughts.Values)
                ThoughtTypeTree.ApplyInheritance(thought);
        }
    }

    public void CoalesceThoughtTagTree(KeyedTreeNode<Thought, Guid> rootNode)
    {
        ThoughtTagTree.SetRootNode(rootNode);
    }

    public void CoalesceLinkTypeTree(KeyedTreeNode<Link, Guid> rootNode)
    {
        LinkTypeTree.SetRootNode(rootNode);
        lock (cacheLock)
        {
            foreach (var link in links.Values)
                LinkTypeTree.ApplyInheritance(link);
        }
    }

    #endregion

    /// <summary>Empties the cache; settings and pins are loaded again by the caller.</summary>
    public void Flush()
    {
        lock (cacheLock)
        {
            thoughts.Clear();
            links.Clear();
            attachments.Clear();
            thoughtIdToLinkIds.Clear();
            sourceIdToAttachmentIds.Clear();
            thoughtsWithAllLinks.Clear();
        }
        ThoughtTypeTree.Unload();
        ThoughtTagTree.Unload();
        LinkTypeTree.Unload();
        CalendarEventCache.Reset();
    }

    private async Task HandleDataChangedAsync(object sender, DataChangedEventArgs e)
    {
        var evictor = e.Evictor;
        if (evictor == null || Brain == null || evictor.BrainId != Brain.Id)
            return;

        lock (cacheLock)
        {
            evictionCount++;
            foreach (var eviction in evictor.Thoughts)
            {
                thoughts.Remove(eviction.Id);
                thoughtsWithAllLinks.Remove(eviction.Id);
                // A graph built from the cache for one of its neighbours, or for one of their
                // neighbours (which shows it as a sibling), would leave it out: those are fetched
                // again.
                foreach (var neighbourId in NeighbourIds(eviction.Id))
                {
                    thoughtsWithAllLinks.Remove(neighbourId);
                    foreach (var secondId in NeighbourIds(neighbourId))
                        thoughtsWithAllLinks.Remove(secondId);
                }
            }
            foreach (var eviction in evictor.Links)
            {
                if (links.Remove(eviction.Id, out var link))
                {
                    // Both ends lose a link, so neither holds all of its links any more.
                    RemoveFromIndex(thoughtIdToLinkIds, link.ThoughtIdA, link.Id);
                    RemoveFromIndex(thoughtIdToLinkIds, link.ThoughtIdB, link.Id);
                    thoughtsWithAllLinks.Remove(link.ThoughtIdA);
                    thoughtsWithAllLinks.Remove(link.ThoughtIdB);
                }
            }
            foreach (var eviction in evictor.Attachments)
            {
                if (attachments.Remove(eviction.Id, out var attachment))
                    sourceIdToAttachmentIds.Remove(attachment.SourceId);
            }
            if (evictor.NeedsBrainAttachmentsRefresh)
            {
                attachments.Clear();
                sourceIdToAttachmentIds.Clear();
            }
        }

        if (evictor.CalendarEvents.Count > 0)
            CalendarEventCache.RemoveEventFromCache(evictor.CalendarEvents.Select(c => c.Id).ToHashSet());
        if (evictor.NeedsTypesRefresh)
        {
            ThoughtTypeTree.Unload();
            LinkTypeTree.Unload();
        }
        if (evictor.NeedsTagsRefresh)
            ThoughtTagTree.Unload();
        if (evictor.NeedsBrainSettingsRefresh)
            await LoadBrainSettingsAsync();
        if (evictor.NeedsPinsRefresh)
            await LoadPinsAsync();

        if (DataEvicted != null)
            await DataEvicted.Invoke(this, e);
    }

    /// <summary>The thoughts at the other end of the thought's cached links (called under the cache lock).</summary>
    private List<Guid> NeighbourIds(Guid thoughtId) =>
        thoughtIdToLinkIds.TryGetValue(thoughtId, out var linkIds)
            ? linkIds.Where(links.ContainsKey).Select(id => links[id]).Select(l => l.ThoughtIdA == thoughtId ? l.ThoughtIdB : l.ThoughtIdA).ToList()
            : [];

    private static void AddToIndex(Dictionary<Guid, HashSet<Guid>> index, Guid key, Guid id)
    {
        if (!index.TryGetValue(key, out var set))
            index[key] = set = [];
        set.Add(id);
    }

    private static void RemoveFromIndex(Dictionary<Guid, HashSet<Guid>> index, Guid key, Guid id)
    {
        if (index.TryGetValue(key, out var set))
            set.Remove(id);
    }

    public void Dispose()
    {
        if (Brain != null)
            eventBus.UnsubscribeFromDataChanged(Brain.Id, HandleDataChangedAsync);
        Flush();
    }
}
