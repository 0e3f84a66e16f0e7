/*
 * Builds an on-screen arrangement of a thought graph. The static FromThoughtGraphAsync picks a
 * concrete subclass from the PlexLayout value, gives it the graph, LayoutContext and
 * ThoughtSorter, and sorts the graph's relation lists. It then calls the subclass's
 * LayoutThoughtsAsync and LayoutLinks. ConnectThoughtRepsAsync walks expanded thoughts
 * depth-first, attaching ThoughtRep nodes to their owners, keeping each thought at the shallowest
 * generation it reached, and collecting every link it meets into LinkSet. LayoutLinks turns those
 * links into LinkRep entries whose gate sides come from ComputeLinkGates. NewLists creates the
 * caches that LayoutLinks and the cache-reading members need.
 */
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Client.ShadowPlex;

public abstract class Layout : WelreLio.Core.Model.Transient.ILayout
{
    public int LayoutThoughtCount = -1;

    public abstract JSPlexGraph ToNode();

    public abstract Task LayoutThoughtsAsync(int gen, bool activeThoughtChanged);

    /// <summary>
    /// Maps a thought id to its ThoughtRep; null until NewLists runs, and GetThoughts,
    /// ThoughtRepFromID and GetChainDirection check for that null.
    /// </summary>
    protected Dictionary<Guid, ThoughtRep> thoughtLayoutCache;

    /// <summary>
    /// Maps a link id to its LinkRep; filled by LayoutLinks, which skips ids already present.
    /// </summary>
    protected Dictionary<Guid, LinkRep> linkLayoutCache;

    protected LayoutContext _layoutContext;

    /// <summary>
    /// One sorter shared by every expansion: its link positions are replaced each time a thought is
    /// expanded, so each Sort must follow that thought's own SetLinkPositions call.
    /// </summary>
    protected ThoughtSorter thoughtSorter;

    public WelreLio.Core.Model.Transient.ThoughtGraph ThoughtGraph
    {
        get;
        private set;
    }

    public bool TryGetLinkRep(Guid id, out LinkRep linkRep)
    {
        return linkLayoutCache.TryGetValue(id, out linkRep);
    }

    public bool TryGetThoughtRep(Guid id, out ThoughtRep thoughtRep)
    {
        return thoughtLayoutCache.TryGetValue(id, out thoughtRep);
    }

    public bool HasThoughtRep(Guid id)
    {
        ThoughtRep tr = null;
        return TryGetThoughtRep(id, out tr);
    }

    public bool HasLinkRep(Guid id)
    {
        LinkRep lr = null;
        return TryGetLinkRep(id, out lr);
    }

    public bool HasLinkLayoutCache => linkLayoutCache != null;
    /// <summary>
    /// LinkReps and Links read linkLayoutCache directly and throw when it is null; check
    /// HasLinkLayoutCache first.
    /// </summary>
    public IEnumerable<LinkRep> LinkReps => linkLayoutCache.Values;

    public IEnumerable<Link> Links => LinkReps.Select(lr => lr.Link);
    public IEnumerable<ThoughtRep> ThoughtReps
    {
        get
        {
            return thoughtLayoutCache.Values;
        }
    }

    public int Generations
    {
        get;
        protected set;
    }

    /// <summary>
    /// Links gathered from every expanded thought graph by ConnectThoughtRepsAsync; LayoutLinks
    /// reads them and skips any already in linkLayoutCache.
    /// </summary>
    protected HashSet<Link> LinkSet = new HashSet<Link>();
    /// <summary>
    /// Thought id to the generation at which it was last placed; a later placement at the same or a
    /// deeper generation is skipped.
    /// </summary>
    protected Dictionary<Guid, int> thoughtsSeen = new Dictionary<Guid, int>();
    /// <summary>
    /// Thought id to the list (an owner's Children, Jumps or Parents) that holds its rep, so a
    /// shallower placement can remove it from there.
    /// </summary>
    Dictionary<Guid, List<ThoughtRep>> thoughtsRelated = new Dictionary<Guid, List<ThoughtRep>>();
    /// <summary>
    /// Thought id to the ThoughtRep that owns it; used to flag StolenThoughts and by
    /// GetChainDirection.
    /// </summary>
    Dictionary<Guid, ThoughtRep> thoughtsRelatedTo = new Dictionary<Guid, ThoughtRep>();

    protected Dictionary<Guid, int> genMap = new Dictionary<Guid, int>();
    protected Dictionary<Guid, string> displayNameMap = new Dictionary<Guid, string>();

    protected object genMapLock = new object();
    protected object displayNameMapLock = new object();

    public Comparison<Thought> GetThoughtSorter()
    {
        return thoughtSorter.GetThoughtSorter();
    }

    /// <summary>
    /// Returns null when no name was set for the id.
    /// </summary>
    public string DisplayNameForThoughtId(Guid thoughtId)
    {
        if (displayNameMap.ContainsKey(thoughtId))
        {
            return displayNameMap[thoughtId];
        }
        return null;
    }

    public void SetDisplayNameForThought(Thought t, string displayName)
    {
        displayNameMap[t.Id] = displayName;
    }

    /// <summary>
    /// Returned for ids with no stored generation; elsewhere in this class any negative value
    /// counts as uninitialized.
    /// </summary>
    public const int UNITIALIZED_LAYOUT_GENERATION = -1337;
    
    public int LayoutGenerationForThoughtId(Guid thoughtId)
    {
        if (genMap.ContainsKey(thoughtId))
        {
            return genMap[thoughtId];
        }
        return UNITIALIZED_LAYOUT_GENERATION;
    }

    /// <summary>
    /// Generations may only grow or stay equal and may not be negative: with genMap[x] = 3, setting
    /// 2 throws while setting 3 or 5 stores it.
    /// </summary>
    public void SetLayoutGenerationForThoughtId(Guid thoughtId, int generation)
    {
        if (genMap.ContainsKey(thoughtId) && genMap[thoughtId] > generation) {
            throw new Exception("ShadowPlex Layout: did not expected to change layoutGeneration of a thought to a smaller value.");
        }

        if (generation < 0) {
            throw new Exception("Did not expect to set layoutGeneration of a thought to UNINITIALIZED (-1337)");
        }

        genMap[thoughtId] = generation;
    }

    /// <summary>
    /// Writes only when the id is absent or holds a negative value, so an earlier generation wins:
    /// with genMap[x] = 3, passing 1 leaves 3.
    /// </summary>
    public void IfUninitializedSetLayoutGenerationForThoughtId(Guid thoughtId, int generation)
    {
        if (genMap.ContainsKey(thoughtId))
        {
            int cur_gen = genMap[thoughtId];
            if (cur_gen < 0)
            {
                genMap[thoughtId] = generation;
            }
        } else {
            genMap[thoughtId] = generation;
        }
    }
    /// <summary>
    /// For each thought, builds a rep in direction dir at generation gen and attaches it to
    /// individual. If the context returns an expanded graph, it sorts that graph's lists and
    /// recurses one generation deeper. A thought already placed at gen or shallower is skipped, and
    /// one placed deeper is moved here. For example, thoughtsSeen[B] = 2 with gen = 1 removes B's
    /// rep from its old list, sets the old owner's StolenThoughts, then records 1.
    /// </summary>
    protected async Task ConnectThoughtRepsAsync(ThoughtRep individual, List<Thought> thoughts, LinkRelation dir, int gen)
    {
        foreach (Thought thought in thoughts)
        {
            // The rep is built before the seen check and simply dropped if the thought is skipped.
            ThoughtRep tr = new ThoughtRep(thought, dir, this, true);
            
            if (dir == LinkRelation.Jump)
            {
                tr.ShouldRepressPlusMinusTabs = true;
            }

            if (thoughtsSeen.ContainsKey(thought.Id))
            {
                if (thoughtsSeen[thought.Id] <= gen)
                {
                    continue;
                }
                // Comparing counts shows whether the old list really held this thought before its
                // owner is flagged.
                int numBefore = thoughtsRelated[thought.Id].Count;
                thoughtsRelated[thought.Id].RemoveAll(rep => rep.Thought.Id == thought.Id);
                if (thoughtsRelated[thought.Id].Count != numBefore)
                {
                    thoughtsRelatedTo[thought.Id].StolenThoughts = true;
                }
            }

            thoughtsSeen[thought.Id] = gen;

            // Relations other than Child, Jump and Parent attach nothing here, yet the thought is
            // still recorded as seen and can still expand below.
            if (dir == LinkRelation.Child)
            {
                if (individual.Children == null)
                {
                    individual.Children = new List<ThoughtRep>();
                }
                individual.Children.Add(tr);
                thoughtsRelatedTo[thought.Id] = individual;
                thoughtsRelated[thought.Id] = individual.Children;
            }
            else if (dir == LinkRelation.Jump)
            {
                if (individual.Jumps == null)
                {
                    individual.Jumps = new List<ThoughtRep>();
                }
                individual.Jumps.Add(tr);
                thoughtsRelatedTo[thought.Id] = individual;
                thoughtsRelated[thought.Id] = individual.Jumps;
            }
            else if (dir == LinkRelation.Parent)
            {
                if (individual.Parents == null)
                {
                    individual.Parents = new List<ThoughtRep>();
                }
                individual.Parents.Add(tr);
                thoughtsRelatedTo[thought.Id] = individual;
                thoughtsRelated[thought.Id] = individual.Parents;
            }

            // Null unless the thought is active or expanded in the snapshot, so unexpanded
            // thoughts end the recursion here.
            WelreLio.Core.Model.Transient.ThoughtGraph tg = await _layoutContext.GetExpandedThoughtGraphAsync(thought);
            if (tg != null)
            {
                // The generation is only written if none is stored, and the stored value, possibly
                // an older one, is what the filter receives.
                IfUninitializedSetLayoutGenerationForThoughtId(thought.Id, gen);
                tg.SetGenerationsAndFilterOneWayLinks(_layoutContext.SafeOneWayLinkSources, this, LayoutGenerationForThoughtId(thought.Id), _layoutContext.IsContextSensitiveThoughtNames);
                // Positions are keyed by the neighbour at the other end of each link touching this
                // thought; with natural ordering, null is passed instead.
                if (!_layoutContext.IsNaturalOrdering(thought.Id))
                {
                    Dictionary<Guid, double> linkPositions = new();

                    foreach (Link link in tg.Links)
                    {
                        Guid neighbourId;
                        if (link.ThoughtIdA == thought.Id)
                        {
                            neighbourId = link.ThoughtIdB;
                        }
                        else if (link.ThoughtIdB == thought.Id)
                        {
                            neighbourId = link.ThoughtIdA;
                        }
                        else
                        {
                            continue;
                        }
                        var qq = link.GetPositionForActiveThought(thought.Id);
                        linkPositions[neighbourId] = qq;
                    }

                    thoughtSorter.SetLinkPositions(linkPositions);
                }
                else
                {
                    thoughtSorter.SetLinkPositions(null);
                }

                // Taken after this thought's link positions are set, just before its lists are
                // sorted.
                Comparison<Thought> ascending = GetThoughtSorter();

                foreach (Link l in tg.Links)
                {
                    LinkSet.Add(l);
                }

                // MindmapLayout expands children whatever direction the thought came from. Other
                // layouts keep going the way they came, so child chains follow children, parent
                // chains follow parents, and jump reps are not expanded further.
                if (this is MindmapLayout)
                {
                    tg.Children.Sort(ascending);
                    await ConnectThoughtRepsAsync(tr, tg.Children, LinkRelation.Child, gen + 1);
                }
                else
                {
                    if (dir == LinkRelation.Child)
                    {
                        tg.Children.Sort(ascending);
                        await ConnectThoughtRepsAsync(tr, tg.Children, LinkRelation.Child, gen + 1);
                    }

                    if (dir == LinkRelation.Parent)
                    {
                        tg.Parents.Sort(ascending);
                        await ConnectThoughtRepsAsync(tr, tg.Parents, LinkRelation.Parent, gen + 1);
                    }
                }
            }
        }
    }

    public Comparison<KeyValuePair<Thought, T>> GetPairsThoughtSorter<T>()
    {
        return thoughtSorter.GetPairsThoughtSorter<T>();
    }

    /// <summary>
    /// Maps the PlexLayout value to a subclass; NormalPlusOne is a NormalLayout with generations
    /// forced to 2, and any other value returns null.
    /// </summary>
    public static async Task<Layout> FromThoughtGraphAsync(PlexLayout layout, LayoutContext layoutContext, WelreLio.Core.Model.Transient.ThoughtGraph tg, int generations, SortMethod thoughtSortMethod, WelreLio.Core.Model.Transient.ThoughtTypeTree thoughtTypeTree, bool activeThoughtChanged = false)
    {
        if (layout == PlexLayout.Normal)
        {
            return await FromThoughtGraphAsync<NormalLayout>(layoutContext, tg, generations, thoughtSortMethod, thoughtTypeTree, activeThoughtChanged);
        }

        if (layout == PlexLayout.NormalPlusOne)
        {
            return await FromThoughtGraphAsync<NormalLayout>(layoutContext, tg, 2, thoughtSortMethod, thoughtTypeTree, activeThoughtChanged);
        }

        if (layout == PlexLayout.Outline)
        {
            return await FromThoughtGraphAsync<OutlineLayout>(layoutContext, tg, generations, thoughtSortMethod, thoughtTypeTree, activeThoughtChanged);
        }

        if (layout == PlexLayout.Mindmap)
        {
            return await FromThoughtGraphAsync<MindmapLayout>(layoutContext, tg, generations, thoughtSortMethod, thoughtTypeTree, activeThoughtChanged);
        }

        return null;
    }

    /// <summary>
    /// Requires a subclass with a parameterless constructor. Fields and the sorter are set before
    /// sorting, and the four lists are sorted before LayoutThoughtsAsync(0, ...) runs. LayoutLinks
    /// comes last, so links only join thoughts that already have reps.
    /// </summary>
    static async Task<Layout> FromThoughtGraphAsync<AnyLayoutType>(LayoutContext layoutContext, WelreLio.Core.Model.Transient.ThoughtGraph tg, int generations, SortMethod thoughtSortMethod, WelreLio.Core.Model.Transient.ThoughtTypeTree thoughtTypeTree, bool activeThoughtChanged = false) where AnyLayoutType : Layout, new()
    {
        Layout layout = new AnyLayoutType();
        layout.ThoughtGraph = tg;
        layout._layoutContext = layoutContext;
        layout.Generations = generations;

        layout.thoughtSorter = new ThoughtSorter(thoughtSortMethod, thoughtTypeTree, layout);

        Dictionary<Guid, double> linkPositions = new();

        // Positions are keyed by the neighbour id at the other end of each link touching the
        // active thought; with no active thought the dictionary stays empty.
        if (tg.ActiveThought != null)
        {
            Guid activeThoughtId = tg.ActiveThought.Id;
            foreach (Link link in tg.Links)
            {
                Guid neighbourId;
                if (link.ThoughtIdA == activeThoughtId)
                {
                    neighbourId = link.ThoughtIdB;
                }
                else if (link.ThoughtIdB == activeThoughtId)
                {
                    neighbourId = link.ThoughtIdA;
                }
                else
                {
                    continue;
                }
                var qq = link.GetPositionForActiveThought(activeThoughtId);
                linkPositions[neighbourId] = qq;
            }
        }
        // With natural ordering for the active thought, no positions are set and the sorter keeps
        // its constructed state; with no active thought, the empty dictionary is passed.
        if (tg.ActiveThought == null || !layoutContext.IsNaturalOrdering(tg.ActiveThought.Id))
        {
            layout.thoughtSorter.SetLinkPositions(linkPositions);
        }

        Comparison<Thought> ascending = layout.GetThoughtSorter();
        tg.Siblings.Sort(ascending);
        tg.Children.Sort(ascending);
        tg.Jumps.Sort(ascending);
        tg.Parents.Sort(ascending);

        await layout.LayoutThoughtsAsync(0, activeThoughtChanged);

        layout.LayoutLinks();

        return layout;
    }

    /// <summary>
    /// Child gives A south and B north, and Parent the reverse. Jump gates depend on the active
    /// thought and each rep's Direction, and ActiveThought must be set for that case. Any other
    /// relation leaves both Uninitialized.
    /// </summary>
    public virtual void ComputeLinkGates(ThoughtRep ta, ThoughtRep tb, LinkRelation dir, out LinkRep.GateLocation gateA, out LinkRep.GateLocation gateB)
    {
        gateA = LinkRep.GateLocation.Uninitialized;
        gateB = LinkRep.GateLocation.Uninitialized;

        if (dir == LinkRelation.Child)
        {
            gateA = LinkRep.GateLocation.South;
            gateB = LinkRep.GateLocation.North;
        }
        else if (dir == LinkRelation.Parent)
        {
            gateA = LinkRep.GateLocation.North;
            gateB = LinkRep.GateLocation.South;
        }
        else if (dir == LinkRelation.Jump)
        {
            // Neither end is active: each end faces East if its own rep came in as a Jump,
            // otherwise West.
            if (ta.Thought.Id != ThoughtGraph.ActiveThought.Id && tb.Thought.Id != ThoughtGraph.ActiveThought.Id)
            {
                gateA = ta.Direction == LinkRelation.Jump ? LinkRep.GateLocation.East : LinkRep.GateLocation.West;
                gateB = tb.Direction == LinkRelation.Jump ? LinkRep.GateLocation.East : LinkRep.GateLocation.West;
                return;
            }

            // Example: ta active and tb.Direction Jump gives A West, B East. If tb is active and
            // ta did not come in as a Jump, both ends end up West.
            gateA = ThoughtGraph.ActiveThought.Id == ta.Thought.Id ? LinkRep.GateLocation.West : LinkRep.GateLocation.East;
            gateB = LinkRep.GateLocation.West;
            if (tb.Direction == LinkRelation.Jump)
            {
                gateB = LinkRep.GateLocation.East;
            }

            if (ta.Direction != LinkRelation.Jump && ThoughtGraph.ActiveThought.Id == tb.Thought.Id)
            {
                gateA = LinkRep.GateLocation.West;
                gateB = LinkRep.GateLocation.West;
            }
        }
    }

    public Guid ActiveThoughtId
    {
        get
        {
            return ThoughtGraph.ActiveThought.Id;
        }
    }

    /// <summary>
    /// The base layout always asks for a relayout on resize; subclasses may override this.
    /// </summary>
    public virtual bool RelayoutNeededOnResize()
    {
        return true;
    }

    /// <summary>
    /// Before the caches exist this yields the graph's thoughts, afterwards only thoughts that got
    /// a rep; evaluation is lazy, so the choice is made when enumeration starts.
    /// </summary>
    public IEnumerable<Thought> GetThoughts()
    {
        if (thoughtLayoutCache == null)
        {
            foreach (Thought t in ThoughtGraph.GetAllThoughts())
            {
                yield return t;
            }
        }
        else
        {
            foreach (ThoughtRep tr in thoughtLayoutCache.Values)
            {
                yield return tr.Thought;
            }
        }
    }

    public IEnumerable<Link> GetLinks()
    {
        if (linkLayoutCache == null)
        {
            foreach (Link l in ThoughtGraph.Links)
            {
                yield return l;
            }
        }
        else
        {
            foreach (LinkRep lr in linkLayoutCache.Values)
            {
                yield return lr.Link;
            }
        }
    }

    public ThoughtRep ThoughtRepFromID(Guid id)
    {
        if (thoughtLayoutCache == null)
        {
            return null;
        }

        if (thoughtLayoutCache.ContainsKey(id))
        {
            return thoughtLayoutCache[id];
        }

        return null;
    }

    /// <summary>
    /// Finds the owning rep through thoughtsRelatedTo and reports which of its lists holds the
    /// thought, checking Children, then Parents, then Jumps. Returns NoValue when the caches are
    /// missing, the thought was never connected, or none of those lists holds it.
    /// </summary>
    public LinkRelation GetChainDirection(Guid thoughtId)
    {
        ThoughtRep tr;
        if (thoughtLayoutCache == null || !thoughtsRelatedTo.TryGetValue(thoughtId, out tr) || tr == null)
        {
            return LinkRelation.NoValue;
        }

        if (tr.Children != null)
        {
            foreach (ThoughtRep cr in tr.Children)
            {
                if (cr.Thought.Id == thoughtId)
                {
                    return LinkRelation.Child;
                }
            }
        }

        if (tr.Parents != null)
        {
            foreach (ThoughtRep pr in tr.Parents)
            {
                if (pr.Thought.Id == thoughtId)
                {
                    return LinkRelation.Parent;
                }
            }
        }

        if (tr.Jumps != null)
        {
            foreach (ThoughtRep jr in tr.Jumps)
            {
                if (jr.Thought.Id == thoughtId)
                {
                    return LinkRelation.Jump;
                }
            }
        }

        return LinkRelation.NoValue;
    }

    /// <summary>
    /// Resets the graph, both caches and the primary link set; LinkSet, thoughtsSeen, genMap and
    /// displayNameMap keep their contents.
    /// </summary>
    public void NewLists()
    {
        ThoughtGraph = new WelreLio.Core.Model.Transient.ThoughtGraph(true);
        thoughtLayoutCache = new Dictionary<Guid, ThoughtRep>();
        linkLayoutCache = new Dictionary<Guid, LinkRep>();
        primaryLinksAB = new HashSet<KeyValuePair<Guid, Guid>>();
    }

    // primary links are the skeletal edges of the layout. All other edges will have thin dotted style.
    protected HashSet<KeyValuePair<Guid, Guid>> primaryLinksAB;

    /// <summary>
    /// Stores both orders so a lookup matches whichever end is passed first.
    /// </summary>
    protected void AddPrimaryLink(Guid a, Guid b)
    {
        primaryLinksAB.Add(new KeyValuePair<Guid, Guid>(a, b));
        primaryLinksAB.Add(new KeyValuePair<Guid, Guid>(b, a));
    }

    public bool IsPrimaryLink(Guid a, Guid b)
    {
        return primaryLinksAB.Contains(new KeyValuePair<Guid, Guid>(a, b)) || primaryLinksAB.Contains(new KeyValuePair<Guid, Guid>(a , b));
    }

    /// <summary>
    /// If no primary link was ever added, IsSecondaryLink is left as it is on every rep; otherwise
    /// each rep is secondary unless its endpoint pair was added.
    /// </summary>
    protected virtual void SetPrimaryAndSecondaryLinkStyles()
    {
        if (primaryLinksAB.Count == 0)
        {
            return;
        }

        foreach (LinkRep lr in LinkReps)
        {
            if (IsPrimaryLink(lr.taId, lr.tbId))
            {
                lr.IsSecondaryLink = false;
            }
            else
            {
                lr.IsSecondaryLink = true;
            }
        }
    }

    /// <summary>
    /// Builds a LinkRep for each gathered link whose two thoughts both have reps and that has no
    /// rep yet, so calling it again only adds new links; both caches must exist.
    /// </summary>
    public virtual void LayoutLinks()
    {
        foreach (Link link in LinkSet)
        {
            Guid taID = link.ThoughtIdA;
            Guid tbID = link.ThoughtIdB;

            if (thoughtLayoutCache.ContainsKey(taID) == false || thoughtLayoutCache.ContainsKey(tbID) == false)
            {
                continue;
            }

            if (linkLayoutCache.ContainsKey(link.Id))
            {
                continue;
            }

            ThoughtRep trA = thoughtLayoutCache[taID];
            ThoughtRep trB = thoughtLayoutCache[tbID];

            LinkRep.GateLocation gateA, gateB;
            ComputeLinkGates(trA, trB, link.Relation, out gateA, out gateB);

            LinkRep lr = new LinkRep(link, gateA, gateB, link.Relation, trA, trB, this);
            linkLayoutCache[link.Id] = lr;
        }
    }

    /// <summary>
    /// Filters the graph's one-way links against the context's safe sources, then sorts the four
    /// relation lists with the current sorter.
    /// </summary>
    public void FilterAndSort()
    {
        ThoughtGraph.FilterOneWayLinks(_layoutContext.SafeOneWayLinkSources, this, _layoutContext.IsContextSensitiveThoughtNames);
        Comparison<Thought> ascending = GetThoughtSorter();
        ThoughtGraph.Children.Sort(ascending);
        ThoughtGraph.Jumps.Sort(ascending);
        ThoughtGraph.Parents.Sort(ascending);
        ThoughtGraph.Siblings.Sort(ascending);
    }

    /// <summary>
    /// The base version throws; only subclasses that override it support this call.
    /// </summary>
    public virtual IEnumerable<Thought> GetAllThoughts_FromRanges(int gen, ZoneRanges zoneRanges)
    {
        throw new NotImplementedException("This method should be overridden in derived classes if needed.");
    }
}
