/*
 * Lays out the thoughts around the active thought, either as flat lists or, when Generations
 * exceeds one, as a tree of ThoughtRep nodes up to two levels deep. LayoutThoughtsAsync must run
 * first. It resets the shared cache and the generation and name maps. On the expanded path it then
 * fetches each neighbor's own graph through _layoutContext and links new reps under the first rep
 * that claims them, capping the outer level. GetAllThoughts_FromRanges flattens that tree,
 * windowing the active thought's lists by the ZoneRanges, and ToNode turns either form into a
 * JSPlexGraph.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Thought = WelreLio.Core.Model.Thought;

namespace WelreLio.Client.ShadowPlex
{
	public class NormalLayout : Layout
	{
		/// <summary>
		/// Set from Generations by each layout or flatten call and read by ToNode, so ToNode
		/// follows the mode of the latest such call.
		/// </summary>
		private bool _isExpanded;

		/// <summary>
		/// With isFirst, each rep becomes its thought plus its unwindowed children, jumps and
		/// parents, with no siblings. Otherwise only the rep's own thought is yielded, which ends
		/// the recursion one level further down. A null list yields nothing.
		/// </summary>
		public static IEnumerable<Thought> ConvertThoughtReps(ZoneRanges zoneRanges, List<ThoughtRep> reps, bool isFirst)
		{
			foreach(var range in reps ?? new List<ThoughtRep>())
			{
				if (isFirst)
				{
					foreach (var thought in ThoughtRepToThoughts(zoneRanges, range, isFirst: false))
						yield return thought;
				}
				else
				{
					yield return range.Thought;
				}
			}
		}

		/// <summary>
		/// Clamps the range so it cannot throw. For 5 reps and 3..10, start is 3 and end is 5, so 2
		/// reps come back. An end before the start, or a null list, gives an empty list.
		/// </summary>
		public static List<ThoughtRep> GetRange(Range range, List<ThoughtRep> reps)
		{
			reps ??= new List<ThoughtRep>();
			var start = Math.Clamp(range.Start.Value, 0, reps.Count);
			var end = Math.Clamp(range.End.Value, start, reps.Count);
			return reps.GetRange(start, end - start);
		}

		/// <summary>
		/// Yields the rep's thought first, then its children, jumps and parents in that order. With
		/// isFirst, each list is cut to its zone range and siblings are added, so the active
		/// thought's tree comes out two levels deep.
		/// </summary>
		public static IEnumerable<Thought> ThoughtRepToThoughts(ZoneRanges zoneRanges, ThoughtRep rep, bool isFirst)
		{
			yield return rep.Thought;
			foreach (var thought in ConvertThoughtReps(zoneRanges, isFirst ? GetRange(zoneRanges.Children, rep.Children) : rep.Children, isFirst: isFirst))
				yield return thought;
			foreach (var thought in ConvertThoughtReps(zoneRanges, isFirst ? GetRange(zoneRanges.Jumps, rep.Jumps) : rep.Jumps, isFirst: isFirst))
				yield return thought;
			foreach (var thought in ConvertThoughtReps(zoneRanges, isFirst ? GetRange(zoneRanges.Parents, rep.Parents) : rep.Parents, isFirst: isFirst))
				yield return thought;
			if (isFirst)
			{
				foreach (var thought in ConvertThoughtReps(zoneRanges, isFirst ? GetRange(zoneRanges.Siblings, rep.Siblings) : rep.Siblings, isFirst: isFirst))
					yield return thought;
			}
		}

		public override IEnumerable<Thought> GetAllThoughts_FromRanges(int gen, ZoneRanges zoneRanges)
		{
			_isExpanded = Generations > 1;
			if (_isExpanded)
			{
				// The dictionary indexer throws if LayoutThoughtsAsync has not cached the active
				// thought's rep. In flat mode nothing is yielded.
				foreach (var thought in ThoughtRepToThoughts(zoneRanges, thoughtLayoutCache[ActiveThoughtId], isFirst: true))
					yield return thought;
			}
		}

		public override async Task LayoutThoughtsAsync(int gen, bool activeThoughtChanged)
		{
			_isExpanded = Generations > 1;
			if (_isExpanded)
			{
				var activeThought = ThoughtGraph.ActiveThought;
				var root = new ThoughtRep(activeThought, origin: LinkRelation.NoValue, layout: this, coalesceParents: false, coalesceSiblings: true);
				// Leaving only the root in the cache lets ExpandGenerationsAsync place every other
				// thought again, since Connect skips any id already cached.
				thoughtLayoutCache = new Dictionary<Guid, ThoughtRep> { { activeThought.Id, root } };
				lock (genMapLock)
				{
					genMap.Clear();
				}
				lock (displayNameMapLock)
				{
					displayNameMap.Clear();
				}
				await ExpandGenerationsAsync(root, gen: 0);
			}
			else
			{
				lock (genMapLock)
				{
					genMap.Clear();
				}
				lock (displayNameMapLock)
				{
					displayNameMap.Clear();
				}
				// In flat mode, neighbors are given generation 1, siblings 2 and the active
				// thought 0, in that order, and no tree is built.
				foreach (var thought in ThoughtGraph.Thoughts)
					SetLayoutGenerationForThoughtId(thought.Id, 1);
				foreach (var thought in ThoughtGraph.Siblings)
					SetLayoutGenerationForThoughtId(thought.Id, 2);
				SetLayoutGenerationForThoughtId(ThoughtGraph.ActiveThought.Id, 0);
				FilterAndSort();
			}
		}

		private void Connect(ThoughtRep rep, List<Thought> thoughts, LinkRelation linkRelation, int gen)
		{
			foreach (var thought in thoughts)
			{
				// The first placement wins, so the order of Connect calls sets priority: children,
				// then jumps, then parents, then siblings.
				if (!thoughtLayoutCache.ContainsKey(thought.Id))
				{
					var thoughtRep = new ThoughtRep(thought, linkRelation, this, coalesceParents: false, coalesceSiblings: false);
					thoughtLayoutCache[thought.Id] = thoughtRep;
					thoughtRep.LayoutGeneration = gen;
					// The caps in ConnectOne apply only at generation 2, the outer ring.
					ConnectOne(rep, thoughtRep, linkRelation, shouldPlusOneSlice: gen == 2);
				}
			}
		}

		private void ConnectOne(ThoughtRep rep, ThoughtRep other, LinkRelation linkRelation, bool shouldPlusOneSlice = false)
		{
			if (linkRelation == LinkRelation.Child)
			{
				rep.Children ??= new List<ThoughtRep>();
				if (shouldPlusOneSlice && rep.Children.Count >= 8)
					thoughtLayoutCache.Remove(other.Thought.Id); // gonna destroy the record of it, but still have the thought correctly in some collection so we can gen any descendents of it or format it correctly
				else
					rep.Children.Add(other);
			}
			else if (linkRelation == LinkRelation.Parent)
			{
				rep.Parents ??= new List<ThoughtRep>();
				// Jumps are connected before parents, so they count against this limit. With 2
				// jumps already attached, only 2 parents fit.
				var countCreeps = (rep.Jumps?.Count ?? 0) + rep.Parents.Count;
				if (shouldPlusOneSlice && countCreeps >= 4)
					thoughtLayoutCache.Remove(other.Thought.Id); // gonna destroy the record of it, but still have the thought correctly in some collection so we can gen any descendents of it or format it correctly
				else
					rep.Parents.Add(other);
			}
			else if (linkRelation == LinkRelation.Jump)
			{
				rep.Jumps ??= new List<ThoughtRep>();
				if (shouldPlusOneSlice && rep.Jumps.Count >= 2)
					thoughtLayoutCache.Remove(other.Thought.Id); // gonna destroy the record of it, but still have the thought correctly in some collection so we can gen any descendents of it or format it correctly
				else
					rep.Jumps.Add(other);
			}
			else if (linkRelation == LinkRelation.Sibling)
			{
				rep.Siblings ??= new List<ThoughtRep>();
				// Siblings have no cap.
				rep.Siblings.Add(other);
			}
		}

		private async Task ExpandGenerationsAsync(ThoughtRep thoughtRep, int gen)
		{
			// Generation 0 reuses the graph already loaded, while deeper levels fetch the rep's
			// own one-step neighborhood.
			var thoughtGraph = gen == 0 ? ThoughtGraph : await _layoutContext.GetExpandedThoughtGraphNormalPlusOneAsync(thoughtRep.Thought);
			if (thoughtGraph == null)
				return;
			// If any collection is missing, this rep is left with no connected neighbors.
			if (thoughtGraph.Children == null || thoughtGraph.Parents == null || thoughtGraph.Jumps == null || thoughtGraph.Siblings == null)
				return;
			if (_layoutContext.IsContextSensitiveThoughtNames)
			{
				// Records the rep at gen, its neighbors at gen + 1 and, for the root only,
				// siblings at gen + 2, before RedundantNameRemoval runs with this layout.
				IfUninitializedSetLayoutGenerationForThoughtId(thoughtRep.Thought.Id, gen);
				foreach (var thought in thoughtGraph.Thoughts)
					IfUninitializedSetLayoutGenerationForThoughtId(thought.Id, gen + 1);
				if (gen == 0)
				{
					foreach (var thought in thoughtGraph.Siblings)
						IfUninitializedSetLayoutGenerationForThoughtId(thought.Id, gen + 2);
				}
				thoughtGraph.RedundantNameRemoval(this);
			}
			// Sorting before Connect decides which thoughts fill the capped slots at generation 2.
			thoughtGraph.Children.Sort(GetThoughtSorter());
			Connect(thoughtRep, thoughtGraph.Children, LinkRelation.Child, gen: gen + 1);
			thoughtGraph.Jumps.Sort(GetThoughtSorter());
			Connect(thoughtRep, thoughtGraph.Jumps, LinkRelation.Jump, gen: gen + 1);
			thoughtGraph.Parents.Sort(GetThoughtSorter());
			Connect(thoughtRep, thoughtGraph.Parents, LinkRelation.Parent, gen: gen + 1);
			if (gen == 0)
			{
				thoughtGraph.Siblings.Sort(GetThoughtSorter());
				Connect(thoughtRep, thoughtGraph.Siblings, LinkRelation.Sibling, gen: gen + 2);
			}

			// This is true only when gen is 0, so only the root's neighbors and siblings are
			// expanded. Their own neighbors form generation 2 and are never expanded.
			if (gen + 1 < 2)
			{
				// Distinct() removes duplicates because some thoughts (ex: mirrors) are in the children and also the sibling collections.
				// If a thought is in two arrays, then only the first ExpandGenerationsAsync call succeeds in expanding it because the second time
				// its in the cache, so we Distinct() for greatest efficiency
				var thoughts = new List<Thought>();
				thoughts.AddRange(thoughtGraph.Children);
				thoughts.AddRange(thoughtGraph.Parents);
				thoughts.AddRange(thoughtGraph.Jumps);
				thoughts.AddRange(thoughtGraph.Siblings);
				thoughts = thoughts.Distinct().ToList();
				foreach (var thought in thoughts)
				{
					if (thoughtLayoutCache.ContainsKey(thought.Id))
					{
						var thoughtRepToExpand = thoughtLayoutCache[thought.Id];
						// Siblings are stored at generation 2 but still pass this check, so they
						// are expanded like generation 1 neighbors.
						if (thoughtRepToExpand.LayoutGeneration <= 2)
							await ExpandGenerationsAsync(thoughtRepToExpand, gen: gen + 1);
					}
				}
			}
		}

		public override JSPlexGraph ToNode()
		{
			// Link reps are rebuilt from the current graph's links on every call.
			linkLayoutCache = new Dictionary<Guid, LinkRep>();
			foreach (var link in ThoughtGraph.Links)
				linkLayoutCache[link.Id] = new LinkRep(link);
			if (!_isExpanded)
			{
				return JSPlexGraph.FromThoughtLists(ThoughtGraph.ActiveThought.Id, ThoughtGraph.Children, ThoughtGraph.Parents, ThoughtGraph.Jumps, ThoughtGraph.Siblings);
			}
			else
			{
				// This is a recursive data structure
				return JSPlexGraph.FromThoughtRep(thoughtLayoutCache[ThoughtGraph.ActiveThought.Id]);
			}
		}
	}
}
