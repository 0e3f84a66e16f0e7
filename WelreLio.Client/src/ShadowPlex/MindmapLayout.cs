/*
 * Builds a mindmap layout around the active thought. It registers a root rep, loads the expanded
 * graph, sorts and attaches its children, parents and jumps to the root, then walks outward
 * depth-first, placing each rep and recording the deepest generation reached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Core.Model;

namespace WelreLio.Client.ShadowPlex;

public class MindmapLayout : OutlineLayout
{
	public MindmapLayout() {
		NewLists();
	}
	public override JSPlexGraph ToNode() {
		return JSPlexGraph.FromThoughtRep(ThoughtRepFromID(ThoughtGraph.ActiveThought.Id));
	}
	public override async Task LayoutThoughtsAsync(int gen, bool activeThoughtChanged)
    {
        var atr = ThoughtGraph.ActiveThought;
		SetLayoutGenerationForThoughtId(atr.Id, gen);
		var rootTr = new ThoughtRep(atr, LinkRelation.Sibling, this, false, true)
		{
			Children = new List<ThoughtRep>(),
			Parents = new List<ThoughtRep>(),
			Jumps = new List<ThoughtRep>()
		};
        thoughtLayoutCache[atr.Id] = rootTr;
        thoughtsSeen[atr.Id] = gen;

        foreach (var link in ThoughtGraph.Links)
        {
            LinkSet.Add(link);
        }

        var fullGraph = await _layoutContext.GetExpandedThoughtGraphAsync(atr);
        if (fullGraph == null)
        {
            // With no expanded graph, only the root and the copied links stay registered.
            return;
        }

        fullGraph.SetGenerationsAndFilterOneWayLinks(_layoutContext.SafeOneWayLinkSources, this, 0, _layoutContext.IsContextSensitiveThoughtNames);
        var sorter = GetThoughtSorter();
        fullGraph.Children.Sort(sorter);
        fullGraph.Parents.Sort(sorter);
        fullGraph.Jumps.Sort(sorter);

        await ConnectThoughtRepsAsync(rootTr, fullGraph.Children, LinkRelation.Child, gen);
        await ConnectThoughtRepsAsync(rootTr, fullGraph.Parents, LinkRelation.Parent, gen);
        await ConnectThoughtRepsAsync(rootTr, fullGraph.Jumps, LinkRelation.Jump, gen);
        // Reset before the walk so Generations reflects only this pass; the root counts as depth
        // 0.
        Generations = 0;
        LayoutThought(Guid.Empty, rootTr);

		var ctr = new List<ThoughtRep>();
		ctr.AddRange(rootTr.Parents);
		ctr.AddRange(rootTr.Jumps);
		ctr.AddRange(rootTr.Children);
        // Direct neighbours get gen 1, theirs gen 2, and so on; visiting order is parents, then
        // jumps, then children.
        LayoutGenerationsDR(rootTr, 1, rootTr.Thought.Id, ctr);
	}

	void LayoutGenerationsDR(ThoughtRep fromRep, int gen, Guid relatedId, List<ThoughtRep> reps)
	{
		if (reps == null)
		{
			return;
		}

		foreach (var thoughtRep in reps)
		{
			// Reps failing this check are skipped along with everything reachable only through
			// them.
			if (!HasThoughtRep(thoughtRep.Thought.Id))
			{
				LayoutThought(relatedId, thoughtRep);
				thoughtRep.NeedChildrenTabs = true;
				Generations = Math.Max(Generations, gen);


				var r = new List<ThoughtRep>();
				// Null neighbour lists are treated as empty.
				r.AddRange(thoughtRep.Parents ?? new List<ThoughtRep>());
				r.AddRange(thoughtRep.Jumps ?? new List<ThoughtRep>());
				r.AddRange(thoughtRep.Children ?? new List<ThoughtRep>());

				LayoutGenerationsDR(thoughtRep, gen + 1, thoughtRep.Thought.Id, r);
			}
		}
	}

	void LayoutThought(Guid relatedId, ThoughtRep tr)
	{
        // The first rep stored for an id wins, so the root cached earlier is kept when laid out
        // with Guid.Empty.
        if (!thoughtLayoutCache.ContainsKey(tr.Thought.Id))
        {
            thoughtLayoutCache[tr.Thought.Id] = tr;
        }
        AddPrimaryLink(relatedId, tr.Thought.Id);
	}
}
