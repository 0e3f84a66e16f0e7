/*
 * Builds and maintains a per-brain Lucene search index. A resumable background run reads a brain's
 * events, thoughts, links and then attachments in buffers, turns each item into index fields, and
 * after every buffer saves a checkpoint through _clientLogic and commits the index. Concurrent
 * runs share maps keyed by brain id: the indexing set, cancellation sources, notification ids,
 * progress timestamps and the stuck-brain table. A run clears the notification and set entries
 * only while the stored notification id is still its own. StopIndexingBrainAsync,
 * StopAllIndexingAsync and a forced IndexBrainAsync cancel runs through these maps. Helpers prune
 * backup folders, log stuck brains, and swap filter syntax in text for GUID placeholders and back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Search.Lucene;

public partial class LuceneSearcher : ISearcher, IAsyncDisposable
{
    /// <summary>
    /// Prunes backup folders in descending path order. The first seven dated, complete folders are
    /// kept. After that, a folder dated on the 1st of a month is kept for up to
    /// MONTHLY_BACKUPS_TO_RETAIN distinct months, and a January 1st folder for up to five distinct
    /// years. Every other folder is deleted. The incremental folder, folders whose date can't be
    /// read and incomplete backups are skipped, so they are never deleted and never count toward
    /// any quota.
    /// </summary>
    private void DeleteOldBackups()
    {
        int dailyBackups = 0;
        var monthlyBackups = new HashSet<string>();
        var yearlyBackups = new HashSet<int>();

        // The keep-newest rule depends on this ordering: it treats whichever seven valid folders
        // come first in descending full-path order as the newest ones.
        var entries = new DirectoryInfo(BackupsContainerPath).GetDirectories()
            .OrderByDescending(d => d.FullName).ToList();
        foreach (var entry in entries)
        {
            if (string.Equals(entry.Name, INCREMENTAL_BACKUP_DIR_NAME, StringComparison.OrdinalIgnoreCase))
                continue;

            DateTime date;
            try
            {
                // An exception from GetDirectoryDate is how a non-backup folder is recognised. The
                // bare catch turns any failure into a warning and leaves that folder on disk.
                date = GetDirectoryDate(entry.Name);
            }
            catch
            {
                logger.Warn("An unexpected folder was found at " + entry.FullName);
                continue;
            }

            // A folder that still holds the incomplete-indicator file is neither deleted nor
            // counted among the seven newest, so an unfinished backup can't push a finished one
            // out of the daily window.
            if (File.Exists(Path.Combine(entry.FullName, BACKUP_INCOMPLETE_INDICATOR_FILENAME)))
            {
                logger.Warn("An incomplete backup was found at " + entry.FullName);
                continue;
            }

            // Always keep the seven newest backups
            if (dailyBackups < 7)
            {
                // Only folders after the first seven reach the monthly and yearly rules, so a
                // first-of-month folder inside the daily window does not use up a monthly slot.
                dailyBackups++;
                continue;
            }

            // The month key is zero-padded, so March of a year becomes "<year>-03". The HashSet
            // then keeps at most one folder per month.
            var yyMonth = $"{date.Year}-{date.Month:D2}";
            int year = date.Year;

            // keep monthly on 1st day
            if (monthlyBackups.Count < MONTHLY_BACKUPS_TO_RETAIN && !monthlyBackups.Contains(yyMonth) &&
                date.Day == 1)
            {
                // A January 1st folder is claimed by this monthly rule first while the monthly
                // quota has room. It is kept as a yearly folder only if the monthly quota is full
                // or its month key is already taken, for example by a second folder dated on the
                // same first of January.
                monthlyBackups.Add(yyMonth);
                continue;
            }

            // keep yearly on Jan 1st
            if (yearlyBackups.Count < 5 && !yearlyBackups.Contains(year) && date.Month == 1 && date.Day == 1)
            {
                // The yearly quota is fixed at five distinct years. Once it is full, later January
                // 1st folders fall through to deletion.
                yearlyBackups.Add(year);
                continue;
            }

            // delete extras
            try
            {
                // Delete(true) removes the folder and its contents. A failure is only logged and
                // the loop moves on, so one locked folder does not stop the rest of the pruning.
                entry.Delete(true);
                logger.Info("Deleted backup: " + entry.FullName);
            }
            catch (Exception ex)
            {
                logger.Warn("Error deleting directory " + entry.FullName + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes at most ten stuck-brain entries to the debug log, each with the time it was marked,
    /// in the "u" universal sortable format. The header still shows the full count, so a count
    /// above ten with a "Stopped after" line means entries were left out of the message. Called
    /// from the indexing run's catch after each failure.
    /// </summary>
    private void LogStuckBrains()
    {
        // Check if there are any entries in the dictionary.
        if (_stuckBrains.Count == 0)
        {
            // If the dictionary is empty, exit the method without logging.
            return;
        }

        // Use a StringBuilder for efficient string concatenation.
        var sb = new StringBuilder();
        sb.Append($"\n\n################# Current Stuck Brains ({_stuckBrains.Count}): ##################\n");

        // Iterate over each entry in the dictionary.
        var count = 0;
        foreach (var entry in _stuckBrains)
        {
            // Append the BrainId and the timestamp to the log string.
            sb.Append($"BrainId: {entry.Key} | Marked stuck at: {entry.Value:u}\n");
            count++;
            // The cap is checked after appending, so exactly ten entries are written before the
            // loop breaks.
            if (count == 10)
            {
                sb.Append($"Stopped after first {count}.\n");
                break;
            }
        }

        sb.Append("========================\n");
        logger.Debug(sb.ToString());
    }

    /// <summary>
    /// Cancels the run and removes welrelio from every tracking map at once. Welrelio stops counting
    /// as indexing before its worker actually reaches a cancellation check.
    /// </summary>
    public async Task StopIndexingBrainAsync(Guid brainId)
    {
        // The source is cancelled before it is removed, so the running worker, which holds its own
        // reference, still sees the request. If no source is registered yet, nothing is cancelled,
        // but the maps below are still cleared.
        if (_indexingCancellationTokens.TryGetValue(brainId, out var cancellationTokenSource))
        {
            await cancellationTokenSource.CancelAsync();
            _indexingCancellationTokens.TryRemove(brainId);
        }

        // Because the set entry is removed at once, a new IndexBrainAsync call can claim the brain
        // while the old worker is still winding down. The old run compares its notification id
        // before removing notification and set entries, so it does not clear the newer run's
        // claim.
        _brainsBeingIndexed.TryRemove(brainId);
        
        _lastIndexProgressTime.TryRemove(brainId);
        _indexingNotifications.TryRemove(brainId);
    }

    public Task<bool> IsAnyBrainIndexingAsync()
    {
        // The count is read once with no lock around the call, so the answer is only a snapshot. A
        // run may start or leave the set right after this line.
        var anyBrainsIndexing = _brainsBeingIndexed.Count > 0;
        return Task.FromResult(anyBrainsIndexing);
    }

    public Task<List<Guid>> GetBrainsBeingIndexedAsync()
    {
        // The set is copied into a new list, so callers can iterate it while runs keep joining and
        // leaving the shared set.
        var brainsBeingIndexed = _brainsBeingIndexed.ToList();
        return Task.FromResult(brainsBeingIndexed);
    }

    /// <summary>
    /// Stops all brain indexing operations. This is a blocking operation that waits until all indexing is complete.
    /// </summary>
    /// <returns>A task that completes when all brains have stopped indexing or after a 30-second timeout.</returns>
    public async Task StopAllIndexingAsync()
    {
        // Each brain in the snapshot is only cancelled here; its run leaves the set itself once
        // it stops, which is what the wait below sees.
        logger.Info($"Stopping all brain indexing. {_brainsBeingIndexed.Count} brains currently indexing.");
        // The loop cancels from a snapshot, so runs that leave the set while it cancels others do
        // not disturb the iteration.
        var brainsToStop = _brainsBeingIndexed.ToList();
        foreach (var brainId in brainsToStop)
        {
            // A brain can be in the set without a source: IndexBrainAsync adds the brain to the
            // set first and registers its source only inside its Task.Run. Such a run is not
            // cancelled here; the wait below only waits for it.
            if (_indexingCancellationTokens.TryGetValue(brainId, out var stopCancellationTokenSource))
                await stopCancellationTokenSource.CancelAsync();
        }
        
        const int checkIntervalMilliseconds = 500;
        
        // Polls every 500 ms up to 60 times, so the wait ends when the set is empty or after about
        // 30 seconds (60 × 500 ms). Either way the method returns normally and only logs which
        // case happened.
        for (int waitCount = 0; _brainsBeingIndexed.Count > 0 && waitCount < 60; waitCount++)
        {
            await Task.Delay(checkIntervalMilliseconds);
        }
        
        if (_brainsBeingIndexed.Count > 0)
        {
            logger.Warn($"Timeout waiting for all indexing to stop. {_brainsBeingIndexed.Count} brains still marked as indexing.");
        }
        else
        {
            logger.Info("All brain indexing stopped successfully.");
        }
    }
    
    /// <summary>
    /// Indexes a single brain. It refuses the run when the index is unavailable, when the brain is
    /// flagged as a problem, when it is in its stuck cooldown (unless forced), or when another run
    /// holds it. Each refusal goes to onIndexIncomplete with a fresh notification id and returns.
    /// Otherwise it claims the brain, chooses between resume and complete indexing, and awaits a
    /// Task.Run that walks events, thoughts, links and attachments. onIndexCompleted is called only
    /// when that run ends without cancellation or an exception.
    /// </summary>
    public async Task IndexBrainAsync(BrainContext brainContext, Guid brainId, Func<Guid, Task> onIndexStartedAsync, Action<Guid, int, int, int> onIndexCompleted, Action<Guid, int, int, int, string> progressNotification, Action<Guid, string> onIndexIncomplete, bool forceIndex = false)
    {
        // This id identifies one run. It is passed to every callback and stored in
        // _indexingNotifications, where cleanup compares it to decide whether the map entries
        // still belong to this run.
        Guid notificationId = Guid.NewGuid();
        if (!IsIndexAvailable)
        {
            var error = "Index is not available. Brain indexing cannot be performed.";
            logger.Error(error);
            onIndexIncomplete?.Invoke(notificationId, error);
            return;
        }
        
        try {
            // The problem-brain check runs even for a forced run, so forceIndex cannot index a
            // flagged brain.
            if (problemBrainIds.Contains(brainContext.BrainId))
            {
                var error = $"Not indexing brain, because it is flagged as a problem brain." +
                            $" Brain: {brainContext.BrainId}";
                logger.Warn(error);
                onIndexIncomplete?.Invoke(notificationId, error);
                return;
            }
            // Cooldown check: if TIME_BEFORE_MARKING_BRAINS_STUCK were ten minutes and the brain
            // was marked stuck four minutes ago, the difference is below the limit and the call is
            // refused. A forced run skips this check, and a successful claim later clears the
            // stuck mark.
            if (!forceIndex && _stuckBrains.TryGetValue(brainContext.BrainId, out var stuckAt) &&
                DateTime.UtcNow - stuckAt < TIME_BEFORE_MARKING_BRAINS_STUCK)
            {
                var error = $"Brain {brainContext.BrainId} was recently stuck. Cooldown period has not elapsed.";
                logger.Warn(error);
                onIndexIncomplete?.Invoke(notificationId, error);
                return;
            }

            // The saved checkpoint is loaded before the brain is claimed. A failure to load or
            // parse it lands in the outer catch, and the brain is not claimed.
            var jsonState = await _clientLogic.GetPendingBrainIndexStateAsync(brainContext.BrainId);
            var pendingBrainIndexState = PendingBrainIndexState.FromJson(jsonState);

            // A non-empty event, thought or link checkpoint id, or the attachment-phase flag,
            // means an earlier run stopped part-way, so this run resumes. A state with all three
            // ids empty and the flag unset takes the complete-index path.
            bool resumeIndex = pendingBrainIndexState.LastIndexedThoughtId != Guid.Empty ||
                               pendingBrainIndexState.LastIndexedLinkId != Guid.Empty ||
                               pendingBrainIndexState.LastIndexedEventId != Guid.Empty ||
                               pendingBrainIndexState.IsInAttachmentPhase;

            // A forced run throws away any checkpoint and always starts from the beginning. If
            // another run holds welrelio, that run is cancelled first and its notification is
            // closed with its own id, so the UI does not keep an orphaned progress entry.
            if (forceIndex)
            {
                resumeIndex = false;
                // A forced run replaces the loaded state with an empty one before checking for a
                // prior run, so even a run that is refused after the timeout below has ignored its
                // checkpoint.
                pendingBrainIndexState = new PendingBrainIndexState();

                if (_brainsBeingIndexed.Contains(brainContext.BrainId))
                {
                    if (_indexingCancellationTokens.TryGetValue(brainContext.BrainId, out var cts))
                    {
                        await cts.CancelAsync();
                        _indexingCancellationTokens.TryRemove(brainContext.BrainId);
                    }

                    if (_indexingNotifications.TryGetValue(brainContext.BrainId, out var oldNotificationId))
                    {
                        var cancelMessage = $"Brain Indexing cancelled." +
                                            $" Brain: {brainContext.BrainId}";
                        logger.Warn(cancelMessage);
                        onIndexIncomplete?.Invoke(oldNotificationId, cancelMessage);
                    }
                    // The wait only ends when the prior run removes welrelio from the set, or when
                    // the timeout trips. On timeout nothing is claimed, and welrelio stays marked
                    // as indexing by the prior run.
                    var priorWaitStart = Stopwatch.StartNew();
                    while (_brainsBeingIndexed.Contains(brainContext.BrainId))
                    {
                        // Bound the wait so a wedged augment (e.g. blocked in a file I/O subsystem
                        // that doesn't honor cancellation) can't pin this loop forever. Without
                        // this, forceIndex can requeue welrelio repeatedly and never break the loop.
                        if (priorWaitStart.Elapsed > FORCE_INDEX_PRIOR_CANCELLATION_TIMEOUT)
                        {
                            var stuckMsg = $"Prior indexing for brain {brainContext.BrainId} did not stop within {FORCE_INDEX_PRIOR_CANCELLATION_TIMEOUT.TotalSeconds:F0}s after cancellation. Skipping forceIndex; next request will retry.";
                            logger.Warn(stuckMsg);
                            onIndexIncomplete?.Invoke(notificationId, stuckMsg);
                            return;
                        }
                        // The prior run is polled every 500 ms until it leaves the set or the
                        // timeout check above fires.
                        await Task.Delay(500);
                    }
                }
            }

            // Check if brain is already being indexed
            if (!_brainsBeingIndexed.TryAdd(brainContext.BrainId))
            {
                // Being refused here means another run holds the brain; that run's notification
                // and state are left alone.
                var error = $"Not indexing brain, because it is already being indexed." +
                            $" Brain: {brainContext.BrainId}";
                logger.Warn(error);
                onIndexIncomplete?.Invoke(notificationId, error);
                return;
            }
            // The TryAdd above is the single point that stops two runs from indexing one brain at
            // once. After it succeeds, any stuck mark is dropped and the notification id is
            // recorded, so ownership checks in this run's cleanup can find it.
            _stuckBrains.TryRemove(brainContext.BrainId, out _);
            _indexingNotifications.TryAdd(brainContext.BrainId, notificationId);

            // A checkpoint is only trusted if welrelio still has documents in the index. If the
            // index was rebuilt or cleared, resuming would leave everything before the checkpoint
            // unindexed, so the run falls back to a complete index.
            if (resumeIndex)
            {
                // This check runs after the claim, so the brain is already marked as indexing
                // while the index is queried.
                var brainInIndex = await IsBrainInIndexAsync(brainContext.BrainId);
                if (!brainInIndex)
                {
                    resumeIndex = false;
                    pendingBrainIndexState = new PendingBrainIndexState();
                }
            }

            // The awaited Task.Run covers the whole run, so callers awaiting IndexBrainAsync wait
            // for all phases. Every early return inside this lambda on cancellation skips
            // onIndexCompleted at the end; the finally below then releases the token, set and
            // notification entries if they still belong to this run.
            await Task.Run(async () =>
            {
                // pendingBrainIndexState is replaced by a fresh, empty state when the run
                // completes. completedBrainIndexState is taken here, so the completion callback
                // reads its counts from it and not from that replacement.
                var notificationIdSnapshot = notificationId;
                var completedBrainIndexState = pendingBrainIndexState;
                // The source is created and registered only inside the background task.
                // Registering it is what lets StopIndexingBrainAsync, StopAllIndexingAsync and a
                // forced run cancel this run by brain id.
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _indexingCancellationTokens.TryAdd(brainContext.BrainId, cancellationTokenSource);

                // lastUpdateStopwatch limits progress reports to one per 500 ms, since each report
                // restarts it. resumeIndexStopwatch is restarted after every saved checkpoint.
                var lastUpdateStopwatch = new Stopwatch();
                var resumeIndexStopwatch = new Stopwatch();

                try
                {
                    lastUpdateStopwatch.Start();
                    resumeIndexStopwatch.Start();
                    var startIndexDateTime = DateTime.UtcNow;
                    // A zero report is sent before onIndexStartedAsync, so the watchdog timestamp
                    // for the brain exists from the start. An exception from that callback falls
                    // into the catch below and marks the brain stuck.
                    NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, 0, 0, 0, lastUpdateStopwatch);
                    await onIndexStartedAsync(notificationId);
                    const int yieldForUIIntervalMilliseconds = 50; // Yield for UI every 50ms

                    if (resumeIndex)
                    {
                        logger.Info($"Index Brain {brainContext.BrainId}. Resuming indexing. " +
                                    $"(Last Indexed Events Sync ID: {pendingBrainIndexState.LastIndexedEventId}, " +
                                    $"Last Indexed Thoughts Sync ID: {pendingBrainIndexState.LastIndexedThoughtId}, " +
                                    $"Last Indexed Link Sync ID: {pendingBrainIndexState.LastIndexedLinkId})" +
                                    $" Note last indexed tickcount (for thoughts) is: " +
                                    $"{pendingBrainIndexState.LastIndexedTickCount}");

                        // On resume the report starts from the checkpoint's thought and link
                        // counts. Then the checkpoint's event, thought and link counts go to
                        // ForwardIndexCleanupAsync before any new documents are added.
                        NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, pendingBrainIndexState.ThoughtCount, pendingBrainIndexState.LinkCount, 0, lastUpdateStopwatch, "IndexStatusDeletingStaleData");

                        await ForwardIndexCleanupAsync(brainContext, pendingBrainIndexState.EventCount,
                            pendingBrainIndexState.ThoughtCount, pendingBrainIndexState.LinkCount, notificationId, progressNotification);
                    }
                    else
                    {
                        NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, 0, 0, 0, lastUpdateStopwatch, "IndexStatusPreparing");

                        logger.Info($"Index Brain {brainContext.BrainId}. Performing complete brain indexing.");
                        // The current UTC ticks are taken once and passed to
                        // ForwardOrCompleteIndex with the state and the brain context.
                        var ticks = DateTime.UtcNow.Ticks;

                        // Run complete index if this is a first index attempt, or if the previous index attempt didn't complete successfully
                        await ForwardOrCompleteIndex(pendingBrainIndexState, brainContext, ticks, notificationId, progressNotification);
                    }

                    // Each phase streams buffers from its checkpoint id when resuming, or from
                    // Guid.Empty otherwise. Each pair carries a buffer and the sync id that is
                    // saved as that phase's checkpoint once the buffer is indexed.
                    long eventCount = 0;
                    await foreach (var (eventBuffer, lastSyncIdToBuffer) in
                                   brainContext.FindAllSyncableDomainObjectsAsSyncBufferPairAsync(
                                       SyncableDomainObject.Event,
                                       resumeIndex ? pendingBrainIndexState.LastIndexedEventId : Guid.Empty,
                                       null,
                                       null,
                                       null,
                                       cancellationTokenSource.Token))
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            break;

                        foreach (var entry in eventBuffer)
                        {
                            // Each event's stored date is converted from UTC to the machine's
                            // local zone, so every date and time text field reflects the zone in
                            // effect at indexing time.
                            var logEntry = (LogEntry)entry.Content;
                            var now = DateTime.UtcNow;
                            var time = TimeZoneInfo.ConvertTimeFromUtc(logEntry.Date, TimeZoneInfo.Local);

                            // The date text joins five number-to-text pieces with spaces: year,
                            // month, day, year ordinal and day ordinal. Each piece passes through
                            // ReplaceFieldFiltersWithPlaceholders, and the filters it removes are
                            // collected in a separate dictionary per piece.
                            var date = ReplaceFieldFiltersWithPlaceholders(
                                SearchConstants.NumberToText(time.Year), out var yearFilters) + " " +
                                       ReplaceFieldFiltersWithPlaceholders(SearchConstants.NumberToText(time.Month),
                                           out var monthFilters) + " " +
                                       ReplaceFieldFiltersWithPlaceholders(SearchConstants.NumberToText(time.Day),
                                           out var dayFilters) + " " +
                                       ReplaceFieldFiltersWithPlaceholders(
                                               SearchConstants.NumberToText(SearchConstants.Ordinal(time.Year)),
                                               out var yearOrdinalFilters) + " " +
                                       ReplaceFieldFiltersWithPlaceholders(
                                               SearchConstants.NumberToText(SearchConstants.Ordinal(time.Day)),
                                               out var dayOrdinalFilters);

                            // The 24-hour text comes from total minutes. For 14:05 local time,
                            // TotalMinutes is 845, so 845 / 60 = 14 and 845 % 60 = 5, which gives
                            // "14:05".
                            var time24h = ReplaceFieldFiltersWithPlaceholders(((int)time.TimeOfDay.TotalMinutes / 60).ToString("00") + ":" +
                                                                              ((int)time.TimeOfDay.TotalMinutes %
                                                                               60).ToString("00"), out var time24hFilters);
                            // "hh:mm tt" uses the current culture's AM/PM designator, so under an
                            // English culture 14:05 becomes "02:05 PM".
                            var time12h = ReplaceFieldFiltersWithPlaceholders(time.ToString("hh:mm tt"), out var time12hFilters);
                            var timeOfDay =
                                ReplaceFieldFiltersWithPlaceholders(SearchConstants.GetTimeOfDayText(time.Hour),
                                    out var timeOfDayFilters);
                            var dayOfWeek =
                                ReplaceFieldFiltersWithPlaceholders(SearchConstants.GetDayOfWeekText(now, time),
                                    out var dayOfWeekFilters);

                            // These relative day words depend on the time of indexing, not the
                            // time of search. A document indexed today says "today" until welrelio
                            // is reindexed. Note that now is UTC while time is local, so near
                            // midnight the comparison can be off by one day.
                            if (time.Date == now.Date)
                                dayOfWeek += " " + SearchConstants.Today;
                            else if (time.Date == now.AddDays(-1).Date)
                                dayOfWeek += " " + SearchConstants.Yesterday;
                            else if (time.Date == now.AddDays(1).Date)
                                dayOfWeek += " " + SearchConstants.Tomorrow;

                            double rating;
                            // The rating is a weighted root mean square of the absolute Pleasure,
                            // Arousal and Dominance values; the weights 0.33, 0.57 and 0.10 add up
                            // to 1.0. For all three equal to 1 it is sqrt(1.0) / sqrt(3) ≈ 0.577.
                            // If all three are zero the formula is skipped and the rating is 0.
                            if (logEntry.Pleasure != 0 || logEntry.Arousal != 0 || logEntry.Dominance != 0)
                            {
                                rating = Math.Sqrt(0.33 * Math.Pow(Math.Abs(logEntry.Pleasure), 2) +
                                                   0.57 * Math.Pow(Math.Abs(logEntry.Arousal), 2) +
                                                   0.10 * Math.Pow(Math.Abs(logEntry.Dominance), 2)) / Math.Sqrt(3);
                            }
                            else
                            {
                                rating = 0;
                            }

                            // The absolute sync id string identifies the document within the
                            // brain. The same call is used for thoughts and links, so document ids
                            // are derived the same way in every phase.
                            var idString = brainContext.GetAbsoluteSyncIdString(entry.Id);

                            // The brain id and visibility are stored on every event document next
                            // to the message, type, flags, rating and the three raw values.
                            AddToEventIndex(brainContext.BrainId.ToString(), (int)(brainContext.Brain.BrainVisibility), idString,
                                time.Ticks, date, time24h, time12h, timeOfDay, dayOfWeek, logEntry.Message,
                                (int)logEntry.EntryType, logEntry.Flags ?? "", rating, logEntry.Pleasure, logEntry.Arousal,
                                logEntry.Dominance,
                                dayOrdinalFilters + " " + dayFilters + " " + monthFilters + " " + yearOrdinalFilters +
                                " " + yearFilters,
                                time24hFilters,
                                time12hFilters, timeOfDayFilters, dayOfWeekFilters);

                            // Update progress focused on events
                            eventCount++;
                            // During the event phase the report carries the checkpoint's thought
                            // and link counts and zero attachments. The event count is not part of
                            // the progress callback.
                            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                            {
                                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, pendingBrainIndexState.ThoughtCount,
                                pendingBrainIndexState.LinkCount, 0, lastUpdateStopwatch, "IndexStatusScanningEvents");
                            }
                        }

                        // Save progress after each batch
                        if (lastSyncIdToBuffer != null)
                        {
                            // Only the event fields of the checkpoint move forward; thought and
                            // link ids and counts are written back unchanged. eventCount is a long
                            // cast to int for storage.
                            pendingBrainIndexState.UpdateState(startIndexDateTime, pendingBrainIndexState.LastIndexedThoughtId,
                                pendingBrainIndexState.ThoughtCount, pendingBrainIndexState.LastIndexedLinkId,
                                pendingBrainIndexState.LinkCount, lastSyncIdToBuffer.Value,
                                (int)eventCount);

                            // The checkpoint is saved before the commit, and both happen once per
                            // buffer. A restart therefore resumes after the last saved buffer
                            // rather than from the start.
                            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId,
                                pendingBrainIndexState.ToJson());

                            CommitNow();
                            resumeIndexStopwatch.Restart();
                        }

                        // A 20 ms pause after each event buffer gives other work a turn between
                        // buffers.
                        await Task.Delay(20);
                    }

                    // A cancelled run returns here, skipping the later phases and
                    // onIndexCompleted. The finally block then releases the map entries if they
                    // still carry this run's notification id.
                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    // Send final count for events
                    NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, pendingBrainIndexState.ThoughtCount, pendingBrainIndexState.LinkCount, 0, lastUpdateStopwatch);

                    logger.Info(
                        $"Index Brain {brainContext.BrainId}: Indexed total of {eventCount} events. (last indexed id is {pendingBrainIndexState.LastIndexedEventId}, " +
                        $"last indexed tickcount is {pendingBrainIndexState.LastIndexedTickCount}) Now indexing thoughts...");

                    var yieldForUIStopwatch = new Stopwatch();
                    yieldForUIStopwatch.Start();

                    int thoughtCount = 0;
                    // Thoughts follow the same buffer, checkpoint and commit cycle as events. The
                    // thought count starts from zero in this run.
                    await foreach (var (thoughtBuffer, lastSyncIdToBuffer) in
                                   brainContext
                                       .FindAllSyncableDomainObjectsAsSyncBufferPairAsync(SyncableDomainObject.Thought,
                                           resumeIndex ? pendingBrainIndexState.LastIndexedThoughtId : Guid.Empty, null,
                                           null, null, cancellationTokenSource.Token))
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            break;

                        foreach (var entry in thoughtBuffer)
                        {
                            DateTime now = DateTime.UtcNow;

                            var thought = (Thought)entry.Content;
                            // An entry whose content is null is skipped. It is not counted, but
                            // the buffer's checkpoint still moves past it.
                            if (thought == null)
                                continue;

                            // Creation and modification times are each converted to local time and
                            // turned into 12-hour, 24-hour, time-of-day, year, month-day,
                            // complete-date and relative-day text, built the same way as the event
                            // fields.
                            DateTime creationTime =
                                TimeZoneInfo.ConvertTimeFromUtc(thought.CreationDateTime, TimeZoneInfo.Local);

                            var idString = brainContext.GetAbsoluteSyncIdString(entry.Id);
                            var creationTime12h = ReplaceFieldFiltersWithPlaceholders(creationTime.ToString("hh:mm tt"), out var creationTime12hFilters);
                            var creationTime24h = ReplaceFieldFiltersWithPlaceholders(((int)creationTime.TimeOfDay.TotalMinutes / 60).ToString("00") +
                                                                                      ":" + ((int)creationTime.TimeOfDay.TotalMinutes % 60).ToString("00"), out var creationTime24hFilters);
                            var creationTimeOfDay =
                                ReplaceFieldFiltersWithPlaceholders(SearchConstants.GetTimeOfDayText(creationTime.Hour),
                                    out var creationTimeOfDayFilters);
                            var creationYear = ReplaceFieldFiltersWithPlaceholders(
                                SearchConstants.NumberToText(creationTime.Year), out var eventYearFilters);
                            // The month-day text joins the month name with the day text, the month
                            // number, the day with its ordinal suffix, and the weekday ordinal
                            // followed by " day". Each part passes through placeholder replacement
                            // on its own.
                            var creationMonthDay = ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.MonthToText(creationTime.Month) + " " +
                                    SearchConstants.DayToText(creationTime.Day), out var creationMonthDayFilters) + " " +
                                ReplaceFieldFiltersWithPlaceholders(SearchConstants.NumberToText(creationTime.Month),
                                    out var monthFilters) + " " +
                                ReplaceFieldFiltersWithPlaceholders(
                                    creationTime.Day + SearchConstants.GetOrdinalSuffix(creationTime.Day),
                                    out var dayFilters) + " " + ReplaceFieldFiltersWithPlaceholders(
                                                                    creationTime.DayOfWeek.Ordinal() + " day",
                                                                    out var dayOfWeekFilters);

                            // The complete date appends the year, its ordinal and the word "year"
                            // to the month-day text, so one field answers both "month day" and
                            // "year" searches.
                            var creationCompleteDate = creationMonthDay + " " +
                                                       ReplaceFieldFiltersWithPlaceholders(
                                                           creationTime.Year + " " + creationTime.Year.Ordinal() + " year",
                                                           out var creationCompleteDateFilters);
                            var creationDayOfWeek =
                                ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.GetDayOfWeekText(now, creationTime), out var creationDayOfWeekFilters);

                            // Same relative-day rule as for events: the word is fixed when the
                            // document is written and stays until the thought is indexed again.
                            if (creationTime.Date == now.Date)
                                creationDayOfWeek += " " + SearchConstants.Today;
                            else if (creationTime.Date == now.AddDays(-1).Date)
                                creationDayOfWeek += " " + SearchConstants.Yesterday;
                            else if (creationTime.Date == now.AddDays(1).Date)
                                creationDayOfWeek += " " + SearchConstants.Tomorrow;

                            DateTime modificationTime =
                                TimeZoneInfo.ConvertTimeFromUtc(thought.ModificationDateTime, TimeZoneInfo.Local);

                            var modificationTime12h = ReplaceFieldFiltersWithPlaceholders(modificationTime.ToString("hh:mm tt"), out var modificationTime12hFilters);
                            var modificationTime24h = ReplaceFieldFiltersWithPlaceholders(((int)modificationTime.TimeOfDay.TotalMinutes / 60).ToString("00") +
                                                                                          ":" + ((int)modificationTime.TimeOfDay.TotalMinutes % 60).ToString("00"), out var modificationTime24hFilters);
                            var modificationTimeOfDay =
                                ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.GetTimeOfDayText(modificationTime.Hour), out var modificationTimeOfDayFilters);
                            var modificationYear = ReplaceFieldFiltersWithPlaceholders(
                                SearchConstants.NumberToText(modificationTime.Year), out var modificationYearFilters);
                            var modificationMonthDay = ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.MonthToText(modificationTime.Month) + " " +
                                    SearchConstants.DayToText(modificationTime.Day), out var modificationMonthDayFilters) + " " +
                                ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.NumberToText(modificationTime.Month),
                                    out var modificationMonthFilters) + " " +
                                ReplaceFieldFiltersWithPlaceholders(
                                    modificationTime.Day +
                                    SearchConstants.GetOrdinalSuffix(modificationTime.Day),
                                    out var modificationDayFilters) + " " + ReplaceFieldFiltersWithPlaceholders(
                                                                          modificationTime.DayOfWeek +
                                                                          modificationTime.DayOfWeek.Ordinal() + " day",
                                                                          out _);

                            var modificationCompleteDate = modificationMonthDay + " " +
                                                           ReplaceFieldFiltersWithPlaceholders(
                                                               modificationTime.Year + " " +
                                                               modificationTime.Year.Ordinal() + " year",
                                                               out var modificationCompleteDateFilters);
                            var modificationDayOfWeek =
                                ReplaceFieldFiltersWithPlaceholders(
                                    SearchConstants.GetDayOfWeekText(now, modificationTime),
                                    out var modificationDayOfWeekFilters);

                            if (modificationTime.Date == now.Date)
                                modificationDayOfWeek += " " + SearchConstants.Today;
                            else if (modificationTime.Date == now.AddDays(-1).Date)
                                modificationDayOfWeek += " " + SearchConstants.Yesterday;
                            else if (modificationTime.Date == now.AddDays(1).Date)
                                modificationDayOfWeek += " " + SearchConstants.Tomorrow;

                            // Filter syntax in the thought's name is swapped for placeholders
                            // before indexing. The name field then also carries the thought id as
                            // text, so a search on the id string finds the thought.
                            var cleanedUpName = ReplaceFieldFiltersWithPlaceholders(thought.CleanedUpName, out var cleanedUpNameFilters);

                            // Each time field is passed with its filters appended after a space.
                            // The brain id and visibility go first, as in the event phase.
                            AddToThoughtIndex(brainContext.BrainId.ToString(), (int)(brainContext.Brain.BrainVisibility), idString,
                                thought.ACType, cleanedUpName + " " + thought.Id.ToString() +
                                " " + cleanedUpNameFilters, thought.Id.ToString(),

                                creationTime12h + " " + creationTime12hFilters, creationTime24h + " " + creationTime24hFilters,
                                creationTimeOfDay + " " + creationTimeOfDayFilters, creationYear + " " + eventYearFilters,
                                creationMonthDay + " " + creationMonthDayFilters,
                                creationCompleteDate + " " + creationCompleteDateFilters, creationDayOfWeek + " " + creationDayOfWeekFilters,

                                modificationTime12h + " " + modificationTime12hFilters, modificationTime24h + " " + modificationTime24hFilters,
                                modificationTimeOfDay + " " + modificationTimeOfDayFilters, modificationYear + " " + modificationYearFilters,
                                modificationMonthDay + " " + modificationMonthDayFilters,
                                modificationCompleteDate + " " + modificationCompleteDateFilters, modificationDayOfWeek + " " + modificationDayOfWeekFilters);

                            thoughtCount++;
                            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                            {
                                // Unlike the event phase, this report shows the live thought
                                // count, while the link count still comes from the checkpoint.
                                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, pendingBrainIndexState.LinkCount,
                                    0, lastUpdateStopwatch, "IndexStatusScanningThoughts");
                            }

                            // Yield control to allow UI updates approximately every 50ms
                            if (yieldForUIStopwatch.ElapsedMilliseconds >= yieldForUIIntervalMilliseconds)
                            {
                                // Task.Delay(1) yields to other work at least once every 50 ms
                                // while a buffer is indexed. For example, a buffer that takes 200
                                // ms of work gets about four yields.
                                await Task.Delay(1);
                                yieldForUIStopwatch.Restart();
                            }
                        }

                        if (lastSyncIdToBuffer != null)
                        {

                            // Only the thought fields move forward here. The event id and count
                            // are written back from the state, so the event checkpoint survives.
                            pendingBrainIndexState.UpdateState(startIndexDateTime, lastSyncIdToBuffer.Value,
                                thoughtCount, pendingBrainIndexState.LastIndexedLinkId, pendingBrainIndexState.LinkCount,
                                pendingBrainIndexState.LastIndexedEventId, pendingBrainIndexState.EventCount);

                            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId,
                                pendingBrainIndexState.ToJson());
                            
                            CommitNow();
                            resumeIndexStopwatch.Restart();
                        }
                    }

                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, pendingBrainIndexState.LinkCount, 0, lastUpdateStopwatch);

                    logger.Info(
                        $"Index Brain {brainContext.BrainId}: Indexed total of {thoughtCount} thoughts. " +
                        $"(last indexed id is {pendingBrainIndexState.LastIndexedThoughtId}, " +
                        $"last tickcount is {pendingBrainIndexState.LastIndexedTickCount}) Now indexing links...");

                    int linkCount = 0;
                    // Links follow the same cycle. Each link also needs two extra lookups, one for
                    // its parents and one for its children.
                    await foreach (var (linkBuffer, lastSyncIdToBuffer) in
                                   brainContext.FindAllSyncableDomainObjectsAsSyncBufferPairAsync(
                                       SyncableDomainObject.Link,
                                       resumeIndex ? pendingBrainIndexState.LastIndexedLinkId : Guid.Empty, null,
                                       null, null, cancellationTokenSource.Token))
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            break;

                        foreach (var entry in linkBuffer)
                        {
                            // The label, when present, is kept with a leading space so it can be
                            // appended straight after the name.
                            var link = (Link)entry.Content;
                            // The link's label is indexed after its name.
                            var displayText = !string.IsNullOrEmpty(link.CachedLabel)
                                ? " " + link.CachedLabel
                                : "";

                            var idString = brainContext.GetAbsoluteSyncIdString(entry.Id);

                            // Parents and children are each rendered as "Name (id)" pairs
                            // separated by spaces. Two parents A and B with ids a1 and b1 give "A
                            // (a1) B (b1)". Null entries are skipped.
                            var parents = await brainContext.GetThoughtsOrPlexusesInThoughtOrLinkAsync(link, true);
                            var parentString = "";
                            foreach (var parent in parents)
                            {
                                if (parent == null)
                                    continue;

                                if (parent.IsThought)
                                    parentString += $"{parent.AsThought.CleanedUpName} ({parent.AsThought.Id.ToString()}) ";
                                else
                                    parentString += $"{parent.AsLink.CleanedUpName} ({parent.AsLink.Id.ToString()}) ";
                            }

                            parentString = parentString.Trim();

                            var children = await brainContext.GetThoughtsOrPlexusesInThoughtOrLinkAsync(link, false);
                            var childString = "";
                            foreach (var child in children)
                            {
                                if (child == null)
                                    continue;

                                if (child.IsThought)
                                    childString += $"{child.AsThought.CleanedUpName} ({child.AsThought.Id.ToString()}) ";
                                else
                                    childString += $"{child.AsLink.CleanedUpName} ({child.AsLink.Id.ToString()}) ";
                            }

                            childString = childString.Trim();

                            // A null link name is treated as an empty string before placeholder
                            // replacement.
                            var cleanedUpName = ReplaceFieldFiltersWithPlaceholders(link.CleanedUpName ?? "", out var cleanedUpNameFilters);

                            // The main text field joins name, label, parents and children. The
                            // source field holds the parents for a forward link and the children
                            // otherwise. The four bidirectional fields are filled only for
                            // bidirectional links; which pair gets parents and which gets children
                            // depends on whether the link is forward.
                            AddToLinkIndex(brainContext.BrainId.ToString(), (int)(brainContext.Brain.BrainVisibility), idString,
                                link.Direction, (int)GetLinkTypeRelativeToSource(link), (int)(link.Kind),
                                cleanedUpName + displayText + " " + parentString + " " + childString,
                                parentString,
                                childString,
                                (GetLinkTypeRelativeToSource(link) == TypeDirection.Forward ? parentString : childString),
                                link.Id.ToString(),
                                IsBidirectional(link) && GetLinkTypeRelativeToSource(link) != TypeDirection.Forward
                                    ? parentString
                                    : "",
                                IsBidirectional(link) && GetLinkTypeRelativeToSource(link) == TypeDirection.Forward
                                    ? parentString
                                    : "",
                                IsBidirectional(link) && GetLinkTypeRelativeToSource(link) != TypeDirection.Forward
                                    ? childString
                                    : "",
                                IsBidirectional(link) && GetLinkTypeRelativeToSource(link) == TypeDirection.Forward
                                    ? childString
                                    : "",
                                cleanedUpName + " " + cleanedUpNameFilters);

                            linkCount++;
                            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                            {
                                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount,
                                    0, lastUpdateStopwatch, "IndexStatusScanningLinks");
                            }
                        }

                        if (lastSyncIdToBuffer != null)
                        {
                            // Only the link fields move forward. The thought and event ids and
                            // counts are written back unchanged.
                            pendingBrainIndexState.UpdateState(startIndexDateTime, pendingBrainIndexState.LastIndexedThoughtId,
                                pendingBrainIndexState.ThoughtCount, lastSyncIdToBuffer.Value,
                                linkCount, pendingBrainIndexState.LastIndexedEventId,
                                pendingBrainIndexState.EventCount);

                            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId,
                                pendingBrainIndexState.ToJson());
                            
                            CommitNow();
                            resumeIndexStopwatch.Restart();
                        }
                    }

                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, 0, lastUpdateStopwatch);

                    logger.Info(
                        $"Index Brain {brainContext.BrainId}: Indexed total of {linkCount} links. " +
                        $"(last indexed id is {pendingBrainIndexState.LastIndexedLinkId}, " +
                        $"last tickcount is {pendingBrainIndexState.LastIndexedTickCount})");

                    // A background heartbeat keeps progress and the watchdog timestamp fresh
                    // during the attachment phase, where one large file can take longer than the
                    // normal 500 ms reports. It stops when this run is cancelled, when another
                    // notificationId takes over welrelio, or when shutdownTokenSource is cancelled
                    // at the end of the try. In the last case the Task.Delay throws, which ends
                    // the discarded task.
                    var shutdownTokenSource = new CancellationTokenSource();
                    // The heartbeat wakes every 1400 ms and reports only if no other report has
                    // been sent in the last 1400 ms, so it does not add to the 500 ms reports
                    // during busy periods.
                    TimeSpan interval = TimeSpan.FromMilliseconds(1400);

                    _ = Task.Run(async () =>
                    {
                        // Both stop conditions are checked before each wait. Another run writing
                        // its own notification id for the brain ends this loop, even if this run
                        // was never cancelled.
                        while (!cancellationTokenSource.Token.IsCancellationRequested && _indexingNotifications.TryGetValue(brainContext.BrainId, out var progressNotificationId) && progressNotificationId == notificationId)
                        {
                            await Task.Delay(interval, shutdownTokenSource.Token);

                            if (lastUpdateStopwatch.ElapsedMilliseconds > 1400)
                            {
                                // The heartbeat always reports zero attachments. thoughtCount and
                                // linkCount are captured variables, so it reports their current
                                // values.
                                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, 0, lastUpdateStopwatch);
                            }
                        }
                    }, shutdownTokenSource.Token);

                    int attachmentCount = 0;
                    // With attachment indexing set to None, the run skips this phase and goes
                    // straight to finalizing.
                    if (_attachmentIndexing != AttachmentIndexing.None)
                    {
                        logger.Info($"Index Brain {brainContext.BrainId}: Starting attachment indexing phase.");

                        var brainVisibility = brainContext.Brain.BrainVisibility;
                        var resolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

                        // Determine where to start/resume from
                        Guid lastCompletedAttachmentId = pendingBrainIndexState.LastIndexedAttachmentId;
                        if (!pendingBrainIndexState.IsInAttachmentPhase)
                        {
                            // Transitioning from entity phase to attachment phase for the first time.
                            // Persist the phase flag so restart detection works even before the first attachment is indexed.
                            pendingBrainIndexState.IsInAttachmentPhase = true;
                            // The entity checkpoint ids are reset to Guid.Empty as the flag is
                            // set. If the run restarts during this phase, the event, thought and
                            // link phases read from the beginning again, while
                            // LastIndexedAttachmentId keeps the attachment position.
                            pendingBrainIndexState.UpdateState(startIndexDateTime,
                                Guid.Empty, thoughtCount,
                                Guid.Empty, linkCount,
                                Guid.Empty, pendingBrainIndexState.EventCount, attachmentCount);
                            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId,
                                brainContext.Brain.UserId, pendingBrainIndexState.ToJson());
                        }

                        // Process attachments in batches
                        var currentBatch = new List<(Attachment attachment, Guid sourceId, Attachment.EntityType sourceType, string sourceName, int sourceAcType)>();
                        // Items gather in currentBatch and are written in groups of
                        // ATTACHMENT_BATCH_SIZE. batchNumber only feeds the debug log in
                        // ProcessAttachmentBatchAsync.
                        int batchNumber = 0;

                        if (lastCompletedAttachmentId != Guid.Empty)
                        {
                            logger.Info($"Index Brain {brainContext.BrainId}: Resuming attachment indexing from attachment {lastCompletedAttachmentId}.");
                        }

                        // Pass the last indexed attachment ID to the visitor so it can skip already-processed attachments efficiently
                        await brainContext.PerformActionOnAllAttachmentsAsync(lastCompletedAttachmentId, async attachment =>
                        {
                            // Only index thought and link notes
                            if (attachment.SourceType != Attachment.EntityType.Thought && attachment.SourceType != Attachment.EntityType.Link)
                                return;

                            // In NotesOnly mode every non-note attachment is dropped here, before
                            // any source lookup.
                            if (_attachmentIndexing == AttachmentIndexing.NotesOnly && !attachment.IsNote)
                                return;

                            // Only index supported attachment types
                            if (attachment.Type != AttachmentType.InternalFile && attachment.Type != AttachmentType.ExternalFile && attachment.Type != AttachmentType.ExternalUrl && attachment.Type != AttachmentType.NotesV9)
                                return;

                            // Get source entity name and AC type for context
                            var sourceName = "";
                            int sourceAcType = 0;

                            // For a thought source, the name and AC type come from the thought. A
                            // missing thought leaves the name empty and the AC type 0, and a link
                            // source never sets an AC type.
                            if (attachment.SourceType is Attachment.EntityType.Thought)
                            {
                                var thoughtResponse = await brainContext.GetThoughtAsync(attachment.SourceId);
                                if (thoughtResponse?.Thought != null)
                                {
                                    sourceName = thoughtResponse.Thought.CleanedUpName;
                                    sourceAcType = thoughtResponse.Thought.ACType;
                                }
                            }
                            else if (attachment.SourceType is Attachment.EntityType.Link)
                            {
                                var linkResponse = await brainContext.GetLinkAsync(attachment.SourceId, true);
                                // Attachments on links of any kind other than Normal are skipped
                                // entirely, not indexed under an empty name.
                                if (linkResponse?.Link != null && linkResponse.Link.Kind != LinkKind.Normal)
                                    return;
                                if (linkResponse?.Link != null)
                                    sourceName = linkResponse.Link.CleanedUpName;
                            }

                            currentBatch.Add((attachment, attachment.SourceId, attachment.SourceType, sourceName, sourceAcType));

                            // Process batch when it reaches the configured size
                            if (currentBatch.Count >= ATTACHMENT_BATCH_SIZE)
                            {
                                (attachmentCount, lastCompletedAttachmentId, batchNumber) = await ProcessAttachmentBatchAsync(
                                    brainContext, pendingBrainIndexState, currentBatch, attachmentCount, progressNotification, notificationId,
                                    thoughtCount, linkCount, lastUpdateStopwatch, resumeIndexStopwatch,
                                    startIndexDateTime, yieldForUIStopwatch, cancellationTokenSource,
                                    brainVisibility, resolver, lastCompletedAttachmentId, batchNumber);
                                // The batch is cleared only after ProcessAttachmentBatchAsync
                                // returns, including when it returned early because of
                                // cancellation.
                                currentBatch.Clear();
                            }

                            // Update progress periodically
                            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
                            {
                                // This scan report shows the count of attachments already written,
                                // not those still waiting in the current batch.
                                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount,
                                    attachmentCount, lastUpdateStopwatch, "IndexStatusScanningAttachments");
                            }

                            // Yield control periodically
                            await YieldForUIAsync(yieldForUIStopwatch);
                        }, cancellationTokenSource);

                        // Process any remaining attachments in the current batch
                        if (currentBatch.Count > 0 && !cancellationTokenSource.IsCancellationRequested)
                        {
                            (attachmentCount, lastCompletedAttachmentId, batchNumber) = await ProcessAttachmentBatchAsync(
                                brainContext, pendingBrainIndexState, currentBatch, attachmentCount, progressNotification, notificationId,
                                thoughtCount, linkCount, lastUpdateStopwatch, resumeIndexStopwatch,
                                startIndexDateTime, yieldForUIStopwatch, cancellationTokenSource,
                                brainVisibility, resolver, lastCompletedAttachmentId, batchNumber);
                        }

                        // On cancellation the checkpoint is saved only if the position moved past
                        // the stored id. If the last fully indexed attachment is the one already
                        // stored, nothing is written.
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            // Save attachment-phase cancellation state
                            if (lastCompletedAttachmentId != pendingBrainIndexState.LastIndexedAttachmentId && lastCompletedAttachmentId != Guid.Empty)
                            {
                                pendingBrainIndexState.UpdateAttachmentState(startIndexDateTime, lastCompletedAttachmentId, attachmentCount);
                                await SaveCancellationCheckpointAsync(brainContext, pendingBrainIndexState);
                            }
                            // This return skips cancelling shutdownTokenSource. The heartbeat ends
                            // once its loop condition sees the cancelled run token.
                            return;
                        }

                        logger.Info($"Index Brain {brainContext.BrainId}: Attachment indexing complete. Indexed {attachmentCount} attachments.");
                    }

                    // Update final progress to show completion
                    NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, attachmentCount, lastUpdateStopwatch, "IndexStatusFinalizing");

                    // The interrupted branch of this log message cannot be reached here, since
                    // every cancelled path has already returned before this point.
                    logger.Info(
                        $"Index Brain {brainContext.BrainId}: " +
                        (cancellationTokenSource.IsCancellationRequested
                            ? $"Interrupted. (last processed Among all Thoughts ids/tickcount = {pendingBrainIndexState.LastIndexedThoughtId}/{pendingBrainIndexState.LastIndexedTickCount}, Among all Links ids/tickcount = {pendingBrainIndexState.LastIndexedLinkId}/{pendingBrainIndexState.LastIndexedTickCount} - resumable)."
                            : $"Complete. (last processed Among all Thoughts ids/tickcount = {pendingBrainIndexState.LastIndexedThoughtId}/{pendingBrainIndexState.LastIndexedTickCount}, Among all Links ids/tickcount = {pendingBrainIndexState.LastIndexedLinkId}/{pendingBrainIndexState.LastIndexedTickCount})"));

                    // After an uncancelled run the stored state is replaced by an empty one, so
                    // the next IndexBrainAsync call takes the complete-index path instead of
                    // resuming.
                    if (!cancellationTokenSource.IsCancellationRequested)
                    {
                        pendingBrainIndexState = new PendingBrainIndexState();
                        var jsonStateDone = pendingBrainIndexState.ToJson();
                        await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId, jsonStateDone);
                        
                        CommitNow();
                    }

                    // Cancelling this source makes the heartbeat's pending Task.Delay throw, which
                    // ends the discarded heartbeat task.
                    await shutdownTokenSource.CancelAsync();
                }
                catch (Exception e)
                {
                    logger.Error($"Exception in IndexBrain thread. Exception: {e.Message}",
                        e);

                    // The saved state is the checkpoint as it was last updated, so a later run
                    // resumes from the last finished buffer or batch rather than from the start.
                    var state = pendingBrainIndexState.ToJson();

                    // Any failure while saving state or committing is swallowed, so the failure
                    // report below is still sent.
                    try
                    {
                        await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId,
                            state);
                        CommitNow();
                        logger.Info("Got exception, but successfully saved state and committed index...");
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    // The cancellation source is removed here whether or not this run still owns
                    // the brain's notification entry.
                    _indexingCancellationTokens.TryRemove(brainContext.BrainId);

                    // The notification entry is removed, and welrelio leaves the indexing set,
                    // only if that entry belonged to this run; if a newer run took over, it keeps
                    // its claim.
                    if (_indexingNotifications.TryGetValue(brainContext.BrainId, out var result) &&
                        result == notificationId)
                    {
                        _indexingNotifications.TryRemove(brainContext.BrainId);
                        // Only delete brain from indexing list if it's truly done being indexed (we didn't start another indexing process for this brain)
                        _brainsBeingIndexed.TryRemove(brainContext.BrainId);
                    }

                    // The progress timestamp is dropped and the brain is marked stuck with the
                    // current time, so the next IndexBrainAsync call without forceIndex is refused
                    // until the cooldown passes.
                    var now = DateTime.UtcNow;
                    _lastIndexProgressTime.TryRemove(brainContext.BrainId);
                    // Marking welrelio stuck starts the cooldown checked at the start of
                    // IndexBrainAsync. AddOrUpdate moves the time forward on every repeated
                    // failure.
                    _stuckBrains.AddOrUpdate(brainContext.BrainId, now, (_, _) => now);
                    LogStuckBrains();
                    // The failure is reported under this run's id. The return exits the lambda, so
                    // the code after the finally, including onIndexCompleted, does not run.
                    onIndexIncomplete?.Invoke(notificationIdSnapshot, e.Message);
                    return;
                }
                finally
                {
                    // A cancelled run releases its own claim here, so a waiting forced run or a
                    // full stop can see welrelio leave the set.
                    if (cancellationTokenSource.IsCancellationRequested &&
                        _indexingNotifications.TryGetValue(brainContext.BrainId, out var cancelledNotificationId) &&
                        cancelledNotificationId == notificationId)
                    {
                        // Four entries are released here, compared with three on the normal path
                        // below, because this run's cancellation source is still registered when
                        // it ends cancelled.
                        _indexingCancellationTokens.TryRemove(brainContext.BrainId);
                        _indexingNotifications.TryRemove(brainContext.BrainId);
                        _brainsBeingIndexed.TryRemove(brainContext.BrainId);
                        _lastIndexProgressTime.TryRemove(brainContext.BrainId);
                    }
                }

                // Reached only when the try finished without a cancellation return or an
                // exception, so this path is the one successful ending.
                _indexingCancellationTokens.TryRemove(brainContext.BrainId);

                // Only delete brain from indexing list if it's truly done being indexed (we didn't start another indexing process for this brain)
                if (_indexingNotifications.TryGetValue(brainContext.BrainId, out var result2) &&
                    result2 == notificationId)
                {
                    _indexingNotifications.TryRemove(brainContext.BrainId);
                    _brainsBeingIndexed.TryRemove(brainContext.BrainId);
                    _lastIndexProgressTime.TryRemove(brainContext.BrainId);
                }

                // onIndexCompleted runs inside the awaited Task.Run. An exception it throws
                // therefore comes out of the await and is handled by the outer catch with a
                // preparation-error message.
                onIndexCompleted(notificationId, completedBrainIndexState.EventCount,
                    completedBrainIndexState.ThoughtCount, completedBrainIndexState.LinkCount);
            });
        }
        catch (Exception e)
        {
            // Failures before the background task starts, such as loading state, land here.
            // Welrelio may already be claimed in _brainsBeingIndexed at that point.
            logger.Error($"Error while preparing to index brain \"{brainContext.BrainId}\". " +
                         $"\nException: {e.Message}");
            // The message passed to the callback carries the brain id but not the exception text,
            // which is only logged.
            onIndexIncomplete?.Invoke(notificationId, $"Error while preparing to index brain \"{brainContext.BrainId}\".");
        }
    }

    /// <summary>
    /// Saves the checkpoint and commits the index for a cancelled attachment phase. Any failure is
    /// logged and swallowed, so the cancelled run still returns normally.
    /// </summary>
    private async Task SaveCancellationCheckpointAsync(BrainContext brainContext, PendingBrainIndexState pendingBrainIndexState)
    {
        try
        {
            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId, pendingBrainIndexState.ToJson());
            CommitNow();
            logger.Info($"Index Brain {brainContext.BrainId}: Saved cancellation checkpoint.");
        }
        catch (Exception ex)
        {
            logger.Error($"Index Brain {brainContext.BrainId}: Failed to save cancellation checkpoint. Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs the attachment phase as a standalone method and returns the updated attachment count.
    /// It filters, batches, checkpoints and handles cancellation the same way as the phase inside
    /// IndexBrainAsync. It differs in that it starts no heartbeat task and reads thoughts with
    /// GetThoughtAsync(id, false).
    /// </summary>
    private async Task<int> IndexAttachmentsAsync(
        BrainContext brainContext,
        PendingBrainIndexState pendingBrainIndexState,
        int attachmentCount,
        Action<Guid, int, int, int, string> progressNotification,
        Guid notificationId,
        int thoughtCount,
        int linkCount,
        Stopwatch lastUpdateStopwatch,
        Stopwatch resumeIndexStopwatch,
        DateTime startIndexDateTime,
        Stopwatch yieldStopwatch,
        CancellationTokenSource cancellationTokenSource)
    {
        // With attachment indexing set to None the count is returned unchanged and no state is
        // written.
        if (_attachmentIndexing == AttachmentIndexing.None)
            return attachmentCount;

        logger.Info($"Index Brain {brainContext.BrainId}: Starting attachment indexing phase.");

        // Persist the phase transition so crash recovery knows we're in the attachment phase
        if (!pendingBrainIndexState.IsInAttachmentPhase)
        {
            pendingBrainIndexState.IsInAttachmentPhase = true;
            // As in the inline phase, setting the flag clears the event, thought and link
            // checkpoint ids while keeping the counts.
            pendingBrainIndexState.UpdateState(startIndexDateTime,
                Guid.Empty, thoughtCount,
                Guid.Empty, linkCount,
                Guid.Empty, pendingBrainIndexState.EventCount, attachmentCount);
            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId, pendingBrainIndexState.ToJson());
        }

        var brainVisibility = brainContext.Brain.BrainVisibility;
        var resolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

        Guid lastCompletedAttachmentId = pendingBrainIndexState.LastIndexedAttachmentId;
        var currentBatch = new List<(Attachment attachment, Guid sourceId, Attachment.EntityType sourceType, string sourceName, int sourceAcType)>();
        int batchNumber = 0;

        if (lastCompletedAttachmentId != Guid.Empty)
        {
            logger.Info($"Index Brain {brainContext.BrainId}: Resuming attachment indexing from attachment {lastCompletedAttachmentId}.");
        }

        await brainContext.PerformActionOnAllAttachmentsAsync(lastCompletedAttachmentId, async attachment =>
        {
            if (attachment.SourceType != Attachment.EntityType.Thought && attachment.SourceType != Attachment.EntityType.Link)
                return;

            if (_attachmentIndexing == AttachmentIndexing.NotesOnly && !attachment.IsNote)
                return;

            if (attachment.Type != AttachmentType.InternalFile && attachment.Type != AttachmentType.ExternalFile &&
                attachment.Type != AttachmentType.ExternalUrl && attachment.Type != AttachmentType.NotesV9)
                return;

            var sourceName = "";
            var sourceAcType = 0;

            if (attachment.SourceType is Attachment.EntityType.Thought)
            {
                // The extra false argument is the only difference from the inline phase's thought
                // lookup.
                var thoughtResponse = await brainContext.GetThoughtAsync(attachment.SourceId, false);
                if (thoughtResponse?.Thought != null)
                {
                    sourceName = thoughtResponse.Thought.CleanedUpName;
                    sourceAcType = thoughtResponse.Thought.ACType;
                }
            }
            else if (attachment.SourceType is Attachment.EntityType.Link)
            {
                var linkResponse = await brainContext.GetLinkAsync(attachment.SourceId, true);
                // Attachments on links of any kind other than Normal are skipped, as in the inline
                // phase.
                if (linkResponse?.Link != null && linkResponse.Link.Kind != LinkKind.Normal)
                    return;

                if (linkResponse?.Link != null)
                    sourceName = linkResponse.Link.CleanedUpName;
            }

            currentBatch.Add((attachment, attachment.SourceId, attachment.SourceType, sourceName, sourceAcType));

            if (currentBatch.Count >= ATTACHMENT_BATCH_SIZE)
            {
                (attachmentCount, lastCompletedAttachmentId, batchNumber) = await ProcessAttachmentBatchAsync(
                    brainContext, pendingBrainIndexState, currentBatch, attachmentCount, progressNotification, notificationId,
                    thoughtCount, linkCount, lastUpdateStopwatch, resumeIndexStopwatch,
                    startIndexDateTime, yieldStopwatch, cancellationTokenSource,
                    brainVisibility, resolver, lastCompletedAttachmentId, batchNumber);
                // A full batch is written and the list emptied before the visitor moves on to the
                // next attachment.
                currentBatch.Clear();
            }

            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
            {
                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount,
                    attachmentCount, lastUpdateStopwatch, "IndexStatusScanningAttachments");
            }

            await YieldForUIAsync(yieldStopwatch);
        }, cancellationTokenSource);

        // Leftover items are written only when the run is not cancelled. After a cancellation they
        // are neither indexed nor checkpointed.
        if (currentBatch.Count > 0 && !cancellationTokenSource.IsCancellationRequested)
        {
            (attachmentCount, lastCompletedAttachmentId, batchNumber) = await ProcessAttachmentBatchAsync(
                brainContext, pendingBrainIndexState, currentBatch, attachmentCount, progressNotification, notificationId,
                thoughtCount, linkCount, lastUpdateStopwatch, resumeIndexStopwatch,
                startIndexDateTime, yieldStopwatch, cancellationTokenSource,
                brainVisibility, resolver, lastCompletedAttachmentId, batchNumber);
        }

        if (cancellationTokenSource.IsCancellationRequested)
        {
            if (lastCompletedAttachmentId != pendingBrainIndexState.LastIndexedAttachmentId && lastCompletedAttachmentId != Guid.Empty)
            {
                pendingBrainIndexState.UpdateAttachmentState(startIndexDateTime, lastCompletedAttachmentId, attachmentCount);
                await SaveCancellationCheckpointAsync(brainContext, pendingBrainIndexState);
            }
            // After cancellation the count of attachments written so far is returned. The
            // completion log below is not written.
            return attachmentCount;
        }

        logger.Info($"Index Brain {brainContext.BrainId}: Attachment indexing complete. Indexed {attachmentCount} attachments.");
        return attachmentCount;
    }

    /// <summary>
    /// Writes one batch of attachments in two steps. First each item's text is read and added to
    /// the attachment index, and text from internal files that are not light-transferrable is
    /// queued. Then the queued text is saved as hidden attachment text. After a full pass it saves
    /// the checkpoint at the batch's last attachment and commits. The tuple returned carries the
    /// running count, the last fully indexed id and the batch number back to the caller.
    /// </summary>
    private async Task<(int attachmentCount, Guid lastCompletedAttachmentId, int batchNumber)> ProcessAttachmentBatchAsync(
        BrainContext brainContext,
        PendingBrainIndexState pendingBrainIndexState,
        List<(Attachment attachment, Guid sourceId, Attachment.EntityType sourceType, string sourceName, int sourceAcType)> batch,
        int attachmentCount,
        Action<Guid, int, int, int, string> progressNotification,
        Guid notificationId,
        int thoughtCount,
        int linkCount,
        Stopwatch lastUpdateStopwatch,
        Stopwatch resumeIndexStopwatch,
        DateTime startIndexDateTime,
        Stopwatch yieldStopwatch,
        CancellationTokenSource cancellationTokenSource,
        BrainVisibility brainVisibility,
        BrainFilePathResolver resolver,
        Guid lastCompletedAttachmentId,
        int batchNumber)
    {
        // Phase 1: Extract content and index all attachments, accumulating writes needing DataId.
        var pendingHiddenTextWrites = new List<(Attachment sourceAttachment, Guid sourceId, Attachment.EntityType sourceType, string content)>();
        // Heartbeat: bumped before any potentially-blocking I/O so the watchdog knows this augment is alive.
        Action refreshProgressHeartbeat = () => _lastIndexProgressTime.AddOrUpdate(brainContext.BrainId, DateTime.UtcNow, (_, _) => DateTime.UtcNow);
        foreach (var item in batch)
        {
            // An early return skips the hidden-text writes and the checkpoint for items already
            // indexed in this batch. The caller saves lastCompletedAttachmentId instead.
            if (cancellationTokenSource.IsCancellationRequested)
                return (attachmentCount, lastCompletedAttachmentId, batchNumber);

            // The heartbeat is refreshed before each item and is also passed to
            // GetAttachmentContentAsync, so a long read keeps the watchdog timestamp current.
            refreshProgressHeartbeat();

            var content = "";
            // Internal files and notes get their text per platform. In the IsDeku branch, a file
            // that exists locally is read directly; otherwise the stored hidden text attachment is
            // read, if there is one. The IsVulcan branch always reads the attachment. If neither
            // flag is set, content stays empty.
            if (item.attachment.Type == AttachmentType.InternalFile || item.attachment.IsNote)
            {
                if (_backendPlatformInfo.IsDeku)
                {
                    if (item.attachment.DoesLocalFileExist(resolver, out _, out _))
                    {
                        var fullTextContent = await GetAttachmentContentAsync(item.attachment, _coreBlobStore, brainContext, refreshProgressHeartbeat);
                        content = fullTextContent;
                        // Only non-empty text from files that IsLightTransferrableFile(false,
                        // true, true) rejects is queued for the hidden-text write.
                        if (!string.IsNullOrEmpty(content) && !item.attachment.IsLightTransferrableFile(false, true, true))
                            pendingHiddenTextWrites.Add((item.attachment, item.sourceId, item.sourceType, content));
                    }
                    else
                    {
                        var hiddenAttachment = await brainContext.GetHiddenAttachmentsTextAttachmentAsync(item.sourceId, item.sourceType, item.attachment.Id);
                        if (hiddenAttachment != null)
                        {
                            var fullTextContent = await GetAttachmentContentAsync(hiddenAttachment, _coreBlobStore, brainContext, refreshProgressHeartbeat);
                            content = fullTextContent;
                        }
                    }
                }
                else if (_backendPlatformInfo.IsVulcan)
                {
                    var fullTextContent = await GetAttachmentContentAsync(item.attachment, _coreBlobStore, brainContext, refreshProgressHeartbeat);
                    content = fullTextContent;
                    if (!string.IsNullOrEmpty(content) && !item.attachment.IsLightTransferrableFile(false, true, true))
                        pendingHiddenTextWrites.Add((item.attachment, item.sourceId, item.sourceType, content));
                }
            }
            else
            {
                // Notes (and external files) are read as AddAttachmentToSearchIndexAsync reads them.
                content = await GetAttachmentContentAsync(item.attachment, _coreBlobStore, brainContext, refreshProgressHeartbeat);
            }

            // Notes are indexed without a name. A null name on any other attachment becomes an
            // empty string.
            var name = !item.attachment.IsNote ? item.attachment.Name ?? "" : "";

            // Creation and modification ticks are stored as the attachment holds them, while the
            // index date is taken in UTC at the moment of indexing.
            var creationDateLong = item.attachment.CreationDateTime.Ticks;
            var modificationDateLong = item.attachment.ModificationDateTime.Ticks;
            var indexDateLong = DateTime.UtcNow.Ticks;

            // The to-do flag is stored as the string "true" or "false", not as a boolean.
            var hasTodo = await DetermineHasTodoAsync(item.attachment, content, brainContext, item.sourceId, item.sourceType) ? "true" : "false";

            AddToAttachmentIndex(item.attachment.BrainId.ToString(), (int)brainVisibility, item.attachment.Id.ToString(), name,
                (int)item.attachment.Type, item.sourceId.ToString(), (int)item.sourceType, item.sourceName ?? "",
                item.sourceAcType, item.attachment.Location ?? "", content,
                item.attachment.DataLength, creationDateLong, modificationDateLong, indexDateLong, hasTodo, true);

            // The count and the last completed id move forward only after the document has been
            // added, so lastCompletedAttachmentId always names a fully indexed attachment.
            attachmentCount++;
            lastCompletedAttachmentId = item.attachment.Id;
            if (lastUpdateStopwatch.ElapsedMilliseconds > 500)
            {
                NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount,
                    attachmentCount, lastUpdateStopwatch, "IndexStatusProcessingAttachments");
            }
            await YieldForUIAsync(yieldStopwatch);
        }

        // Wait for the Lucene NRT reader to pick up newly indexed attachments before
        // the background writer query in phase 2 tries to find them.
        await Task.Delay(50);

        if (pendingHiddenTextWrites.Count > 0)
        {
            // Each queued text is encoded as UTF-8 into a MemoryStream and stamped with the
            // current UTC time. All of them go to AttachOrUpdateHiddenAttachmentTextAsync in one
            // call, whose per-item callback sends a progress report.
            var writesWithStreams = new System.Collections.Generic.List<(Attachment, Guid, Attachment.EntityType, System.IO.Stream, DateTime)>();
            foreach (var x in pendingHiddenTextWrites)
                writesWithStreams.Add((x.sourceAttachment, x.sourceId, x.sourceType, new MemoryStream(Encoding.UTF8.GetBytes(x.content)), DateTime.UtcNow));
            await brainContext.AttachOrUpdateHiddenAttachmentTextAsync(writesWithStreams, _ => NotifyIndexProgress(brainContext.BrainId, progressNotification, notificationId, thoughtCount, linkCount, attachmentCount, lastUpdateStopwatch, "IndexStatusProcessingAttachments"));
        }

        // Save progress after each batch
        if (batch.Count > 0)
        {
            // Once the loop finishes without an early return, the batch's last attachment is the
            // same item as lastCompletedAttachmentId, so the checkpoint matches what the caller
            // receives.
            var lastAttachment = batch.Last().attachment;
            pendingBrainIndexState.UpdateAttachmentState(startIndexDateTime, lastAttachment.Id, attachmentCount);
            await _clientLogic.SetPendingBrainIndexStateAsync(brainContext.BrainId, brainContext.Brain.UserId, pendingBrainIndexState.ToJson());
            CommitNow();
            resumeIndexStopwatch.Restart();
        }
        // The batch number is increased even for an empty batch, but then no checkpoint is saved.
        batchNumber++;
        logger.Debug($"Index Brain {brainContext.BrainId}: Completed attachment batch {batchNumber}, processed {attachmentCount} attachments so far.");
        return (attachmentCount, lastCompletedAttachmentId, batchNumber);
    }

    /// <summary>
    /// Records the brain's progress time for the watchdog even when no callback is given, then
    /// calls the callback and restarts the stopwatch. The 500 ms limits used by callers therefore
    /// count from the last report.
    /// </summary>
    private void NotifyIndexProgress(Guid brainId, Action<Guid, int, int, int, string> progressNotification, Guid notificationId, int thoughtCount, int linkCount, int attachmentCount, Stopwatch lastUpdateStopwatch, string status = null)
    {
        _lastIndexProgressTime.AddOrUpdate(brainId, DateTime.UtcNow, (_, _) => DateTime.UtcNow);
        if (progressNotification != null)
            progressNotification(notificationId, thoughtCount, linkCount, attachmentCount, status);
        lastUpdateStopwatch.Restart();
    }

    private static string GetFilterPlaceholderString(Guid queryId)
    {
        // Builds the placeholder for one filter; a GUID in the default format gives "!FILTER-ID="
        // followed by its 36 characters.
        return $"!FILTER-ID={queryId}";
    }
    
    /// <summary>
    /// Replaces every FilterRegex match in the input with a placeholder that carries a new GUID,
    /// and returns a map from each GUID to the text it replaced. An input with no matches comes
    /// back unchanged with an empty map. Identical filter texts still get separate GUIDs.
    /// </summary>
    private string ReplaceFieldFiltersWithPlaceholders(string inputString, out Dictionary<Guid, string> filterMatchDictionary)
    {
        var matches = SearchConstants.FilterRegex.Matches(inputString);

        filterMatchDictionary = new Dictionary<Guid, string>();

        var outputString = inputString;

        // Matches are replaced from last to first, so the indexes of earlier matches stay valid
        // while later replacements change the string's length.
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            Match match = matches[i];

            Guid newId = Guid.NewGuid();
            filterMatchDictionary.Add(newId, match.Value);

            // If the regex matched "XYZ" at index 3 of "ab XYZ cd", the result is "ab " plus the
            // placeholder plus " cd".
            outputString = string.Concat(outputString.Remove(match.Index), GetFilterPlaceholderString(newId), outputString.AsSpan(match.Index + match.Length));
        }

        return outputString;
    }

    /// <summary>
    /// Reverses ReplaceFieldFiltersWithPlaceholders word by word: a word that carries a known
    /// placeholder GUID gets the original filter text back, and every other word is kept as it is.
    /// </summary>
    private static string ReplacePlaceholdersWithFilters(string inputString, Dictionary<Guid, string> filterDictionary)
    {
        // Splitting on single spaces and dropping empty entries collapses runs of spaces, so the
        // output words are always separated by one space.
        var words = inputString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();

        // Process each word
        foreach (var word in words)
        {
            // Check if the word matches the start of fieldfilter with guid regex
            var filterMatch = _filterPlaceholderPrefixRegex.Match(word);
            if (!filterMatch.Success)
            {
                // No match, just append the word as is
                sb.Append(word + " ");
                continue;
            }

            // Extract the GUID and replace it with the corresponding fieldfilter string
            var guidMatch = _guidRegex.Match(word);
            // If the word matched the prefix but holds no readable GUID, Guid.Empty is looked up.
            // The word is then kept as is, unless the map has an entry for Guid.Empty.
            var guid = guidMatch.Success ? new Guid(guidMatch.Value) : Guid.Empty;
            filterDictionary.TryGetValue(guid, out string filterString);
            if (filterString == null)
            {
                sb.Append(word + " ");
                continue;
            }
            // Text before the prefix match and text after the GUID are kept around the filter. If
            // the prefix match starts at index 1 of "(!FILTER-ID=g)" and g maps to F, the word
            // becomes "(F)".
            var newWord = filterMatch.Index > 0 ? word.Remove(filterMatch.Index) : "";
            newWord += filterString;
            newWord += word.Substring(guidMatch.Index + guidMatch.Length);
            sb.Append(newWord + " ");
        }

        // Trim trailing space and return the result
        return sb.ToString().Trim();
    }
}
