using WelreLio.Core.Model;

namespace WelreLio.Client;

public class Wanderer
{
    private readonly BrainContext brainContext;
    private readonly List<Guid> recentlyActivatedIds = new();
    private readonly Dictionary<Guid, int> linkCounts = new();
    private readonly Random random = new();
    private const int MAX_WANDER_TRACK = 2000;

    public Wanderer(BrainContext brainContext)
    {
        this.brainContext = brainContext;
    }

    public async Task ActivateRandomThoughtAsync()
    {
        var currentGraph = brainContext.CurrentThoughtGraph;

        // Welrelio's links are spread out among several files.  We don't want to access two different parts of
        // the disk as we wander, so we'll pick a random (non parent) path out of the following links on our
        // active thought.
        List<Guid> parents = currentGraph.Parents.Select(t => t.Id).ToList();
        List<Guid> siblings = currentGraph.Siblings.Select(t => t.Id).ToList();

        List<Guid> pathsOutFromActive = new();
        pathsOutFromActive.AddRange(parents);
        pathsOutFromActive.AddRange(currentGraph.Children.Select(t => t.Id));
        pathsOutFromActive.AddRange(currentGraph.Jumps.Select(t => t.Id));

        // We would want version of every linked thought in this list.  We want to get a better
        // chance of choosing thoughts that have links both ways. We also want to weigh the random
        // decision based on the number of links, so we'll add multiple copies of links to a node
        // based on the count of links to/from that node.

        // Fill bags with thoughts ids for children and jumps and siblings.  The aim is to
        // weight bidirectional links better than single directional links as we choose what to wander
        // to.  We can then wander to a random path out of the current node's bags.  We use bags
        // to weight the number of times a link appears in a list so that the number of times
        // it appears in the bag more accurately weights the number of links to that thought.

        // Keep track of link counts for source
        linkCounts[brainContext.ActiveThought.Id] = pathsOutFromActive.Count;

        var tempPathBag = new List<Guid>();

        // Increase Children/jumps to favourite links with multiple links
        foreach (var link in pathsOutFromActive)
        {
            if (linkCounts.ContainsKey(link) && linkCounts[link] > 1)
            {
                int linkCount = linkCounts[link];

                // A link with count n gets n extra copies, so it appears n + 1 times in the bag.
                for (int count = 0; count < linkCount; count++)
                {
                    tempPathBag.Add(link);
                }
            }
        }

        pathsOutFromActive.AddRange(tempPathBag);

        tempPathBag.Clear();

        foreach (var link in siblings)
        {
            if (linkCounts.ContainsKey(link) && linkCounts[link] > 1)
            {
                int linkCount = linkCounts[link];

                for (int count = 0; count < linkCount; count++)
                {
                    tempPathBag.Add(link);
                }
            }
        }

        siblings.AddRange(tempPathBag);

        Guid idCandidate = Guid.Empty;
        int safetyCounter = 0;

        while (idCandidate == Guid.Empty)
        {
            // The odds of taking a sibling are one in (siblings + 3)^1.2, so siblings get rarer as
            // there are more of them. With 7 siblings the base is 10^1.2, about 15, so a sibling
            // is picked about once in 15 tries.
            int randomVal = (int)Math.Pow(siblings.Count + 3, 1.2);

            // A double above int.MaxValue cast to int can come out negative, and Random.Next
            // throws on a negative bound, so it is clamped.
            if (randomVal < 0) // In case of overflow
            {
                randomVal = int.MaxValue;
            }

            // If they select the random thought, we will go to a sibling rather than a child or jump.
            if (siblings.Count > 0 && random.Next(randomVal) == 0)
            {
                int bagIndex = random.Next(siblings.Count);
                idCandidate = siblings[bagIndex];
            }
            else if (pathsOutFromActive.Count > 0)
            {
                int bagIndex = random.Next(pathsOutFromActive.Count);
                idCandidate = pathsOutFromActive[bagIndex];
            }
            else
            {
                // With no siblings picked and no outgoing paths, the walk stops without activating
                // anything.
                return; // We are stuck.
            }

            // See how recently we wandered here.
            int recenthoodIndex = recentlyActivatedIds.IndexOf(idCandidate);

            if (recenthoodIndex != -1) // We've been there recently!  Maybe just take it still....
            {
                // Fewer items back we went, bigger the chance of rejecting id as candidates
                int backInTimeness = recentlyActivatedIds.Count - recenthoodIndex;

                int rejectProbabilityBase = (int)Math.Pow(siblings.Count + pathsOutFromActive.Count, 2);

                if (rejectProbabilityBase < 0) // In case of overflow
                {
                    rejectProbabilityBase = int.MaxValue;
                }

                // The chance to accept a revisit is backInTimeness² out of (siblings + paths)².
                // For example, with 10 entries in total and a visit 3 steps back, the chance is
                // 9/100. Once backInTimeness² reaches the base, the revisit is always accepted.
                int rejectProbability = (int)Math.Pow(backInTimeness, 2);

                if (rejectProbability < 0) // In case of overflow
                {
                    rejectProbability = int.MaxValue;
                }

                // Random.Next(0) returns 0, so when the base is 0 the revisit is never accepted.
                // In this branch that can't happen, because a candidate exists.
                if (random.Next(rejectProbabilityBase) < rejectProbability)
                {
                    // An accepted revisit is removed here and added again at the end below, so it
                    // moves to the most recent position.
                    recentlyActivatedIds.Remove(idCandidate); // We won't be here recently after all.
                }
                else
                {
                    idCandidate = Guid.Empty; // Get out of here and try again
                }
            }

            safetyCounter++;
        }

        recentlyActivatedIds.Add(idCandidate);

        // Limit how far back we count memory
        if (recentlyActivatedIds.Count > MAX_WANDER_TRACK)
        {
            Guid guidToRemove = recentlyActivatedIds.First();
            recentlyActivatedIds.Remove(guidToRemove);

            // Also free up memory in the bags
            if (linkCounts.ContainsKey(guidToRemove))
            {
                linkCounts.Remove(guidToRemove);
            }
        }

        await brainContext.ActivateThoughtAsync(idCandidate, true, true);
    }
}
