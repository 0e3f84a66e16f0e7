/*
 * Per-item handlers for a full rebuild of a brain's search index, called once for each thought,
 * link or calendar event in a pass. The warm-up handlers fill the instance fields first: the
 * parent-to-children map, the set of forgotten thoughts, and the sets of thoughts that have a
 * parent or any relation. Link warm-up reads the forgotten set, so thought warm-up has to run
 * before it. The indexing handlers then add each item and its attachments, keep running counts in
 * the shared IndexState, report progress after 500 ms, save a resume checkpoint and commit after
 * 60 s, and yield to the UI.
 */
using System.Collections.Concurrent;
using HtmlAgilityPack;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Search;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Search.Lucene;

public partial class LuceneSearcher : ISearcher, IAsyncDisposable
{
    private async Task ProcessThoughtIndexInternalAsync(
        SearchIndexData sd,
        Thought thought,
        HashSet<Guid> thoughtsWithParents,
        HashSet<Guid> thoughtsWithAnyRelation,
        IndexState si)
    {
        // Lazy linear scan of the whole map, re-run on each enumeration: the keys are thoughts
        // whose warm-up children include this thought.
        var relatedThoughtIds = taggedThoughtsDictionary.Where(x => x.Value.Contains(thought.Id))
            .Select(x => x.Key);

        // The call returns the updated attachment and event counts as a tuple, which are stored
        // back so the totals carry across items.
        var attachmentSearchResult = await sd.sa.AddAttachmentSourceToSearchIndexAsync(
            sd.brainContext, thought, relatedThoughtIds, si.attachmentCount, si.eventCount,
            overwriteForget: false, resetWfp: true, useAlternate: si.useUpdateDocument,
            flushDocumentLambda: () => FlushLuceneDocumentToIndexWriter(),
            lastCommitStopwatch: si.yieldStopwatch,
            thoughtsWithParents: thoughtsWithParents,
            thoughtsWithAnyRelation: thoughtsWithAnyRelation);
        si.attachmentCount = attachmentSearchResult.Item1;
        si.eventCount = attachmentSearchResult.Item2;

        si.thoughtCount++;
        lastProcessedThoughtId = thought.Id;

        // The notifier receives lastUpdateStopwatch itself; this handler does not restart it.
        if (si.lastUpdateStopwatch.ElapsedMilliseconds > 500)
        {
            sd.sa.NotifyIndexProgress(sd.brainContext.BrainId, sd.progressNotification,
                sd.notificationId, si.thoughtCount, si.linkCount, si.attachmentCount,
                si.lastUpdateStopwatch, "IndexStatusThoughts");
        }

        // Checkpoint: record the last thought reached (link and event ids empty), persist it as
        // JSON, then force a commit so the index matches the saved resume point.
        if (si.resumeIndexStopwatch.ElapsedMilliseconds > 60000)
        {
            sd.pendingBrainIndexState.UpdateState(si.startIndexDateTime, thought.Id,
                si.thoughtCount, Guid.Empty, si.linkCount, Guid.Empty,
                si.eventCount, si.attachmentCount);
            await sd.sa._clientLogic
                .SetPendingBrainIndexStateAsync(sd.brainContext.BrainId, sd.brainContext.Brain.UserId,
                    sd.pendingBrainIndexState.ToJson());
            sd.sa.CommitNow();
            si.resumeIndexStopwatch.Restart();
        }

        // Shares yieldStopwatch with the attachment call, which gets it as lastCommitStopwatch.
        await sd.sa.YieldForUIAsync(si.yieldStopwatch);
    }

    private async Task ProcessLinkIndexInternalAsync(
        SearchIndexData sd,
        Link link,
        IndexState si)
    {
        // Links pass no related-thought ids and none of the parent or relation sets that the
        // thought handler supplies.
        var attachmentSearchResult = await sd.sa.AddAttachmentSourceToSearchIndexAsync(
            sd.brainContext, link, null, si.attachmentCount, si.eventCount,
            overwriteForget: false, resetWfp: true, useAlternate: si.useUpdateDocument,
            flushDocumentLambda: () => FlushLuceneDocumentToIndexWriter(),
            lastCommitStopwatch: si.yieldStopwatch);
        si.attachmentCount = attachmentSearchResult.Item1;
        si.eventCount = attachmentSearchResult.Item2;

        si.linkCount++;
        lastProcessedLinkId = link.Id;
        if (si.lastUpdateStopwatch.ElapsedMilliseconds > 500)
        {
            sd.sa.NotifyIndexProgress(sd.brainContext.BrainId, sd.progressNotification,
                sd.notificationId, si.thoughtCount, si.linkCount, si.attachmentCount,
                si.lastUpdateStopwatch, "IndexStatusLinks");
        }

        if (si.resumeIndexStopwatch.ElapsedMilliseconds > 60000)
        {
            // The link checkpoint sets the thought id to empty and the link id to this link.
            sd.pendingBrainIndexState.UpdateState(si.startIndexDateTime, Guid.Empty,
                si.thoughtCount, link.Id, si.linkCount, Guid.Empty,
                si.eventCount, si.attachmentCount);
            await sd.sa._clientLogic
                .SetPendingBrainIndexStateAsync(sd.brainContext.BrainId, sd.brainContext.Brain.UserId,
                    sd.pendingBrainIndexState.ToJson());
            sd.sa.CommitNow();
            si.resumeIndexStopwatch.Restart();
        }

        await sd.sa.YieldForUIAsync(si.yieldStopwatch);
    }

    /// <summary>
    /// Key is a thought that has graph children; value is the ids of those children. tagCount
    /// counts the keys added.
    /// </summary>
    private readonly Dictionary<Guid, List<Guid>> taggedThoughtsDictionary = [];
    private int tagCount = 0;

    /// <summary>
    /// Updated after each item is indexed.
    /// </summary>
    private Guid lastProcessedThoughtId;
    private Guid lastProcessedLinkId;
    private Guid lastProcessedEventId;

    private async Task WarmUpTaggedThoughtsDictionary(SearchIndexData sd, Thought thought, IndexState si)
    {
        ThoughtGraph? linkedThoughts = null;
        try
        {
            // Fetches the thought's graph; only its Children are used.
            var linkedThoughtsTask = sd.brainContext.GetThoughtGraphInternalAsync(
                thought.Id, true, true, false);
            var linkedThoughtsResponse = await linkedThoughtsTask;
            linkedThoughts = linkedThoughtsResponse.Data;
        }
        catch (Exception ex)
        {
            // On failure the error is logged, linkedThoughts stays null and the thought gets no
            // map entry.
            logger.Error(LogMessage.Create(ex.Message));
        }

        if (linkedThoughts != null && linkedThoughts.Children.Count > 0)
        {
            // Dictionary.Add throws on a key that is already present, so warming the same thought
            // twice in one pass fails here.
            taggedThoughtsDictionary.Add(thought.Id, [.. linkedThoughts.Children.Select(t => t.Id)]);
            tagCount++;
        }

        // Warm-up sends no progress notification; it only refreshes this brain's last-progress
        // time and restarts the stopwatch itself.
        if (si.lastUpdateStopwatch.ElapsedMilliseconds > 500)
        {
            sd.sa._lastIndexProgressTime.AddOrUpdate(sd.brainContext.BrainId,
                DateTime.UtcNow, (_, _) => DateTime.UtcNow);
            si.lastUpdateStopwatch.Restart();
        }

        await sd.sa.YieldForUIAsync(si.yieldStopwatch);
    }

    /// <summary>
    /// Ids of thoughts whose ForgottenDateTime is set, filled during thought warm-up.
    /// </summary>
    private HashSet<Guid> forgottenThoughts = [];
    private int forgottenThoughtsWalked = 0;

    /// <summary>
    /// Filled by link warm-up and passed to thought indexing.
    /// </summary>
    private readonly HashSet<Guid> thoughtsWithParents = [];
    private readonly HashSet<Guid> thoughtsWithAnyRelation = [];
    private int linksWalked = 0;

    private async Task ThoughtWarmupForgotHandlerAsync(SearchIndexData sd, Thought thought, IndexState si)
    {
        if (thought.ForgottenDateTime != null)
        {
            forgottenThoughts.Add(thought.Id);
        }
        forgottenThoughtsWalked++;
        // Yields only on every ORPHAN_PRE_PASS_YIELD_EVERY-th thought, for example the 100th,
        // 200th and so on if the constant were 100. Forgotten and kept thoughts count alike.
        if (forgottenThoughtsWalked % ORPHAN_PRE_PASS_YIELD_EVERY == 0)
        {
            sd.sa._lastIndexProgressTime.AddOrUpdate(sd.brainContext.BrainId,
                DateTime.UtcNow, (_, _) => DateTime.UtcNow);
            await sd.sa.YieldForUIAsync(si.yieldStopwatch);
        }
    }

    private async Task LinkWarmupForgotHandlerAsync(SearchIndexData sd, Link link, IndexState si)
    {
        // Only Normal links count. Other kinds are skipped, and linksWalked does not grow for
        // them.
        if (link.Kind == LinkKind.Normal)
        {
            var forgottenThoughtA = forgottenThoughts.Contains(link.ThoughtIdA);
            var forgottenThoughtB = forgottenThoughts.Contains(link.ThoughtIdB);
            // An end counts as related only when the opposite end is not forgotten. For a link A–B
            // with only B forgotten, B is added and A is not. Whether the added end is itself
            // forgotten is not checked.
            if (!forgottenThoughtB) thoughtsWithAnyRelation.Add(link.ThoughtIdA);
            if (!forgottenThoughtA) thoughtsWithAnyRelation.Add(link.ThoughtIdB);

            // With Child, B gains A as parent; with Parent, A gains B as parent, in each case only
            // if that parent is not forgotten.
            if (link.Relation == LinkRelation.Child && !forgottenThoughtA)
            {
                thoughtsWithParents.Add(link.ThoughtIdB);
            }
            else if (link.Relation == LinkRelation.Parent && !forgottenThoughtB)
            {
                thoughtsWithParents.Add(link.ThoughtIdA);
            }
            linksWalked++;
            if (linksWalked % ORPHAN_PRE_PASS_YIELD_EVERY == 0)
            {
                sd.sa._lastIndexProgressTime.AddOrUpdate(sd.brainContext.BrainId,
                    DateTime.UtcNow, (_, _) => DateTime.UtcNow);
                await sd.sa.YieldForUIAsync(si.yieldStopwatch);
            }
        }
    }

    private async Task EventIndexInternalEntryHandlerAsync(SearchIndexData sd, CalendarEvent calEvent, IndexState si)
    {
        // Events with a non-empty SourceId are skipped entirely: they are not counted,
        // checkpointed or yielded on.
        if (calEvent.SourceId == null || calEvent.SourceId == Guid.Empty)
        {
            sd.sa.AddCalendarEventToSearchIndex(calEvent, sd.brainContext.Brain.BrainVisibility,
                "", 0, si.useUpdateDocument);
            si.eventCount++;
            lastProcessedEventId = calEvent.Id;
            if (si.lastUpdateStopwatch.ElapsedMilliseconds > 500)
            {
                sd.sa.NotifyIndexProgress(sd.brainContext.BrainId, sd.progressNotification,
                    sd.notificationId, si.thoughtCount, si.linkCount, si.attachmentCount,
                    si.lastUpdateStopwatch, "IndexStatusEvents");
            }

            if (si.resumeIndexStopwatch.ElapsedMilliseconds > 60000)
            {
                // The event checkpoint sets the thought and link ids to empty and the event id to
                // this event.
                sd.pendingBrainIndexState.UpdateState(si.startIndexDateTime, Guid.Empty,
                    si.thoughtCount, Guid.Empty, si.linkCount, calEvent.Id,
                    si.eventCount, si.attachmentCount);
                await sd.sa._clientLogic
                    .SetPendingBrainIndexStateAsync(sd.brainContext.BrainId, sd.brainContext.Brain.UserId,
                        sd.pendingBrainIndexState.ToJson());
                sd.sa.CommitNow();
                si.resumeIndexStopwatch.Restart();
            }

            await sd.sa.YieldForUIAsync(si.yieldStopwatch);
        }
    }
}
