/*
 * Gathers plex data for the given thoughts and links and pushes it to the browser through the plex
 * animator's showExtraLinks and showLinkMetadata calls. Both public methods share one flow: return
 * if the component is disposed, wait on Vulcan until the full layout replaces the provisional one,
 * parse the comma-separated GUIDs, fetch in batches, then build JSON-ready objects. Cancellation
 * is checked between each stage. Disposal, disconnect and task-cancel exceptions end a call
 * quietly, and any other exception is logged. RequestExtraLinks also fills the component's
 * _thoughtAttachmentCounts and triggers a re-render so the markup picks up those counts.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Services;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Graphics;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using static WelreLio.Core.Model.Transient.ThoughtGraph;

namespace VulcanShared.Controls;

public partial class PlexControl : VenusComponentBase, IAsyncDisposable
{
    /// <summary>
    /// For each thought ID, builds that thought's link list and its indicator list (private, note,
    /// event and tag icons) and sends them together with the row height and active thought.
    /// Per-thought work runs at most two at a time. A thought whose links or thought lookup fails
    /// adds nothing and does not stop the other thoughts.
    /// </summary>
    public async Task RequestExtraLinks(string thtIdsString, Guid activeThtId, CancellationTokenSource cancellationTokenSource)
    {
        try
        {
            if (_disposed)
                return;

            // On Vulcan, links from api/thought/child-plex are fetched from C# and sent as JSON, meaning the
            // virtual transforms haven't been applied — absX/absY are centered around (0,0) instead of the
            // correct viewport screen positions. We must wait until the virtual transform is applied.
            if (BackendPlatformInfo.IsVulcan && NavState.IsProvisionalLayout)
            {
                // If provisional flag is still set, the full layout may already be done and the event missed.
                // Register the handler, then re-check — this closes the race window.
                var transformReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler completes the wait and then detaches itself, so a later layout event
                // cannot touch this finished request. RunContinuationsAsynchronously keeps the
                // rest of this method from running inline inside the event raiser.
                void OnFullLayoutReady() { transformReady.TrySetResult(); NavState.FullLayoutReady -= OnFullLayoutReady; }
                NavState.FullLayoutReady += OnFullLayoutReady;

                // Re-check after registering — if provisional already cleared, fire immediately
                if (!NavState.IsProvisionalLayout)
                    NavState.FullLayoutReady -= OnFullLayoutReady;
                else
                    using (cancellationTokenSource.Token.Register(() => transformReady.TrySetCanceled()))
                        await transformReady.Task;
            }

            // This also covers the case where the token fires during the wait. A cancelled wait
            // throws TaskCanceledException, which the outer catch swallows.
            if (cancellationTokenSource.IsCancellationRequested) return;

            var sw = Stopwatch.StartNew();

            // Parse thought IDs to GUIDs (parse once, use everywhere)
            var linkIdsSet = new HashSet<Guid>();
            // The HashSet removes repeats, so "a,a,b" yields two IDs. Entries that fail to parse
            // are skipped silently, and an empty string yields an empty set.
            foreach (var idStr in thtIdsString.Split(","))
            {
                if (cancellationTokenSource.IsCancellationRequested) return;
                if (Guid.TryParse(idStr, out var g))
                    linkIdsSet.Add(g);
            }

            // Both lists are shared by the parallel tasks and are only written under a lock on the
            // list itself.
            var jsLinks = new List<JSLink>();
            var jsIndicatorLists = new List<JSIndicatorList>();

            // The token makes ForEachAsync stop starting new thoughts once cancellation is
            // requested.
            var fop = new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = cancellationTokenSource.Token
            };

            // Snapshot one-way filtering state (accessed from parallel tasks)
            var safeOneWayLinkSources = NavState.SafeOneWayLinkSources;
            // The flags are read once so that every parallel task applies the same setting even if
            // it changes mid-run.
            var hideNotes = HideNoteIconsInPlex;
            var hideTags = HideTagsInPlex;

            Dictionary<Guid, List<Link>> allLinks;
            try
            {
                // One batch call fetches links for all thoughts. If it fails, the whole request is
                // dropped and nothing is sent to the script side.
                allLinks = await BrainContext.GetLinksForThoughtsBatchAsync(linkIdsSet);
            }
            catch (Exception)
            {
                return;
            }
            if (cancellationTokenSource.IsCancellationRequested) return;

            await Parallel.ForEachAsync(linkIdsSet, fop, async (thtId, ct) =>
            {
                if (ct.IsCancellationRequested)
                    return;

                var tempSw = Stopwatch.StartNew();

                // A thought missing from the batch result gets no links and no indicators, because
                // this return comes before the indicator steps.
                if (!allLinks.TryGetValue(thtId, out var links))
                    return;

                var graphElapsed = tempSw.ElapsedMilliseconds;
                JSIndicatorList? indicatorList = null;

                if (ct.IsCancellationRequested) return;

                ThoughtResponse response;
                try
                {
                    // If the lookup fails, this thought is dropped entirely, including its links.
                    response = await BrainContext.GetThoughtAsync(thtId);
                }
                catch (Exception)
                {
                    return;
                }

                // When the response is not successful, the private, note and event indicators are
                // skipped, but tags and links are still processed.
                if (response.IsSuccess())
                {
                    var thought = response.Thought;

                    if (thought.ACType == (int)ACType.Private)
                    {
                        // The list is created lazily, so a thought only appears in
                        // jsIndicatorLists if at least one indicator is added. For example, a
                        // private thought with notes, no events and no tags gets a list of two:
                        // private, then note.
                        indicatorList ??= new JSIndicatorList(thtId);
                        var requestId = ImageRequestManager.GetImageRequestId(
                            InteractionContext.ClientInfo.ClientId,
                            ImageRequest.IsPrivateIndicatorIcon,
                            BrainContext.Brain.BrainVisibility!);
                        indicatorList.indicators.Add(new JSIndicator
                        {
                            indicatorId = thought.Id,
                            name = thought.CleanedUpName,
                            imageAddress = $"{VC.ResourcePrefix}/image-request/{requestId}",
                            indicatorType = "private"
                        });
                    }

                    // Use pre-computed indicator info (same as Mac's note/event indicators)
                    if (!hideNotes && thought.ThoughtIconInfo.HasNotes)
                    {
                        indicatorList ??= new JSIndicatorList(thtId);
                        var requestId = ImageRequestManager.GetImageRequestId(
                            InteractionContext.ClientInfo.ClientId,
                            ImageRequest.HasNotesIndicatorIcon,
                            BrainContext.Brain.BrainVisibility!);
                        indicatorList.indicators.Add(new JSIndicator
                        {
                            indicatorId = thought.Id,
                            name = thought.CleanedUpName,
                            imageAddress = $"{VC.ResourcePrefix}/image-request/{requestId}",
                            indicatorType = "note"
                        });
                    }

                    // Unlike notes and tags, the event indicator has no hide setting.
                    if (thought.ThoughtIconInfo.EventCount > 0)
                    {
                        indicatorList ??= new JSIndicatorList(thtId);
                        var requestId = ImageRequestManager.GetImageRequestId(
                            InteractionContext.ClientInfo.ClientId,
                            ImageRequest.HasEventIndicatorIcon,
                            BrainContext.Brain.BrainVisibility!);
                        indicatorList.indicators.Add(new JSIndicator
                        {
                            indicatorId = thought.Id,
                            name = thought.CleanedUpName,
                            imageAddress = $"{VC.ResourcePrefix}/image-request/{requestId}",
                            indicatorType = "event"
                        });
                    }
                }

                if (!hideTags)
                {
                    if (ct.IsCancellationRequested) return;

                    // The thought's fetched links are passed in alongside the ID.
                    var tags = await BrainContext.GetThoughtTagsAsync(
                        thtId, links, cancellationTokenSource);

                    if (tags.Count > 0)
                    {
                        indicatorList ??= new JSIndicatorList(thtId);
                        // Sorting happens before the indicators are built, so tag icons appear in
                        // sorted order after any private, note or event icons.
                        await NavState.SortThoughtsAsync(tags);
                        foreach (var tag in tags)
                        {
                            // Cancelling here returns before the shared lists are touched, so this
                            // thought contributes neither indicators nor links.
                            if (ct.IsCancellationRequested) return;
                            var requestId = ImageRequestManager.GetImageRequestId(
                                InteractionContext.ClientInfo.ClientId,
                                tag.IconImageRequest,
                                BrainContext.Brain.BrainVisibility!);
                            var indicator = new JSIndicator
                            {
                                indicatorId = tag.Id,
                                name = tag.CleanedUpName,
                                label = !string.IsNullOrWhiteSpace(tag.Label) ? tag.Label : null,
                                imageAddress = $"{VC.ResourcePrefix}/image-request/{requestId}",
                                indicatorType = "tag"
                            };
                            if (tag.CachedForegroundColor.HasValue)
                                indicator.foreColorCss = tag.CachedForegroundColor.Value.ToCssRgba();
                            // The background colour is sent at alpha 0.5, while the foreground
                            // uses ToCssRgba's default.
                            if (tag.CachedBackgroundColor.HasValue)
                                indicator.backColorCss = tag.CachedBackgroundColor.Value.ToCssRgba(0.5);
                            indicatorList.indicators.Add(indicator);
                        }
                    }
                }

                var elapsed = tempSw.ElapsedMilliseconds;
                // Only thoughts whose work took over 100 ms are logged.
                if (elapsed > 100)
                    logger.Info(LogMessage.Create($"[PERF] RequestExtraLinks SLOW thought {thtId}: graph={graphElapsed}ms total={elapsed}ms"));

                // Filtering runs on a copy, so the list held in allLinks stays as fetched.
                var sortedLinks = new List<Link>(links);
                ThoughtGraph.FilterOneWayLinks(sortedLinks, safeOneWayLinkSources);

                var thisJsLinks = new List<JSLink>();
                foreach (var link in sortedLinks)
                {
                    thisJsLinks.Add(new JSLink
                    {
                        id = link.Id,
                        idA = link.ThoughtIdA,
                        idB = link.ThoughtIdB,
                        relation = (int)link.Relation,
                        color = link.CachedColor?.To24BitRgb() ?? 0,
                        label = link.CachedLabel,
                        thickness = link.CachedThickness,
                        direction = link.CachedDir,
                        meaning = (int)link.Meaning
                    });
                }

                if (thisJsLinks.Count > 0)
                {
                    // Up to two tasks can append at once, and List is not thread-safe. Links from
                    // different thoughts therefore arrive in no fixed order.
                    lock (jsLinks)
                    {
                        jsLinks.AddRange(thisJsLinks);
                    }
                }

                if (indicatorList != null)
                {
                    lock (jsIndicatorLists)
                    {
                        jsIndicatorLists.Add(indicatorList);
                    }
                }
            });

            if (cancellationTokenSource.IsCancellationRequested) return;

            // Batch-get attachment counts (mirrors Mac's SetAttachmentCountsOnThoughts).
            try
            {
                // A failure here is only logged at debug level. The links and indicators are still
                // sent.
                var attachmentCountsDict = await BrainContext.GetAttachmentCountsForDisplayBatchAsync(linkIdsSet);
                foreach (var kvp in attachmentCountsDict)
                {
                    _thoughtAttachmentCounts[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                logger.Debug(LogMessage.Create("Failed to batch-get attachment counts: " + ex.Message));
            }

            sw.Stop();
            // The call is not awaited, so the re-render below does not wait on the JavaScript
            // side.
            SafeJsAsync(
                async () => await VulcanJS.PlexAnimatorInvokeVoidAsync("showExtraLinks", RowHeightPixels, activeThtId, jsLinks, jsIndicatorLists),
                "RequestExtraLinks"
            );

            // InvokeAsync moves the render back onto the component's dispatcher. After the
            // parallel loop, this method may be running on a thread-pool thread.
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException) { }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            // Only the message is logged; the stack trace is not kept.
            logger.Error(LogMessage.Create("Exception in RequestExtraLinks: " + e.Message));
        }
    }

    /// <summary>
    /// Sends whether each link has notes, plus its attachment count, for the comma-separated link
    /// IDs. It uses the same disposal check, layout wait and parsing rules as RequestExtraLinks.
    /// </summary>
    public async Task RequestLinkMetadata(string linkIdsString, CancellationTokenSource cancellationTokenSource)
    {
        try
        {
            if (_disposed)
                return;

            // On Vulcan, links from api/thought/child-plex are fetched from C# and sent as JSON, meaning the
            // virtual transforms haven't been applied — absX/absY are centered around (0,0) instead of the
            // correct viewport screen positions. We must wait until the virtual transform is applied.
            if (BackendPlatformInfo.IsVulcan && NavState.IsProvisionalLayout)
            {
                // If provisional flag is still set, the full layout may already be done and the event missed.
                // Register the handler, then re-check — this closes the race window.
                var transformReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnFullLayoutReady() { transformReady.TrySetResult(); NavState.FullLayoutReady -= OnFullLayoutReady; }
                NavState.FullLayoutReady += OnFullLayoutReady;

                // Re-check after registering — if provisional already cleared, fire immediately
                if (!NavState.IsProvisionalLayout)
                    NavState.FullLayoutReady -= OnFullLayoutReady;
                else
                    using (cancellationTokenSource.Token.Register(() => transformReady.TrySetCanceled()))
                        await transformReady.Task;
            }

            if (cancellationTokenSource.IsCancellationRequested) return;

            var sw = Stopwatch.StartNew();

            // Collect all link IDs for batch attachment metadata lookup
            var linkIdsSet = new HashSet<Guid>();
            foreach (var idStr in linkIdsString.Split(","))
            {
                if (cancellationTokenSource.IsCancellationRequested) return;
                // As above, repeated and unparseable IDs collapse or drop out before the batch
                // query.
                if (Guid.TryParse(idStr, out var g))
                    linkIdsSet.Add(g);
            }

            var linkMetadataList = new List<JSLinkMetadata>();

            // Single batch query for all attachment metadata (hasNotes + attachmentCount)
            var metadataDict = await BrainContext.GetAttachmentMetadataBatchAsync(linkIdsSet);

            // Item1 of each value is the has-notes flag and Item2 is the attachment count. Only
            // links present in the result are sent, so IDs the query does not return are left out.
            // A failing batch call is not caught locally and ends in the outer catch.
            foreach (var kvp in metadataDict)
            {
                linkMetadataList.Add(new JSLinkMetadata
                {
                    linkId = kvp.Key,
                    hasNotes = kvp.Value.Item1,
                    attachmentCount = kvp.Value.Item2
                });
            }

            // A late cancellation still prevents the script call, even though the query has
            // already run.
            if (cancellationTokenSource.IsCancellationRequested) return;

            sw.Stop();
            SafeJsAsync(
                async () => await VulcanJS.PlexAnimatorInvokeVoidAsync("showLinkMetadata", linkMetadataList),
                "RequestLinkMetadata"
            );
        }
        catch (ObjectDisposedException) { }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create("Exception in RequestLinkMetadata: " + e.Message));
        }
    }
}
