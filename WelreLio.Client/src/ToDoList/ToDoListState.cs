using Keza.Model;
using Keza.View;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.ToDoList
{
    public class ToDoListState : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ToDoListState).FullName!);

        public enum Sort { Name, DateModified };

        private EventBus _eventBus;
        private ISearcher _searcher;
        private CoreConfiguration _coreConfiguration;

        // Optimized to the absolute minimum with a hash of the source info, so at most a 2KB object in 
        // the worst cases (usually much less). The idea here is that a brain could potentially have hundreds
        // of thousands of thoughts with todo, so we don't want to keep big objects around. We don't have a size
        // limit because checking the hash at query-time is cheap relative to full construction of the object,
        // and we will keep however much memory we can fit to make refreshes of the view quicker.
        private Dictionary<Guid, ToDoSource> _toDoSources = new Dictionary<Guid, ToDoSource>();
        private Dictionary<Guid, (DateTime mdt, string hash)> _toDoSourceCache = new Dictionary<Guid, (DateTime mdt, string hash)>();

        // Negative cache: thought IDs that we've checked and found to have no TODOs
        private HashSet<Guid> _thoughtsWithoutTodos = new HashSet<Guid>();

        // Guards _toDoSources, _toDoSourceCache and _thoughtsWithoutTodos, which are used from pool
        // threads, data-changed handlers and UI reads.
        private readonly object _collectionsLock = new object();

        private int _maxTodosToLoad = 1000; // Maximum number of TODOs to load (for fallback mode protection)

        private const int UPDATE_FREQ = 50;
        private const int INITIAL_LOAD_COUNT = 30;

        public event EventHandler? ListUpdated;

        private BrainContext _brainContext;
        public Guid BrainId { get { return _brainContext.BrainId; } }
        public BrainContext BrainContext { get { return _brainContext; } }

        // Two-phase model: _isInitialized guards the one-time setup (Initialize called once per
        // BrainContext lifetime). The query itself is NOT started in Initialize — it is deferred
        // until EnsureQueryStarted() is called, either by a 10-second delayed-start timer (set up
        // in Initialize) or immediately when the user expands the ToDo pane.
        private bool _isInitialized = false;
        private bool _isInitialLoadComplete = false;
        private bool _isIndexAvailable = false;
        private bool _usedFallback = false;
        public bool IsIndexing { get; private set; } = false;

        private CancellationTokenSource? _delayedStartCancellationTokenSource = null;
        private const int DELAYED_START_SECONDS = 10;
        private bool _queryHasBeenStarted = false;
        private bool _isDisposed = false;

        public ToDoListState(EventBus eventBus, ISearcher searcher, CoreConfiguration coreConfiguration)
        {
            _eventBus = eventBus;
            _searcher = searcher;
            _coreConfiguration = coreConfiguration;
        }

        public void Initialize(BrainContext brainContext)
        {
            // A state is bound to exactly one BrainContext; the manager creates a new state for
            // each new context instead of initializing this one again.
            if (_isInitialized)
            {
                throw new Exception("Already initialized");
            }

            _isInitialized = true;
            _brainContext = brainContext;
            _eventBus.SubscribeToDataChanged(BrainId, HandleDataChangedAsync);

            // Fire a 10-second timer as a proactive fallback. If the user expands the
            // ToDo pane before the timer fires, EnsureQueryStarted() will cancel it and
            // start the query immediately. Note: if welrelio disables TODO support, the
            // query will never start.
            if (_brainContext.GetCurrentBrainSettings(Guid.Empty)?.DisableToDoList == false)
            {
                _delayedStartCancellationTokenSource = new CancellationTokenSource();
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(DELAYED_START_SECONDS),
                            _delayedStartCancellationTokenSource.Token);
                        EnsureQueryStarted();
                    }
                    catch (OperationCanceledException) { }
                }).EnableExceptionLogging("ToDoListState.DelayedStart");
            }

            // Notify subscribers to refresh if they already loaded the count.
            ListUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Idempotent: starts the ToDo list query if it hasn't been started yet.
        /// Cancels the delayed start timer once the query starts.
        /// Called by: (a) the delayed start timer at 10 seconds, (b) the user manually
        /// expanding the ToDo pane, (c) the user manually clicking to see the ToDo list
        /// when it's collapsed.
        /// </summary>
        public void EnsureQueryStarted()
        {
            // The query does not start when settings are unavailable, because a null setting
            // counts as disabled.
            if (_queryHasBeenStarted || (_brainContext.GetCurrentBrainSettings(Guid.Empty)?.DisableToDoList ?? true))
            {
                return;
            }

            _queryHasBeenStarted = true;

            // Cancel the delayed start timer since we're starting now.
            _delayedStartCancellationTokenSource?.Cancel();

            logger.Info(LogMessage.Create($"ToDoListQuery starting on demand for brain '{BrainId}'"));
            StartToDoListQueryAsync().EnableExceptionLogging("ToDoListState.EnsureQueryStarted");
        }

        // Used for determining if query was cancelled (mobile)
        private CancellationTokenSource? _toDoListQueryCancellationTokenSource = new CancellationTokenSource();
        public bool IsToDoListQueryInProgress
        {
            get
            {
                return _toDoListQueryCancellationTokenSource != null && !_toDoListQueryCancellationTokenSource.Token.IsCancellationRequested;
            }
        }

        private Task StartToDoListQueryAsync()
        {
            return Task.Run(async () =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                logger.Info(LogMessage.Create($"Starting ToDoListQuery for brain '{BrainId}'"));

                // Create a new CancellationTokenSource to control cancellation
                _toDoListQueryCancellationTokenSource = new CancellationTokenSource();

                CancellationToken toDoListQueryCancellationToken = _toDoListQueryCancellationTokenSource.Token;
                if (toDoListQueryCancellationToken.IsCancellationRequested)
                {
                    stopwatch.Stop();
                    logger.Info(LogMessage.Create($"ToDoListQuery was cancelled at the beginning. Elapsed time: {stopwatch.ElapsedMilliseconds:N0} ms"));
                    return;
                }

                try
                {
                    if (_brainContext.GetCurrentBrainSettings(Guid.Empty)?.DisableToDoList ?? true)
                    {
                        logger.Info(LogMessage.Create("ToDoList is disabled, skipping query"));
                        return;
                    }

                    // Get all thought IDs that have todos (from index or fallback to attachment scan)
                    List<Guid> thoughtIdsWithTodos = await GetThoughtIdsWithTodosFromIndexOrFallbackAsync();

                    int numAdded = 0;
                    int numProcessed = 0;

                    // Fast initial load: process first batch to show something immediately
                    int initialBatchSize = Math.Min(INITIAL_LOAD_COUNT, thoughtIdsWithTodos.Count);
                    // The first batch runs one thought at a time and raises ListUpdated every 10
                    // additions, so the pane fills quickly before the concurrent phase begins.
                    for (int i = 0; i < initialBatchSize && !toDoListQueryCancellationToken.IsCancellationRequested; i++)
                    {
                        Guid thoughtId = thoughtIdsWithTodos[i];
                        if (!IsKnownWithoutTodos(thoughtId))
                        {
                            if (await RefreshToDosAsync(thoughtId))
                            {
                                numAdded++;
                                if (numAdded % 10 == 0)
                                {
                                    ListUpdated?.Invoke(this, EventArgs.Empty);
                                }
                            }
                        }
                        numProcessed++;
                    }

                    // Mark initial load as complete - UI can now show something
                    _isInitialLoadComplete = true;
                    if (numAdded > 0)
                    {
                        ListUpdated?.Invoke(this, EventArgs.Empty);
                    }
                    logger.Info(LogMessage.Create($"Initial ToDoList load complete: {numAdded} todos found in first {numProcessed} thoughts"));

                    // Continue processing in parallel batches
                    const int CONCURRENCY = 25;
                    // Batches of 25 refreshes run concurrently. The item cap applies only in
                    // fallback mode; index mode processes every returned ID. For example, with 130
                    // IDs the batches start at 30, 55, 80, 105 and 130 (the last one short).
                    for (int i = initialBatchSize; i < thoughtIdsWithTodos.Count && (!_usedFallback || numAdded < _maxTodosToLoad); i += CONCURRENCY)
                    {
                        if (toDoListQueryCancellationToken.IsCancellationRequested)
                        {
                            stopwatch.Stop();
                            logger.Info(LogMessage.Create($"ToDoListQuery was cancelled during processing. Elapsed time: {stopwatch.ElapsedMilliseconds:N0} ms"));
                            return;
                        }

                        var batch = Math.Min(i + CONCURRENCY, thoughtIdsWithTodos.Count);
                        var tasks = new List<Task<bool>>();
                        for (int j = i; j < batch; j++)
                        {
                            Guid thoughtId = thoughtIdsWithTodos[j];
                            // Skip if we've already determined this thought has no TODOs
                            if (IsKnownWithoutTodos(thoughtId))
                            {
                                // Skipped IDs still count as processed, which keeps numProcessed
                                // comparable with the total in the progress log.
                                numProcessed++;
                                continue;
                            }
                            tasks.Add(RefreshToDosAsync(thoughtId));
                        }

                        var results = await Task.WhenAll(tasks);
                        int newTodos = results.Count(r => r);
                        numAdded += newTodos;
                        numProcessed += results.Length;

                        // Progress is raised only when numAdded lands exactly on a multiple of 50.
                        // numAdded grows by batch counts, so many steps miss the multiple, and the
                        // final ListUpdated in finally is what guarantees a last refresh.
                        if (newTodos > 0 && numAdded % UPDATE_FREQ == 0)
                        {
                            ListUpdated?.Invoke(this, EventArgs.Empty);
                        }

                        // numProcessed also grows in uneven steps, so this progress log fires only
                        // when the sum happens to hit a multiple of 500.
                        if (numProcessed % 500 == 0)
                        {
                            logger.Debug(LogMessage.Create($"ToDoListQuery progress: {numProcessed} / {thoughtIdsWithTodos.Count:N0} thoughts processed, {numAdded} with todos"));
                        }

                        // In fallback mode, stop if we've reached the limit
                        if (_usedFallback && numAdded >= _maxTodosToLoad)
                        {
                            logger.Info(LogMessage.Create($"ToDoList reached max limit of {_maxTodosToLoad} todos"));
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    logger.Info(LogMessage.Create("ToDoListQuery was cancelled."));
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Exception in ToDoListQuery: {ex}"));
                }
                finally
                {
                    stopwatch.Stop();
                    logger.Info(LogMessage.Create($"ToDoListQuery completed. Elapsed time: {stopwatch.ElapsedMilliseconds:N0} ms"));
                    // Setting the source to null makes IsToDoListQueryInProgress report false once
                    // the query has ended, whether it finished, was cancelled or failed.
                    _toDoListQueryCancellationTokenSource = null;
                    ListUpdated?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        private async Task<List<Guid>> GetThoughtIdsWithTodosFromIndexOrFallbackAsync()
        {
            if (_coreConfiguration.UseScanFallbackForToDoList)
            {
                logger.Info(LogMessage.Create("UseScanFallbackForToDoList is enabled. Forcing attachment scan fallback for ToDoList."));
                _usedFallback = true;
                return await GetThoughtIdsFromAttachmentScanAsync();
            }

            try
            {
                bool indexAvailable = await _searcher.IsIndexAvailableAsync();
                // The updating flag is read before the ID list is fetched. If indexing is still
                // running, the list may be partial, and a background poll later adds what was
                // missed.
                bool brainIsUpdating = await _searcher.IsBrainIndexUpdatingAsync(BrainId);
                bool thisBrainInIndex = await _searcher.IsBrainInIndexAsync(BrainId);

                if (indexAvailable && thisBrainInIndex)
                {
                    // In index mode _usedFallback stays false, so the main loop loads every
                    // returned ID with no cap.
                    _isIndexAvailable = true;
                    IsIndexing = brainIsUpdating;

                    var thoughtIds = await _searcher.GetThoughtIdsWithTodosAsync(BrainId);
                    logger.Info(LogMessage.Create($"ToDoList index query returned {thoughtIds.Count} thoughts with todos for brain '{BrainId}'"));

                    // If brain is still updating, start a background task to re-query when complete
                    if (brainIsUpdating)
                    {
                        WaitForIndexingAndReQueryAsync().EnableExceptionLogging("ToDoListState.WaitForIndexingAndReQuery");
                    }

                    return thoughtIds;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error querying search index for todos, falling back to scan: {ex}"));
            }

            // Reached when the index is unavailable, this brain is not in it, or the query threw.
            // In fallback mode loading stops at _maxTodosToLoad.
            _usedFallback = true;
            logger.Info(LogMessage.Create($"ToDoList falling back to attachment scan for brain '{BrainId}'"));
            return await GetThoughtIdsFromAttachmentScanAsync();
        }

        private async Task<List<Guid>> GetThoughtIdsFromAttachmentScanAsync()
        {
            return (await _brainContext.GetThoughtsByAttachmentsAsync(
                Guid.NewGuid(),
                AttachmentFilterType.Notes,
                "",
                0,
                DateTime.MinValue,
                DateTime.MaxValue,
                ReportTimeFilterType.Modified,
                _maxTodosToLoad * 2,
                ReportSortOrder.ModificationDate,
                ReportThoughtAccessType.All,
                "")).Thoughts;
        }

        /// <summary>
        /// Polls the search indexer at 5-second intervals to detect when brain indexing
        /// completes, then re-queries the index for todo-bearing thought IDs and processes
        /// any thoughts not yet in ToDoListState.
        /// </summary>
        /// <remarks>
        /// Called fire-and-forget from GetThoughtIdsWithTodosFromIndexOrFallbackAsync when
        /// IsBrainIndexUpdatingAsync returns true. The polling loop exits when welrelio
        /// index update completes (IsIndexing becomes false). ListUpdated is only fired
        /// when indexing status changes or new todos are found, to minimise UI updates.
        /// </remarks>
        private async Task WaitForIndexingAndReQueryAsync()
        {
            // Poll the indexer's IsBrainIndexUpdatingAsync until welrelio's indexing pipeline completes,
            // ensuring we re-query only after welrelio is actually ready.
            while (true)
            {
                // The 5-second delay has no cancellation token, so disposal is noticed only after
                // each wake-up, through _isDisposed.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (_isDisposed) return;

                try
                {
                    bool stillUpdating = await _searcher.IsBrainIndexUpdatingAsync(BrainId);
                    if (IsIndexing != stillUpdating)
                    {
                        IsIndexing = stillUpdating;
                        ListUpdated?.Invoke(this, EventArgs.Empty);
                    }

                    if (!stillUpdating)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Polling errors are logged and retried, so the loop runs until the indexer
                    // reports it is done or the state is disposed.
                    logger.Warn(LogMessage.Create($"Error polling indexing status for brain '{BrainId}', will retry: {ex.Message}"));
                }
            }

            if (_isDisposed) return;

            // Mark done indexing before the refresh loop
            IsIndexing = false;
            _isIndexAvailable = true;

            var allThoughtIdsWithTodos = await _searcher.GetThoughtIdsWithTodosAsync(BrainId);
            logger.Info(LogMessage.Create($"ToDoList re-query after indexing complete: {allThoughtIdsWithTodos.Count} thoughts with todos for brain '{BrainId}'"));

            foreach (var thoughtId in allThoughtIdsWithTodos)
            {
                if (_isDisposed) return;

                // Only process IDs we don't already have
                bool known;
                lock (_collectionsLock)
                {
                    known = _toDoSources.ContainsKey(thoughtId) || _thoughtsWithoutTodos.Contains(thoughtId);
                }
                if (!known)
                {
                    await RefreshToDosAsync(thoughtId);
                }
            }

            ListUpdated?.Invoke(this, EventArgs.Empty);
        }

        private async Task HandleDataChangedAsync(object? source, DataChangedEventArgs args)
        {
            bool changed = false;
            foreach (EntityEviction thought in args.Evictor.Thoughts)
            {
                // An evicted thought loses both its cache entry and its negative-cache entry
                // first, which forces the refresh to rebuild it from current data.
                lock (_collectionsLock)
                {
                    _toDoSourceCache.Remove(thought.Id);
                    _thoughtsWithoutTodos.Remove(thought.Id);
                }
                changed |= await RefreshToDosAsync(thought.Id);
            }

            if (changed)
            {
                ListUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Refreshes the ToDo sources for the supplied ID.
        /// </summary>
        /// <param name="id">The ID of the thought.</param>
        /// <returns>True if changed, false if not.</returns>
        public async Task<bool> RefreshToDosAsync(Guid id)
        {
            ToDoSource? old = null;
            lock (_collectionsLock)
            {
                if (_toDoSources.ContainsKey(id))
                {
                    old = _toDoSources[id];
                }
            }

            bool shouldRefresh = true;
            // A cached entry lets the refresh be skipped when the thought's modification time is
            // not newer than the one recorded at the last build. A thought that cannot be loaded
            // leaves shouldRefresh true and forces a rebuild.
            bool cached;
            (DateTime mdt, string hash) value;
            lock (_collectionsLock)
            {
                cached = _toDoSourceCache.TryGetValue(id, out value);
            }
            if (cached)
            {
                Thought? thought = (await _brainContext.GetThoughtAsync(id, false)).Thought;
                if (thought != null && thought.ModificationDateTime <= value.mdt)
                {
                    shouldRefresh = false;
                }
            }

            ToDoSource? toDoSource = null;
            if (shouldRefresh)
            {
                toDoSource = await ToDoSource.ForThoughtIdAsync(_brainContext, id);
                if (toDoSource != null)
                {
                    if (toDoSource.PendingCount > 0 || toDoSource.DoneCount > 0)
                    {
                        Thought? thought = (await _brainContext.GetThoughtAsync(id, false)).Thought;
                        // The thought may have just been deleted and its cache eviction lingering.
                        if (thought != null)
                        {
                            // Only sources with at least one pending or done item are cached, so
                            // an empty source is never served from the cache and gets re-checked
                            // on its next refresh.
                            lock (_collectionsLock)
                            {
                                _toDoSourceCache[id] = (thought.ModificationDateTime, toDoSource.GetHashCode().ToString());
                            }
                        }
                    }
                    else
                    {
                        // A thought with no items at all goes into the negative cache, which makes
                        // the query loops and the post-indexing re-query skip it. Only a
                        // data-changed eviction or RestartQuery takes it out again.
                        lock (_collectionsLock)
                        {
                            _thoughtsWithoutTodos.Add(id);
                            _toDoSourceCache.Remove(id);
                        }
                    }
                }
                else
                {
                    lock (_collectionsLock)
                    {
                        _toDoSourceCache.Remove(id);
                    }
                }
            }
            else
            {
                lock (_collectionsLock)
                {
                    _toDoSources.TryGetValue(id, out toDoSource);
                }
            }

            // Preserve expanded state
            if (toDoSource != null && old != null)
            {
                // A rebuilt source is a new object, so the expanded state from the previous one is
                // copied across; without this a refresh would collapse the user's expanded entry.
                toDoSource.IsExpanded = old.IsExpanded;
            }

            // Determine what changed and return appropriately
            lock (_collectionsLock)
            {
                if (toDoSource == null && old != null)
                {
                    // Removed
                    _toDoSources.Remove(id);
                    _toDoSourceCache.Remove(id);
                    return true;
                }
                else if (old == null && toDoSource != null)
                {
                    // Added
                    if (toDoSource.PendingCount > 0)
                    {
                        _toDoSources[id] = toDoSource;
                    }
                    return true;
                }
                else if (!Equals(old, toDoSource))
                {
                    // Changed
                    _toDoSources[id] = toDoSource!;
                    // A source whose pending items have all been completed leaves the list and the
                    // cache, so the pane shows only thoughts that still have open items.
                    if (toDoSource!.PendingCount == 0)
                    {
                        _toDoSources.Remove(id);
                        _toDoSourceCache.Remove(id);
                    }
                    return true;
                }
            }

            return false;
        }

        private Sort _sort;
        public Sort CurrentSort
        {
            get { return _sort; }
            set
            {
                if (_sort != value)
                {
                    _sort = value;
                    ListUpdated?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <param name="filteredThoughtIds">
        /// When non-null, only ToDoSources whose thought ID is in this set are included in the returned HTML and counts.
        /// </param>
        public ToDoListInteractionData GetInteractionData(HashSet<Guid>? filteredThoughtIds = null)
        {
            List<ToDoSource> list;
            lock (_collectionsLock)
            {
                list = filteredThoughtIds != null
                    ? _toDoSources.Where(kvp => filteredThoughtIds.Contains(kvp.Key)).Select(kvp => kvp.Value).ToList()
                    : _toDoSources.Values.ToList();
            }

            if (_sort == Sort.Name)
            {
                list.Sort((a, b) => { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            }
            else
            {
                // Date sort puts the most recently modified first; name sort is case-insensitive
                // ordinal.
                list.Sort((a, b) => { return b.Modified.CompareTo(a.Modified); });
            }

            StringBuilder sb = new StringBuilder();
            List<LineInfo> lineInfos = new List<LineInfo>();
            // A default entry is placed first, before all sources' line infos. The offset this
            // creates between line infos and markdown lines is relied on by the consumers.
            lineInfos.Add(default);

            int pendingCount = 0;
            int doneCount = 0;
            foreach (ToDoSource toDoSource in list)
            {
                sb.Append(toDoSource.MarkdownLines);
                lineInfos.AddRange(toDoSource.LineInfos);
                pendingCount += toDoSource.PendingCount;
                doneCount += toDoSource.DoneCount;
            }

            int totalPendingCount = pendingCount;
            int totalDoneCount = doneCount;
            // With a filter, the totals still cover every source, so IsFiltered can compare the
            // filtered counts against the whole list.
            if (filteredThoughtIds != null)
            {
                lock (_collectionsLock)
                {
                    totalPendingCount = _toDoSources.Values.Sum(s => s.PendingCount);
                    totalDoneCount = _toDoSources.Values.Sum(s => s.DoneCount);
                }
            }

            var html = GetToDoListHtml(sb.ToString(), out List<Guid> lineIdsSnapshot);
            return new ToDoListInteractionData(html, lineInfos, lineIdsSnapshot, pendingCount, doneCount, totalPendingCount, totalDoneCount);
        }

        private string GetToDoListHtml(string allToDosMd, out List<Guid> lineIdsSnapshot)
        {
            var document = new Document(DocumentType.MarkdownFull);
            // We set the text manually rather than using the HTML webView control in order to
            // combine all visible thoughts into one
            // piece of HTML. An empty first line stands for the section's own line, so summary
            // line k has the line id k + 1, as the line infos after their default first entry.
            document.SetSectionText(document.FirstSectionId, "\n" + allToDosMd);

            int startLine = 0;
            int endLine = document.LineCount - 1;
            var html = document.GetAsHtml(startLine, endLine, addBodyTag: true, readOnly: false, documentCursorState: new CursorState(new CursorInfo()),
                /* We have:
                 *   <img src="keza_16x16.png"> (found inside image attachments)
                 *   <a target="_blank" href="https://www.youtube.com/watch?v=3FTZP1wvgUI"> (found inside youtube attachments)
                 *   <a href="/brain/7db0bdf7284247da9a4eb5393f7a7797"> (found inside brain attachments)
                 */
                documentUrlInfo: null, browserMode: false, themeName: null, icon: null, showExternalLinkImage: IsExternalLink,
                showLinesAsTable: false, useListItemsInsteadOfTable: false, widthsAndOpacityInPx: true,
                recognizedTextInfos: null);

            lineIdsSnapshot = document.GetLineIdsSnapshot();
            // Each thought's heading and each item's box carry their line's id, which the panel
            // reports back when a box is ticked or a heading folded (ToDoListControl).
            var summaryLines = allToDosMd.Split('\n');
            var headingIds = new Queue<Guid>();
            var itemIds = new Queue<Guid>();
            for (int k = 0; k < summaryLines.Length; k++)
            {
                if (summaryLines[k].StartsWith("### "))
                    headingIds.Enqueue(lineIdsSnapshot[k + 1]);
                else if (ToDoSource.ToDoItemRegex.IsMatch(summaryLines[k]) || ToDoSource.DoneItemRegex.IsMatch(summaryLines[k]))
                    itemIds.Enqueue(lineIdsSnapshot[k + 1]);
            }
            html = System.Text.RegularExpressions.Regex.Replace(html, "<h3>", match => headingIds.Count > 0 ? $"<h3 id=\"todo-line-num-{headingIds.Dequeue()}\">" : match.Value);
            html = System.Text.RegularExpressions.Regex.Replace(html, "<input disabled=\"disabled\" type=\"checkbox\"", match => itemIds.Count > 0 ? $"<input id=\"todo-line-num-{itemIds.Dequeue()}\" type=\"checkbox\"" : match.Value);
            return html;
        }

        private bool IsExternalLink(string url)
        {
            // Links that start with "/brain/" point inside the app and get no external-link
            // marker; a null URL also gets none.
            return url != null && !url.StartsWith("/brain/");
        }

        private bool IsKnownWithoutTodos(Guid thoughtId)
        {
            lock (_collectionsLock)
            {
                return _thoughtsWithoutTodos.Contains(thoughtId);
            }
        }

        public ToDoSource? GetToDoSource(Guid thoughtId)
        {
            lock (_collectionsLock)
            {
                if (_toDoSources.TryGetValue(thoughtId, out ToDoSource? toDoSource))
                {
                    return toDoSource;
                }
            }
            return null;
        }

        public void SetExpanded(Guid thoughtId, bool isExpanded)
        {
            // The indexer throws KeyNotFoundException when the ID is not in the list.
            ToDoSource? toDoSource;
            lock (_collectionsLock)
            {
                toDoSource = _toDoSources[thoughtId];
            }
            toDoSource.IsExpanded = isExpanded;
        }

        public void SetAllExpanded(bool expanded)
        {
            lock (_collectionsLock)
            {
                foreach (ToDoSource toDoSource in _toDoSources.Values)
                {
                    toDoSource.IsExpanded = expanded;
                }
            }
        }

        public void RestartQuery()
        {
            // Cancel the current query if running
            _toDoListQueryCancellationTokenSource?.Cancel();

            // Clear all cached state
            lock (_collectionsLock)
            {
                _toDoSourceCache.Clear();
                _thoughtsWithoutTodos.Clear();
                _toDoSources.Clear();
            }

            // Reset flags to allow a fresh query
            _queryHasBeenStarted = false;
            // With both flags cleared, EnsureQueryStarted can start the query again; it stays
            // blocked only when the list is disabled.
            _isInitialLoadComplete = false;

            // Start a new query from the beginning
            EnsureQueryStarted();
        }

        public void Cancel()
        {
            Dispose();
        }

        public void Dispose()
        {
            // The flag stops the background index polling at its next check. Unsubscribing here
            // means no data-changed refreshes arrive afterwards.
            _isDisposed = true;
            _delayedStartCancellationTokenSource?.Cancel();
            _toDoListQueryCancellationTokenSource?.Cancel();
            lock (_collectionsLock)
            {
                _toDoSourceCache.Clear();
                _thoughtsWithoutTodos.Clear();
                _toDoSources.Clear();
            }
            _eventBus.UnsubscribeFromDataChanged(BrainId, HandleDataChangedAsync);
        }
    }

    public class ToDoListInteractionData
    {
        public string Html { get; private set; }
        public List<LineInfo> LineInfos { get; private set; }
        public List<Guid> LineIdsSnapshot { get; private set; }

        public int PendingCount { get; private set; }
        public int DoneCount { get; private set; }

        public int TotalPendingCount { get; private set; }
        public int TotalDoneCount { get; private set; }
        /// <summary>
        /// True when the counts differ from the whole-list totals, as happens with a filter that
        /// excludes a source holding items.
        /// </summary>
        public bool IsFiltered { get { return PendingCount != TotalPendingCount || DoneCount != TotalDoneCount; } }

        public ToDoListInteractionData(string html, List<LineInfo> lineInfos, List<Guid> lineIdsSnapshot,
            int pendingCount, int doneCount, int totalPendingCount, int totalDoneCount)
        {
            Html = html;
            LineInfos = lineInfos;
            LineIdsSnapshot = lineIdsSnapshot;
            PendingCount = pendingCount;
            DoneCount = doneCount;
            TotalPendingCount = totalPendingCount;
            TotalDoneCount = totalDoneCount;
        }
    }

    public class ToDoListStateManager
    {
        // There is a one to one relationship between brains and brain contexts, so we're using brain id as the key for states.
        // This way, if there are multiple gui pieces calling on this, they can be reused rather than unnecessarily reinstantiated.
        private IDependencyResolver _dependencyResolver;
        private Dictionary<Guid, ToDoListState> _states = new Dictionary<Guid, ToDoListState>();

        public ToDoListStateManager(IDependencyResolver dependencyResolver)
        {
            _dependencyResolver = dependencyResolver;
        }

        public ToDoListState GetToDoListState(BrainContext brainContext)
        {
            // Because we can reuse the state manager across unlock/lock cycles, and each cycle will have a new BrainContext instance,
            // we need to check the EXACT instance of the BrainContext to make sure it's the latest one. This won't happen often, so we
            // don't really lose any efficiency here.
            if (_states.TryGetValue(brainContext.BrainId, out ToDoListState? state))
            {
                // A state is reused only for the exact same live BrainContext instance. Otherwise
                // the old state is disposed and replaced, so a relocked brain never sees a stale
                // context.
                if (state.BrainContext == null || state.BrainContext.IsDisposedOrDisposing || state.BrainContext != brainContext)
                {
                    state.Cancel();
                    _states.Remove(brainContext.BrainId);
                }
                else
                {
                    return state;
                }
            }

            // Every new state gets its own delayed start and data-changed subscription through
            // Initialize.
            state = _dependencyResolver.Resolve<ToDoListState>();
            state.Initialize(brainContext);
            _states[brainContext.BrainId] = state;
            return state;
        }

        public void CancelAll()
        {
            // States are disposed but stay in the dictionary. The next lookup then finds a
            // disposed state and reuses it when its context is unchanged.
            foreach (var state in _states.Values)
            {
                state.Cancel();
            }
        }
    }
}
