/*
 * Builds the Lucene search index for one brain in a fixed order of phases: thoughts, links,
 * events, then attachments. Each phase walks the brain through BrainContext enumerators and writes
 * documents through the shared _indexWriter. The brain's stored index version is set to 0 at the
 * start and to 19 only after every phase finishes and CommitNow runs, so the finally block can
 * tell a finished run from a failed or cancelled one by reading the version back. A cancelled
 * phase saves its last processed id and running counts into the PendingBrainIndexState. A later
 * call with resumeIndex restores those counts and skips the phases already done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.QueryParsers.Flexible.Core.Nodes;
using Lucene.Net.QueryParsers.Flexible.Standard.Config;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Support;
using Lucene.Net.Support.IO;
using Lucene.Net.Util;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using DocType = WelreLio.Search.Lucene.SearchDef.DocType;
using Field = WelreLio.Search.Lucene.SearchDef.Field;
using Store = Lucene.Net.Documents.Field.Store;

namespace WelreLio.Search.Lucene
{
    public partial class LuceneSearcher
    {
        /// <summary>
        /// Runs one full or resumed indexing pass; forceIndex and resumeIndex decide how existing
        /// documents are treated and where enumeration starts. Exceptions are caught and logged,
        /// and StopIndexingBrainAsync runs on every exit path.
        /// </summary>
        private async Task IndexBrainAsync(BrainContext brainContext, PendingBrainIndexState pendingBrainIndexState, Guid notificationId, ProgressNotification progressNotification, Func<Guid, Task>? onIndexStartedAsync = null, Action<Guid, int, int, int>? onIndexCompleted = null, Action<Guid, string>? onIndexIncomplete = null, bool forceIndex = false, bool resumeIndex = false)
        {
            // Stays empty unless the catch block fills it; the finally block then reports it
            // instead of the generic warning text.
            string indexError = "";
            try
            {
                // Lowers the priority of whichever thread is running at this point; code after an
                // await may continue on a different thread.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                Stopwatch indexStopwatch = Stopwatch.StartNew();
                Stopwatch lastUpdateStopwatch = Stopwatch.StartNew();
                // resumeIndexStopwatch and yieldStopwatch are only handed to IndexAttachmentsAsync
                // below, while indexStopwatch only feeds the final debug log.
                Stopwatch resumeIndexStopwatch = Stopwatch.StartNew();
                Stopwatch yieldStopwatch = Stopwatch.StartNew();

                if (onIndexStartedAsync != null)
                {
                    // Awaited before the version reset, so the callback runs before anything in
                    // the index changes.
                    await onIndexStartedAsync(notificationId);
                }

                // On resume this is replaced by the saved start time, so the integrity check date
                // written at the end is when the whole run began, not when the resumed part began.
                DateTime startIndexDateTime = DateTime.UtcNow;
                int thoughtCount = 0;
                int linkCount = 0;
                int eventCount = 0;
                int attachmentCount = 0;

                // Phases always run in order; these flags let a resume skip the phases a
                // checkpoint shows as finished.
                bool skipThoughtPhase = false;
                bool skipLinkPhase = false;
                bool skipEventPhase = false;

                // Set index to incomplete (0)
                await _clientLogic.SetIndexVersionAsync(brainContext.BrainId, 0);

                // If resuming, restore phase state before creating cancellation token
                if (resumeIndex)
                {
                    // Counts continue from the checkpoint, so the totals reported at the end
                    // include work done before the cancellation.
                    startIndexDateTime = pendingBrainIndexState.StartIndexDateTime;
                    thoughtCount = pendingBrainIndexState.ThoughtCount;
                    linkCount = pendingBrainIndexState.LinkCount;
                    attachmentCount = pendingBrainIndexState.AttachmentCount;
                    eventCount = pendingBrainIndexState.EventCount;

                    // An attachment phase checkpoint means all three earlier phases had finished.
                    if (pendingBrainIndexState.IsInAttachmentPhase)
                    {
                        skipThoughtPhase = true;
                        skipLinkPhase = true;
                        skipEventPhase = true;
                    }
                    else
                    {
                        // A saved link id means thoughts finished; a saved event id means thoughts
                        // and links finished. For example, a checkpoint with LastIndexedLinkId set
                        // and LastIndexedEventId empty skips thoughts, resumes links after that
                        // id, then runs events in full. A thought checkpoint leaves both flags
                        // false and reruns the thought phase, pre-passes included.
                        skipThoughtPhase = pendingBrainIndexState.LastIndexedLinkId != Guid.Empty
                                        || pendingBrainIndexState.LastIndexedEventId != Guid.Empty;
                        skipLinkPhase = pendingBrainIndexState.LastIndexedEventId != Guid.Empty;
                    }
                }
                else if (forceIndex)
                {
                    // Only a forced run that is not a resume clears the brain's existing
                    // documents; a resume never does, even with forceIndex set.
                    RemoveBrainFromIndex(brainContext.BrainId);
                }

                // A forced run removed welrelio's documents first, so plain adds cannot create
                // duplicates. Every other run, resume included, replaces documents matched by
                // their Id term.
                bool useUpdateDocument = !forceIndex;

                CancellationTokenSource localCancellationTokenSource = new();
                // TryAdd does nothing if welrelio already has an entry, and in that case this
                // source is not the one stored in the dictionary.
                _indexingCancellationTokens.TryAdd(brainContext.BrainId, localCancellationTokenSource);

                // Both helpers report at most once per 500 ms measured on lastUpdateStopwatch and
                // differ only in the status key, so the thought phase shows a different status
                // label than the link and event phases.
                void NotifyThoughtIndexProgressIfIntervalElapsed()
                {
                    if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                    {
                        NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, attachmentCount, lastUpdateStopwatch, "IndexStatusThoughts");
                    }
                }

                void NotifyIndexProgressIfIntervalElapsed()
                {
                    if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                    {
                        NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, attachmentCount, lastUpdateStopwatch, "IndexStatusLinks");
                    }
                }

                if (!skipThoughtPhase)
                {
                    // Maps each tag id to the ids of the children in that tag's thought graph. It
                    // feeds both the pre-pass below and the tag list stored on each thought's
                    // document.
                    Dictionary<Guid, List<Guid>> taggedThoughtsDictionary = new();
                    int tagCount = 0;
                    await brainContext.PerformActionOnAllTagsAsync(async tag =>
                    {
                        ThoughtGraphResponse tagResponse = await brainContext.GetThoughtGraphAsync(tag.Id, false);

                        ThoughtGraph tagGraph = tagResponse.Data;

                        List<Guid> linkedThoughtIds = tagGraph.Children.Select(child => child.Id).ToList();

                        taggedThoughtsDictionary.Add(tag.Id, linkedThoughtIds);

                        tagCount++;
                    }, localCancellationTokenSource);


                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        // Cancelling during the pre-passes returns without saving a checkpoint, so
                        // the pending state stays as it was passed in.
                        return;
                    }
                    logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: Got {tagCount} tags in brain {brainContext.BrainId} to index."));

                    // Pre-pass: compute exact forgotten set
                    HashSet<Guid> forgottenThoughts = new();
                    int forgottenThoughtsWalked = 0;
                    // Collects every thought that appears among any tag's children. Each thought
                    // scans all the tag lists, so the cost grows with the number of thoughts times
                    // the number of tagged children.
                    await brainContext.PerformActionOnAllThoughtsAsync(Guid.Empty, async thought =>
                    {
                        if (taggedThoughtsDictionary.Any(kv => kv.Value.Contains(thought.Id)))
                        {
                            forgottenThoughts.Add(thought.Id);
                        }
                        forgottenThoughtsWalked++;
                    }, localCancellationTokenSource);

                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // Pre-pass: compute thoughts that have parents or at least one relation via the links graph.
                    HashSet<Guid> thoughtsWithParents = new();
                    HashSet<Guid> thoughtsWithAnyRelation = new();
                    int linksWalked = 0;
                    // Each link adds both ends as related but only ThoughtIdB as having a parent.
                    // A thought that only ever appears as ThoughtIdA therefore has a relation but
                    // no parent.
                    await brainContext.PerformActionOnAllLinksAsync(Guid.Empty, async link =>
                    {
                        thoughtsWithAnyRelation.Add(link.ThoughtIdA);
                        thoughtsWithAnyRelation.Add(link.ThoughtIdB);
                        thoughtsWithParents.Add(link.ThoughtIdB);
                        linksWalked++;
                    }, localCancellationTokenSource);

                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: Pre-pass walked {forgottenThoughtsWalked} thoughts ({forgottenThoughts.Count} forgotten) and {linksWalked} links. {thoughtsWithParents.Count} thoughts have parents, {thoughtsWithAnyRelation.Count} have any relation."));

                    Guid lastProcessedThoughtId = Guid.Empty;
                    // Starts after the saved thought id when one is set. The pre-passes above
                    // always walk from Guid.Empty, so the sets are complete even on a resume.
                    await brainContext.PerformActionOnAllThoughtsAsync(pendingBrainIndexState.LastIndexedThoughtId, async thought =>
                    {
                        lastProcessedThoughtId = thought.Id;

                        // Every thought gets this document, including those in forgottenThoughts;
                        // with useUpdateDocument it replaces any document carrying the same Id
                        // term.
                        Document doc2 = CreateDocument2ForThought(thought, brainContext, useUpdateDocument);

                        // A failed write is logged and skipped, so one bad thought does not stop
                        // the phase.
                        try
                        {
                            if (useUpdateDocument)
                            {
                                _indexWriter.UpdateDocument(new Term("Id", thought.Id.ToString()), doc2);
                            }
                            else
                            {
                                _indexWriter.AddDocument(doc2);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn(LogMessage.Create($"Skipping Thought doc {thought.Id}: {e.GetType().Name}: {e.Message}"));
                        }

                        // Thoughts in this set get only the first document; they add nothing to
                        // thoughtCount and skip the progress check.
                        if (forgottenThoughts.Contains(thought.Id))
                        {
                            return;
                        }

                        // The tag list holds every tag key whose child list contains this thought;
                        // the two flags come from the link pre-pass.
                        Document doc1 = CreateDocument1ForThought(
                            thought, brainContext,
                            TruncateTitleAndMarkdown(thought.Label),
                            taggedThoughtsDictionary.Keys.Where(key => taggedThoughtsDictionary[key].Contains(thought.Id)).ToList(),
                            thoughtsWithParents.Contains(thought.Id),
                            thoughtsWithAnyRelation.Contains(thought.Id),
                            useUpdateDocument);

                        try
                        {
                            if (useUpdateDocument)
                            {
                                _indexWriter.AddDocument(doc1);
                            }
                            else
                            {
                                _indexWriter.AddDocument(doc1);
                            }
                            // thoughtCount rises only when this write succeeds, whereas the link
                            // and event counts rise before their writes are attempted.
                            thoughtCount++;
                        }
                        catch (Exception e)
                        {
                            logger.Warn(LogMessage.Create($"Skipping Thought doc {thought.Id}: {e.GetType().Name}: {e.Message}"));
                        }

                        NotifyThoughtIndexProgressIfIntervalElapsed();
                    }, localCancellationTokenSource);

                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        // Nothing is saved if cancellation came before the first thought. The
                        // checkpoint stores empty link and event ids, so a resume reruns the
                        // thought phase from this id.
                        if (lastProcessedThoughtId != Guid.Empty)
                        {
                            pendingBrainIndexState.UpdateState(startIndexDateTime, lastProcessedThoughtId, thoughtCount, Guid.Empty, linkCount, Guid.Empty, eventCount, attachmentCount);
                            await SaveCancellationCheckpointAsync(brainContext, pendingBrainIndexState);
                        }
                        return;
                    }
                    logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: Thought indexing complete. Added {thoughtCount} thoughts in brain {brainContext.BrainId} to index."));
                }

                if (!skipLinkPhase)
                {
                    Guid lastProcessedLinkId = Guid.Empty;

                    await brainContext.PerformActionOnAllLinksAsync(pendingBrainIndexState.LastIndexedLinkId, async link =>
                    {
                        // fetch these once to avoid redundant loads
                        Thought parentThought = (await brainContext.GetThoughtAsync(link.ThoughtIdA)).Thought;
                        // ThoughtIdA is treated as the parent and ThoughtIdB as the child,
                        // matching the parent pre-pass. Names are used as they are, while labels
                        // fall back to an empty string.
                        Thought childThought = (await brainContext.GetThoughtAsync(link.ThoughtIdB)).Thought;

                        Document doc1 = link.CreateDocumentFor(DocType.Link, DocBuilder.For<Link>((doc, obj) =>
                        {
                            doc.Add(new StringField(Field.Id, obj.Id.ToString(), Store.YES));
                            // The suggestion text joins four parts in order: parent name, parent
                            // label, child name and child label. Each part is truncated and
                            // separated by a newline, and the joined text is truncated once more.
                            StringBuilder linkText = new StringBuilder(256);
                            AddTruncatedText(linkText, parentThought.Name);
                            linkText.Append('\n');
                            AddTruncatedText(linkText, parentThought.Label ?? "");
                            linkText.Append('\n');
                            AddTruncatedText(linkText, childThought.Name);
                            linkText.Append('\n');
                            AddTruncatedText(linkText, childThought.Label ?? "");
                            doc.AddSuggestionTextOnceWelreLioLogic(TruncateTitleAndMarkdown(linkText.ToString()));
                            doc.Add(new StringField(Field.BrainId, brainContext.BrainId.ToString(), Store.YES));
                            doc.Add(new TextField(Field.ParentThoughtText, parentThought.Name, Store.YES));
                            doc.Add(new TextField(Field.ChildThoughtText, childThought.Name, Store.YES));
                            doc.Add(new TextField(Field.ParentDescriptionMarkdown, parentThought.Label ?? "", Store.YES));
                            doc.Add(new TextField(Field.ChildDescriptionMarkdown, childThought.Label ?? "", Store.YES));
                            // Color, name and label are indexed for search but not stored, so they
                            // cannot be read back from a hit.
                            doc.Add(new TextField(Field.Color, obj.ColorInt?.ToString() ?? "", Store.NO));
                            doc.Add(new TextField(Field.FileName, obj.Name ?? "", Store.NO));
                            doc.Add(new TextField(Field.Label, obj.CachedLabel ?? "", Store.NO));
                        }));

                        // The counter and the checkpoint id move on before the write, so a link
                        // whose write fails is still counted and is not retried on resume.
                        linkCount++;
                        lastProcessedLinkId = link.Id;

                        try
                        {
                            if (useUpdateDocument)
                            {
                                _indexWriter.UpdateDocument(new Term("Id", link.Id.ToString()), doc1);
                            }
                            else
                            {
                                _indexWriter.AddDocument(doc1);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn(LogMessage.Create($"Skipping Link doc {link.Id}: {e.GetType().Name}: {e.Message}"));
                        }

                        NotifyIndexProgressIfIntervalElapsed();
                    }, localCancellationTokenSource);

                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        if (lastProcessedLinkId != Guid.Empty)
                        {
                            // A saved link id with an empty event id makes a resume skip thoughts
                            // and continue links after this id.
                            pendingBrainIndexState.UpdateState(startIndexDateTime, Guid.Empty, thoughtCount, lastProcessedLinkId, linkCount, Guid.Empty, eventCount, attachmentCount);
                            await SaveCancellationCheckpointAsync(brainContext, pendingBrainIndexState);
                        }
                        return;
                    }
                    logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: Link indexing complete. Added {linkCount} links in brain {brainContext.BrainId} to index."));
                }

                if (!skipEventPhase)
                {
                    Guid lastProcessedEventId = Guid.Empty;

                    await brainContext.PerformActionOnAllEventsAsync(pendingBrainIndexState.LastIndexedEventId, async eventObj =>
                    {
                        // The start time is formatted as, for example, 2024-03-05_14:07:09.
                        string? timeStr = eventObj.StartDateTime.ToString("yyyy-MM-dd_HH:mm:ss");

                        Document doc1 = eventObj.CreateDocumentFor(DocType.Event, DocBuilder.For<CalendarEvent>((doc, obj) =>
                        {
                            doc.Add(new StringField(Field.Id, obj.Id.ToString(), Store.YES));
                            doc.Add(new StringField(Field.BrainId, brainContext.BrainId.ToString(), Store.YES));
                            // Status is stored as its integer value, so an enum member with value
                            // 2 becomes the string "2".
                            doc.Add(new StringField(Field.EventType, ((int)obj.Status).ToString(), Store.YES));
                            doc.Add(new TextField(Field.FileName, obj.Summary ?? "", Store.NO));
                            doc.Add(new TextField(Field.Color, obj.ColorInt?.ToString() ?? "", Store.NO));
                            // From and To both receive the start time string. Its fixed-width
                            // year-first form makes string order match time order.
                            doc.Add(new StringField(Field.From, timeStr ?? "", Store.NO));
                            doc.Add(new StringField(Field.To, timeStr ?? "", Store.NO));
                            StringBuilder eventText = new StringBuilder(320);
                            AddTruncatedText(eventText, obj.Summary);
                            eventText.Append('\n');
                            AddTruncatedText(eventText, obj.Description);
                            // Appends the timestamp after the summary and description, so the date
                            // becomes part of the suggestion text.
                            if (!string.IsNullOrEmpty(timeStr))
                            {
                                eventText.Append('\n');
                                eventText.Append(timeStr);
                            }
                            doc.AddSuggestionTextOnceWelreLioLogic(TruncateTitleAndMarkdown(eventText.ToString()));
                        }));

                        // As in the link phase, the count and checkpoint id move on before the
                        // write is attempted.
                        eventCount++;
                        lastProcessedEventId = eventObj.Id;

                        try
                        {
                            if (useUpdateDocument)
                            {
                                _indexWriter.UpdateDocument(new Term("Id", eventObj.Id.ToString()), doc1);
                            }
                            else
                            {
                                _indexWriter.AddDocument(doc1);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn(LogMessage.Create($"Skipping Event doc {eventObj.Id}: {e.GetType().Name}: {e.Message}"));
                        }

                        NotifyIndexProgressIfIntervalElapsed();
                    }, localCancellationTokenSource);

                    if (localCancellationTokenSource.IsCancellationRequested)
                    {
                        if (lastProcessedEventId != Guid.Empty)
                        {
                            // A saved event id marks thoughts and links as done, so a resume only
                            // restarts events after this id.
                            pendingBrainIndexState.UpdateState(startIndexDateTime, Guid.Empty, thoughtCount, Guid.Empty, linkCount, lastProcessedEventId, eventCount, attachmentCount);
                            await SaveCancellationCheckpointAsync(brainContext, pendingBrainIndexState);
                        }
                        return;
                    }
                    logger.Info(LogMessage.Create($"Index Brain {brainContext.BrainId}: Event indexing complete. Added {eventCount} events in brain {brainContext.BrainId} to index."));
                }

                // Receives the running counts, the shared stopwatches and the local cancellation
                // source, and returns the attachment total that the completion callback reports.
                attachmentCount = await IndexAttachmentsAsync(brainContext, pendingBrainIndexState,
                                                              attachmentCount, progressNotification, notificationId,
                                                              thoughtCount, linkCount,
                                                              lastUpdateStopwatch, resumeIndexStopwatch,
                                                              startIndexDateTime, yieldStopwatch,
                                                              localCancellationTokenSource);

                // A cancel during attachments returns with the version still 0, so the finally
                // block reports the run as incomplete.
                if (localCancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // Commits before the version is set to 19; if the commit throws, the version stays
                // 0 and the run counts as incomplete.
                CommitNow();

                // Set index to completed version for this client (19)
                await _clientLogic.SetIndexVersionAsync(brainContext.BrainId, 19);
                // Records the run's start time, which on a resume is the original start restored
                // from the checkpoint.
                await _clientLogic.SetLastIndexIntegrityCheckDateTimeAsync(brainContext.BrainId, brainContext.Brain.UserId, startIndexDateTime);
                // Clear any pending resume state — indexing completed fully.
                await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId, null);

                // The reported counts include work done before a resume.
                onIndexCompleted?.Invoke(notificationId, thoughtCount, linkCount, attachmentCount);

                // Increased only when every phase and the commit succeeded.
                _brainsIndexedCount++;
                logger.Debug(LogMessage.Create($"{brainContext.BrainId}: Brain Indexing completed in {indexStopwatch.ElapsedMilliseconds} ms."));
            }
            catch (Exception ex)
            {
                // Keeps only the message for the error list and the incompleteness warning; the
                // full exception goes to the log.
                indexError = $"Error while indexing brain \"{brainContext.BrainId}\". Exception: {ex.Message}";
                _unexpectedIndexErrors.Add(indexError);
                logger.Error(LogMessage.Create($"Error while indexing brain \"{brainContext.BrainId}\". Exception: {ex}"));
            }
            finally
            {
                // Reads back the stored version instead of keeping a local flag, so early returns,
                // cancellations and exceptions are all judged the same way.
                bool completedFully = await _clientLogic.GetIndexVersionAsync(brainContext.BrainId) == 19;

                // The warning and the callback fire only while this notification id is still
                // registered in _indexingNotifications.
                if (!completedFully && _indexingNotifications.Values.Contains(notificationId))
                {
                    string warningMsg = !string.IsNullOrEmpty(indexError)
                        ? indexError
                        : "An error occured or indexing was cancelled and index may not be complete.";

                    logger.Warn(LogMessage.Create(warningMsg));
                    onIndexIncomplete?.Invoke(notificationId, warningMsg);
                }

                // Runs after success, cancellation and failure alike.
                await StopIndexingBrainAsync(brainContext.BrainId);
            }
        }
    }
}
