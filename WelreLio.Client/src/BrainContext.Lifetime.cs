/*
 * This part of BrainContext manages the context's lifetime and offers pass-through queries. Each
 * public operation opens a scope from BeginOperation, which adds a record to a pending list
 * guarded by _operationsLock; disposing the scope removes the record. Dispose marks disposal as in
 * progress and waits up to two seconds for that list to empty, through a completion source that
 * either Dispose or the last EndOperation completes. It then detaches event handlers, starts
 * uninitialization without awaiting it, and disposes the tree semaphores. The remaining methods
 * forward to BrainLogicConnector, create folders for internal folder-link attachments, or choose a
 * visible thought to activate.
 */
using SkiaSharp;
using System.IO.Compression;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.ModificationLog;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
    public abstract partial class BrainContext: IDisposable
    {
        /// <summary>
        /// Like its two siblings, this forwards BrainId and Brain.UserId to the connector. The
        /// operation scope keeps the call listed as pending, so a concurrent Dispose waits for it
        /// to finish.
        /// </summary>
        public async Task<HashSet<Guid>> GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync(DateTime dateTime)
        {
            using var scope = BeginOperation();
            return await BrainLogicConnector.GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync(BrainId, Brain.UserId, dateTime);
        }

        public async Task<HashSet<Guid>> GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync(DateTime dateTime)
        {
            using var scope = BeginOperation();
            return await BrainLogicConnector.GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync(BrainId, Brain.UserId, dateTime);
        }

        public async Task<HashSet<Guid>> GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync(DateTime dateTime)
        {
            using var scope = BeginOperation();
            return await BrainLogicConnector.GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync(BrainId, Brain.UserId, dateTime);
        }

        public async Task CreateSourceFolderSubDirectoriesIfNotExistsAsync(Guid sourceId)
        {
            using var scope = BeginOperation();
            // The cast applies only to the thought result, so a missing thought makes ?? fall back
            // to a link lookup with the same id. If neither is found, the method returns without
            // touching the disk.
            var source = (IAttachmentSource)(await GetThoughtAsync(sourceId, false)).Thought ?? (await GetLinkAsync(sourceId, true)).Link;
            if (source == null) return;

            // All attachments of the source are fetched by its id and source type, and each is
            // then checked for its type.
            var attachments = (await BrainLogicConnector.GetAllAttachmentsAsync(BrainId, source.Id, source.SourceType)).Data.Attachments;
            foreach (var attachment in attachments)
            {
                // Only internal folder-link attachments get directories, through the level-by-level
                // helper. An external folder link only refers to a folder outside the brain, which
                // is never created here.
                if (attachment.Type == AttachmentType.InternalFolderLink)
                {
                    //get attachment's directory
                    var attachmentsDirectoryPath = BrainFilePathResolver.ResolveAttachmentsDirectory(source.Id);
                    //create subdirectory 
                    CreateSubDirectoryIfNotExists(attachmentsDirectoryPath, attachment.Location);
                }
            }
        }

        // recursive function that creates a directory and all its parent directories
        private void CreateSubDirectoryIfNotExists(string sourcePath, string subDirectoryPath)
        {
            // Example for Location "a/b/c": the recursion first reaches "a", whose parent is
            // empty, and creates sourcePath/a. Unwinding, it creates a/b because a exists, then
            // a/b/c because a/b exists. A level is created only when its parent already exists
            // under sourcePath. Directory.CreateDirectory on an existing folder does nothing.
            string parentDirectory = Path.GetDirectoryName(subDirectoryPath);

            // if there is no parent directory, we have reached the top level
            if (!string.IsNullOrEmpty(parentDirectory))
            {
                CreateSubDirectoryIfNotExists(sourcePath, parentDirectory);

                if (Directory.Exists(Path.Combine(sourcePath, parentDirectory)))
                    Directory.CreateDirectory(Path.Combine(sourcePath, subDirectoryPath));
            }
            else
                Directory.CreateDirectory(Path.Combine(sourcePath, subDirectoryPath));
        }

        /// <summary>
        /// The five PerformActionOnAll methods pass their arguments unchanged to the connector,
        /// which drives the iteration and honours the cancellation source. The scope stays open for
        /// the whole enumeration, so Dispose treats a long run as one pending operation.
        /// </summary>
        public async Task PerformActionOnAllTagsAsync(Func<Thought, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = BeginOperation();
            await BrainLogicConnector.PerformActionOnAllTagsAsync(BrainId, func, cancellationTokenSource);
        }

        public async Task PerformActionOnAllThoughtsAsync(Guid lastThoughtId, Func<Thought, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = BeginOperation();
            await BrainLogicConnector.PerformActionOnAllThoughtsAsync(BrainId, lastThoughtId, func, cancellationTokenSource);
        }

        public async Task PerformActionOnAllLinksAsync(Guid lastLinkId, Func<Link, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = BeginOperation();
            await BrainLogicConnector.PerformActionOnAllLinksAsync(BrainId, lastLinkId, func, cancellationTokenSource);
        }

        public async Task PerformActionOnAllAttachmentsAsync(Guid lastAttachmentId, Func<Core.Model.Attachment, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = BeginOperation();
            await BrainLogicConnector.PerformActionOnAllAttachmentsAsync(BrainId, lastAttachmentId, func, cancellationTokenSource);
        }

        public async Task PerformActionOnAllEventsAsync(Guid lastEventId, Func<CalendarEvent, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = BeginOperation();
            await BrainLogicConnector.PerformActionOnAllEventsAsync(BrainId, lastEventId, func, cancellationTokenSource);
        }

        public void CreateSyncPointOnDispose()
        {
            // Dispose reads this flag and passes it to UninitializeAsync, so it only takes effect
            // if set before Dispose runs.
            _createSyncPointOnDisposal = true;
        }

        /// <summary>
        /// Only Id is used to remove the record. MethodName and StartTime appear only in the
        /// timeout warning that Dispose logs.
        /// </summary>
        private class OperationInfo
        {
            public int Id { get; set; }
            public string MethodName { get; set; }
            public DateTime StartTime { get; set; }
        }

        public class ThoughtCrawlResult
        {
            public HashSet<Guid> ThoughtIds { get; set; } = new HashSet<Guid>();
            public int TotalThoughtsFound { get; set; }
            public int MaxDepthReached { get; set; }
            public bool TimedOut { get; set; }
            public long ElapsedMilliseconds { get; set; }
        }

        private async Task UninitializeAsync(bool createSyncPoint)
        {
            // The global past-thoughts list is saved before the context is unregistered.
            // OnUninitialized is raised last.
            await BrainGraph.SaveGlobalPastThoughtsListAsync();
            await brainDataManager.UnregisterBrainContextAsync(this, createSyncPoint);
            OnUninitialized?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name. Ids come from a counter incremented
        /// under the lock, so they are unique per context. Calls are refused only after _isDisposed
        /// is set at the end of Dispose; while disposal is in progress they are still admitted. The
        /// caller must dispose the returned scope, or Dispose waits out its full timeout.
        /// </summary>
        protected IDisposable BeginOperation([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
        {
            OperationInfo operation;
            lock (_operationsLock)
            {
                if (_isDisposed)
                    throw new ObjectDisposedException("BrainContext is disposed. Cannot start operation.");

                // We allow ops if not fully disposed, even if disposal in progress (though ideally we'd block new ones, 
                // but to stay safe we use strict TrySetResult logic in EndOperation).

                operation = new OperationInfo
                {
                    Id = _nextOperationId++,
                    MethodName = callerMemberName,
                    StartTime = DateTime.UtcNow
                };
                _pendingOperations.Add(operation);
            }
            return new OperationScope(this, operation.Id);
        }

        private void EndOperation(int operationId)
        {
            lock (_operationsLock)
            {
                // Removing by id makes a repeated end for the same id harmless.
                _pendingOperations.RemoveAll(op => op.Id == operationId);

                if (_isDisposalInProgress && _pendingOperations.Count == 0)
                {
                    // TrySetResult is used because Dispose may already have completed the source
                    // when nothing was pending; a second completion then returns false instead of
                    // throwing.
                    _disposalCompletionSource.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Wraps EndOperation so that a using declaration in each operation ends it on every exit
        /// path, including exceptions.
        /// </summary>
        private class OperationScope: IDisposable
        {
            private readonly BrainContext _owner;
            private readonly int _operationId;

            public OperationScope(BrainContext owner, int operationId)
            {
                _owner = owner;
                _operationId = operationId;
            }

            public void Dispose()
            {
                _owner.EndOperation(_operationId);
            }
        }

        public bool IsDisposedOrDisposing
        {
            get 
            {
                return _isDisposed || _isDisposalInProgress;
            }
        }

        public void Dispose()
        {

            lock (_operationsLock)
            {
                // The check and the flag are set under the same lock, so only the first of several
                // concurrent Dispose calls proceeds.
                if (IsDisposedOrDisposing)
                    return;

                _isDisposalInProgress = true;
                
                // With nothing pending, the source is completed here so the Wait below returns at
                // once.
                if (_pendingOperations.Count == 0)
                {
                    _disposalCompletionSource.TrySetResult(true);
                }
            }

            // Wait with timeout (2 seconds) given the compounding sync locks cause cascading delays
            if(!_disposalCompletionSource.Task.Wait(TimeSpan.FromSeconds(2)))
            {                    
                
                // On timeout, disposal only logs the still-pending operations and then carries on
                // while they may still be running.
                string operationsList;
                lock (_operationsLock)
                {
                    operationsList = string.Join(", ", _pendingOperations.Select(op => $"{op.MethodName} (started at {op.StartTime:HH:mm:ss.fff})"));
                }
                logger.Warn($"BrainContext.Dispose: Timeout waiting for pending operations to complete.  BrainId: {BrainId}. Operations: {_pendingOperations.Count}. Details: [{operationsList}]");
            }

            // Null-conditional access allows for a graph or brain that was never set; the handlers
            // are detached so the connector and graph stop calling into a disposed context.
            var connector = this.BrainGraph?.Brain?.BrainLogicConnector;
            if (connector != null)
            {
                connector.ThoughtsCreated -= HandleConnectorThoughtsCreated;
            }
            if (this.BrainGraph != null)
                this.BrainGraph.DataEvicted -= HandleGraphDataEvictedAsync;

            // Dispose is synchronous, so uninitialization starts here and is not awaited; it may
            // still be running when Dispose returns.
            UninitializeAsync(_createSyncPointOnDisposal).EnableExceptionLogging();
            ensureThoughtTypeTreeSemaphore.Dispose();
            ensureThoughtTagTreeSemaphore.Dispose();
            ensureLinkTypeTreeSemaphore.Dispose();
            // Set last, so BeginOperation keeps admitting calls until the semaphores have been
            // disposed.
            _isDisposed = true;
        }

        /// <summary>
        /// When disposed, restores the previous actor type on the context and, if one was given, on
        /// the connector.
        /// </summary>
        private class ActorTypeScope : IDisposable
        {
            private readonly BrainContext _context;
            private readonly ActorType _previous;
            private readonly BrainLogicConnector _connector;

            public ActorTypeScope(BrainContext context, ActorType previous, BrainLogicConnector connector)
            {
                _context = context;
                _previous = previous;
                _connector = connector;
            }

            public void Dispose()
            {
                _context.CurrentActorType = _previous;
                if (_connector != null)
                    _connector.CurrentActorType = _previous;
            }
        }

        public async Task LoadActiveDirectoryAsync()
        {
            bool needThoughtLoad = false;

            // When forgotten thoughts are included and private ones are not hidden, the active
            // thought cannot be hidden, so only its graph is reloaded.
            if (IncludeForgottenThoughts && !ShouldHidePrivateThoughts)
            {
                needThoughtLoad = true;
            }
            else
            {
                Guid? thoughtIdToActivate = null;
                bool activeThoughtIsHidden = false;

                // The active thought is hidden if it has a ForgottenDateTime while forgotten
                // thoughts are excluded, or if its ACType is 1 while private thoughts are hidden.
                if (!IncludeForgottenThoughts)
                    activeThoughtIsHidden |= ActiveThought?.ForgottenDateTime.HasValue ?? false;

                if (ShouldHidePrivateThoughts)
                    activeThoughtIsHidden |= ActiveThought?.ACType == 1;

                if (activeThoughtIsHidden)
                {
                    var pastThoughtIds = InstancePtl.AsList();
                    // The fetch applies the same filters, so hidden past thoughts are missing from
                    // the result.
                    var thoughts = (await GetThoughtsAsync(pastThoughtIds, IncludeForgottenThoughts, ShouldHidePrivateThoughts, false)).Thoughts;

                    int i = 0;

                    /*
                     * We first need to find the last(in instance_ptl) visible thought.
                     * If none exists in the fetched thoughts, we fall back to the home thought.
                     *
                     * Fall back isn't a loop back. We want the most recent visible thought.
                     */
               
                    while (i < pastThoughtIds.Count)
                    {
                        // Picks the lowest index whose id came back. Example: past list [A, B, C]
                        // with only A filtered out stops at i = 1 and activates B.
                        var thought = thoughts.FirstOrDefault(t => t.Id == pastThoughtIds[i]);

                        if (thought is not null)
                        {
                            thoughtIdToActivate = InstancePtl.ThoughtIdAtIndex(i).Value;
                            break;
                        }

                        i++;
                    }

                    // If we havent managed to assign a foreground thought from the instance_ptl file, we fall back to the home thought.

                    thoughtIdToActivate ??= Brain.HomeThoughtId;
                }

                if (thoughtIdToActivate.HasValue)
                {

                    // A PrivateThoughtException on the chosen thought falls back to the home
                    // thought. If the home thought was the target or also throws, the graph of
                    // whatever thought is still active is reloaded.
                    bool shouldCancel = false;
                    
                    try
                    {
                        await ActivateThoughtAsync(thoughtIdToActivate.Value, true, true);
                    }
                    catch(PrivateThoughtException)
                    {
                        shouldCancel = true;
                    }

                    if(shouldCancel)
                    {
                        if (thoughtIdToActivate.Value != Brain.HomeThoughtId)
                        {
                            try
                            {
                                // If the base case which is the home thought is not available, we cancel.
                                await ActivateThoughtAsync(Brain.HomeThoughtId, true, true);
                            }
                            catch(PrivateThoughtException)
                            {
                                needThoughtLoad = true;
                            }
                        }
                        else
                        {
                            //we are trying to activate the home thought and it failed.We cannot use the home thought as fallback.We need special handling here.
                            needThoughtLoad = true;
                        }
                    }
                }
                else
                {
                    // This is reached when the active thought is visible; it stays active and only
                    // its graph is reloaded.
                    needThoughtLoad = true;
                }
            }

            // Without an active thought there is nothing to load, so the method ends without
            // activating anything.
            if (needThoughtLoad && ActiveThought != null)
            {
                await GetThoughtGraphAsync(ActiveThought.Id, true);
            }
        }
    }
}
