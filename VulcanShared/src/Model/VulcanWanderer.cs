/*
 * Picks a neighbour of the active thought at random and activates it. Thoughts whose link counts
 * were recorded on earlier visits carry extra weight, and recently activated thoughts are steered
 * away from. The recency list and the link-count map persist across calls on the same instance,
 * and the recency list is capped at MAX_WANDER_TRACK entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace VulcanShared.Model;

public class VulcanWanderer
{
    private BrainContext _brainContext;

    private const int MAX_WANDER_TRACK = 2000;
    /// <summary>
    /// Oldest first, so an id's index shows how recently it was activated.
    /// </summary>
    private readonly List<Guid> recentlyActivatedIds = [];
    /// <summary>
    /// Parents, children and jumps counted for each thought while it was active.
    /// </summary>
    private readonly Dictionary<Guid, int> linkCounts = [];

    private readonly Random random = new();

    public VulcanWanderer(BrainContext brainContext)
    {
        _brainContext = brainContext;
    }

    public async Task ActivateRandomThoughtAsync()
    {
        ThoughtGraph graph = _brainContext.CurrentThoughtGraph;

        List<Guid> parents = [.. graph.Parents.Select(t => t.Id)];
        List<Guid> siblings = [.. graph.Siblings.Select(t => t.Id)];
        List<Guid> others = [.. parents, .. graph.Children.Select(t => t.Id)];
        others.AddRange(graph.Jumps.Select(t => t.Id));

        // Recorded so that later visits from a neighbour give this thought extra weight.
        linkCounts[_brainContext.ActiveThought.Id] = others.Count;
        List<Guid> toAdd = [];
        // An id with a recorded count of 3 ends up in the list 1 + 3 = 4 times, while a count of 0
        // or 1 adds nothing.
        foreach (Guid id in others)
        {
            if (linkCounts.ContainsKey(id) && linkCounts[id] > 1)
            {
                for (int i = 0; i < linkCounts[id]; i++)
                {
                    toAdd.Add(id);
                }
            }
        }
        others.AddRange(toAdd);
        toAdd.Clear();

        foreach (Guid id in siblings)
        {
            if (linkCounts.ContainsKey(id) && linkCounts[id] > 1)
            {
                for (int i = 0; i < linkCounts[id]; i++)
                {
                    toAdd.Add(id);
                }
            }
        }
        siblings.AddRange(toAdd);
        
        Guid randomId = Guid.Empty;
        int loopCount = 0;
        while (randomId == Guid.Empty)
        {
            // A sibling is taken with a chance of 1 in (siblings + 3)^1.2. With 2 siblings that is
            // 5^1.2 ≈ 6.9, truncated to 6, and a negative cast result is clamped.
            int siblingsRange = (int)Math.Pow(siblings.Count + 3, 1.2);
            if (siblingsRange < 0) siblingsRange = int.MaxValue;
            if (siblings.Count > 0 && random.Next(siblingsRange) == 0)
            {
                int siblingsIndex = random.Next(siblings.Count);
                randomId = siblings[siblingsIndex];
            }
            else if (others.Count > 0)
            {
                int othersIndex = random.Next(others.Count);
                randomId = others[othersIndex];
            }
            else
            {
                // Reached when the sibling draw fails and there are no other candidates, so
                // nothing is activated.
                return;
            }

            int position = recentlyActivatedIds.IndexOf(randomId);
            if (position != -1)
            {
                // A repeat is kept with probability distance² / (siblings + others)². With 10
                // candidates and a distance of 3 that is 9 in 100, so the most recent picks rarely
                // recur.
                int distance = recentlyActivatedIds.Count - position;

                int probabilityRange = (int)Math.Pow((siblings.Count + others.Count), 2);
                if (probabilityRange < 0) probabilityRange = int.MaxValue;

                int chosenProbability = (int)Math.Pow(distance, 2);
                if (chosenProbability < 0) chosenProbability = int.MaxValue;

                bool activateRecentlyActivated = random.Next(probabilityRange) < chosenProbability;
                if (activateRecentlyActivated)
                {
                    // Removed so the Add below moves it to the newest position.
                    recentlyActivatedIds.Remove(randomId);
                }
                else
                {
                    // Rejected, so the loop draws again.
                    randomId = Guid.Empty;
                }
            }

            loopCount++;
        }

        recentlyActivatedIds.Add(randomId);
        // Drops the oldest entry and its link count.
        if (recentlyActivatedIds.Count > MAX_WANDER_TRACK)
        {
            Guid firstId = recentlyActivatedIds.First();
            recentlyActivatedIds.Remove(firstId);
            if (linkCounts.ContainsKey(firstId))
            {
                linkCounts.Remove(firstId);
            }
        }

        await _brainContext.ActivateThoughtAsync(randomId);
    }
}
