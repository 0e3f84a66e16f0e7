/*
 * Adds to BrainContext the calls for URL attachments, reading past and pinned thoughts, saved
 * reports, pins, and setting or clearing tags and types. Most public methods open a diagnostic
 * scope with BeginOperation and pass their arguments on to BrainLogicConnector. GetThoughtsAsync
 * is the shared read path for GetPastThoughtsAsync and GetPinsAsync: it takes what BrainGraph
 * already holds, asks the connector only for the rest, and merges those into the graph once the
 * type trees are loaded. Tag edits can also be queued, per thought or for a selection. Nothing is
 * sent until ApplyPendingTagChangesAsync or ApplyPendingSelectionTagChangesAsync runs, which sends
 * removals before additions and then empties the queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Attachment = WelreLio.Core.Model.Attachment;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    /// <summary>
    /// Succeeds only when the connector reports success and returns a created attachment. Any other
    /// outcome becomes an error. The message is "already exists" only when the path exists on the
    /// source; a path that exists only in the brain gets the generic failure message.
    /// </summary>
    public async Task<AttachmentsResponse> AttachExternalUrlPathAsync(Guid thoughtId, Attachment.EntityType entityType,
        string title, string url, bool ignoreExisting = false)
    {
        using var diagnosticScope = BeginOperation("AttachExternalUrlPathAsync");
        var response = await BrainLogicConnector.AttachExternalPathAsync(BrainId, entityType, thoughtId, title, url,
            BasicAttachmentType.Url, false, ignoreExisting, UrlUpdateType.FaviconOnly);
        if (response.IsSuccess() && response.Data.CreatedAttachment != null)
        {
            return AttachmentsResponse.CreateSuccess(response.Data.CreatedAttachment);
        }

        return response.Data is { AttachmentPathExistsOnSource: true }
            ? Response<AttachmentsResponse>.CreateError("Attachment already exists")
            : Response<AttachmentsResponse>.CreateError("Failed to create a new attachment");
    }

    /// <summary>
    /// Makes the same connector call as AttachExternalUrlPathAsync but hands back the connector's
    /// AttachPathResponse instead of wrapping the created attachment.
    /// </summary>
    public async Task<AttachPathResponse> AttachExternalUrlPathAndGetAttachPathResponseAsync(Guid thoughtId,
        Attachment.EntityType entityType, string title, string url, bool ignoreExisting = false)
    {
        using var diagnosticScope = BeginOperation("AttachExternalUrlPathAndGetAttachPathResponseAsync");
        var response = await BrainLogicConnector.AttachExternalPathAsync(BrainId, entityType, thoughtId, title, url,
            BasicAttachmentType.Url, false, ignoreExisting, UrlUpdateType.FaviconOnly);

        // The raw connector response is returned, but it is marked as an error when the path
        // already exists on the source or in welrelio. Callers can still read Data to see which of
        // the two it was.
        if (response.Data != null && (response.Data.AttachmentPathExistsOnSource || response.Data.AttachmentPathExistsInBrain))
        {
            response.Failed = true;
            response.Status = ResponseStatus.Error;
        }

        return response;
    }

    /// <summary>
    /// Works from the list that InstancePtl.AsList returns. It keeps the first maxResults ids, then
    /// reorders the fetched thoughts to match that list; if the fetch fails it returns an empty
    /// list.
    /// </summary>
    public async Task<List<Thought>> GetPastThoughtsAsync(int maxResults = int.MaxValue)
    {
        using var diagnosticScope = BeginOperation("GetPastThoughtsAsync");
        var thtIds = InstancePtl.AsList();
        // For example, with 5 ids and maxResults 3, RemoveRange(3, 2) keeps ids 0 to 2. With the
        // default int.MaxValue nothing is trimmed.
        if (thtIds.Count > maxResults)
        {
            thtIds.RemoveRange(maxResults, thtIds.Count - maxResults);
        }

        var response = await GetThoughtsAsync(thtIds, IncludeForgottenThoughts, ShouldHidePrivateThoughts, false);
        // Thoughts come back sorted by their index in the trimmed id list, so the result does not
        // depend on the order GetThoughtsAsync returns them. Ids that were not found are simply
        // missing.
        return response.IsSuccess()
            ? response.Thoughts.OrderBy(t => thtIds.IndexOf(t.Id)).ToList()
            : new List<Thought>();
    }

    public async Task<List<Thought>> GetPinsAsync(string? filterQueryText = null)
    {
        using var diagnosticScope = BeginOperation("GetPinsAsync");
        // The pin id list fixes the order of the returned thoughts. The later IndexOf sort
        // restores that order after GetThoughtsAsync.
        var pinIds = BrainGraph.PinIds.ToList();
        var response = await GetThoughtsAsync(pinIds, IncludeForgottenThoughts, ShouldHidePrivateThoughts, false);
        if (response.IsSuccess())
        {
            var pinnedThoughts = response.Thoughts.OrderBy(t => pinIds.IndexOf(t.Id)).ToList();
            // Apply inheritance to pinned thoughts using the thought type tree
            foreach (var pinnedThought in pinnedThoughts)
            {
                // Modifies each returned Thought in place using the graph's thought type tree,
                // before any name filter is applied.
                BrainGraph.ThoughtTypeTree.ApplyInheritance(pinnedThought);
            }

            // A null or empty filter returns every pin. Otherwise the match is a case-insensitive
            // substring test on CleanedUpName, and thoughts whose CleanedUpName is null are
            // dropped.
            if (!string.IsNullOrEmpty(filterQueryText))
            {
                return pinnedThoughts.Where(t =>
                        t.CleanedUpName != null &&
                        t.CleanedUpName.Contains(filterQueryText, StringComparison.InvariantCultureIgnoreCase))
                    .ToList();
            }

            return pinnedThoughts;
        }

        return new List<Thought>();
    }

    /// <summary>
    /// Returns the requested thoughts from the local graph where it can and from the connector
    /// otherwise. The cancellation source is checked between stages; a cancel yields an error
    /// response saying "Cancelled" rather than an exception.
    /// </summary>
    public async Task<ThoughtListResponse> GetThoughtsAsync(IEnumerable<Guid> thoughtIds,
        bool includeForgottenThoughts, bool excludePrivateThoughts, bool includeSystemThoughts = false,
        CancellationTokenSource cancellationTokenSource = null)
    {
        using var diagnosticScope = BeginOperation("GetThoughtsAsync");
        // The set removes duplicate ids and tracks which ids the graph could not supply. Each
        // thought found locally is removed from it below.
        var remainingThtIds = new HashSet<Guid>(thoughtIds);
        var thoughts = new List<Thought>();
        thoughts.AddRange(BrainGraph.GetThoughts(remainingThtIds, includeForgottenThoughts, excludePrivateThoughts,
            includeSystemThoughts, cancellationTokenSource));
        foreach (var thought in thoughts)
        {
            if (cancellationTokenSource != null)
            {
                if (cancellationTokenSource.Token.IsCancellationRequested)
                {
                    return Response<ThoughtListResponse>.CreateError("Cancelled");
                }
            }

            remainingThtIds.Remove(thought.Id);
        }

        // When the graph supplies every id, the method returns here with the graph's own order and
        // one entry per distinct id. The connector is never called on this path.
        if (remainingThtIds.Count == 0)
        {
            return ThoughtListResponse.CreateSuccess(thoughts);
        }

        if (cancellationTokenSource != null)
        {
            if (cancellationTokenSource.Token.IsCancellationRequested)
            {
                return Response<ThoughtListResponse>.CreateError("Cancelled");
            }
        }

        // The eviction count is read before the connector await and passed, together with the
        // merge callback, to CoalesceUnlessEvictedSince. This ties the merge to the graph state at
        // the time the request went out.
        var evictionCount = BrainGraph.EvictionCount;
        var getThtsResponse = await BrainLogicConnector.GetThoughtsAsync(Brain.Id, remainingThtIds,
            includeForgottenThoughts, includeSystemThoughts, cancellationTokenSource);
        if (!getThtsResponse.IsSuccess())
        {
            // If the connector fails, its error response is returned as is, and any thoughts
            // already found in the graph are discarded.
            return getThtsResponse;
        }

        if (cancellationTokenSource != null)
        {
            if (cancellationTokenSource.Token.IsCancellationRequested)
            {
                return Response<ThoughtListResponse>.CreateError("Cancelled");
            }
        }

        // Both type trees are loaded before the fetched thoughts are merged into the graph.
        await EnsureThoughtTypeTreeAsync();
        await EnsureLinkTypeTreeAsync();
        BrainGraph.CoalesceUnlessEvictedSince(evictionCount, () => BrainGraph.Coalesce(getThtsResponse.Thoughts));
        if (excludePrivateThoughts)
        {
            // Thoughts with ACType 1 are removed only from the connector's results, and only after
            // the merge. They still enter the graph, while locally served thoughts rely on the
            // flag passed to BrainGraph.GetThoughts.
            getThtsResponse.Thoughts.RemoveAll(t => t.ACType == 1);
        }

        thoughts.AddRange(getThtsResponse.Thoughts);
        var result = new List<Thought>();
        // Unlike the all-local early return, this result follows the caller's id order and repeats
        // duplicated ids. For example, ids [A, B, A] with A cached and B fetched give [A, B, A];
        // ids that were never found are skipped.
        foreach (var thtId in thoughtIds)
        {
            if (cancellationTokenSource != null)
            {
                if (cancellationTokenSource.Token.IsCancellationRequested)
                {
                    return Response<ThoughtListResponse>.CreateError("Cancelled");
                }
            }

            // Each lookup scans the combined list, so the cost grows with requested ids times
            // found thoughts.
            var thought = thoughts.SingleOrDefault(t => t.Id == thtId);
            if (thought != null)
            {
                result.Add(thought);
            }
        }

        return ThoughtListResponse.CreateSuccess(result);
    }

    /// <summary>
    /// Reads the brain's top-level link attachments and keeps only those of type SavedReport.
    /// Errors are logged as a warning and produce an empty array.
    /// </summary>
    public async Task<Attachment[]> GetReportsListAsync()
    {
        using var diagnosticScope = BeginOperation("GetReportsListAsync");
        var response = await GetTopLevelAttachmentsAsync(BrainId, Attachment.EntityType.Link, false);
        if (response.HasErrors())
        {
            logger.Warn(LogMessage.Create($"GetReportsListAsync failed for brainId {BrainId}: {string.Join(", ", response.Errors)}"));
            return Array.Empty<Attachment>();
        }

        return response.Item.Where(a => a.Type == AttachmentType.SavedReport).ToArray();
    }

    /// <summary>
    /// Reads the same top-level attachment list as GetReportsListAsync but keeps only
    /// VulcanSavedReport entries.
    /// </summary>
    public async Task<Attachment[]> GetVulcanReportsListAsync()
    {
        using var diagnosticScope = BeginOperation("GetVulcanReportsListAsync");
        var response = await GetTopLevelAttachmentsAsync(BrainId, Attachment.EntityType.Link, false);
        if (response.HasErrors())
        {
            logger.Warn(LogMessage.Create($"GetVulcanReportsListAsync failed for brainId {BrainId}: {string.Join(", ", response.Errors)}"));
            return Array.Empty<Attachment>();
        }

        return response.Item.Where(a => a.Type == AttachmentType.VulcanSavedReport).ToArray();
    }


    /// <summary>
    /// Serializes the report to JSON in a temp file, describes it as a link attachment and uploads
    /// it through the connector. On success it broadcasts a short localized confirmation and
    /// returns the first attachment in the response. Otherwise it returns null.
    /// </summary>
    public async Task<Attachment?> SaveReportInternalAsync(SavedReport report, bool isVulcanReport)
    {
        using var diagnosticScope = BeginOperation("SaveReportInternalAsync");
        // Write the report to a file
        var tempReportFile = coreFilePathResolver.GetTempFilePath();
        // The writer is disposed at the end of this block, so the file is flushed before FileInfo
        // reads its length and last write time below.
        await using (var reportWriter = new StreamWriter(tempReportFile, false))
        {
            reportWriter.Write(JsonConvert.SerializeObject(report));
        }

        var fi = new FileInfo(tempReportFile);
        var attachment = new Attachment(Brain.Id, BrainId, Attachment.EntityType.Link, report.Name, "",
            fi.Length, fi.LastWriteTimeUtc,
            isVulcanReport ? AttachmentType.VulcanSavedReport : AttachmentType.SavedReport);
        // The location is built from the Id that the new Attachment already carries, so it reads
        // "report_" followed by that Id.
        attachment.Location = "report_" + attachment.Id;
        await using (var sourceFileStream = File.OpenRead(tempReportFile))
        {
            // The JSON file is passed both as an open stream and as a path, with the
            // InternalAndRemoveSource disposition.
            var response = await BrainLogicConnector.CreateAttachmentAsync(Brain.Id, attachment, true,
                AttachmentDisposition.InternalAndRemoveSource, sourceFileStream, tempReportFile);
            if (response.IsSuccess())
            {
                notificationManager.BroadcastNotification(
                    Core.Notification.CreateBrainNotification(Localization.GetText("Report.SaveConfirmation"), BrainId,
                        Brain.UserId, Core.Notification.DurationType.Short,
                        NotificationProgressIndicator.None));

                return response.Data.Attachments[0];
            }
        }

        return null;
    }

    public async Task<IdResponse> CreatePinAsync(Guid thoughtId)
    {
        using var diagnosticScope = BeginOperation("CreatePinAsync");
        var resp = await BrainLogicConnector.CreatePinAsync(Brain.Id, thoughtId);
        return resp;
    }

    public async Task<BasicResponse> CreateSyncPointIfNeededAsync()
    {
        using var diagnosticScope = BeginOperation("CreateSyncPointIfNeededAsync");
        var resp = await BrainLogicConnector.CreateSyncPointIfNeededAsync(Brain.Id);
        return resp;
    }

    public async Task<BasicResponse> RemovePinAsync(Guid thoughtId)
    {
        using var diagnosticScope = BeginOperation("RemovePinAsync");
        var resp = await BrainLogicConnector.RemovePinAsync(Brain.Id, thoughtId);
        return resp;
    }

    /// <summary>
    /// Wraps the single thought id in a one-element list and makes the same connector call as
    /// SetSelectionTagAsync.
    /// </summary>
    public async Task<IdResponse> SetTagAsync(Guid thoughtId, Guid tagId)
    {
        using var diagnosticScope = BeginOperation("SetTagAsync");
        var resp = await BrainLogicConnector.SetTagAsync(Brain.Id, new List<Guid> { thoughtId }, tagId);
        return resp;
    }

    public async Task<IdResponse> SetSelectionTagAsync(List<Guid> thoughtIds, Guid tagId)
    {
        using var diagnosticScope = BeginOperation("SetSelectionTagAsync");
        var resp = await BrainLogicConnector.SetTagAsync(Brain.Id, thoughtIds, tagId);
        return resp;
    }

    /// <summary>
    /// A Guid.Empty thoughtId is sent as an empty id list rather than a list holding the empty
    /// Guid. The tag name and autoCap are passed on unchanged.
    /// </summary>
    public async Task<IdResponse> SetTagAsync(Guid thoughtId, string tagName, bool autoCap)
    {
        using var diagnosticScope = BeginOperation("SetTagAsync");
        var resp = await BrainLogicConnector.SetTagAsync(Brain.Id,
            thoughtId == Guid.Empty ? new List<Guid>() : new List<Guid> { thoughtId }, tagName, autoCap);
        return resp;
    }

    public async Task<IdResponse> SetSelectionTagAsync(List<Guid> thoughtIds, string tagName, bool autoCap)
    {
        using var diagnosticScope = BeginOperation("SetSelectionTagAsync");
        var resp = await BrainLogicConnector.SetTagAsync(Brain.Id, thoughtIds, tagName, autoCap);
        return resp;
    }

    public async Task<BasicResponse> RemoveTagAsync(Guid thoughtId, Guid tagId)
    {
        using var diagnosticScope = BeginOperation("RemoveTagAsync");
        var resp = await BrainLogicConnector.RemoveTagAsync(Brain.Id, new List<Guid> { thoughtId }, tagId);
        return resp;
    }

    public async Task<BasicResponse> RemoveSelectionTagAsync(List<Guid> thoughtIds, Guid tagId)
    {
        using var diagnosticScope = BeginOperation("RemoveSelectionTagAsync");
        var resp = await BrainLogicConnector.RemoveTagAsync(Brain.Id, thoughtIds, tagId);
        return resp;
    }

    /// <summary>
    /// Adds the tag to this thought's pending additions and cancels any pending removal of the same
    /// tag, so the last queued intent wins. For example, QueueTagRemoval(t, x) followed by
    /// QueueTagAddition(t, x) leaves x only in additions.
    /// </summary>
    public void QueueTagAddition(Guid thoughtId, Guid tagId)
    {
        if (!_pendingTagAdditions.TryGetValue(thoughtId, out var pending))
        {
            pending = new HashSet<Guid>();
            _pendingTagAdditions[thoughtId] = pending;
        }

        pending.Add(tagId);

        if (_pendingTagRemovals.TryGetValue(thoughtId, out var removals))
        {
            // The removal set stays in the dictionary even when it becomes empty, and
            // HasPendingTagChanges counts keys, so it still reports true.
            removals.Remove(tagId);
        }
    }

    /// <summary>
    /// Mirror of QueueTagAddition: queues the removal and withdraws any pending addition of the
    /// same tag for this thought.
    /// </summary>
    public void QueueTagRemoval(Guid thoughtId, Guid tagId)
    {
        if (!_pendingTagRemovals.TryGetValue(thoughtId, out var pending))
        {
            pending = new HashSet<Guid>();
            _pendingTagRemovals[thoughtId] = pending;
        }

        pending.Add(tagId);

        if (_pendingTagAdditions.TryGetValue(thoughtId, out var additions))
        {
            additions.Remove(tagId);
        }
    }

    /// <summary>
    /// Selection queues hold only tag ids. The thoughts they apply to are supplied later to
    /// ApplyPendingSelectionTagChangesAsync.
    /// </summary>
    public void QueueSelectionTagAddition(Guid tagId)
    {
        _pendingSelectionTagAdditions.Add(tagId);
        _pendingSelectionTagRemovals.Remove(tagId);
    }

    public void QueueSelectionTagRemoval(Guid tagId)
    {
        _pendingSelectionTagRemovals.Add(tagId);
        _pendingSelectionTagAdditions.Remove(tagId);
    }

    /// <summary>
    /// Sends every queued removal, then every queued addition, one awaited call at a time. The
    /// individual responses are not checked.
    /// </summary>
    public async Task ApplyPendingTagChangesAsync()
    {
        foreach (var kvp in _pendingTagRemovals)
        {
            var (thoughtId, tags) = kvp;
            foreach (var tagId in tags)
            {
                await RemoveTagAsync(thoughtId, tagId);
            }
        }

        foreach (var kvp in _pendingTagAdditions)
        {
            var (thoughtId, tags) = kvp;
            foreach (var tagId in tags)
            {
                await SetTagAsync(thoughtId, tagId);
            }
        }

        // The queues are cleared only after all calls have returned, so an exception thrown by a
        // call leaves them intact.
        _pendingTagRemovals.Clear();
        _pendingTagAdditions.Clear();
    }

    public async Task ApplyPendingSelectionTagChangesAsync(List<Guid> thoughtIds)
    {
        // With no target thoughts, the queued selection changes are discarded without contacting
        // the connector.
        if (thoughtIds == null || thoughtIds.Count == 0)
        {
            _pendingSelectionTagRemovals.Clear();
            _pendingSelectionTagAdditions.Clear();
            return;
        }

        foreach (var tagId in _pendingSelectionTagRemovals)
        {
            await RemoveSelectionTagAsync(thoughtIds, tagId);
        }

        foreach (var tagId in _pendingSelectionTagAdditions)
        {
            await SetSelectionTagAsync(thoughtIds, tagId);
        }

        _pendingSelectionTagRemovals.Clear();
        _pendingSelectionTagAdditions.Clear();
    }

    /// <summary>
    /// Counts thoughts with queued entries, not individual tags.
    /// </summary>
    public bool HasPendingTagChanges => _pendingTagAdditions.Count > 0 || _pendingTagRemovals.Count > 0;

    public bool HasPendingSelectionTagChanges =>
        _pendingSelectionTagAdditions.Count > 0 || _pendingSelectionTagRemovals.Count > 0;

    public async Task<IdResponse> SetSelectionTypeAsync(List<Guid> thoughtIds, Guid typeId)
    {
        using var diagnosticScope = BeginOperation("SetSelectionTypeAsync");
        var resp = await BrainLogicConnector.SetTypeAsync(Brain.Id, thoughtIds, typeId);
        return resp;
    }

    public async Task<IdResponse> SetTypeAsync(Guid thoughtId, Guid typeId)
    {
        using var diagnosticScope = BeginOperation("SetTypeAsync");
        var resp = await BrainLogicConnector.SetTypeAsync(Brain.Id, new List<Guid> { thoughtId }, typeId);
        return resp;
    }

    /// <summary>
    /// As with the tag-name overload, Guid.Empty becomes an empty id list before the type name is
    /// sent.
    /// </summary>
    public async Task<IdResponse> SetTypeAsync(Guid thoughtId, string typeName, bool autoCap)
    {
        using var diagnosticScope = BeginOperation("SetTypeAsync");
        var resp = await BrainLogicConnector.SetTypeAsync(Brain.Id,
            thoughtId == Guid.Empty ? new List<Guid>() : new List<Guid> { thoughtId }, typeName, autoCap);
        return resp;
    }

    public async Task<IdResponse> SetSelectionTypeAsync(List<Guid> thoughtIds, string typeName, bool autoCap)
    {
        using var diagnosticScope = BeginOperation("SetSelectionTypeAsync");
        var resp = await BrainLogicConnector.SetTypeAsync(Brain.Id, thoughtIds, typeName, autoCap);
        return resp;
    }

    /// <summary>
    /// Single-thought form of ClearSelectionTypeAsync, passing a one-element id list.
    /// </summary>
    public async Task<BasicResponse> ClearThoughtTypeAsync(Guid thoughtId)
    {
        using var diagnosticScope = BeginOperation("ClearThoughtTypeAsync");
        var resp = await BrainLogicConnector.ClearThoughtTypeAsync(Brain.Id, new List<Guid> { thoughtId });
        return resp;
    }

    public async Task<BasicResponse> ClearSelectionTypeAsync(List<Guid> thoughtIds)
    {
        using var diagnosticScope = BeginOperation("ClearSelectionTypeAsync");
        var resp = await BrainLogicConnector.ClearThoughtTypeAsync(Brain.Id, thoughtIds);
        return resp;
    }

    /// <summary>
    /// If loading fails, the tree returned here is the graph's unloaded one.
    /// </summary>
    public async Task<ThoughtTypeTree> GetThoughtTypeTreeAsync()
    {
        await EnsureThoughtTypeTreeAsync();
        return BrainGraph.ThoughtTypeTree;
    }

    private async Task EnsureThoughtTypeTreeAsync()
    {
        using var diagnosticScope = BeginOperation("EnsureThoughtTypeTreeAsync");
        var operationId = Guid.NewGuid();
        // Double-checked loading: IsLoaded is tested without the semaphore for the fast path and
        // again after acquiring it. Callers that queued behind the first loader then skip the
        // fetch.
        if (!BrainGraph.ThoughtTypeTree.IsLoaded)
        {
            await ensureThoughtTypeTreeSemaphore.WaitAsync();
            try
            {
                if (!BrainGraph.ThoughtTypeTree.IsLoaded)
                {
                    var sw = Stopwatch.StartNew();
                    var getThoughtTypeTreeResponse = await BrainLogicConnector.GetThoughtTypeTreeAsync(BrainId);
                    // Load time is logged only when it exceeds 200 ms.
                    if (sw.ElapsedMilliseconds > 200)
                    {
                        logger.Debug(LogMessage.Create(
                            $"Loaded thought type tree for {BrainGraph.Brain.Id} in {sw.ElapsedMilliseconds:N0}"));
                    }

                    // On failure the tree stays unloaded, so the next call tries again.
                    if (getThoughtTypeTreeResponse.IsSuccess())
                    {
                        BrainGraph.CoalesceThoughtTypeTree(getThoughtTypeTreeResponse.Item);
                    }
                }
            }
            finally
            {
                // Release is skipped once the context has been disposed.
                if (!_isDisposed)
                {
                    ensureThoughtTypeTreeSemaphore.Release();
                }
            }
        }

    }

    /// <summary>
    /// Awaits the tag tree's ensure step, then returns the graph's tag tree in the same way
    /// GetThoughtTypeTreeAsync returns the type tree.
    /// </summary>
    public async Task<ThoughtTagTree> GetThoughtTagTreeAsync()
    {
        await EnsureThoughtTagTreeAsync();
        return BrainGraph.ThoughtTagTree;
    }
}
