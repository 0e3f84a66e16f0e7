/*
 * Runs a background loop that passes attachment directories to the verifier, taking from a
 * priority queue (sources visible on monitored pages, sources whose attachment or folder was
 * opened, the user's inbox thought, directories where a change was seen) before a general queue
 * filled from the GUID-named folders under a monitored brain's directory. Page callbacks and
 * verifier events fill the queues, and the verifier's OnDirectoryProcessed event puts each
 * processed item back through Requeue. A per-brain tracking map lets the add paths skip a source
 * already queued with the same type. Global and per-brain pause counts hold work back. StartAsync
 * starts the loop once, and Stop ends it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Deku.Services.Platform;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>
/// Acts both as the scheduler for the verifier and as a file-system event processor; processing
/// happens only on desktop, and only when background tasks are not disabled.
/// </summary>
public class DekuAttachmentSourceDirectoryVerifierHelper : IFileSystemEventProcessor, IAttachmentSourceDirectoryVerifierHelper, IDisposable
{
    private readonly VulcanClientInfo _clientInfo;
    private readonly ShortUseBrainContextCache _shortUseBrainContextCache;
    private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
    private readonly UserMetaDataManager _userMetaDataManager;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly EventBus _eventBus;
    /// <summary>
    /// Held as the concrete verifier type so the helper can subscribe to its events and call
    /// ProcessDirectoryAsync; the constructor assumes the injected verifier is of this type.
    /// </summary>
    private readonly DekuAttachmentSourceDirectoryVerifier? _asdv;

    /// <summary>
    /// Holds the items handled before anything in the general queue; items are popped before
    /// processing and return through DirectoryProcessedHandler.
    /// </summary>
    private RequeueList<AsdvQueueItem> _priorityQueue = new();
    /// <summary>
    /// Holds one item per GUID-named source folder found under a monitored brain's directory; these
    /// items are not recorded in the tracking map.
    /// </summary>
    private RequeueList<AsdvQueueItem> _generalQueue = new();
    private int _itemProcessedCount = 0;
    private bool _stopProcess = false;
    private bool _started = false;
    /// <summary>
    /// Number of outstanding global pauses; while it is above zero the loop does no work.
    /// </summary>
    private int _globalPauseCount = 0;

    /// <summary>
    /// Timing rules: a priority item is reprocessed at most every 2 s and a general item at most
    /// every 30 s, and an item counts as stale once both its add time and its last detected change
    /// are at least 2 hours old.
    /// </summary>
    private const int MIN_PRIORITY_PROCESS_TIME_INTERVAL_SECS = 2;
    private const int MIN_GENERAL_PROCESS_TIME_INTERVAL_SECS = 30;
    private const int STALE_TIME_INTERVAL_HOURS = 2;
    private const int GENERAL_QUEUE_PROCESS_SLEEP_TIME_MS = 200;
    private const int PROCESS_COMPLETED_SLEEP_TIME_MS = 100;
    private const int IDLE_SLEEP_TIME_MS = 2000;

    /// <summary>
    /// Monitored pages keyed by their InstanceId; it is concurrent because page callbacks and the
    /// loop read and change it from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IInteractionContext> _brainPages = new();
    /// <summary>
    /// Maps a brain id to the priority items queued for it, so the add paths can check whether a
    /// (source, type) pair is already queued; guarded by _priorityQueueLock.
    /// </summary>
    private Dictionary<Guid, List<AsdvQueueItem>> _priorityQueueItemsBeingTracked = new();
    private object _priorityQueueLock = new();

    // Track pause counts per (userId, brainId) combination
    private readonly Dictionary<Tuple<Guid, Guid>, int> _brainSpecificPauseCounts = new();
    private readonly object _pauseLock = new();

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuAttachmentSourceDirectoryVerifierHelper");

    public DekuAttachmentSourceDirectoryVerifierHelper(
        IAttachmentSourceDirectoryVerifier asdv,
        VulcanClientInfo clientInfo,
        ShortUseBrainContextCache shortUseBrainContextCache,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        UserMetaDataManager userMetaDataManager,
        BackendPlatformInfo backendPlatformInfo,
        EventBus eventBus)
    {
        _clientInfo = clientInfo;
        _shortUseBrainContextCache = shortUseBrainContextCache;
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
        _userMetaDataManager = userMetaDataManager;
        _backendPlatformInfo = backendPlatformInfo;
        _eventBus = eventBus;
        // Subscribes so that a sign-in (a non-empty new user id) queues the inbox thought's
        // attachment directory.
        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
        _asdv = asdv as DekuAttachmentSourceDirectoryVerifier;
        // The same three handlers are detached again in Dispose.
        _asdv!.OnDirectoryProcessed += DirectoryProcessedHandler;
        _asdv.OnAttachmentSourceFolderOpened += AttachmentSourceFolderOpenedHandler;
        _asdv.OnAttachmentOpened += AttachmentOpenedHandler;
    }


    public async Task StartAsync()
    {
        // Returns without starting anything off desktop, on a second call, or when background
        // tasks are disabled; because _started is never reset, no new loop starts after Stop.
        if (!_backendPlatformInfo.IsDekuDesktop) return;
        if (_started) return;
        if (BackendPlatformInfo.DisableBackgroundTasks) return;
        _started = true;
        logger.Info(LogMessage.Create("Starting Attachment Source Directory Verifier"));
        // The loop runs on the thread pool and is not awaited, so StartAsync returns as soon as
        // the loop is scheduled.
        Task.Run(async () =>
        {
            var stopwatch = Stopwatch.StartNew();
            while (!_stopProcess)
            {
                try
                {
                    // A global pause blocks both queues, so the loop waits briefly and checks
                    // again.
                    if (IsPaused)
                    {
                        await Task.Delay(PROCESS_COMPLETED_SLEEP_TIME_MS);
                        continue;
                    }

                    //Priority queue
                    if (_priorityQueue.Count > 0)
                    {
                        var item = _priorityQueue.Peek();

                        // A paused brain at the head of the priority queue also keeps the general
                        // queue from running until that brain resumes or the head changes.
                        if (IsBrainPaused(item.BrainId))
                        {
                            await Task.Delay(PROCESS_COMPLETED_SLEEP_TIME_MS);
                            continue;
                        }

                        // ProcessPriorityQueueItemAsync returns true only when the head was
                        // processed less than 2 s ago; in that case the loop moves on to the
                        // general queue. Otherwise the head was processed or dropped, and the loop
                        // starts over at once with no idle delay.
                        if (!await ProcessPriorityQueueItemAsync(item))
                        {
                            continue;
                        }
                    }

                    //General queue
                    if (_generalQueue.Count > 0)
                    {
                        var generalItem = _generalQueue.Peek();

                        if (IsBrainPaused(generalItem.BrainId))
                        {
                            await Task.Delay(PROCESS_COMPLETED_SLEEP_TIME_MS);
                            continue;
                        }

                        // changeDetected means processing moved the item's
                        // LastChangeDetectedDateTime; wasRecentlyProcessed means the item was left
                        // in place because it ran less than 30 s ago.
                        var (changeDetected, wasRecentlyProcessed) = await ProcessGeneralQueueItemAsync(generalItem);

                        if (changeDetected)
                        {
                            _generalQueue.Pop();
                            // A change promotes the directory to the priority queue as
                            // ModificationDetected, where the 2 s interval replaces the 30 s one.
                            generalItem.Type = AsdvQueueItemType.ModificationDetected;
                            _priorityQueue.Push(generalItem);
                            StartTrackingPriorityQueueItem(generalItem.BrainId, generalItem);
                            continue;
                        }
                        else if (!wasRecentlyProcessed)
                        {
                            // After a general item is processed or dropped, the loop waits 200 ms
                            // instead of the computed idle delay.
                            await Task.Delay(GENERAL_QUEUE_PROCESS_SLEEP_TIME_MS);
                            continue;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception in one pass is logged and the loop continues, so a single bad
                    // item does not stop the thread.
                    logger.Error(LogMessage.Create($"Error in ASDVHelper process.\nException:{ex}"));
                }

                // Reached when neither queue had work ready; the delay is sized to the head item
                // that will become due next.
                await Task.Delay(CalculateIdleDelay());
            }
        }).EnableExceptionLogging("DekuAttachmentSourceDirectoryVerifierHelper.Start");
    }

    /// <summary>
    /// A null key pauses all brains; a (user, brain) key pauses only that brain.
    /// </summary>
    public IDisposable GetPauseHandle(Tuple<Guid, Guid>? userBrainToIgnore = null)
    {
        return new PauseHandle(this, userBrainToIgnore);
    }

    /// <summary>
    /// A null key pauses everything. Otherwise only welrelio in Item2 is paused.
    /// </summary>
    internal void Pause(Tuple<Guid, Guid>? userBrainToIgnore = null)
    {
        // Counts are nested, so two Pause calls need two Resume calls before work continues.
        lock (_pauseLock)
        {
            if (userBrainToIgnore == null)
            {
                _globalPauseCount++;
                return;
            }

            // Tuple<Guid, Guid> compares by value, so a new tuple with the same two ids reaches
            // the same counter.
            if (_brainSpecificPauseCounts.ContainsKey(userBrainToIgnore))
            {
                _brainSpecificPauseCounts[userBrainToIgnore]++;
            }
            else
            {
                _brainSpecificPauseCounts[userBrainToIgnore] = 1;
            }
        }
    }

    internal void Resume(Tuple<Guid, Guid>? userBrainToIgnore = null)
    {
        lock (_pauseLock)
        {
            if (userBrainToIgnore == null)
            {
                // Clamped at zero so that an extra Resume cannot leave the count negative and
                // cancel a later Pause.
                _globalPauseCount = Math.Max(0, _globalPauseCount - 1);
                return;
            }

            // A key that was never paused is ignored.
            if (_brainSpecificPauseCounts.ContainsKey(userBrainToIgnore))
            {
                _brainSpecificPauseCounts[userBrainToIgnore]--;
                // The entry is removed at zero, so the presence of a key by itself means that
                // brain is paused.
                if (_brainSpecificPauseCounts[userBrainToIgnore] <= 0)
                {
                    _brainSpecificPauseCounts.Remove(userBrainToIgnore);
                }
            }
        }
    }

    private bool IsPaused
    {
        get
        {
            lock (_pauseLock)
            {
                return _globalPauseCount > 0;
            }
        }
    }

    private bool IsBrainPaused(Guid brainId)
    {
        lock (_pauseLock)
        {
            // A global pause also counts as a pause of every brain.
            if (_globalPauseCount > 0) return true;
            
            // Check if any brain-specific pause matches this brainId
            return _brainSpecificPauseCounts.Keys.Any(tuple => tuple.Item2 == brainId);
        }
    }

    public void Stop()
    {
        if (!_backendPlatformInfo.IsDekuDesktop) return;

        // Clears monitored pages, tracking and all pauses, then sets the flag; the loop exits
        // after its current pass, and items still in the queues are not removed.
        _brainPages.Clear();
        lock (_priorityQueueLock)
        {
            _priorityQueueItemsBeingTracked.Clear();
        }
        lock (_pauseLock)
        {
            _globalPauseCount = 0;
            _brainSpecificPauseCounts.Clear();
        }
        _stopProcess = true;
    }

    public async Task BeginMonitoringBrainPageAsync(IInteractionContext brainPage)
    {
        if (!_backendPlatformInfo.IsDekuDesktop) return;
        if (BackendPlatformInfo.DisableBackgroundTasks) return;
        // TryAdd fails when this page instance is already monitored, so its directory is not
        // scanned into the general queue a second time.
        if (!_brainPages.TryAdd(brainPage.InstanceId, brainPage)) return;   //If already exists, most likely the same page was added twice
        // Every GUID-named folder of the page's brain is scanned into the general queue, whether
        // or not the source is visible.
        await PopulateGeneralQueueAsync(brainPage.BrainContext);
    }

    public void StopMonitoringBrainPage(IInteractionContext brainPage)
    {
        if (!_backendPlatformInfo.IsDekuDesktop) return;
        if (!_brainPages.ContainsKey(brainPage.InstanceId)) return;

        // Items already queued for this page are not removed; later passes drop VisibleSource
        // items that no longer appear on any monitored page.
        _brainPages.Remove(brainPage.InstanceId, out var _);
    }

    public async Task HandlePlexRenderCompleteAsync(IInteractionContext brainPage, bool isActive)
    {
        if (!_backendPlatformInfo.IsDekuDesktop) return;
        // Only the active page of a monitored instance adds its visible sources.
        if (!isActive || !_brainPages.ContainsKey(brainPage.InstanceId)) return;

        await Task.Delay(PROCESS_COMPLETED_SLEEP_TIME_MS); // Small delay ensures visibility in the queue, they wont show up as visible until rendered
        await PopulatePriorityQueueWithVisibleSourcesAsync(brainPage);
    }

    public async Task HandleBrainPageUpdatedAsync(IInteractionContext brainPage, bool isActive)
    {
        if (!_backendPlatformInfo.IsDekuDesktop) return;
        if (!isActive || !_brainPages.ContainsKey(brainPage.InstanceId)) return;
        // Returns early while the lens is shown, so a page update then adds nothing.
        if (brainPage.ShowNav && brainPage.NavigationType == NavigationType.Lens) return; //If the lens is enabled no need to add to priority queue

        await Task.Delay(PROCESS_COMPLETED_SLEEP_TIME_MS); // Small delay ensures visibility in the queue, they wont show up as visible until rendered
        await PopulatePriorityQueueWithVisibleSourcesAsync(brainPage);
    }

    private void DirectoryProcessedHandler(object? sender, AsdvQueueItem processedItem)
    {
        // Processed items go back to the queue that matches their type; every type other than
        // General goes to the priority queue.
        if (processedItem.Type == AsdvQueueItemType.General)
            _generalQueue.Requeue(processedItem);
        else
            _priorityQueue.Requeue(processedItem);

        _itemProcessedCount++;
    }

    private void AttachmentSourceFolderOpenedHandler(object? sender, Tuple<Guid, Guid> args)
    {
        var (brainId, sourceId) = args;
        // The handler is synchronous, so the async work is started without awaiting it and its
        // exceptions are logged.
        HandleAttachmentOrSourceFolderOpenedAsync(brainId, sourceId, AsdvQueueItemType.OpenedSourceFolder).EnableExceptionLogging("DekuAttachmentSourceDirectoryVerifierHelper.AttachmentSourceFolderOpenedHandler");
    }

    private void AttachmentOpenedHandler(object? sender, Tuple<Guid, Guid> args)
    {
        var (brainId, sourceId) = args;
        HandleAttachmentOrSourceFolderOpenedAsync(brainId, sourceId, AsdvQueueItemType.OpenedAttachment).EnableExceptionLogging("DekuAttachmentSourceDirectoryVerifierHelper.AttachmentOpenedHandler");
    }

    private async Task HandleAttachmentOrSourceFolderOpenedAsync(Guid brainId, Guid sourceId, AsdvQueueItemType itemType)
    {
        switch (itemType)
        {
            case AsdvQueueItemType.OpenedSourceFolder:
                // The folder-opened and attachment-opened cases each return early when the other
                // kind is already tracked for the same source, so one open does not queue the
                // directory twice; the same-type check is done in
                // AddNonVisibleSourceItemToPriorityQueueAsync.
                if (IsTrackingPriorityQueueItem(brainId, sourceId, AsdvQueueItemType.OpenedAttachment)) return;
                break;
            case AsdvQueueItemType.OpenedAttachment:
                if (IsTrackingPriorityQueueItem(brainId, sourceId, AsdvQueueItemType.OpenedSourceFolder)) return;
                break;
            default:
                throw new ArgumentException("Unexpected item type.");
        }

        BrainContext? brainContext = null;
        var isShortUseBrainContext = false;
        // A context from an open page is borrowed; otherwise a short-use context is taken from the
        // cache, and only that one is released at the end.
        var brainPage = _brainPages.Values.FirstOrDefault(bp => bp.BrainContext.BrainId == brainId);
        if (brainPage != null) brainContext = brainPage.BrainContext;
        else
        {
            try
            {
                brainContext = await _shortUseBrainContextCache.TryGetBrainContextAsync(brainId, _clientInfo.UserId);
                if (brainContext != null)
                    isShortUseBrainContext = true;
            }
            catch (Exception)
            {
                logger.Error(LogMessage.Create($"Unable to get brain context for brainId {brainId}."));
            }
        }

        // With no page and no cached context for the brain, the open event is ignored.
        if (brainContext == null) return;

        await AddNonVisibleSourceItemToPriorityQueueAsync(sourceId, brainContext, itemType);

        if(isShortUseBrainContext)
            await _shortUseBrainContextCache.ReleaseBrainContextAsync(brainContext);
    }

    private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        // Sign-outs (an empty new user id) add nothing.
        if (e.NewUserId != Guid.Empty)
            await AddBrainboxToPriorityQueueAsync();
    }

    private async Task AddBrainboxToPriorityQueueAsync()
    {
        if(_clientInfo.UserId == Guid.Empty) return;
        var brainInfo = await _userMetaDataManager.GetMetaBrainInfoAsync(_clientInfo.UserId);

        var brainId = brainInfo.Id;
        // The permanent item watches the attachments directory of the user's inbox thought in the
        // meta brain.
        var sourceId = UserMetaBrainHelper.GetInboxThoughtId(_clientInfo.UserId);

        // Prevents a second permanent item when the account-changed event fires again for the same
        // user.
        if (IsTrackingPriorityQueueItem(brainId, sourceId, AsdvQueueItemType.Permanent)) return;

        var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainInfo.AccessContext);
        var item = new AsdvQueueItem
        {
            BrainId = brainId,
            SourceId = sourceId,
            Path = brainFilePathResolver.ResolveAttachmentsDirectory(sourceId),
            Type = AsdvQueueItemType.Permanent,
            EntityType = Attachment.EntityType.Thought,
            AddedDateTime = DateTime.UtcNow,
            LastProcessedDateTime = DateTime.MinValue,
            LastChangeDetectedDateTime = DateTime.MinValue
        };

        _priorityQueue.Push(item);
        StartTrackingPriorityQueueItem(item.BrainId, item);
    }


    private async Task PopulatePriorityQueueWithVisibleSourcesAsync(IInteractionContext? brainPage)
    {
        // Nothing is added until the page has a brain context and has finished rendering, because
        // visible thoughts and links are read from the rendered page.
        if (brainPage?.BrainContext == null || !brainPage.HasFinishedRendering) return;
        await Task.Run(() =>
        {
            try
            {
                // Runs on the thread pool; any failure is logged at debug level and the sources
                // already pushed stay queued.
                var thoughts = GetVisibleThoughts(brainPage);
                var links = GetVisibleLinks(brainPage);
                var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainPage.BrainContext.Brain.AccessContext);

                foreach (var thought in thoughts)
                {
                    // Each visible thought or link not already queued as VisibleSource gets an
                    // item with a zeroed LastProcessedDateTime, so it is due at once.
                    if (IsTrackingPriorityQueueItem(brainPage.BrainContext.BrainId, thought.Id, AsdvQueueItemType.VisibleSource)) continue;
                    var item = new AsdvQueueItem
                    {
                        BrainId = brainPage.BrainContext.BrainId,
                        SourceId = thought.Id,
                        Path = brainFilePathResolver.ResolveAttachmentsDirectory(thought.Id),
                        Type = AsdvQueueItemType.VisibleSource,
                        EntityType = thought.SourceType,
                        AddedDateTime = DateTime.UtcNow,
                        LastProcessedDateTime = DateTime.MinValue,
                        LastChangeDetectedDateTime = DateTime.MinValue
                    };

                    _priorityQueue.Push(item);
                    // Thought items take their BrainId from the brain context, but are tracked
                    // under the page's BrainId.
                    StartTrackingPriorityQueueItem(brainPage.BrainId, item);
                }

                foreach (var link in links)
                {
                    if (IsTrackingPriorityQueueItem(brainPage.BrainContext.BrainId, link.Id, AsdvQueueItemType.VisibleSource)) continue;
                    var item = new AsdvQueueItem
                    {
                        BrainId = brainPage.BrainContext.Brain.Id,
                        SourceId = link.Id,
                        Path = brainFilePathResolver.ResolveAttachmentsDirectory(link.Id),
                        Type = AsdvQueueItemType.VisibleSource,
                        EntityType = link.SourceType,
                        AddedDateTime = DateTime.UtcNow,
                        LastProcessedDateTime = DateTime.MinValue,
                        LastChangeDetectedDateTime = DateTime.MinValue
                    };

                    _priorityQueue.Push(item);
                    StartTrackingPriorityQueueItem(brainPage.BrainId, item);
                }

            }
            catch (Exception ex)
            {
                logger.Debug(LogMessage.Create($"Error populating priority queue with visible sources. {ex.Message}"));
            }
        });
    }

    private async Task AddNonVisibleSourceItemToPriorityQueueAsync(Guid sourceId, BrainContext brainContext, AsdvQueueItemType itemType)
    {
        // The source is looked up as a thought first and then as a link; when neither exists,
        // EntityType is stored as -1.
        var source = (await brainContext.GetThoughtAsync(sourceId, false)).Thought as IAttachmentSource;
        source ??= (await brainContext.GetLinkAsync(sourceId, true)).Link as IAttachmentSource;
        var entityType = source?.SourceType ?? (Attachment.EntityType)(-1);
        var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(brainContext.Brain.AccessContext);

        // The duplicate check comes after the lookups, so they run even when the item is then
        // skipped.
        if (IsTrackingPriorityQueueItem(brainContext.BrainId, sourceId, itemType)) return;

        var item = new AsdvQueueItem
        {
            BrainId = brainContext.BrainId,
            SourceId = sourceId,
            Path = brainFilePathResolver.ResolveAttachmentsDirectory(sourceId),
            Type = itemType,
            EntityType = entityType,
            AddedDateTime = DateTime.UtcNow,
            LastProcessedDateTime = DateTime.MinValue,
            LastChangeDetectedDateTime = DateTime.MinValue
        };

        _priorityQueue.Push(item);
        StartTrackingPriorityQueueItem(brainContext.BrainId, item);
    }

    private void StartTrackingPriorityQueueItem(Guid brainId, AsdvQueueItem item)
    {
        // The tracking map is changed under a lock because the loop, page callbacks and verifier
        // events all reach it from different threads.
        lock (_priorityQueueLock)
        {
            //Multiple brains can be open for a single user (different environment)
            if (_priorityQueueItemsBeingTracked.ContainsKey(brainId))
            {
                _priorityQueueItemsBeingTracked[brainId].Add(item);
            }
            else
            {
                _priorityQueueItemsBeingTracked.Add(brainId, [item]);
            }
        }
    }

    private void StopTrackingPriorityQueueItem(AsdvQueueItem item)
    {
        lock (_priorityQueueLock)
        {
            // Items whose brain has no entry are ignored, for example after Stop cleared the map.
            if (!_priorityQueueItemsBeingTracked.ContainsKey(item.BrainId)) return;

            _priorityQueueItemsBeingTracked[item.BrainId].Remove(item);
            // Empty lists are removed, so a brain's key exists only while it has tracked items.
            if (_priorityQueueItemsBeingTracked[item.BrainId].Count == 0)
            {
                _priorityQueueItemsBeingTracked.Remove(item.BrainId);
            }
        }
    }

    private bool IsTrackingPriorityQueueItem(Guid brainId, Guid id, AsdvQueueItemType itemType)
    {
        lock (_priorityQueueLock)
        {
            // Matching uses both SourceId and Type, so one source can be tracked once per type,
            // for example as VisibleSource and as OpenedAttachment.
            return _priorityQueueItemsBeingTracked.ContainsKey(brainId) && _priorityQueueItemsBeingTracked[brainId].Any(i => i.SourceId == id && i.Type == itemType);
        }
    }

    private async Task PopulateGeneralQueueAsync(BrainContext brainContext)
    {
        await Task.Run(async () =>
        {
            try
            {
                // The disposal check is repeated on every folder because the scan can outlast the
                // page's brain context; an ObjectDisposedException also ends the scan quietly.
                if (brainContext.IsDisposedOrDisposing) return;

                var directory = _brainFilePathResolverFactory.ResolveBrainDirectory(brainContext.Brain.AccessContext);
                foreach (var directoryToProcess in Directory.EnumerateDirectories(directory))
                {
                    if (brainContext.IsDisposedOrDisposing) return;

                    // Only folders whose name parses as a GUID are queued; any other folder under
                    // the brain directory is skipped.
                    if (Guid.TryParse(Path.GetFileName(directoryToProcess), out var sourceId))
                    {
                        var source = (await brainContext.GetThoughtAsync(sourceId, false)).Thought as IAttachmentSource;
                        source ??= (await brainContext.GetLinkAsync(sourceId, true)).Link as IAttachmentSource;
                        var entityType = source?.SourceType ?? (Attachment.EntityType)(-1);

                        // The item's Path is the folder found on disk, not a path built by the
                        // resolver.
                        var item = new AsdvQueueItem
                        {
                            BrainId = brainContext.Brain.Id,
                            SourceId = sourceId,
                            Path = directoryToProcess,
                            Type = AsdvQueueItemType.General,
                            EntityType = entityType,
                            AddedDateTime = DateTime.UtcNow,
                            LastProcessedDateTime = DateTime.MinValue,
                            LastChangeDetectedDateTime = DateTime.MinValue
                        };

                        _generalQueue.Push(item);
                    }
                }
            }
            catch (ObjectDisposedException) { }
        });
    }

    private async Task<bool> ProcessPriorityQueueItemAsync(AsdvQueueItem item)
    {
        var wasRecentlyProcessed = false;
        var shouldProcess = false;
        BrainContext? brainContext = null;
        var isShortUseBrainContext = false;

        if (item.Type == AsdvQueueItemType.VisibleSource)
        {
            // A VisibleSource item is processed only when some monitored page of its brain still
            // shows that thought or link; its age is not checked.
            var eligibleBrainPages = _brainPages.Values.Where(bp => bp.BrainContext.Brain.Id == item.BrainId).ToList();
            foreach (var brainPage in eligibleBrainPages)
            {
                if (GetVisibleThoughts(brainPage).Any(t => t.Id == item.SourceId))
                {
                    brainContext = brainPage.BrainContext;
                    shouldProcess = true;
                }
                else if (GetVisibleLinks(brainPage).Any(l => l.Id == item.SourceId))
                {
                    brainContext = brainPage.BrainContext;
                    shouldProcess = true;
                }
                // Stops at the first page that shows the source and uses that page's context.
                if (shouldProcess) break;
            }
        }
        else if (!IsItemStale(item) || item.Type == AsdvQueueItemType.Permanent)
        {
            //Check if the item is currently open in a brain page
            var brainPage = _brainPages.Values.FirstOrDefault(bp => bp.BrainContext.Brain.Id == item.BrainId);

            if (brainPage != null)
            {
                brainContext = brainPage.BrainContext;
                shouldProcess = true;
            }
            else
            {
                //If not then attempt to get welrelio context
                try
                {
                    brainContext = await _shortUseBrainContextCache.TryGetBrainContextAsync(item.BrainId, _clientInfo.UserId);
                    if (brainContext != null)
                    {
                        isShortUseBrainContext = true;
                        shouldProcess = true;
                    }
                }
                catch (Exception)
                {
                    logger.Error(LogMessage.Create($"Unable to get brain context for brainId {item.BrainId}."));
                }
            }
        }

        if (shouldProcess)
        {
            // A 2 s throttle: an item last processed 1.5 s ago stays at the head and the method
            // returns true. An item with LastProcessedDateTime of DateTime.MinValue is always due.
            if (DateTime.UtcNow - item.LastProcessedDateTime < TimeSpan.FromSeconds(MIN_PRIORITY_PROCESS_TIME_INTERVAL_SECS))
            {
                wasRecentlyProcessed = true;
            }
            else
            {
                // The item is popped before processing and comes back through
                // DirectoryProcessedHandler.
                _priorityQueue.Pop();
                await _asdv.ProcessDirectoryAsync(item, brainContext!);
            }
        }
        else if (item.Type != AsdvQueueItemType.Permanent)
        {
            // A non-permanent item that cannot be processed (no longer visible, stale, or without
            // a context) is dropped and untracked, so it can be queued again later.
            _priorityQueue.Pop();
            StopTrackingPriorityQueueItem(item);
        }

        // Only a context taken from the short-use cache is released; contexts borrowed from open
        // pages are left alone.
        if (isShortUseBrainContext)
            await _shortUseBrainContextCache.ReleaseBrainContextAsync(brainContext!);

        return wasRecentlyProcessed;
    }

    private async Task<(bool changeDetected, bool wasRecentlyProcessed)> ProcessGeneralQueueItemAsync(AsdvQueueItem item)
    {
        var wasRecentlyProcessed = false;
        // Saved so the caller can tell from the timestamp alone whether processing detected a
        // change.
        var initialLastChangeDetectedDateTime = item.LastChangeDetectedDateTime;
        BrainContext? brainContext = null;
        var isShortUseBrainContext = false;

        // A context from an open page is used when there is one; otherwise the short-use cache is
        // tried, and a failure there is logged and treated as no context.
        var brainPage = _brainPages.Values.FirstOrDefault(bp => bp.BrainContext.Brain.Id == item.BrainId);
        if (brainPage != null) brainContext = brainPage.BrainContext;
        else
        {
            try
            {
                brainContext = await _shortUseBrainContextCache.TryGetBrainContextAsync(item.BrainId, _clientInfo.UserId);
                if (brainContext != null)
                    isShortUseBrainContext = true;
            }
            catch (Exception)
            {
                logger.Error(LogMessage.Create($"Unable to get brain context for brainId {item.BrainId}."));
            }
        }

        if (brainContext != null)
        {
            if (!IsItemStale(item) || item.Type == AsdvQueueItemType.Permanent)
            {
                // A 30 s throttle: an item processed 10 s ago is left in place and reported as
                // recently processed.
                if (DateTime.UtcNow - item.LastProcessedDateTime < TimeSpan.FromSeconds(MIN_GENERAL_PROCESS_TIME_INTERVAL_SECS))
                {
                    wasRecentlyProcessed = true;
                }
                else
                {
                    _generalQueue.Pop();
                    await _asdv.ProcessDirectoryAsync(item, brainContext);
                }
            }
            else if (item.Type != AsdvQueueItemType.Permanent)
            {
                // A stale general item is dropped for good; it is queued again only by a later
                // scan of the brain directory.
                _generalQueue.Pop();
            }

            if (isShortUseBrainContext)
                await _shortUseBrainContextCache.ReleaseBrainContextAsync(brainContext);
        }
        else if (item.Type != AsdvQueueItemType.Permanent)
        {
            // With no context for the brain, a non-permanent general item is dropped.
            _generalQueue.Pop();
        }

        var changeDetected = item.LastChangeDetectedDateTime != initialLastChangeDetectedDateTime;

        return (changeDetected, wasRecentlyProcessed);
    }

    private int CalculateIdleDelay()
    {
        // With both queues empty, the loop polls every 2 s.
        if (_priorityQueue.Count == 0 && _generalQueue.Count == 0)
        {
            return IDLE_SLEEP_TIME_MS;
        }

        var idleSleepTime = (double)IDLE_SLEEP_TIME_MS;

        // Calculate remaining time for the next item in the priority queue
        if (_priorityQueue.Count > 0)
        {
            var nextPriorityItem = _priorityQueue.Peek();
            var priorityBenchmarkTime = TimeSpan.FromSeconds(MIN_PRIORITY_PROCESS_TIME_INTERVAL_SECS);
            var timeSinceLastProcessed = DateTime.UtcNow - nextPriorityItem.LastProcessedDateTime;
            // Time until the priority head is due. For example, processed 0.5 s ago leaves 2000 −
            // 500 = 1500 ms, so idleSleepTime becomes 1500.
            var remainingTime = (priorityBenchmarkTime - timeSinceLastProcessed).TotalMilliseconds;

            if (remainingTime > 0)
            {
                idleSleepTime = Math.Min(idleSleepTime, remainingTime);
            }
            else
            {
                // If the item is ready to process, return the shortest delay
                return PROCESS_COMPLETED_SLEEP_TIME_MS;
            }
        }

        // Calculate remaining time for the next item in the general queue
        if (_generalQueue.Count > 0)
        {
            var nextGeneralItem = _generalQueue.Peek();
            var generalBenchmarkTime = TimeSpan.FromSeconds(MIN_GENERAL_PROCESS_TIME_INTERVAL_SECS);
            var timeSinceLastProcessed = DateTime.UtcNow - nextGeneralItem.LastProcessedDateTime;
            var remainingTime = (generalBenchmarkTime - timeSinceLastProcessed).TotalMilliseconds;

            if (remainingTime > 0)
            {
                // With a 1500 ms priority wait and a general head processed 10 s ago (20000 ms
                // left), 1500 is kept. With no priority items, the general wait is taken even when
                // it is longer than 2000 ms, so 20000 becomes 20050 ms.
                if (_priorityQueue.Count == 0 || remainingTime < idleSleepTime)
                {
                    idleSleepTime = remainingTime;
                }
            }
            else
            {
                // If the item is ready to process and priority queue is empty, return the shortest delay
                if (_priorityQueue.Count == 0)
                {
                    return PROCESS_COMPLETED_SLEEP_TIME_MS;
                }
            }
        }

        // Return the remaining time until the next item is ready to process
        return Math.Max(PROCESS_COMPLETED_SLEEP_TIME_MS, (int)idleSleepTime + 50); // Ensure at least 100 ms delay
    }


    private IEnumerable<Thought> GetVisibleThoughts(IInteractionContext brainPage)
    {
        // With navigation shown and a nav state present, only the thoughts it marks visible count;
        // otherwise every thought in the graph counts, or none when there is no graph.
        if (brainPage.ShowNav && brainPage.NavState != null)
            return brainPage.NavState.VisibleThoughts;

        return brainPage.Graph?.AllThoughts ?? [];
    }

    private IEnumerable<Link> GetVisibleLinks(IInteractionContext brainPage)
    {
        // With navigation shown and a plex control present, the control gives the visible links;
        // otherwise every link in the graph counts.
        if (brainPage.ShowNav && brainPage.PlexControl != null)
            return brainPage.PlexControl.GetVisibleLinks();

        return brainPage.Graph?.Links ?? [];
    }

    private static bool IsItemStale(AsdvQueueItem item)
    {
        // Both ages must reach 2 hours. Added 3 h ago with a change 1 h ago is not stale. An item
        // that never saw a change keeps DateTime.MinValue there, so it becomes stale once it was
        // added 2 h ago.
        return DateTime.UtcNow - item.AddedDateTime >= TimeSpan.FromHours(STALE_TIME_INTERVAL_HOURS) && DateTime.UtcNow - item.LastChangeDetectedDateTime >= TimeSpan.FromHours(STALE_TIME_INTERVAL_HOURS);
    }

    public void Dispose()
    {
        // Dispose only detaches the event handlers; the background loop keeps running until Stop
        // sets its flag.
        if (_asdv != null)
        {
            _asdv.OnDirectoryProcessed -= DirectoryProcessedHandler;
            _asdv.OnAttachmentSourceFolderOpened -= AttachmentSourceFolderOpenedHandler;
            _asdv.OnAttachmentOpened -= AttachmentOpenedHandler;
        }

        _eventBus.UnsubscribeFromAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }
}
