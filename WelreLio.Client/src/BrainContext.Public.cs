using System.Diagnostics;
using System.Net.Sockets;
using Ixlerio;
using SkiaSharp;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using static WelreLio.Sys.Extensions;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
  private async Task EnsureThoughtTagTreeAsync()
  {
    using var perfScope = BeginOperation();

    var opId = Guid.NewGuid();
    if (!BrainGraph.ThoughtTagTree.IsLoaded)
    {
      await ensureThoughtTagTreeSemaphore.WaitAsync();
      try
      {
        // The check is repeated after the semaphore is acquired because another caller may have
        // loaded the tree while this one was waiting. This way, concurrent callers trigger only
        // one fetch.
        if (!BrainGraph.ThoughtTagTree.IsLoaded)
        {
          var sw = Stopwatch.StartNew();
          var tagTree = await BrainLogicConnector.GetThoughtTagTreeAsync(BrainId);
          if (sw.ElapsedMilliseconds > 200)
          {
            logger.Debug(LogMessage.Create($"Loaded thought tag tree for {BrainGraph.Brain.Id} in {sw.ElapsedMilliseconds:N0}"));
          }
          // On a failed fetch the tree stays unloaded, so the next call tries again.
          if (tagTree.IsSuccess())
          {
            BrainGraph.CoalesceThoughtTagTree(tagTree.Item);
          }
        }
      }
      finally
      {
        // The semaphore is not released once the context is disposed, presumably because the
        // semaphore is disposed along with it and releasing it would throw.
        if (!_isDisposed)
        {
          ensureThoughtTagTreeSemaphore.Release();
        }
      }
    }
  }

  public async Task<List<Thought>> GetThoughtTagsAsync(Guid thtId, List<Link>? linksForThought = null, CancellationTokenSource? cts = null)
  {
    using var perfScope = BeginOperation();
    var tagThoughts = new List<Thought>();
    var tagTree = await GetThoughtTagTreeAsync();
    
    if (linksForThought == null)
    {
      // The local graph cache is tried first, and the server is asked only when the cache has no
      // graph for this thought.
      var thtGraph = await BrainGraph.GetThoughtGraphAsync(thtId, false, IncludeForgottenThoughts, false, false, ShouldHidePrivateThoughts, cts);
      if (thtGraph != null)
      {
        linksForThought = thtGraph.Links;
      }
      else
      {
        var thoughtGraphResponse = await GetThoughtGraphAsync(thtId, false, cts);
        if (thoughtGraphResponse.IsSuccess() && thoughtGraphResponse.Data != null)
        {
          linksForThought = thoughtGraphResponse.Data.Links;
        }
      }
    }
    
    if (linksForThought != null)
    {
      foreach(var link in linksForThought)
      {
        if (cts != null && cts.Token.IsCancellationRequested)
        {
          break;
        }
        // Only Tag links pointing at this thought count, and only when the tag-side thought is in
        // the tag tree. Links that do not meet both conditions are ignored.
        if (link.ThoughtIdB == thtId && link.Meaning == LinkMeaning.HasTag && tagTree.ContainsItem(link.ThoughtIdA))
        {
          var tagThought = tagTree.GetItem(link.ThoughtIdA);
          tagThoughts.Add(tagThought);
        }
      }
    }
    return tagThoughts;
  }

  public async Task<LinkTypeTree> GetLinkTypeTreeAsync()
  {
    await EnsureLinkTypeTreeAsync();
    return BrainGraph.LinkTypeTree;
  }

  private async Task EnsureLinkTypeTreeAsync()
  {
    using var perfScope = BeginOperation();

    var opId = Guid.NewGuid();
    if (!BrainGraph.LinkTypeTree.IsLoaded)
    {
      await ensureLinkTypeTreeSemaphore.WaitAsync();
      try
      {
        if (!BrainGraph.LinkTypeTree.IsLoaded)
        {
          var sw = Stopwatch.StartNew();
          var linkTypeTree = await BrainLogicConnector.GetLinkTypeTreeAsync(BrainId);
          if (sw.ElapsedMilliseconds > 200)
          {
            logger.Debug(LogMessage.Create($"Loaded link type tree for {BrainGraph.Brain.Id} in {sw.ElapsedMilliseconds:N0}"));
          }
          if (linkTypeTree.IsSuccess())
          {
            BrainGraph.CoalesceLinkTypeTree(linkTypeTree.Item);
          }
        }
      }
      finally
      {
        if (!_isDisposed)
        {
          ensureLinkTypeTreeSemaphore.Release();
        }
      }
    }
  }

  public void GetAllThoughtTypes(Dictionary<Guid, string> thoughtTypeDictionary, List<TreeNode<Thought>> children, int indentCount)
  {
    using var perfScope = BeginOperation();

    foreach (KeyedTreeNode<Thought, Guid> child in @children)
    {
      // Each nesting level adds three spaces. For example, a grandchild of the top level gets six
      // leading spaces in its display name.
      var indent = new string(' ', indentCount);

      var indentedName = indent + child.Item.CleanedUpName;
      // Setting by indexer lets a thought reached twice overwrite its earlier entry instead of
      // throwing.
      thoughtTypeDictionary[child.Item.Id] = indentedName;
      
      GetAllThoughtTypes(thoughtTypeDictionary, child.Children, indentCount + 3);
    }
  }

  public async Task<HashSet<Guid>> GetParentThoughtIdsAsync(Guid thoughtId, bool includeForgottenThoughts)
  {
    using var perfScope = BeginOperation();

    var result = await BrainLogicConnector.GetParentThoughtIdsAsync(Brain.Id, thoughtId, includeForgottenThoughts);
    return result.IsSuccess() ? result.Item : new HashSet<Guid>();
  }

  /// <summary>
  /// Returns all related thoughts from the starting thought.
  /// </summary>
  /// <param name="startingId">The starting thought id.</param>
  /// <param name="child">Include child ids.</param>
  /// <param name="parent">Include parent ids.</param>
  /// <param name="jump">Include jump ids.</param>
  /// <param name="excludeWithOtherParents">If true, only return thoughts that have a single parent thought (excluding now jumps).</param>
  /// <param name="includeActive"></param>
  /// <param name="includeTags"></param>
  /// <param name="includeTypes"></param>
  /// <param name="maxDistance"></param>
  /// <returns></returns>
  public async Task<HashSet<Guid>> GetRelatedThoughtIdsAsync(Guid startingId, bool child, bool parent, bool jump, bool excludeWithOtherParents, bool includeActive, bool includeTags, bool includeTypes, int maxDistance)
  {
    using var perfScope = BeginOperation();

    // The start is seeded as traversed so it is never re-added as its own neighbour. Tag and type
    // ids are seeded as well when they are excluded, which both hides them and blocks traversal
    // through them.
    var alreadyTraversed = new HashSet<Guid> { startingId };

    if (!includeTags)
    {
      var tagTree = await GetThoughtTagTreeAsync();
      alreadyTraversed.UnionWith(tagTree.GetItems().Select(t => t.Id));
    }
    if (!includeTypes)
    {
      var typeTree = await GetThoughtTypeTreeAsync();
      alreadyTraversed.UnionWith(typeTree.GetItems().Select(t => t.Id));
    }

    var matchingIds = await FindRelatedThoughtsAsync(startingId, child, parent, jump, excludeWithOtherParents, maxDistance, alreadyTraversed);

    // FindRelatedThoughtsAsync always includes startingId, so it is removed here only when it is
    // not wanted.
    if (!includeActive)
    {
      // Make sure we remove the active thought
      matchingIds.Remove(startingId);
    }

    return matchingIds;
  }

  /// <summary>
  /// This is the more complicated version that respects size limits for AI and returns info for the AI about the limits.
  /// </summary>
  /// <param name="startingId">The starting thought id.</param>
  /// <param name="child">Include child ids.</param>
  /// <param name="parent">Include parent ids.</param>
  /// <param name="jump">Include jump ids.</param>
  /// <param name="excludeWithOtherParents">If true, only return thoughts that have a single parent thought (excluding now jumps).</param>
  /// <param name="includeActive"></param>
  /// <param name="includeTags"></param>
  /// <param name="includeTypes"></param>
  /// <param name="timeoutMilliseconds">Maximum time to spend crawling (default 3000ms)</param>
  /// <returns>ThoughtCrawlResult with IDs and metadata about crawl depth and timeouts</returns>
  public async Task<ThoughtCrawlResult> GetRelatedThoughtIdsWithTimeoutAsync(Guid startingId, bool child, bool parent, bool jump, bool excludeWithOtherParents, bool includeActive, bool includeTags, bool includeTypes, int timeoutMilliseconds = 3000)
  {
    using var perfScope = BeginOperation();

    var stopwatch = Stopwatch.StartNew();
    var result = new ThoughtCrawlResult();
    var alreadyTraversed = new HashSet<Guid> { startingId };

    if (!includeTags)
    {
      var tagTree = await GetThoughtTagTreeAsync();
      alreadyTraversed.UnionWith(tagTree.GetItems().Select(t => t.Id));
    }
    if (!includeTypes)
    {
      var typeTree = await GetThoughtTypeTreeAsync();
      alreadyTraversed.UnionWith(typeTree.GetItems().Select(t => t.Id));
    }

    // Use breadth-first crawling with timeout
    var queue = new Queue<(Guid id, int depth)>();
    queue.Enqueue((startingId, 0));
    var currentDepth = 0;
    var timedOut = false;

    // The timeout is checked only between dequeues, so a slow single-level fetch or parent check
    // can push the elapsed time past timeoutMilliseconds; ElapsedMilliseconds reports the real
    // figure.
    while (queue.Count > 0 && !timedOut)
    {
      // Check timeout
      if (stopwatch.ElapsedMilliseconds >= timeoutMilliseconds)
      {
        timedOut = true;
        break;
      }

      var (currentId, depth) = queue.Dequeue();
      // Queue order is breadth-first, so depth never decreases; when the loop ends, currentDepth
      // is the depth of the last thought dequeued, even if its level was only partly processed
      // before a timeout.
      currentDepth = Math.Max(currentDepth, depth);

      // Load exactly one level of related thoughts for the current thought
      var levelMatches = new HashSet<Guid>();
      try
      {
        // Use the non-recursive version to load only one level at a time
        levelMatches = await GetRelatedThoughtIdsAsync(currentId, child, parent, jump, true);
      }
      catch (Exception ex)
      {
        logger.Warn(LogMessage.Create($"Failed to load thought {currentId} during breadth-first crawl: {ex.Message}"));
        // A thought whose level fails to load is skipped, and its neighbours are never queued from
        // it; the crawl carries on with the rest of the queue.
        continue;
      }

      // Filter out already traversed thoughts
      var newThoughtIds = levelMatches.Where(id => !alreadyTraversed.Contains(id)).ToHashSet();

      // Remove forgotten and private thoughts
      await RemoveHiddenThoughtsAsync(newThoughtIds);

      // Apply exclude with other parents filter if requested
      if (excludeWithOtherParents)
      {
        var toRemove = new HashSet<Guid>();
        foreach (var id in newThoughtIds)
        {
          try
          {
            // Parents that have already been traversed do not count as "other" parents. A child of
            // two crawled thoughts is kept, while a child with one parent outside the crawl is
            // dropped.
            if (await DoesThoughtHaveOtherParentsAsync(id, alreadyTraversed))
            {
              toRemove.Add(id);
            }
          }
          catch (Exception ex)
          {
            logger.Warn(LogMessage.Create($"Failed to check parents for thought {id}: {ex.Message}"));
          }
        }
        newThoughtIds.ExceptWith(toRemove);
      }

      // Add new thoughts to results and queue for next level
      foreach (var id in newThoughtIds)
      {
        // Marking ids as traversed as soon as they are found, before they are dequeued, keeps a
        // thought reachable by two paths from being queued twice.
        alreadyTraversed.Add(id);
        result.ThoughtIds.Add(id);
        queue.Enqueue((id, depth + 1));
      }
    }

    stopwatch.Stop();

    // Include the starting thought if requested
    if (includeActive)
    {
      result.ThoughtIds.Add(startingId);
    }

    result.TotalThoughtsFound = result.ThoughtIds.Count;
    result.MaxDepthReached = currentDepth;
    result.TimedOut = timedOut;
    result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;

    return result;
  }

  private async Task<HashSet<Guid>> FindRelatedThoughtsAsync(Guid thoughtId, bool child, bool parent, bool jump, bool excludeWithOtherParents, int maxDistance, HashSet<Guid> alreadyTraversed)
  {
    using var perfScope = BeginOperation();

    // The seed id is put in the result so the caller can decide whether to keep it; at deeper
    // levels it is already in alreadyTraversed, so it adds nothing new there.
    var matchingIds = new HashSet<Guid> { thoughtId };
    matchingIds.UnionWith((await GetRelatedThoughtIdsAsync(thoughtId, child, parent, jump, true)).Where(t => !alreadyTraversed.Contains(t)));

    await RemoveHiddenThoughtsAsync(matchingIds);


    if (excludeWithOtherParents)
    {
      var toRemove = new HashSet<Guid>();
      foreach (var id in matchingIds)
      {
        // This is the same set instance, not a copy, so thoughts found earlier in this crawl count
        // as known parents.
        var otherThanTheseThoughts = alreadyTraversed;
        if (id != thoughtId && await DoesThoughtHaveOtherParentsAsync(id, otherThanTheseThoughts))
        {
          toRemove.Add(id);
        }
      }
      matchingIds.ExceptWith(toRemove);
    }

    // This has to run before the recursion so that sibling branches share one visited set.
    // Otherwise each branch could return the same thoughts again and recurse back through its
    // parents.
    alreadyTraversed.UnionWith(matchingIds);

    // Example: with maxDistance 3, the start's neighbours are distance 1, and each recursive call
    // with 2 and then 1 adds distances 2 and 3. With maxDistance 1 or less, only direct neighbours
    // are returned.
    if (maxDistance > 1)
    {
      var recursiveMatches = new HashSet<Guid>();
      foreach (var id in matchingIds)
      {
        try
        {
          recursiveMatches.UnionWith(await FindRelatedThoughtsAsync(id, child, parent, jump, excludeWithOtherParents, maxDistance - 1, alreadyTraversed));
        }
        catch (Exception)
        {
          // Some thoughts might fail to load during recursion (e.g., forbidden access)
          // Log this but continue processing other thoughts
          logger.Warn(LogMessage.Create($"Failed to load thought {id} during recursive FindRelatedThoughts"));
        }
      }
      matchingIds.UnionWith(recursiveMatches);
    }

    return matchingIds;
  }

  // Public overload for List<Guid>
  public async Task RemoveHiddenThoughtsAsync(List<Guid> thoughtIds)
  {
    using var perfScope = BeginOperation();
    // The server call is made only when forgotten thoughts must be excluded or private ones
    // hidden. In the other case the ids are left exactly as passed in.
    if (IncludeForgottenThoughts && !ShouldHidePrivateThoughts)
    {
      // We already have the thoughts,
      // so it's not worth taking another round trip to the server to check just for forgotten or private thoughts.
      return;
    }
    // The list is rebuilt from the server's answer, so ids the server does not return are dropped
    // as well, and the order follows the response.
    var thoughts = (await GetThoughtsAsync(thoughtIds, IncludeForgottenThoughts, ShouldHidePrivateThoughts)).Thoughts;
    // Private thoughts are also removed on the client, in case GetThoughtsAsync returns them
    // despite the flag.
    thoughts.RemoveAll(t => ShouldHidePrivateThoughts && t.IsPrivate);
    thoughtIds.Clear();
    thoughtIds.AddRange(thoughts.Select(t => t.Id));
  }

  private async Task RemoveHiddenThoughtsAsync(HashSet<Guid> thoughtIds)
  {
    using var perfScope = BeginOperation();
    if (IncludeForgottenThoughts && !ShouldHidePrivateThoughts)
    {
      // We already have the thoughts,
      // so it's not worth taking another round trip to the server to check just for forgotten or private thoughts.
      return;
    }
    var thoughts = (await GetThoughtsAsync(thoughtIds.ToList(), IncludeForgottenThoughts, ShouldHidePrivateThoughts)).Thoughts;
    thoughts.RemoveAll(t => ShouldHidePrivateThoughts && t.IsPrivate);
    thoughtIds.Clear();
    thoughtIds.UnionWith(thoughts.Select(t => t.Id));
  }

  private async Task<bool> DoesThoughtHaveOtherParentsAsync(Guid thoughtId, HashSet<Guid> otherThanTheseThoughts)
  {
    using var perfScope = BeginOperation();

    var otherParents = new HashSet<Guid>();
    // Only the parent direction is asked for, and every parent already in the given set is
    // ignored. The remaining parents are then filtered so that hidden ones do not count.
    otherParents.UnionWith((await GetRelatedThoughtIdsAsync(thoughtId, false, true, false)).Where(id => !otherThanTheseThoughts.Contains(id)));
    await RemoveHiddenThoughtsAsync(otherParents);
    return otherParents.Count() > 0;
  }

  /// <summary>
  /// Checks if a thought is private AND should be blocked from AI consumption.
  /// Returns true if the thought is private and AI-blocked should be respected.
  /// </summary>
  public bool IsPrivateAndBlockedForAi(Thought thought, bool shouldFilterPrivateThoughts)
  {
    // A null thought is reported as not blocked. This differs from the async overload, which
    // blocks thoughts it cannot load.
    if (thought == null || !shouldFilterPrivateThoughts)
    {
      return false;
    }
    return thought.IsPrivate;
  }

  /// <summary>
  /// Filters out private thoughts from a list if AI filtering is enabled.
  /// </summary>
  public void FilterPrivateThoughtsForAi(List<Thought> thoughts, bool shouldFilterPrivateThoughts)
  {
    if (thoughts == null || !shouldFilterPrivateThoughts)
    {
      return;
    }
    thoughts.RemoveAll(t => t.IsPrivate);
  }

  /// <summary>
  /// Checks if a thought is private AND should be blocked for AI consumption.
  /// </summary>
  public async Task<bool> IsPrivateAndBlockedForAiAsync(Guid thoughtId, bool shouldFilterPrivateThoughts)
  {
    if (!shouldFilterPrivateThoughts)
    {
      return false;
    }

    try
    {
      var thoughtResponse = await GetThoughtAsync(thoughtId);
      // The check fails closed: when shouldFilterPrivateThoughts is set, a thought that cannot be
      // loaded is treated as blocked.
      if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
      {
        // Can't load the thought - assume it should be blocked
        return true;
      }

      // Block it if it's marked as private
      return thoughtResponse.Thought.IsPrivate;
    }
    catch
    {
      // If we can't determine, err on the side of caution and block it
      return true;
    }
  }

  public async Task<int> CountThoughtsWithRelatedNameAsync(Guid thoughtId, string nameToFind)
  {
    using var perfScope = BeginOperation();
    return (await GetThoughtsWithRelatedNameAsync(thoughtId, nameToFind)).Count;
  }

  public async Task RenameThoughtsWithRelatedNameAsync(Guid thoughtId, string nameToFind, string newName)
  {
    using var perfScope = BeginOperation();
    var relatedThoughts = await GetThoughtsWithRelatedNameAsync(thoughtId, nameToFind);
    var newThoughtNames = new Dictionary<Guid, string>();
    foreach (var relatedThought in relatedThoughts)
    {
      var updatedName = relatedThought.Name;
      // Replace is ordinal and replaces every occurrence. For example, renaming "Car" to "Auto"
      // turns "Car Carrier" into "Auto Autorier".
      updatedName = updatedName.Replace(nameToFind, newName);
      newThoughtNames.Add(relatedThought.Id, updatedName);
    }
    await BrainLogicConnector.SetThoughtsNamesAsync(BrainId, newThoughtNames);
    // Invalidate caches so derived trees reload with new names
    if (newThoughtNames.Count > 0)
    {
      InvalidateDerivedThoughtCaches();
    }
  }

  public async Task<List<FindAndReplaceResult>> PreviewFindAndReplaceAsync(
    FindAndReplaceType type,
    string find,
    string replace,
    bool ignoreCase,
    bool isRegex,
    bool onlySelection,
    IEnumerable<Guid>? selectedThoughtIds = null)
  {
    using var perfScope = BeginOperation();
    
    IEnumerable<Guid>? filterIds = null;
    // An empty selection is treated as no filter, so the preview then covers the whole brain
    // rather than nothing.
    if (onlySelection && selectedThoughtIds != null && selectedThoughtIds.Any())
    {
      filterIds = selectedThoughtIds;
    }

    var response = await BrainLogicConnector.PreviewFindAndReplaceAsync(Brain.Id, type, find, replace, ignoreCase, isRegex, filterIds);
    return response.Item;
  }

  public async Task ExecuteFindAndReplaceAsync(List<FindAndReplaceResult> previewResults, Action<int> progressCallback)
  {
    using var perfScope = BeginOperation();
    await BrainLogicConnector.ExecuteFindAndReplaceAsync(Brain.Id, previewResults, progressCallback);
  }
}
