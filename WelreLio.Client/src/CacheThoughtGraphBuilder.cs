/*
 * Serves the graph builder's thought, link, attachment and type lookups from in-memory
 * dictionaries handed in by the caller, with no remote fetch. Every lookup completes synchronously
 * and is returned as an already finished Task. The dictionaries are held by reference, so entries
 * their owner adds or removes after construction are seen by later calls, and link enumeration
 * retries when such a change interrupts it. With canBePartial false, a link or attachment id that
 * is indexed but absent from its cache throws instead of being skipped.
 */
using System.Threading;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public class CacheThoughtGraphBuilder(
    Dictionary<Guid, Thought> thoughtCache,
    Dictionary<Guid, Link> linkCache,
    Dictionary<Guid, Attachment> attachmentCache,
    Dictionary<Guid, HashSet<Guid>> thoughtIdToLinkIds,
    Dictionary<Guid, HashSet<Guid>> sourceIdToAttachmentIds,
    BrainGraph brainGraph) : ThoughtGraphBuilder(brainGraph.Brain.Id)
{
    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("WelreLio.Core.CacheThoughtGraphBuilder");

    private readonly BrainGraph brainGraph = brainGraph;
    private readonly Dictionary<Guid, Thought> thoughtCache = thoughtCache;
    private readonly Dictionary<Guid, Link> linkCache = linkCache;
    private readonly Dictionary<Guid, Attachment> attachmentCache = attachmentCache;
    private readonly Dictionary<Guid, HashSet<Guid>> thoughtIdToLinkIds = thoughtIdToLinkIds;
    private readonly Dictionary<Guid, HashSet<Guid>> sourceIdToAttachmentIds = sourceIdToAttachmentIds;

    protected override async Task<List<Link>> GetChildLinksByParentIdsAsync(HashSet<Guid> parentIds, bool canBePartial)
    {
        HashSet<Guid> siblingIds = [];
        List<Link> results = [];

        foreach (Guid parentId in parentIds)
        {
            // Each parent's links are filtered to Normal links with relation Child whose
            // ThoughtIdA is any id in the parent set, not only the current parent.
            foreach (Link link in (await GetLinksByThoughtIdAsync(parentId, canBePartial)).Where(l =>
            {
                // Child links are normal links whose relation is Child (LinkMeaning declares no
                // Child/ChildAndParent/ChildNoSiblings meanings).
                if (l.Meaning is LinkMeaning.Normal
                    && l.Relation is LinkRelation.Child)
                {
                    return parentIds.Contains(l.ThoughtIdA);
                }

                return false;
            }).ToList())
            {
                // A link joining two parents in the set is returned for both of them, so this
                // check keeps one copy; it scans the list, so its cost grows with the number of
                // results.
                if (results.Contains(link))
                {
                    continue;
                }
                siblingIds.Add(link.ThoughtIdB);
                results.Add(link);
            }
        }

        return results;
    }

    protected override bool IsThoughtAvailable(Guid thoughtId, bool includeSiblings)
    {
        return brainGraph.IsThoughtLoaded(thoughtId, includeSiblings);
    }

    protected override Task<List<Thought>> GetThoughtsAsync(HashSet<Guid> thoughtIds, CancellationTokenSource? cts = null)
    {
        List<Thought> results = [];

        foreach (Guid thoughtId in thoughtIds)
        {
            // On cancellation the thoughts gathered so far are returned instead of throwing; ids
            // absent from the cache are skipped silently.
            if (cts != null && cts.Token.IsCancellationRequested)
            {
                break;
            }
            Thought? item = null;
            if (thoughtCache.TryGetValue(thoughtId, out item))
            {
                results.Add(item);
            }
        }

        return Task.FromResult(results);
    }

    protected override Task<List<Link>> GetLinksByThoughtIdAsync(Guid thoughtId, bool canBePartial)
    {
        List<Link> results = [];
        // An id with no indexed links gets an empty set, which gives an empty result.
        HashSet<Guid> linkIds = thoughtIdToLinkIds.GetOrAdd(thoughtId, []);

        bool notCompleted = true;
        while (notCompleted)
        {
            try
            {
                foreach (Guid linkId in linkIds)
                {
                    Link? link = null;
                    if (linkCache.TryGetValue(linkId, out link))
                    {
                        results.Add(link);
                    }
                    else if (!canBePartial)
                    {
                        // This is not an InvalidOperationException, so it escapes the retry loop
                        // and reaches the caller.
                        throw new Exception($"Expected Link with ID [{linkId}] to be in cache.");
                    }
                }
                // Reached only after a full pass. If the set changes during enumeration,
                // InvalidOperationException is thrown, the partial results are discarded and the
                // whole set is walked again.
                notCompleted = false;
            }
            catch (InvalidOperationException)
            {
                // collection modified, will need to re-try
                results.Clear();
            }
        }

        return Task.FromResult(results);
    }

    protected override Task<List<Attachment>> GetAttachmentsByThoughtIdAsync(Guid thoughtId, bool canBePartial)
    {
        List<Attachment> results = [];

        // A thought with no attachment index returns an empty list even when canBePartial is
        // false; unlike the link lookup, this loop has no retry on concurrent change.
        if (!sourceIdToAttachmentIds.TryGetValue(thoughtId, out HashSet<Guid>? attchmentIds))
        {
            return Task.FromResult(results);
        }

        foreach (Guid attachmentId in attchmentIds)
        {
            if (attachmentCache.TryGetValue(attachmentId, out Attachment? attachment))
            {
                results.Add(attachment);
            }
            else if (!canBePartial)
            {
                throw new Exception($"Expected Attachment with ID [{attachmentId}] to be in cache.");
            }
        }

        return Task.FromResult(results);
    }

    protected override Task<bool> IsTypeHiddenAsParentAsync(Guid typeId)
    {
        Thought? type = brainGraph.ThoughtTypeTree.GetItem(typeId);
        if (type is not null)
        {
            // The type counts as hidden only when the field's DecimalValue is exactly 1; a missing
            // field or any other value means not hidden.
            if (type.Fields.ContainsKey(thoughtTypeIsHiddenFieldDefinitionId))
                if (type.Fields[thoughtTypeIsHiddenFieldDefinitionId].DecimalValue == 1)
                {
                    return Task.FromResult(true);
                }
        } else { 
            // An unknown type id is logged and treated as not hidden, so the build continues.
            logger.Warn(LogMessage.Create($"Type not in ThoughtTypeTree: {typeId}"));
        }
        return Task.FromResult(false);
    }
}
