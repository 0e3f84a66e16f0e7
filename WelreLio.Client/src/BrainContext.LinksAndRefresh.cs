/*
 * Handles link lookups, link content titles and the refresh and undo/redo paths that bring the
 * local BrainGraph cache in line with the server. The read methods check BrainGraph first, send
 * only the missing ids to BrainLogicConnector, and coalesce what comes back into BrainGraph. Every
 * public method holds a BeginOperation scope that is disposed when it returns. UndoRedoShiftAsync
 * asks the server to shift the undo stack, turns the returned update requests into an Evictor and
 * fires a data-changed event. RefreshDataAsync takes an Evictor, reloads the navigation history,
 * affected graphs and links, then moves off the active thought if it was deleted or forgotten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace WelreLio.Client
{
    public abstract partial class BrainContext : IDisposable
    {
        /// <summary>
        /// Batch get links for multiple thoughts in a single round trip.
        /// Returns links for all thoughts in the input set.
        /// </summary>
        public async Task<Dictionary<Guid, List<Link>>> GetLinksForThoughtsBatchAsync(HashSet<Guid> thoughtIds)
        {
            // The scope is a using declaration, so it stays open across every await until the
            // method returns.
            using var scope = BeginOperation();
            var result = new Dictionary<Guid, List<Link>>();
            var uncachedIds = new HashSet<Guid>();

            foreach (var thoughtId in thoughtIds)
            {
                // A thought counts as cached only if it is loaded locally (second argument false)
                // and BrainGraph returns a non-null link list; a loaded thought whose links come
                // back null is still sent to the server.
                if (BrainGraph.IsThoughtLoaded(thoughtId, false))
                {
                    var links = BrainGraph.GetLinksForThought(thoughtId);
                    if (links != null)
                    {
                        result[thoughtId] = links;
                        continue;
                    }
                }

                uncachedIds.Add(thoughtId);
            }

            // Batch request uncached thoughts from server
            if (uncachedIds.Count > 0)
            {
                // All uncached ids go in one connector call, and each returned entry is added to
                // the result by key; an id the server leaves out gets no entry in the returned
                // dictionary.
                var batchResult = await BrainLogicConnector.GetLinksForThoughtsBatchAsync(BrainId, uncachedIds);
                foreach (var kvp in batchResult)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }

            // Filter out forgotten and private thoughts
            if (!IncludeForgottenThoughts || ShouldHidePrivateThoughts)
            {
                // Collect thought IDs to validate (those not in input set)
                var remoteThoughtIds = new HashSet<Guid>();
                // Collects link endpoints outside the input set; endpoints inside thoughtIds are
                // never checked. Example: input {A} with links A-B and A-C gives remoteThoughtIds
                // {B, C}.
                foreach (var kvp in result)
                {
                    foreach (var link in kvp.Value)
                    {
                        if (!thoughtIds.Contains(link.ThoughtIdA)) remoteThoughtIds.Add(link.ThoughtIdA);
                        if (!thoughtIds.Contains(link.ThoughtIdB)) remoteThoughtIds.Add(link.ThoughtIdB);
                    }
                }

                if (remoteThoughtIds.Count > 0)
                {
                    // The endpoints are fetched with the context's own forgotten and private
                    // flags, so only thoughts that pass those filters come back as valid.
                    var thoughtsResp = await GetThoughtsAsync(remoteThoughtIds, IncludeForgottenThoughts, ShouldHidePrivateThoughts);
                    var validThoughtIds = new HashSet<Guid>();
                    // If this request fails, no endpoint can be judged, so no links are removed.
                    if (thoughtsResp.IsSuccess())
                    {
                        foreach (var thought in thoughtsResp.Thoughts)
                        {
                            validThoughtIds.Add(thought.Id);
                        }
                    }
                    // Remove thoughts that didn't pass the filter
                    remoteThoughtIds.ExceptWith(validThoughtIds);
                    // After ExceptWith, only endpoints that failed the filter remain. Example:
                    // remote {B, C}, response holds B only, so C remains and every link touching C
                    // is removed from every list in the result.
                    if (thoughtsResp.IsSuccess() && remoteThoughtIds.Count > 0)
                    {
                        foreach (var kvp in result)
                        {
                            kvp.Value.RemoveAll(link =>
                                remoteThoughtIds.Contains(link.ThoughtIdA) ||
                                remoteThoughtIds.Contains(link.ThoughtIdB));
                        }
                    }
                }
            }

            // Update cache with newly fetched data
            if (uncachedIds.Count > 0)
            {
                foreach (var kvp in result)
                {
                    // Only entries for ids fetched from the server are coalesced, and this runs
                    // after filtering, so links dropped above are not written into BrainGraph.
                    if (uncachedIds.Contains(kvp.Key))
                    {
                        BrainGraph.Coalesce(kvp.Value);
                    }
                }
            }

            return result;
        }

        public async Task<LinkListResponse> GetLinksAsync(IEnumerable<Guid> linkIds)
        {
            using var scope = BeginOperation();
            // The set collapses duplicate ids, so each link is looked up and returned at most
            // once.
            var linkIdSet = new HashSet<Guid>(linkIds);
            var links = new List<Link>();
            links.AddRange(BrainGraph.GetLinks(linkIdSet));
            foreach (var link in links)
            {
                // Removing the cached ids leaves only the ones still missing. Example: request
                // {L1, L2, L3} with L1 cached sends only {L2, L3} to the server.
                linkIdSet.Remove(link.Id);
            }

            // When every id is cached, including when the input is empty, no server call is made.
            if (linkIdSet.Count == 0)
            {
                return LinkListResponse.CreateSuccess(links);
            }

            var response = await BrainLogicConnector.GetLinksAsync(BrainId, linkIdSet);
            if (!response.IsSuccess())
            {
                // On failure the server response is returned as is, and the cached links gathered
                // above are dropped.
                return response;
            }

            // Fetched links are coalesced into BrainGraph before being appended, so a later call
            // can serve them from cache.
            BrainGraph.Coalesce(response.Links);
            links.AddRange(response.Links);

            return LinkListResponse.CreateSuccess(links);
        }

        public async Task<LinkResponse> GetLinkAsync(Guid linkId, bool useCache = true)
        {
            using var scope = BeginOperation();
            // With useCache false the cache is skipped on both sides: it is not read, and the
            // fetched link is not coalesced into BrainGraph.
            if (useCache)
            {
                var link = BrainGraph.GetLink(linkId);
                if (link != null)
                {
                    return LinkResponse.CreateSuccess(link);
                }
            }

            var response = await BrainLogicConnector.GetLinkAsync(BrainId, linkId);
            if (useCache && response.IsSuccess() && response.Link != null)
            {
                BrainGraph.Coalesce(response.Link);
            }

            return response;
        }

        public async Task<(Link link, bool isFlipped)> GetLinkBetweenThoughtsAsync(Guid thoughtAId, Guid thoughtBId)
        {
            using var scope = BeginOperation();
            // Always asks the server and never reads or updates BrainGraph; the flip flag is
            // passed through exactly as the connector reports it.
            var (resp, flipped) = await BrainLogicConnector.GetLinkBetweenThoughtsAsync(BrainId, thoughtAId, thoughtBId);
            if (!resp.IsSuccess())
            {
                // Any failure collapses to (null, false), so the response details are not returned
                // to the caller.
                return (null, false);
            }

            var link = resp.Link;
            var isFlipped = flipped;
            return (link, isFlipped);
        }

        public async Task<GenericResponse<string>> GetContentTitleAsync(AttachmentSourceInfo attachmentSourceInfo)
        {
            using var scope = BeginOperation();
            IAttachmentSource attachmentSource = null;
            // A thought source is loaded with GetThoughtAsync (second argument false) and a link
            // source through the cached GetLinkAsync. Any other SourceType leaves attachmentSource
            // null, and it is passed to the connector as is.
            if (attachmentSourceInfo.SourceType == EntityType.Thought)
            {
                attachmentSource = (await GetThoughtAsync(attachmentSourceInfo.Id, false)).Thought;
            }
            else if (attachmentSourceInfo.SourceType == EntityType.Link)
            {
                attachmentSource = (await GetLinkAsync(attachmentSourceInfo.Id)).Link;
            }

            return await BrainLogicConnector.GetContentTitleAsync(BrainId, attachmentSource);
        }

        public async Task<GenericResponse<string>> GetContentTitleAsync(IAttachmentSource attachmentSource)
        {
            using var scope = BeginOperation();
            // Thin wrapper: the title comes straight from the connector with no cache involvement.
            return await BrainLogicConnector.GetContentTitleAsync(BrainId, attachmentSource);
        }

        public async Task<GenericResponse<string>> GetLinkContentTitleFromThoughtIdsAsync(Guid thoughtIdA, Guid thoughtIdB)
        {
            using var scope = BeginOperation();
            return await BrainLogicConnector.GetLinkContentTitleFromThoughtIdsAsync(BrainId, thoughtIdA, thoughtIdB);
        }

        public async Task RefreshDataAsync(Evictor evictor)
        {
            using var scope = BeginOperation();
            // Evictors with no data, and changes that touch only notes, return before any reload.
            if (!evictor.HasData())
            {
                return;
            }

            if (evictor.IsNotesOnlyChange)
            {
                // Don't refresh anything
                return;
            }

            // Refresh of thoughts
            var currThought = this.ActiveThought;
            // All refresh work is skipped when no thought is active.
            if (currThought != null)
            {
                // Union removes ids that appear both in InstancePtl and in NavigationStack; the
                // result is fetched with the current filters and coalesced into BrainGraph.
                var ids = InstancePtl.AsList().Union(NavigationStack.AsList()).ToList();
                var thoughts = await GetThoughtsAsync(ids, IncludeForgottenThoughts, ShouldHidePrivateThoughts);
                BrainGraph.Coalesce(thoughts.Thoughts);
                // The graph is captured before any reload, so the attachment comparison further
                // down compares the old graph with the new one.
                var lastThoughtGraph = CurrentThoughtGraph;
                // Changed, non-deleted thoughts other than the active one have their graphs
                // reloaded, but only if they appear in the last graph.
                var thoughtIds = evictor.Thoughts.Where(t => !t.Delete && currThought.Id != t.Id).Select(t => t.Id).ToArray();
                foreach (var thoughtId in thoughtIds)
                {
                    if (lastThoughtGraph != null && lastThoughtGraph.ContainsThoughts(thoughtId))
                    {
                        try
                        {
                            // A PrivateThoughtException skips that thought and the loop moves on
                            // to the next id.
                            await GetThoughtGraphAsync(thoughtId);
                        }
                        catch (PrivateThoughtException)
                        {
                            // Private thoughts will be cleaned up by the next instance of InstancePtl/Navigation Stack refresh
                        }
                    }
                }

                // Refresh of links
                var linkIds = evictor.Links.Where(l => !l.Delete).Select(l => l.Id);
                // Goes through GetLinksAsync, so only link ids that BrainGraph does not return are
                // requested from the server.
                await GetLinksAsync(linkIds);

                if (evictor.NeedsTabNameRefresh)
                {
                    Brain.Name = TabAgnosticBrainSettings.BrainName;
                }

                // Need to switch to a bona fide thought in case it was changed or deleted
                var currThoughtChange = evictor.Thoughts.Any(t => t.Id == currThought.Id) && evictor.Reason == DataChangeReason.ForgetThoughts;
                // Three branches: the active thought was deleted, it was forgotten while forgotten
                // thoughts are hidden, or its graph is simply reloaded.
                if (evictor.Thoughts.Any(t => t.Delete && currThought.Id == t.Id))
                {
                    // Pop the stack until we get to an existing thought
                    Guid? nextThoughtId = null;
                    // Pops InstancePtl, skips entries that GetThoughtAsync cannot load, and stops
                    // when the stack is empty or on the first entry not deleted. Example: stack
                    // [Home, X, Cur] with Cur deleted and X failing to load pops to Home and
                    // breaks.
                    while (true)
                    {
                        this.InstancePtl.Pop();
                        nextThoughtId = InstancePtl.Peek();
                        if (nextThoughtId != null && !(await GetThoughtAsync(nextThoughtId.Value)).IsSuccess())
                        {
                            continue;
                        }

                        if (nextThoughtId == null)
                        {
                            break;
                        }

                        if (evictor.Thoughts.Count(t => t.Delete && nextThoughtId == t.Id) == 0)
                        {
                            break;
                        }
                    }

                    // An empty stack falls back to Brain.HomeThoughtId; trackHistory false keeps
                    // this jump out of the navigation history.
                    await ActivateThoughtAsync(nextThoughtId ?? Brain.HomeThoughtId, trackHistory: false);
                }
                else if (currThoughtChange && !IncludeForgottenThoughts)
                {
                    // We can only navigate to thoughts that are not forgotten
                    Guid? nextThoughtId = null;
                    // Same popping loop, but it stops at the first loadable thought whose
                    // ForgottenDateTime is null, or when the stack is empty.
                    while (true)
                    {
                        this.InstancePtl.Pop();
                        nextThoughtId = InstancePtl.Peek();
                        if (nextThoughtId != null && !(await GetThoughtAsync(nextThoughtId.Value)).IsSuccess())
                        {
                            continue;
                        }

                        if (nextThoughtId == null || (await GetThoughtAsync(nextThoughtId.Value)).Thought!.ForgottenDateTime == null)
                        {
                            break;
                        }
                    }

                    await ActivateThoughtAsync(nextThoughtId ?? Brain.HomeThoughtId, trackHistory: false);
                }
                else
                {
                    // CurrentThoughtGraph is replaced only when the reload succeeds; otherwise the
                    // previous graph is kept.
                    var currentThoughtGraph = await GetThoughtGraphAsync(currThought.Id);
                    if (currentThoughtGraph.IsSuccess())
                    {
                        CurrentThoughtGraph = currentThoughtGraph.Data!;
                    }

                    // If the attachments differ between the old and new graphs and no content
                    // refresh is queued yet, one is added to the caller's evictor for the active
                    // thought.
                    if (!evictor.NeedsContentRefresh(currThought.Id)
                        && lastThoughtGraph != null
                        && currentThoughtGraph.IsSuccess()
                        && !lastThoughtGraph.HasSameAttachments(currentThoughtGraph.Data!))
                    {
                        evictor.WithContentRefresh(currThought.Id, isNotesOnlyChange: false);
                    }
                }

                // Runs after whichever branch was taken, so a newly activated thought also gets
                // the wallpaper check.
                await this.SwitchToDynamicWallpaperIfNeededAsync(false);
            }
        }


        public async Task<UndoRedoStack> GetUndoRedoStackAsync()
        {
            using var scope = BeginOperation();
            // Uses Brain.Id, not BrainId, and returns Item without checking whether the call
            // succeeded.
            return (await BrainLogicConnector.GetUndoRedoStackAsync(Brain.Id)).Item!;
        }

        public async Task UndoRedoShiftAsync(int steps)
        {
            using var scope = BeginOperation();
            UndoRedoResult? urr;
            // File system event processing is paused only while the server shift runs; the handle
            // is released before any cache work starts.
            using (fileSystemEventProcessor.GetPauseHandle())
            {
                var rUrr = await BrainLogicConnector.UndoRedoShiftAsync(Brain.Id, steps);
                if (!rUrr.IsSuccess())
                {
                    // A failed shift returns silently, with no eviction and no event.
                    return;
                }

                urr = rUrr.Item!;
            }

            var evictor = Evictor.Create(BrainId, Brain.UserId);
            var evict = false;

            IEnumerable<ThoughtUpdateRequest> thoughtUpdateRequests;
            IEnumerable<CalendarEventUpdateRequest> calendarEventUpdateRequests;
            // Negative steps mean undo and keep the IsForUndo requests; zero or positive steps
            // keep the IsForRedo ones. Link and attachment requests are not filtered by direction.
            if (steps < 0)
            {
                thoughtUpdateRequests = urr.ThoughtUpdateRequests.Where(t => t.IsForUndo);
                calendarEventUpdateRequests = urr.CalendarEventUpdateRequests.Where(t => t.IsForUndo);
            }
            else
            {
                thoughtUpdateRequests = urr.ThoughtUpdateRequests.Where(t => t.IsForRedo);
                calendarEventUpdateRequests = urr.CalendarEventUpdateRequests.Where(t => t.IsForRedo);
            }

            // Each icon update first looks up the thought's icon path and then removes that image
            // from the image cache.
            foreach (var t in thoughtUpdateRequests.Where(t => t.UpdateRequestType == ThoughtUpdateRequestType.IconUpdate))
            {
                RemoveImageFromCache(await GetThoughtIconPathAsync(t.EntityId));
            }

            if (thoughtUpdateRequests.Any(t => t.UpdateRequestType == ThoughtUpdateRequestType.EvictionWithDelete))
            {
                evictor.WithDeletedThoughts(thoughtUpdateRequests.Where(t => t.UpdateRequestType == ThoughtUpdateRequestType.EvictionWithDelete).Select(t => t.EntityId).ToArray());
                evict = true;
            }

            // Reload and IconUpdate requests are both queued as thoughts to reload.
            if (thoughtUpdateRequests.Any(t => t.UpdateRequestType == ThoughtUpdateRequestType.Reload || t.UpdateRequestType == ThoughtUpdateRequestType.IconUpdate))
            {
                evictor.WithThoughts(thoughtUpdateRequests.Where(t => t.UpdateRequestType == ThoughtUpdateRequestType.Reload || t.UpdateRequestType == ThoughtUpdateRequestType.IconUpdate).Select(t => t.EntityId).ToArray());
                evict = true;
            }

            // Every link and attachment request is taken as it is.
            if (urr.LinkUpdateRequests.Any())
            {
                evictor.WithLinks(urr.LinkUpdateRequests.Select(l => l.EntityId).ToArray());
                evict = true;
            }

            if (urr.AttachmentUpdateRequests.Any())
            {
                evictor.WithAttachments(urr.AttachmentUpdateRequests.Select(l => l.EntityId).ToArray());
                evict = true;
            }

            if (calendarEventUpdateRequests.Any(t => t.UpdateRequestType == CalendarEventUpdateRequestType.EvictionWithDelete))
            {
                evictor.WithDeletedCalendarEvents(calendarEventUpdateRequests.Where(e => e.UpdateRequestType == CalendarEventUpdateRequestType.EvictionWithDelete).Select(e => e.EntityId).ToArray());
                evict = true;
            }

            if (calendarEventUpdateRequests.Any(t => t.UpdateRequestType == CalendarEventUpdateRequestType.Eviction))
            {
                evictor.WithCalendarEvents(calendarEventUpdateRequests.Where(e => e.UpdateRequestType == CalendarEventUpdateRequestType.Eviction).Select(e => e.EntityId).ToArray());
                evict = true;
            }

            if (urr.NeedsPinsRefresh)
            {
                evictor.WithPinsRefresh();
                evict = true;
            }

            if (urr.NeedsBrainSettingsRefresh)
            {
                evictor.WithBrainSettingsRefresh();
                evict = true;
            }

            if (urr.NeedsWallpaperRefresh)
            {
                evictor.WithWallpaperRefresh();
                evict = true;
            }

            if (urr.NeedsContentRefresh)
            {
                evictor.WithContentRefresh(null, false);
                evict = true;
            }

            if (urr.NeedsTypesRefresh)
            {
                evictor.WithTypesRefresh();
                evict = true;
            }

            if (urr.NeedsTagsRefresh)
            {
                evictor.WithTagsRefresh();
                evict = true;
            }

            // Update things that are cached
            foreach (var t in thoughtUpdateRequests.Where(t => t.UpdateRequestType == ThoughtUpdateRequestType.Eviction))
            {
                // Plain Eviction requests for thoughts already loaded locally are queued for
                // reload through the evictor.
                if (BrainGraph.IsThoughtLoaded(t.EntityId, includeRemote: false))
                {
                    // Reload the thought
                    evictor.WithThoughts(t.EntityId);
                    evict = true;
                }
            }

            // The evict flag makes sure the event fires only when at least one kind of data was
            // added to the evictor.
            if (evict)
            {
                await eventBus.FireDataChangedAsync(new DataChangedEventArgs(evictor));
            }

            foreach (var t in thoughtUpdateRequests.Where(t => t.UpdateRequestType == ThoughtUpdateRequestType.Eviction))
            {
                // Eviction targets that are not loaded locally have their graphs fetched directly,
                // after the event has fired.
                if (!BrainGraph.IsThoughtLoaded(t.EntityId, includeRemote: false))
                {
                    await GetThoughtGraphAsync(t.EntityId);
                }
            }
        }
    }
}
