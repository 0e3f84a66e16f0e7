/*
 * Deletes thoughts, links and link types through BrainLogicConnector, activates thoughts and links
 * for navigation, and builds thought graphs from the local BrainGraph cache or the backend. Most
 * methods open a BeginOperation scope for their whole run. Outside a Vulcan context, thought
 * deletion pauses the file system event processor and first checks that attached local files can
 * be removed, raising alerts through the notification manager when they cannot. Activation fetches
 * a graph with GetThoughtGraphAsync, turns on forgotten or private thoughts when the target would
 * be hidden, records history and hands off to ThoughtFocused, which records the visit in the
 * background. Graph and link lookups try BrainGraph first and coalesce backend results into it.
 */
using System.Diagnostics;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Client.Connectors;
using WelreLio.Sys;
using static WelreLio.Sys.Extensions;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    /// <summary>
    /// Returns Ready when the path is neither an existing file nor an existing directory, because
    /// fileState starts as Ready and neither check runs. With notifyUser false the state is still
    /// returned but no alert is raised. The alert title depends on isMove, and the message depends
    /// on the state: Locked, ReadOnly, or any other non-Ready value.
    /// </summary>
    protected async Task<MoveOrDeleteState> CheckPathMoveOrDeleteStateAsync(string path, bool isMove, bool notifyUser = true)
    {
        using var scope = BeginOperation();

        MoveOrDeleteState fileState = MoveOrDeleteState.Ready;
        var reason = "";
        if (File.Exists(path))
        {
            fileState = WelreLio.Core.CoreUtilities.CheckFileMoveOrDeleteState(path);
        }
        else if (Directory.Exists(path))
        {
            fileState = WelreLio.Core.CoreUtilities.CheckFolderMoveOrDeleteState(path, out reason);
        }
        if (fileState != MoveOrDeleteState.Ready && notifyUser)
        {
            // A folder check can fill reason. When reason is not empty it replaces path, so the
            // name in the alert comes from reason rather than from the folder itself.
            path = string.IsNullOrEmpty(reason) ? path : reason;
            var name = System.IO.Path.GetFileName(path);
            if (isMove)
            {
                if (fileState == MoveOrDeleteState.Locked)
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("Message.Attachment.MoveFileInOutBrain", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.FileLocked"), name));
                else if (fileState == MoveOrDeleteState.ReadOnly)
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("Message.Attachment.MoveFileInOutBrain", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.ReadOnlyFile"), name));
                else
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("Message.Attachment.MoveFileInOutBrain", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.UnknownFileState"), name));
            }
            else
            {
                if (fileState == MoveOrDeleteState.Locked)
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("ContentView.Delete", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.FileLocked"), name));
                else if (fileState == MoveOrDeleteState.ReadOnly)
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("ContentView.Delete", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.ReadOnlyFile"), name));
                else
                    await notificationManager.RaiseAlertAsync(AlertClientId, WelreLio.Core.Localization.GetText("ContentView.Delete", 1), string.Format(WelreLio.Core.Localization.GetText("ContentView.UnknownFileState"), name));
            }
        }
        return fileState;
    }

    /// <summary>
    /// Returns false if listing the attachments fails, or on the first existing InternalFile or
    /// DynamicWallpaperImage file that is not Ready. Only those two types reach the disk check. A
    /// thought with no such files on disk yields true.
    /// </summary>
    private async Task<bool> CheckIfThoughtAttachmentsCanBeDeletedAsync(Guid thoughtId)
    {
        using var scope = BeginOperation();

        var resp = await BrainLogicConnector.GetAllAttachmentsAsync(Brain.Id, thoughtId, Attachment.EntityType.Thought);
        if (resp.HasErrors())
            return false;

        var atts = resp.Data.Attachments.Where(att => (att.Type == AttachmentType.InternalFile || att.Type == AttachmentType.Moment || att.Type == AttachmentType.DynamicWallpaperImage || att.Type == AttachmentType.Picture)).ToList();
        foreach (var att in atts)
        {
            if (att.Type == AttachmentType.InternalFile || att.Type == AttachmentType.DynamicWallpaperImage)
            {
                var localFilePath = BrainFilePathResolver.ResolveFullAttachmentLocation(att);
                if (File.Exists(localFilePath))
                {
                    var fi = new FileInfo(localFilePath);
                    // The read-only attribute is cleared on disk before the state check. It is not
                    // restored, even when this method or the later deletion fails.
                    fi.IsReadOnly = false;
                    // Passing false for isMove means any alert uses the delete title. The user is
                    // alerted about the blocking file before false is returned.
                    var fileState = await CheckPathMoveOrDeleteStateAsync(localFilePath, false);
                    if (fileState != MoveOrDeleteState.Ready)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// In a Vulcan context the connector deletes directly, with no local attachment check and no
    /// pause. Otherwise the pause handle covers both the check and the connector call, and the
    /// using block releases it on the early error return as well. Derived thought caches are
    /// invalidated only after a successful delete.
    /// </summary>
    public async Task<BasicResponse> DeleteThoughtAsync(Guid thoughtId)
    {
        using var scope = BeginOperation();

        BasicResponse response;
        if (IsVulcanBrainContext)
        {
            response = await BrainLogicConnector.DeleteThoughtsAsync(ClientId, Brain.Id, new List<Guid> { thoughtId });
        }
        else
        {
            using (fileSystemEventProcessor.GetPauseHandle())
            {
                var canDelete = await CheckIfThoughtAttachmentsCanBeDeletedAsync(thoughtId);
                if (!canDelete)
                {
                    return BasicResponse.CreateError($"Check if thought attachments can be deleted failed for thought {thoughtId}");
                }
                response = await BrainLogicConnector.DeleteThoughtsAsync(ClientId, Brain.Id, new List<Guid> { thoughtId });
            }
        }
        if (response.IsSuccess())
        {
            InvalidateDerivedThoughtCaches();
        }
        return response;
    }

    /// <summary>
    /// Every thought is checked before any deletion, in list order. The first thought that fails
    /// returns an error naming it, and nothing is deleted because the connector call comes after
    /// the loop. An empty list skips the checks and passes an empty list to the connector.
    /// </summary>
    public async Task<BasicResponse> DeleteThoughtsAsync(List<Guid> thoughtIds)
    {
        using var scope = BeginOperation();

        BasicResponse response;
        if (IsVulcanBrainContext)
        {
            response = await BrainLogicConnector.DeleteThoughtsAsync(ClientId, Brain.Id, thoughtIds);
        }
        else
        {
            using (fileSystemEventProcessor.GetPauseHandle())
            {
                foreach (var thoughtId in thoughtIds)
                {
                    var canDelete = await CheckIfThoughtAttachmentsCanBeDeletedAsync(thoughtId);
                    if (!canDelete)
                    {
                        return BasicResponse.CreateError($"Check if thought attachments can be deleted failed for thought {thoughtId}");
                    }
                }
                response = await BrainLogicConnector.DeleteThoughtsAsync(ClientId, Brain.Id, thoughtIds);
            }
        }
        if (response.IsSuccess())
        {
            InvalidateDerivedThoughtCaches();
        }
        return response;
    }

    public async Task<BasicResponse> DeleteLinkAsync(Guid linkId)
    {
        using var scope = BeginOperation();

        using (fileSystemEventProcessor.GetPauseHandle())
        {
            // The single link is wrapped in a one-element list for the batch connector call.
            return await BrainLogicConnector.DeleteLinksAsync(BrainId, new List<Guid> { linkId });
        }
    }

    /// <summary>
    /// Loads the child's graph without siblings, then keeps only parent-to-child links, where
    /// ThoughtIdA is a dropped parent and ThoughtIdB is the child. Example: child C with parents P1
    /// and P2, keeping P1, deletes only the link P2→C. DeleteLinksAsync takes its own pause handle
    /// inside this one.
    /// </summary>
    public async Task<BasicResponse> DeleteOtherParentLinksAsync(Guid childId, Guid parentIdToKeep)
    {
        using var scope = BeginOperation();

        var childThoughtGraphResp = await GetThoughtGraphAsync(childId, false, null);
        var parentIds = childThoughtGraphResp.Data.Parents.Select(p => p.Id).Where(id => id != parentIdToKeep).ToList();
        var linkIds = childThoughtGraphResp.Data.Links
            .Where(l => parentIds.Contains(l.ThoughtIdA) && l.ThoughtIdB == childId).Select(t => t.Id).ToList();
        using (fileSystemEventProcessor.GetPauseHandle())
        {
            return await DeleteLinksAsync(linkIds);
        }
    }

    public async Task<BasicResponse> DeleteLinksAsync(List<Guid> linkIds)
    {
        using var scope = BeginOperation();

        using (fileSystemEventProcessor.GetPauseHandle())
        {
            return await BrainLogicConnector.DeleteLinksAsync(BrainId, linkIds);
        }
    }

    public async Task<BasicResponse> DeleteLinkTypeAsync(Guid linkTypeId)
    {
        using var scope = BeginOperation();

        using (fileSystemEventProcessor.GetPauseHandle())
        {
            return await BrainLogicConnector.DeleteLinkTypeAsync(BrainId, linkTypeId);
        }
    }

    /// <summary>
    /// A thought of kind Picture counts as not existing. Any source type other than Thought or Link
    /// returns false.
    /// </summary>
    public async Task<bool> ThoughtOrLinkExistsAsync(AttachmentSourceInfo thoughtOrLinkInfo)
    {
        using var scope = BeginOperation();

        if (thoughtOrLinkInfo.SourceType == Attachment.EntityType.Thought)
        {
            var thought = (await GetThoughtAsync(thoughtOrLinkInfo.Id)).Thought;
            return (thought != null && thought.Kind != ThoughtKind.Picture);
        }
        else if (thoughtOrLinkInfo.SourceType == Attachment.EntityType.Link)
        {
            var link = (await GetLinkAsync(thoughtOrLinkInfo.Id)).Link;
            return (link != null);
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Navigate to the source of the given attachment.
    /// </summary>
    /// <param name="attachmentSource">The attachment source to activate.</param>
    public async Task ActivateThoughtOrLinkAsync(IAttachmentSource attachmentSource)
    {
        using var scope = BeginOperation();

        // The layout is always Unknown for activation built from an attachment source.
        await ActivateThoughtOrLinkAsync(new AttachmentSourceInfo(attachmentSource.Id, attachmentSource.SourceType, Core.Model.LayoutType.Unknown));
    }

    public async Task ActivateThoughtOrLinkAsync(ISearchableEntity searchableEntity)
    {
        // The searchable entity type is cast to Attachment.EntityType by numeric value before
        // being routed through the AttachmentSourceInfo overload.
        await ActivateThoughtOrLinkAsync(new AttachmentSourceInfo(searchableEntity.Id, (Attachment.EntityType)searchableEntity.SearchableEntityType, Core.Model.LayoutType.Unknown));
    }

    /// <summary>
    /// A missing link throws NonExistantLinkException, and a Jump-kind link returns without
    /// activating anything. Before choosing the target, the filters are widened when they would
    /// hide thought B.
    /// </summary>
    public async Task ActivateThoughtOrLinkAsync(AttachmentSourceInfo thoughtOrLinkInfo)
    {
        using var scope = BeginOperation();

        if (thoughtOrLinkInfo.SourceType == Attachment.EntityType.Thought)
        {
            await ActivateThoughtAsync(thoughtOrLinkInfo.Id);
        }
        else if (thoughtOrLinkInfo.SourceType == Attachment.EntityType.Link)
        {
            var linkResult = await GetLinkAsync(thoughtOrLinkInfo.Id);
            var link = linkResult.Link;
            if (link == null) throw new NonExistantLinkException(thoughtOrLinkInfo.Id);

            if (link.Kind == LinkKind.Jump) return; //not a real thought, ignore

            // Only thought B is checked here, even when the target chosen below is thought A.
            if ((!IncludeForgottenThoughts || ShouldHidePrivateThoughts))
            {
                var thoughtB = (await GetThoughtAsync(link.ThoughtIdB)).Thought;
                if (!IncludeForgottenThoughts)
                {
                    if (thoughtB.ForgottenDateTime.HasValue) await SetIncludeForgottenThoughtsAsync(true);
                }
                if (ShouldHidePrivateThoughts)
                {
                    if (thoughtB.ACType == 1) await SetHidePrivateThoughtsAsync(false);
                }
            }
            // Example: a Jumped link from A to B activates B, and any other meaning activates A.
            // Nothing happens if that thought is already active.
            var newThoughtId = (link.Meaning == LinkMeaning.Jumped) ? link.ThoughtIdB : link.ThoughtIdA;
            if (newThoughtId != ActiveThought.Id)
            {
                await ActivateThoughtAsync(newThoughtId);
            }
        }
    }

    /// <summary>
    /// Will take care of loading and coordinating the loading of the thought and
    /// it's related siblings, parents, childrens, jumps and attachments.
    /// </summary>
    public async Task ActivateThoughtAsync(Guid thoughtId, bool showSiblings = true, bool trackHistory = true, AttachmentSourceInfo focusHere = null)
    {
        // Returns silently when the activation preventer refuses, when the thought is already
        // active and fully loaded, or when the graph fetch fails. In those cases no history or
        // focus is recorded.
        using var scope = BeginOperation();

        if (activationPreventer.PreventActivation())
            return;

        if (CurrentThoughtGraph != null && ActiveThought != null && ActiveThought.Id == thoughtId && BrainGraph.IsThoughtLoaded(thoughtId, true))
        {
            // The thought is already loaded in the cache. No need to re-load.
            return;
        }

        var getThoughtGraphResp = await GetThoughtGraphAsync(thoughtId, showSiblings);
        if (!getThoughtGraphResp.IsSuccess())
        {
            return;
        }

        // The graph was fetched under the current filters. The filter changes below make the newly
        // active thought visible afterwards.
        CurrentThoughtGraph = getThoughtGraphResp.Data;

        // If somehow this thought was not included in the last graph, we may need to unhide private or include forgotten thoughts.        
        if (CurrentThoughtGraph.ActiveThought.ForgottenDateTime != null && !IncludeForgottenThoughts)
        {
            await SetIncludeForgottenThoughtsAsync(true);
        }

        if (CurrentThoughtGraph.ActiveThought.ACType == 1 && ShouldHidePrivateThoughts) // ACType == 1 is a private thought.
        {
            await SetHidePrivateThoughtsAsync(false);
        }

        if (CurrentThoughtGraph.ActiveThought != null & trackHistory)
        {
            // History is pushed only when trackHistory is true, so callers navigating back can
            // pass false to avoid pushing the same entry again.
            NavigationStack.Push(CurrentThoughtGraph.ActiveThought.Id);
        }

        // Passing false means the wallpaper is replaced only if the attachment found differs from
        // the current one.
        await SwitchToDynamicWallpaperIfNeededAsync(false);

        // ThoughtFocused returns at once, and its recording work continues on a background task
        // after this method finishes.
        ThoughtFocused(thoughtId);

        OnActivatingThought(new ActivatingEventArgs(CurrentThoughtGraph.ActiveThought.Id, Core.Model.EntityType.Thought));
    }

    /// <summary>
    /// Looks up the top-level attachments of the cached wallpaper source thought and takes the
    /// first whose name starts with "wallpaper.". A failed lookup, or no source id, leaves
    /// newWallpaper null, which clears any current wallpaper. The != comparison uses the type's
    /// equality, and forceReload replaces the wallpaper even when it is equal.
    /// </summary>
    private async Task SwitchToDynamicWallpaperIfNeededAsync(bool forceReload)
    {
        using var scope = BeginOperation();

        Attachment? newWallpaper = null;
        if (ActiveThought.CachedDynamicWallpaperSourceId != null)
        {
            var getAttsResp = await GetTopLevelAttachmentsAsync(ActiveThought.CachedDynamicWallpaperSourceId.Value, Attachment.EntityType.Thought);
            if (getAttsResp.HasErrors() == false)
            {
                newWallpaper = getAttsResp.Item.FirstOrDefault(a => a.Name?.StartsWith("wallpaper.") == true);
            }
        }

        if (newWallpaper != null)
        {
            if (newWallpaper != CurrentBrainDynamicWallpaper || forceReload)
            {
                var oldWallpaper = CurrentBrainDynamicWallpaper ?? (await GetWallpaperAttachmentAsync(false)).Item1;
                CurrentBrainDynamicWallpaper = newWallpaper;

            }
        }
        else if (CurrentBrainDynamicWallpaper != null)
        {
            var oldWallpaper = CurrentBrainDynamicWallpaper;
            CurrentBrainDynamicWallpaper = null;
        }
    }

    /// <summary>
    /// The push happens only when the top of InstancePtl differs, so focusing the same thought
    /// twice in a row adds one entry and starts no second background task.
    /// </summary>
    public void ThoughtFocused(Guid thtId)
    {
        if (InstancePtl.Peek() != thtId)
        {
            InstancePtl.Push(thtId);
            Task.Run(async () =>
            {
                using var scope = BeginOperation();

                /// This is a fun thing where we capture the last X thought IDs that you navigated to,
                /// that way we can allow you to hit the back arrow, just like a browser.
                try
                {
                    if (CurrentThoughtGraph?.ActiveThought != null)
                    {
                        // The local timestamp is set immediately, while the server-side activation
                        // is recorded only after the delay.
                        CurrentThoughtGraph.ActiveThought.ActivationDateTime = DateTime.UtcNow;
                    }
                    // The delay is 1500 ms. The time sent is taken after the wait, and thtId is
                    // recorded even if another thought became active during it.
                    await Task.Delay(1500);
                    await SetThoughtActivatedAsync(DateTime.UtcNow, thtId);
                    // Icon verification runs only when the brain's access context allows writing.
                    if (Brain.AccessContext.CanWrite == true)
                    {
                        await BrainLogicConnector.VerifyThoughtIconAsync(this.BrainGraph.Brain.Id, thtId);
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the timestamp, activation or icon steps are logged with code
                    // 4981 and do not stop the steps below.
                    logger.Error("Exception in ThoughtFocused: " + ex, 4981);
                }
                // These steps sit outside the try, so they run even when activation recording
                // failed. Exceptions here are left to EnableExceptionLogging.
                this.BrainGraph.GlobalPtl.Push(thtId);
                await this.BrainGraph.SaveGlobalPastThoughtsListAsync();
                OnAddToRecentThoughts?.Invoke(this, (await GetThoughtAsync(thtId)).Thought);

            }).EnableExceptionLogging();
        }


    }

    /// <summary>
    /// If a search results in two thoughts that have the same name, we need to disambiguate them in the UI.  Do nearly that
    /// here for now.  We disambiguate them by appending the name(s) of their parent(s) separated by colons.
    /// </summary>
    public async Task DisambiguateSearchResultsAsync(List<SearchResult> results)
    {
        using var scope = BeginOperation();

        // Groups case-insensitively by NameForSearch and skips results with no source or no name.
        // Only groups with more than one member are kept, so "Plan" and "plan" form a group while
        // unique names are untouched.
        var dupGroups =
            from r in results
            where r.Source != null &&
            r.Source.NameForSearch != null
            group r by r.Source.NameForSearch?.ToLower() into g
            where g.Count() > 1
            select g;
        foreach (var grp in dupGroups)
        {
            foreach (var r in grp)
            {
                // Only Thought sources are rewritten. Other entities in a duplicate group keep
                // their display string.
                if (r.Source is Thought)
                {
                    try
                    {
                        var displayString = await GetDisambiguatedThoughtNameAsync((Thought)r.Source);
                        r.DisplayString = displayString;
                        // The context is whatever follows CleanedUpName. Example: "Plan < Work"
                        // with root "Plan" gives the context "< Work" after the trim.
                        var rootLength = ((Thought)r.Source).CleanedUpName.Length;
                        if (displayString.Length > rootLength)
                        {
                            r.DisambiguationContext = displayString.Substring(rootLength).Trim();
                        }
                    }
                    catch (NonExistantThoughtException)
                    {
                        // gut says this is OK, no need to disambiguate a thought that doesn't exist
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds the name of a thought and appends the first parent (or first jump) if the thought cannot be located in
    /// root (i.e. it has a parent).
    /// </summary>
    private async Task<string> GetDisambiguatedThoughtNameAsync(Thought thought)
    {
        // Uses all parents when there are any, otherwise all jumps, and joins their names with " &
        // ". Example: parents Work and Home give "Plan < Work & Home". With neither, the bare
        // CleanedUpName is returned.
        using var scope = BeginOperation();

        var thoughtGraphResp = await GetThoughtGraphAsync(thought.Id, false);
        List<Thought> parentList;
        if (thoughtGraphResp.Data.Parents.Count > 0)
        {
            parentList = thoughtGraphResp.Data.Parents;
        }
        else if (thoughtGraphResp.Data.Jumps.Count > 0)
        {
            parentList = thoughtGraphResp.Data.Jumps;
        }
        else
        {
            return thought.CleanedUpName;
        }
        var parentString = string.Join(" & ", parentList.Select(t => t.CleanedUpName));
        return thought.CleanedUpName + " < " + parentString;
    }

    public async Task<ThoughtGraphResponse> GetThoughtGraphAsync(Guid thoughtId, bool includeSiblings = true, CancellationTokenSource? cts = null)
    {
        // Applies the context's current forgotten and private filters to the internal call.
        return await GetThoughtGraphInternalAsync(thoughtId, includeSiblings, IncludeForgottenThoughts, ShouldHidePrivateThoughts, cts);
    }

    /// <summary>
    /// The type trees are ensured first, then the local graph cache is tried, and only on a miss is
    /// the backend asked. Cancellation is checked before the work and again after the cache lookup.
    /// Any successful result is coalesced back into the cache, unless a data change was evicted
    /// meanwhile.
    /// </summary>
    public async Task<ThoughtGraphResponse> GetThoughtGraphInternalAsync(Guid thoughtId, bool includeSiblings, bool includeForgottenThoughts, bool excludePrivateThoughts, CancellationTokenSource? cts = null)
    {
        using var scope = BeginOperation();

        var sw = Stopwatch.StartNew();
        ThoughtGraphResponse? resp = null;
        if (cts != null)
        {
            if (cts.Token.IsCancellationRequested)
                return ThoughtGraphResponse.CreateError("Cancelled");
        }
        await EnsureThoughtTypeTreeAsync();
        var tTypeTree = sw.ElapsedMilliseconds;
        await EnsureLinkTypeTreeAsync();
        var tLinkTypeTree = sw.ElapsedMilliseconds;

        // The count is read before the cache lookup. If an eviction happens between this point and
        // the coalesce, the coalesce is skipped.
        var evictionCount = BrainGraph.EvictionCount;
        var g = await BrainGraph.GetThoughtGraphAsync(thoughtId, includeSiblings,
            includeForgottenThoughts, false, true, excludePrivateThoughts, cts);
        if (g != null)
        {
            resp = ThoughtGraphResponse.CreateSuccess(g);
        }
        var tCacheCheck = sw.ElapsedMilliseconds;
        if (cts != null)
        {
            if (cts.Token.IsCancellationRequested)
                return ThoughtGraphResponse.CreateError("Cancelled");
        }
        // The backend is asked only when the cache returned no graph.
        var wasCacheMiss = resp == null;
        if (wasCacheMiss)
        {
            resp = await BrainLogicConnector.GetThoughtGraphAsync(BrainGraph.Brain.Id, thoughtId, includeSiblings,
                includeForgottenThoughts, excludePrivateThoughts, true, cts);
        }
        var tFetch = sw.ElapsedMilliseconds;

        if (!resp.IsSuccess())
            return resp;
        // A cache hit is coalesced back into the cache as well. A failed response returns above
        // without touching the cache.
        BrainGraph.CoalesceUnlessEvictedSince(evictionCount, () => BrainGraph.Coalesce(resp.Data));
        var tCoalesce = sw.ElapsedMilliseconds;

        var totalMs = sw.ElapsedMilliseconds;
        // Only calls slower than 50 ms are logged. The stopwatch readings are cumulative, so each
        // phase is the difference of two readings. Example: 5 ms after the type tree and 8 ms
        // after the link tree log linkTypeTree=3ms.
        if (totalMs > 50)
        {
            logger.Info($"[PERF] GetThoughtGraphInternal {thoughtId}: {(wasCacheMiss ? "CACHE MISS" : "cache hit")} in {totalMs}ms (typeTree={tTypeTree}ms linkTypeTree={tLinkTypeTree - tTypeTree}ms cacheCheck={tCacheCheck - tLinkTypeTree}ms fetch={tFetch - tCacheCheck}ms coalesce={tCoalesce - tFetch}ms)");
        }

        return resp;
    }

    /// <summary>
    /// Cancellation is checked only once, at the start, and the token is not passed to the
    /// connector.
    /// </summary>
    public async Task<LinkListResponse> GetLinksForThoughtAsync(Guid thoughtId, CancellationTokenSource? cts = null)
    {
        using var scope = BeginOperation();

        if (cts != null)
        {
            if (cts.Token.IsCancellationRequested)
                return LinkListResponse.CreateError("Cancelled");
        }
        // The cache is used only when the thought is loaded, checked with false as the second
        // argument, and a non-null link list exists. Otherwise the backend result is coalesced on
        // success and returned either way.
        if (BrainGraph.IsThoughtLoaded(thoughtId, false))
        {
            var links = BrainGraph.GetLinksForThought(thoughtId);
            if (links != null)
                return LinkListResponse.CreateSuccess(links);
        }

        var resp = await BrainLogicConnector.GetLinksForThoughtAsync(BrainId, thoughtId);
        if (resp.IsSuccess())
        {
            BrainGraph.Coalesce(resp.Links);
        }
        return resp;
    }
}
