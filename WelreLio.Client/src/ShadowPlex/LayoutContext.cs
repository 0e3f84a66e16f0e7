/*
 * Answers layout questions from a navigation snapshot, a brain context and brain settings. It
 * decides whether and how to fetch a thought's graph and which thoughts are safe sources for
 * one-way link filtering. It also reports whether names are context sensitive and whether a
 * thought uses natural ordering. Layout calls it while expanding thoughts and filtering the graph,
 * so each fetch is an awaited call into the brain context.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace WelreLio.Client.ShadowPlex;

public class LayoutContext
{
    private readonly NavSnapshot _snapshot;
    private readonly BrainContext _brainContext;
    private readonly WelreLio.Core.BrainSettings _brainSettings;

    // Optional filter: if not null, GetExpandedThoughtGraphNormalPlusOneAsync is restricted to this set.
    private readonly System.Collections.Generic.HashSet<System.Guid> _allowedGuids;

    public LayoutContext(NavSnapshot snapshot, BrainContext brainContext, WelreLio.Core.BrainSettings brainSettings,
        System.Collections.Generic.HashSet<System.Guid> allowedGuids = null)
    {
        _snapshot = snapshot;
        _brainContext = brainContext;
        _brainSettings = brainSettings;
        _allowedGuids = allowedGuids;
    }

    // Returns the expanded graph only if the thought was already expanded (or is active).
    // Returns null if the thought is not in snapshot.ExpandedThoughts.
    public async Task<WelreLio.Core.Model.Transient.ThoughtGraph> GetExpandedThoughtGraphAsync(Thought thought)
    {
        bool shouldExpand = _snapshot.Graph.ActiveThought.Id == thought.Id ||
                            _snapshot.ExpandedThoughts.Contains(thought.Id);
        if (!shouldExpand) return null;

        var response = await _brainContext.GetThoughtGraphAsync(thought.Id);
        return response.Data;
    }

    public async Task<WelreLio.Core.Model.Transient.ThoughtGraph> GetExpandedThoughtGraphNormalPlusOneAsync(Thought thought)
    {
        // When a filter is active, return an empty graph for thoughts outside it,
        // so no unexpected thoughts are introduced into the layout.
        if (_allowedGuids != null && !_allowedGuids.Contains(thought.Id))
            return new WelreLio.Core.Model.Transient.ThoughtGraph(false);

        // For a provisional layout, related thoughts come from MaybeGetRelatedAsync instead, with
        // private thoughts included only when the context is not hiding them.
        if (_snapshot.IsProvisionalLayout)
            return await _brainContext.MaybeGetRelatedAsync(thought.Id, true, !_brainContext.ShouldHidePrivateThoughts);

        // A failed response gives null rather than the response data.
        var response = await _brainContext.GetThoughtGraphAsync(thought.Id);
        return response.IsSuccess() ? response.Data : null;
    }

    /// <summary>
    /// Rebuilt on every read: both ends of a focused link, plus the thought id InstancePtl reports
    /// at index 1 when it has one.
    /// </summary>
    public HashSet<Guid> SafeOneWayLinkSources
    {
        get
        {
            var sources = new HashSet<Guid>();
            switch (_snapshot.FocusedItem)
            {
                case Link l:
                {
                    sources.Add(l.ThoughtIdA);
                    sources.Add(l.ThoughtIdB);
                    break;
                }
            }

            if (_brainContext.InstancePtl != null)
            {
                var thoughtID = _brainContext.InstancePtl.ThoughtIdAtIndex(1);
                if (thoughtID != null)
                {
                    sources.Add(thoughtID.Value);
                }
            }

            return sources;
        }
    }

    /// <summary>
    /// False when no settings were given.
    /// </summary>
    public bool IsContextSensitiveThoughtNames => _brainSettings?.ContextSensitiveThoughtNames ?? false;

    /// <summary>
    /// Layout skips link-position sorting for thoughts in this set.
    /// </summary>
    public bool IsNaturalOrdering(Guid thoughtId)
    {
        return _snapshot.NaturalOrderingThoughts.Contains(thoughtId);
    }
}
