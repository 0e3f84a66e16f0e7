/*
 * Holds the neighbourhood of one active thought: its parents, children, siblings, jumps and tags,
 * plus the links and attachments among them. Callers fill the groups through Add and AddTag, then
 * call SetGenerationsAndFilterOneWayLinks. That call gives each thought a layout generation and
 * drops one-way links that do not flow to a deeper generation. It then prunes thoughts and links
 * left unconnected and rebuilds the groups from the remaining links with ClassifyThoughts. The
 * enumerators yield the groups in a fixed order, each from a snapshot of its list, and equality
 * and hashing walk the groups in order too.
 */
using Newtonsoft.Json;

namespace WelreLio.Core.Model.Transient;

public class ThoughtGraph : IEquatable<ThoughtGraph>
{
	public const int DefaultMaxRelatedThoughts = 200;

	public Thought? ActiveThought { get; set; }

	public List<Thought> Parents { get; private set; }
	public List<Thought> Children { get; private set; }
	public List<Thought> Siblings { get; private set; }
	public List<Thought> Jumps { get; private set; }
	public List<Thought> Tags { get; private set; }

	public Thought? Type { get; set; }
	public List<Link> Links { get; private set; }
	public List<Attachment> Attachments { get; private set; }

	public Dictionary<Guid, int[]> GateCounts { get; set; }
	/// <summary>
	/// Set only by the constructor; it is compared in Equals but is not part of GetHashCode.
	/// </summary>
	public bool IncludesSiblings { get; private set; }

	public ThoughtGraph(bool includesSiblings)
	{
		IncludesSiblings = includesSiblings;
		Parents = new List<Thought>();
		Children = new List<Thought>();
		Siblings = new List<Thought>();
		Jumps = new List<Thought>();
		Tags = new List<Thought>();
		Links = new List<Link>();
		Attachments = new List<Attachment>();
		GateCounts = new Dictionary<Guid, int[]>();
	}
	
	/// <summary>
	/// Yields parents, then children, then jumps, leaving out the active thought and siblings. Each
	/// group is copied with ToList as the iterator reaches it, so the lists can change during
	/// enumeration without throwing.
	/// </summary>
	public IEnumerable<Thought> Thoughts
	{
		get
		{
			foreach (var t in Parents.ToList())
			{
				yield return t;
			}

			foreach (var t in Children.ToList())
			{
				yield return t;
			}

			foreach (var t in Jumps.ToList())
			{
				yield return t;
			}
		}
	}

	/// <summary>
	/// Returns the first match in AllThoughts order. If an id sits in two groups, the earlier group
	/// wins, for example a parent over a sibling. Returns null when there is no match.
	/// </summary>
	public Thought? GetThoughtById(Guid id)
	{
		return AllThoughts.FirstOrDefault(t => t.Id == id);
	}

	/// <summary>
	/// Yields the active thought (if set), then parents, children, jumps and siblings. Tags are
	/// never included.
	/// </summary>
	public IEnumerable<Thought> AllThoughts
	{
		get
		{
			if (ActiveThought != null)
			{
				yield return ActiveThought;
			}

			foreach (var t in Parents.ToList())
			{
				yield return t;
			}

			foreach (var t in Children.ToList())
			{
				yield return t;
			}

			foreach (var t in Jumps.ToList())
			{
				yield return t;
			}

			foreach (var t in Siblings.ToList())
			{
				yield return t;
			}
		}
	}

	/// <summary>
	/// Reads Start.Value and End.Value as plain offsets and does not clamp. With 5 items, 1..3
	/// yields items 1 and 2. Both 3..3 and 2..9 yield nothing, since an end past the count empties
	/// the result rather than being trimmed.
	/// </summary>
	public IEnumerable<T> SliceByRange<T>(IEnumerable<T> source, Range range)
	{
		if (source == null || !source.Any())
			return Enumerable.Empty<T>();

		var list = source.ToList();

		int start = range.Start.Value;
		int end = range.End.Value;

		if (start < 0 || end < 0 || start >= list.Count || end > list.Count || start >= end)
			return Enumerable.Empty<T>();

		return list.Skip(start).Take(end - start);
	}

	/// <summary>
	/// The active thought is always yielded and no range applies to it. Each group is sliced on its
	/// own by the matching range in ZoneRanges.
	/// </summary>
	public IEnumerable<Thought> GetAllThoughts_FromRanges(ZoneRanges ranges)
	{
		if (ActiveThought != null)
		{
			yield return ActiveThought;
		}

		foreach (var t in SliceByRange(Parents,ranges.Parents))
		{
			yield return t;
		}

		foreach (var t in SliceByRange(Children, ranges.Children))
		{
			yield return t;
		}

		foreach (var t in SliceByRange(Jumps, ranges.Jumps))
		{
			yield return t;
		}

		foreach (var t in SliceByRange(Siblings, ranges.Siblings))
		{
			yield return t;
		}
	}

	/// <summary>
	/// Yields the same sequence, in the same order, as AllThoughts.
	/// </summary>
	public IEnumerable<Thought> GetAllThoughts()
	{
		if (ActiveThought != null)
		{
			yield return ActiveThought;
		}

		foreach (var t in Parents.ToList())
		{
			yield return t;
		}

		foreach (var t in Children.ToList())
		{
			yield return t;
		}

		foreach (var t in Jumps.ToList())
		{
			yield return t;
		}

		foreach (var t in Siblings.ToList())
		{
			yield return t;
		}
	}

	public IEnumerable<Thought> AllThoughtsBesidesSiblings
	{
		get
		{
			if (ActiveThought != null)
			{
				yield return ActiveThought;
			}

			foreach (var t in Parents.ToList())
			{
				yield return t;
			}

			foreach (var t in Children.ToList())
			{
				yield return t;
			}

			foreach (var t in Jumps.ToList())
			{
				yield return t;
			}
		}
	}

	/// <summary>
	/// Returns false whenever no thought is active, even if a group holds one of the ids. Siblings
	/// are searched but tags are not, and an empty id list gives false.
	/// </summary>
	public bool ContainsThoughts(params Guid[] thoughtIds)
	{
		if (ActiveThought == null)
		{
			return false;
		}

		var thoughts = new[] { ActiveThought }
			.Concat(Parents)
			.Concat(Children)
			.Concat(Siblings)
			.Concat(Jumps);

		return thoughts.Any(t => thoughtIds.Contains(t.Id));
	}

	/// <summary>
	/// True if at least one given id matches a link; an empty argument gives false.
	/// </summary>
	public bool ContainsLinks(params Guid[] linkIds)
	{
		return
			linkIds.Any(id => Links.Any(l => l.Id == id));
	}

	/// <summary>
	/// Keeps only thoughts that have a direct link, in either direction, to mainRelation. Ids are
	/// gathered first and removed after the loop, because removing from the list while iterating it
	/// would throw.
	/// </summary>
	private void RemoveIsolatedThoughts(List<Thought> thoughts, Guid mainRelation)
	{
		var thoughtsToRemove = new HashSet<Guid>();

		foreach (var t in thoughts)
		{
			var anyLinks = Links.Any((link) =>
			{
				return (link.ThoughtIdA == t.Id && link.ThoughtIdB == mainRelation) ||
				       (link.ThoughtIdB == t.Id && link.ThoughtIdA == mainRelation);
			});
			if (!anyLinks)
			{
				thoughtsToRemove.Add(t.Id);
			}
		}

		thoughts.RemoveAll((t) => { return thoughtsToRemove.Contains(t.Id); });
	}

	/// <summary>
	/// Keeps any thought with at least one link to any endpoint. That is why RemoveIsolatedLinks
	/// must run first: otherwise a link to an already pruned thought would keep the thought alive.
	/// </summary>
	private void RemoveIsolatedThoughts(List<Thought> thoughts)
	{
		var thoughtsToRemove = new HashSet<Guid>();

		foreach (var t in thoughts)
		{
			var anyLinks = Links.Any((link) => { return (link.ThoughtIdA == t.Id || link.ThoughtIdB == t.Id); });
			if (!anyLinks)
			{
				thoughtsToRemove.Add(t.Id);
			}
		}

		thoughts.RemoveAll((t) => { return thoughtsToRemove.Contains(t.Id); });
	}

	/// <summary>
	/// Keeps a link only if both endpoints are the active thought or in parents, children, jumps or
	/// siblings. Links that touch a tag or an unknown thought are dropped.
	/// </summary>
	private void RemoveIsolatedLinks()
	{
		HashSet<Guid> thoughtIds = new HashSet<Guid>(Thoughts.Select((t) => t.Id));
		thoughtIds.Add(ActiveThought.Id);
		foreach (var id in Siblings.Select((t) => t.Id).ToList())
		{
			thoughtIds.Add(id);
		}

		HashSet<Guid> linksToRemove = new HashSet<Guid>();
		var links = Links.ToList();
		foreach (var link in links)
		{
			if (!thoughtIds.Contains(link.ThoughtIdA) || !thoughtIds.Contains(link.ThoughtIdB))
			{
				linksToRemove.Add(link.Id);
			}
		}

		Links.RemoveAll((link) => { return linksToRemove.Contains(link.Id); });
	}

	/// <summary>
	/// Linear search over AllThoughts; returns null when the id is absent.
	/// </summary>
	private Thought GetThought(Guid id)
	{
		var thoughts = AllThoughts.ToList();
		foreach (var t in thoughts)
		{
			if (t.Id == id)
			{
				return t;
			}
		}

		return null;
	}

	/// <summary>
	/// Removes each one-way link whose source is not in safeSources. The source is ThoughtIdA, or
	/// ThoughtIdB when the direction is BA. A null safeSources removes every one-way link, and
	/// two-way links are never touched.
	/// </summary>
	public static void FilterOneWayLinks(List<Link> links, HashSet<Guid> safeSources)
	{
		links.RemoveAll((link) =>
		{
			if (!Link.IsOneWay(link.CachedDir))
			{
				return false;
			}

			Guid source = link.ThoughtIdA;
			if (Link.IsDirectionBA(link.CachedDir))
			{
				source = link.ThoughtIdB;
			}

			if (safeSources != null && safeSources.Contains(source))
			{
				return false;
			}

			return true;
		});
	}

	/// <summary>
	/// A one-way link from an unsafe source survives only if its source sits at a lower generation
	/// than its destination. For example, with the active thought at 0 and a parent at 1, a
	/// parent-to-active link (1 &gt;= 0) is removed, while active-to-parent (0 &lt; 1) stays. Links
	/// with an endpoint outside the graph are kept.
	/// </summary>
	public void FilterOneWayLinks(HashSet<Guid> safeSources, ILayout layout, bool contextSensitive)
	{
		HashSet<Guid> linksToRemove = new HashSet<Guid>();
		var links = Links.ToList();
		foreach (var link in links)
		{
			if (Link.IsOneWay(link.CachedDir))
			{
				var source = link.ThoughtIdA;
				var dest = link.ThoughtIdB;
				if (Link.IsDirectionBA(link.CachedDir))
				{
					source = link.ThoughtIdB;
					dest = link.ThoughtIdA;
				}

				if (safeSources == null || !safeSources.Contains(source))
				{
					var sourceThought = GetThought(source);
					var destThought = GetThought(dest);
					if (sourceThought != null && destThought != null)
					{
						//ok let's look at generation
						var sourceGeneration = layout.LayoutGenerationForThoughtId(sourceThought.Id);
						var destGeneration = layout.LayoutGenerationForThoughtId(destThought.Id);
						if (sourceGeneration >= destGeneration)
						{
							linksToRemove.Add(link.Id);
						}
					}
				}
			}
		}

		// The pruning order matters. Parents must link straight to the active thought. Links to
		// pruned parents are then dropped, so a sibling or child that hung only on such a parent
		// loses its last link. The remaining groups are then pruned, and ClassifyThoughts regroups
		// the survivors.
		if (linksToRemove.Count > 0)
		{
			Links.RemoveAll((link) => { return linksToRemove.Contains(link.Id); });

			RemoveIsolatedThoughts(Parents, this.ActiveThought.Id);
			RemoveIsolatedLinks();
			RemoveIsolatedThoughts(Siblings);
			RemoveIsolatedThoughts(Children);
			RemoveIsolatedThoughts(Jumps);
			ClassifyThoughts();
		}

		// Renaming runs whenever contextSensitive is set, whether or not any link was removed.
		if (contextSensitive)
		{
			RedundantNameRemoval(layout);
		}
	}

	/// <summary>
	/// Needs an active thought. Candidates come from the argument or from the current groups;
	/// duplicate ids keep the first thought seen. Each candidate is placed by its link to the
	/// active thought, read from the active side. Priority is jump, then parent, then child, then
	/// sibling. A candidate that matches none is dropped from every group. Tags are left unchanged.
	/// </summary>
	public void ClassifyThoughts(IEnumerable<Thought> thoughts = null)
	{
		Guid activeId = ActiveThought.Id;

		Dictionary<Guid, Thought> thoughtLookup = new Dictionary<Guid, Thought>();
		if (thoughts != null)
		{
			foreach (var t in thoughts)
			{
				thoughtLookup.TryAdd(t.Id, t);
			}
		}
		else
		{
			foreach (var t in Parents)
			{
				thoughtLookup.TryAdd(t.Id, t);
			}

			foreach (var t in Children)
			{
				thoughtLookup.TryAdd(t.Id, t);
			}

			foreach (var t in Jumps)
			{
				thoughtLookup.TryAdd(t.Id, t);
			}

			foreach (var t in Siblings)
			{
				thoughtLookup.TryAdd(t.Id, t);
			}
		}

		HashSet<Guid> destSet = new HashSet<Guid>();
		HashSet<Guid> parents = new HashSet<Guid>();
		HashSet<Guid> children = new HashSet<Guid>();
		foreach (var link in Links)
		{
			Guid id;
			LinkRelation dir;
			// When the active thought is on side B, the stored relation is reversed with
			// GetOpposite, so a link stored as A Child-of-active is read as the active thought's
			// parent. Links that do not touch the active thought are skipped.
			if (link.ThoughtIdB == activeId)
			{
				id = link.ThoughtIdA;
				dir = Link.GetOpposite(link.Relation);
			}
			else if (link.ThoughtIdA == activeId)
			{
				id = link.ThoughtIdB;
				dir = link.Relation;
			}
			else
			{
				continue;
			}

			if (thoughtLookup.ContainsKey(id))
			{
				switch (dir)
				{
					case LinkRelation.Jump:
						destSet.Add(id);
						break;
					case LinkRelation.Parent:
						parents.Add(id);
						break;
					case LinkRelation.Child:
						children.Add(id);
						break;
					// A direct sibling link to the active thought does not classify anything;
					// siblings are derived below only through shared parents.
					case LinkRelation.Sibling:
						break;
				}
			}
		}

		// assign siblings
		HashSet<Guid> siblingIds = new HashSet<Guid>();
		// Only links stored with Relation Child and the parent on side A count. A parent-child
		// pair stored the other way round yields no sibling.
		if (parents.Count > 0)
		{
			foreach (var link in Links)
			{
				//Sibling: a link where a parent links to a child
				if (link.Relation == LinkRelation.Child &&
				    parents.Contains(link.ThoughtIdA) &&
				    link.ThoughtIdB != activeId &&
				    thoughtLookup.ContainsKey((link.ThoughtIdB)))
				{
					siblingIds.Add(link.ThoughtIdB);
				}
			}
		}

		// The lookup still holds every candidate, so clearing the groups here loses nothing before
		// they are refilled.
		Parents.Clear();
		Children.Clear();
		Jumps.Clear();
		Siblings.Clear();

		foreach (var kvp in thoughtLookup)
		{
			var thoughtId = kvp.Key;
			var thought = kvp.Value;

			if (destSet.Contains(thoughtId))
			{
				Jumps.Add(thought);
			}
			else if (parents.Contains(thoughtId))
			{
				Parents.Add(thought);
			}
			else if (children.Contains(thoughtId))
			{
				Children.Add(thought);
			}
			else if (siblingIds.Contains(thoughtId))
			{
				Siblings.Add(thought);
			}
		}
	}
	
	/// <summary>
	/// Orders the two ids with CompareTo so the key does not depend on link direction: (x, y) and
	/// (y, x) give the same string.
	/// </summary>
	private string GetIdPairString(Guid idA, Guid idB)
	{
		if (idA.CompareTo(idB) < 0)
		{
			return idA.ToString() + idB.ToString();
		}
		else
		{
			return idB.ToString() + idA.ToString();
		}
	}
	
	/// <summary>
	/// Groups all thoughts by layout generation and walks from the deepest generation up to 1. Each
	/// comma-named thought is compared with the linked thoughts one generation above. Parts of its
	/// name already present above, exactly or as the plural/singular variant, are dropped from its
	/// display name. For example, "Fruit, Apples" under "Fruit" displays as "Apples". The active
	/// thought and generation 0 are never renamed.
	/// </summary>
	public void RedundantNameRemoval(ILayout layout)
	{
		Dictionary<int, List<Thought>> generations = new Dictionary<int, List<Thought>>();
		int maxGen = 0;
		var thoughts = AllThoughts.ToList();
		foreach (var t in thoughts)
		{
			int gen = layout.LayoutGenerationForThoughtId(t.Id);
			if (gen > maxGen)
			{
				maxGen = gen;
			}
			if (!generations.ContainsKey(gen))
			{
				generations.Add(gen, new List<Thought>());
			}
			generations[gen].Add(t);
		}

		HashSet<string> linkStrings = new ();
		var links = Links.ToList();
		foreach (var link in links)
		{
			string str = GetIdPairString(link.ThoughtIdA, link.ThoughtIdB);
			linkStrings.Add(str);
		}

		for (int gen = maxGen; gen > 0; gen--)
		{
			if (generations.ContainsKey(gen) && generations.ContainsKey(gen - 1))
			{
				var thoughtsAtGen = generations[gen];
				var thoughtsAbove = generations[gen - 1];

				List<string> thingsAbove = new List<string>();
				List<string> newlyNamedParts = new List<string>();
				for (int i = 0; i < thoughtsAtGen.Count; i++)
				{
					Thought t = thoughtsAtGen[i];
					if (t == ActiveThought)
					{
						continue;
					}

					string name = t.CleanedUpName;
					if (name.IndexOf(",", StringComparison.OrdinalIgnoreCase) == -1)
					{
						continue;
					}

					thingsAbove.Clear();
					for (int j = 0; j < thoughtsAbove.Count; j++)
					{
						Thought above = thoughtsAbove[j];
						if (!linkStrings.Contains(GetIdPairString(above.Id, t.Id)))
						{
							continue;
						}

						string checkName = above.CleanedUpName;
						var splitNames = SplitOnCommaExceptWhenBetweenNumbers(checkName);
						thingsAbove.AddRange(splitNames);
					}

					// A thought with no linked thought one generation up keeps its name.
					if (thingsAbove.Count == 0)
					{
						continue;
					}

					var splitThoughtNames = SplitOnCommaExceptWhenBetweenNumbers(name);
					newlyNamedParts.Clear();
					foreach (var name2 in splitThoughtNames)
					{
						string s;var other = CoreUtilities.GetOtherPhrasePluralOrSingular(name2, out s);
						if (!thingsAbove.Any((p) =>
						{
							return p == name2 || p == other;
						}))
						{
							newlyNamedParts.Add(name2);
						}
					}

					// If every part was redundant the display name is left unchanged, so it never
					// becomes empty.
					if (newlyNamedParts.Count > 0)
					{
						name = string.Join(", ", newlyNamedParts);
						name = WelreLio.Sys.Utils.MaybeStripOrderingPrefix(name);

						layout.SetDisplayNameForThought(t, name);
					}
				}
			}
		}
	}
	
	private List<string> SplitOnCommaExceptWhenBetweenNumbers(string name)
	{
		return CoreUtilities.SplitOnCommaExceptWhenBetweenNumbers(name);
	}

	/// <summary>
	/// Does nothing without an active thought. The active thought is always set to the given
	/// generation. Parents, children and jumps get generation + 1 only if they have no generation
	/// yet, and siblings are not assigned here.
	/// </summary>
	public void SetGenerationsAndFilterOneWayLinks(HashSet<Guid> safeSources, ILayout layout, int generation, bool contextSensitive)
	{
		if (ActiveThought == null)
		{
			return;
		}

		//set the layout to generation0 while everything nearby is generation1, etc
		layout.SetLayoutGenerationForThoughtId(ActiveThought.Id, generation);
		foreach (var t in Thoughts.ToList())
		{
			layout.IfUninitializedSetLayoutGenerationForThoughtId(t.Id, generation + 1);
		}

		this.FilterOneWayLinks(safeSources, layout, contextSensitive);
	}
	
	public void SetActive(Thought t)
	{
		ActiveThought = t;
	}

	/// <summary>
	/// Searches parents, then children, then jumps, and returns Guid.Empty if none is visible.
	/// </summary>
	public Guid GetPreferredVisibleRelation(Predicate<Guid> isVisible)
	{
		return Parents.Concat(Children).Concat(Jumps).Select(t => t.Id).FirstOrDefault((id) => { return isVisible(id); } );
	}

	/// <summary>
	/// These three return Guid.Empty when their group is empty.
	/// </summary>
	public Guid GetAnyParent()
	{
		return Parents.Select(t => t.Id).FirstOrDefault();
	}

	public Guid GetAnyChild()
	{
		return Children.Select(t => t.Id).FirstOrDefault();
	}

	public Guid GetAnyJump()
	{
		return Jumps.Select(t => t.Id).FirstOrDefault();
	}
	
	/// <summary>
	/// Re-sorts by Name after each addition and replaces the Tags list itself, so a caller holding
	/// the old list reference no longer sees updates.
	/// </summary>
	public void AddTag(Thought t)
	{
		Tags.Add(t);
		Tags = Tags.OrderBy(tag => tag.Name).ToList();
	}

	/// <summary>
	/// Relations other than these four are ignored, and duplicates are not checked.
	/// </summary>
	public void Add(Thought t, LinkRelation dir)
	{
		switch (dir)
		{
			case LinkRelation.Parent:
				this.Parents.Add(t);
				break;
			case LinkRelation.Child:
				this.Children.Add(t);
				break;
			case LinkRelation.Jump:
				{
					Jumps.Add(t);
					break;
				}
			case LinkRelation.Sibling:
				{
					this.Siblings.Add(t);
					break;
				}
		}
	}

	/// <summary>
	/// Matches attachments by id and compares only the two timestamps. If the other graph repeats
	/// an id, its last entry is the one used.
	/// </summary>
	public bool HasSameAttachments(ThoughtGraph otherGraph)
	{
		if (Attachments.Count != otherGraph.Attachments.Count)
		{
			return false;
		}
		Dictionary<Guid, Attachment> otherAttachmentLookup = new Dictionary<Guid, Attachment>();
		foreach (var attachment in otherGraph.Attachments)
		{
			otherAttachmentLookup[attachment.Id] = attachment;
		}
		foreach (var attachment in Attachments.ToList())
		{
			if (!otherAttachmentLookup.ContainsKey(attachment.Id))
			{
				return false;
			}
			var otherAttachment = otherAttachmentLookup[attachment.Id];
			if (!attachment.SyncUpdateDateTime.Equals(otherAttachment.SyncUpdateDateTime))
			{
				return false;
			}
			if (!attachment.ModificationDateTime.Equals(otherAttachment.ModificationDateTime))
			{
				return false;
			}
		}
		return true;
	}
	
	public override string ToString()
	{
		return
			string.Format(
				"[ThoughtGraph: ActiveThought={0}, Parents={1}, Children={2}, Siblings={3}, Jumps={4}, Tags={5}, HasType={6}, Links={7}, Attachments={8}]",
				ActiveThought == null ? null : ActiveThought,
				Parents == null ? 0 : Parents.Count,
				Children == null ? 0 : Children.Count,
				Siblings == null ? 0 : Siblings.Count,
				Jumps == null ? 0 : Jumps.Count,
				Tags == null ? 0 : Tags.Count,
				Type == null ? false : true,
				Links == null ? 0 : Links.Count,
				Attachments == null ? 0 : Attachments.Count);
	}

	/// <summary>
	/// Every group is compared in order, so the same thoughts in a different order are not equal.
	/// GateCounts is not compared.
	/// </summary>
	public bool Equals(ThoughtGraph other)
	{
		if (other == null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		bool thoughtsEqual = Object.Equals(ActiveThought, other.ActiveThought) &&
		                     Object.Equals(Type, other.Type) &&
		                     Parents.SequenceEqual(other.Parents) && 
		                     Children.SequenceEqual(other.Children) &&
		                     Siblings.SequenceEqual(other.Siblings) &&
		                     Jumps.SequenceEqual(other.Jumps) &&
		                     Tags.SequenceEqual(other.Tags) &&
		                     Links.SequenceEqual(other.Links) &&
		                     Attachments.SequenceEqual(other.Attachments) &&
		                     IncludesSiblings == other.IncludesSiblings;
		
		return thoughtsEqual;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		if (obj.GetType() != this.GetType())
		{
			return false;
		}

		return Equals((ThoughtGraph)obj);
	}

	/// <summary>
	/// Combines the same members in the same order as Equals, with the 17/23 multiply-add, wrapping
	/// silently under unchecked. The value changes as the lists change.
	/// </summary>
	public override int GetHashCode()
	{
		unchecked
		{
			int hash = 17;
			hash = hash * 23 + (ActiveThought != null ? ActiveThought.GetHashCode() : 0);
			hash = hash * 23 + (Type != null ? Type.GetHashCode() : 0);
			foreach (var t in Parents.ToList())
			{
				hash = hash * 23 + (t != null ? t.GetHashCode() : 0);
			}
			foreach (var t in Children.ToList())
			{
				hash = hash * 23 + (t != null ? t.GetHashCode() : 0);
			}
			foreach (var t in Siblings.ToList())
			{
				hash = hash * 23 + (t != null ? t.GetHashCode() : 0);
			}
			foreach (var t in Jumps.ToList())
			{
				hash = hash * 23 + (t != null ? t.GetHashCode() : 0);
			}
			foreach (var t in Tags.ToList())
			{
				hash = hash * 23 + (t != null ? t.GetHashCode() : 0);
			}
			foreach (var l in Links.ToList())
			{
				hash = hash * 23 + (l != null ? l.GetHashCode() : 0);
			}
			foreach (var a in Attachments.ToList())
			{
				hash = hash * 23 + (a != null ? a.GetHashCode() : 0);
			}
			return hash;
		}
	}

	/// <summary>
	/// This resolves to the static object.Equals, which handles null on either side before calling
	/// the override.
	/// </summary>
	public static bool operator ==(ThoughtGraph left, ThoughtGraph right)
	{
		return Equals(left, right);
	}

	public static bool operator !=(ThoughtGraph left, ThoughtGraph right)
	{
		return !Equals(left, right);
	}

}
