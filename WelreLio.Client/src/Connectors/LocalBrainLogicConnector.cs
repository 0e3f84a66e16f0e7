/*
 * Connects client calls to a BrainLogic instance running in the same process. Each read asks the
 * transaction provider for an access context for the brain, passes it to BrainLogic with the
 * caller's arguments and returns the result unchanged. Each write runs inside a BrainTransaction
 * through UseTransactionAsync. That helper commits only when the response reports success, then
 * sets the Evictor id, trims the ignore set, raises ThoughtsCreated and always disposes the
 * transaction. InitializeNewBrainAsync and MergeSelectedThoughtsAsync open and commit their own
 * transactions, and undo/redo calls go to the undo manager.
 */
using CSharpMath;

using WelreLio.Core;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.ModificationLog;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Core.Model.Transient;
using KeyedTreeNode = WelreLio.Sys.KeyedTreeNode<WelreLio.Core.Model.Thought, System.Guid>;
using KeyedTreeNodeLink = WelreLio.Sys.KeyedTreeNode<WelreLio.Core.Model.Link, System.Guid>;
using System.Security.Cryptography;

namespace WelreLio.Client.Connectors
{
    /// <summary>
    /// Local connector: reads resolve the caller's access context and go straight to BrainLogic
    /// without a transaction. Writes run through a BrainTransaction that is committed only on a
    /// successful response and always disposed afterwards.
    /// </summary>
    public class LocalBrainLogicConnector : BrainLogicConnector
    {
        /// <summary>
        /// A single logger is shared by all instances and records transaction failures and slow
        /// graph loads.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.Connectors.LocalBrainLogicConnector");
        /// <summary>
        /// Every read and write is handed to this object. The shared helper also calls it after a
        /// commit to remove paths from its ignore set, so it takes part in the commit path as well
        /// as the work.
        /// </summary>
        private readonly BrainLogic brainLogic;
        /// <summary>
        /// The only source of access contexts and transactions in this class. Account data, the
        /// actor type and per-brain overrides are stored on it rather than in fields here, so all
        /// of them shape what later calls run under.
        /// </summary>
        private readonly BrainTransactionProvider txProvider;
        /// <summary>
        /// Only GetUndoRedoStackAsync and UndoRedoShiftAsync use this field. No write in this class
        /// passes through it.
        /// </summary>
        private readonly UndoRedoManager undoRedo;

        /// <summary>
        /// The actor type is stored on the transaction provider rather than in this class. Setting
        /// it here affects every transaction and access context the provider creates afterwards.
        /// </summary>
        public override ActorType CurrentActorType
        {
            // The getter reads the provider each time, so it shows a change made through any other
            // object that shares the same provider.
            get => txProvider.CurrentActorType;
            set => txProvider.CurrentActorType = value;
        }

        /// <summary>
        /// All three collaborators are stored as given. The undo manager serves only the undo/redo
        /// stack calls; changes go through the transaction provider.
        /// </summary>
        public LocalBrainLogicConnector(BrainLogic brainLogic, BrainTransactionProvider txProvider, UndoRedoManager undoRedo)
        {
            // None of the three arguments is checked for null here. A null collaborator would
            // surface only when a method first dereferences it.
            this.brainLogic = brainLogic;
            this.txProvider = txProvider;
            this.undoRedo = undoRedo;
        }
    
        /// <summary>
        /// Account data is handed to the transaction provider, which builds every access context
        /// and transaction for this connector. Welrelio key delegate is stored as given and is
        /// called with a brain id.
        /// </summary>
        public void SetAccountInfo(List<Guid> groupIds, Guid userId, AccountType accountType, string userKey, Func<Guid, Task<string>> brainKeyDelegateAsync)
        {
            // All five values pass through unchanged and none is kept in this class. Anything a
            // repeated call does to earlier values is decided by the provider.
            txProvider.SetupAccessContext(groupIds, userId, accountType, userKey, brainKeyDelegateAsync);
        }

        /// <summary>
        /// The override is keyed by brain id and is held by the provider, so it applies to later
        /// reads and writes on that brain.
        /// </summary>
        public void SetAccessTypeOverride(Guid brainId, AccessType accessType)
        {
            // This class caches no context or transaction. Every later read or write asks the
            // provider again, so the override is seen by every call that follows.
            txProvider.SetAccessTypeOverride(brainId, accessType);
        }

        /// <summary>
        /// This overload and the next two only fill in defaults and adapt the delegate. They all
        /// end in the async overload below, so commit, logging and event behaviour are the same
        /// whichever one is called.
        /// </summary>
        private Task<T> UseTransactionAsync<T>(Guid brainId, Func<BrainTransaction, T> func) where T : Response<T>, new()
        {
            // Fills in DataChangeReason.Unspecified, the same reason every write wrapper except
            // ForgetThoughtsAsync ends up with.
            return UseTransactionAsync<T>(brainId, DataChangeReason.Unspecified, func);
        }

        /// <summary>
        /// The synchronous func runs inside the lambda, which is called within the try block of the
        /// main overload. An exception it throws is therefore logged and rethrown like an async
        /// one. The work itself still runs synchronously on the calling thread.
        /// </summary>
        private Task<T> UseTransactionAsync<T>(Guid brainId, DataChangeReason dataChangeReason, Func<BrainTransaction, T> func) where T: Response<T>, new()
        {
            // Task.FromResult wraps an already computed response. When the main overload awaits
            // it, the work is finished and the await completes without yielding.
            return UseTransactionAsync(brainId, dataChangeReason, tx => Task.FromResult(func(tx)));
        }

        /// <summary>
        /// The compiler picks between this overload and the synchronous one by the lambda's return
        /// type. A lambda that returns Task&lt;T&gt;, like the wrappers below, binds here.
        /// </summary>
        private Task<T> UseTransactionAsync<T>(Guid brainId, Func<BrainTransaction, Task<T>> funcAsync) where T: Response<T>, new()
        {
            // Adds only the reason. The function is passed on untouched and is not called until
            // the transaction exists.
            return UseTransactionAsync(brainId, DataChangeReason.Unspecified, funcAsync);
        }

        /// <summary>
        /// Every change in this class goes through this method unless it builds its own
        /// transaction. The transaction is committed only when the response reports success. On a
        /// failed response or an exception, CommitAsync is never called and the transaction is
        /// simply disposed.
        /// </summary>
        private async Task<T> UseTransactionAsync<T>(Guid brainId, DataChangeReason dataChangeReason, Func<BrainTransaction, Task<T>> funcAsync) where T: Response<T>, new()
        {
            // The reason is attached when the transaction is created, so it applies to everything
            // done in this transaction.
            var tx = await txProvider.CreateAsync(brainId, dataChangeReason);
            // Once the transaction has been created, the finally below runs for every outcome.
            // That covers success, a failed response, and an exception from the work, the commit
            // or an event handler.
            try
            {
                // Declared before the inner try so the success check, the commit and the error log
                // can use the response after the work returns.
                T response;

                // This inner try wraps only the work. Exceptions from CommitAsync, from the
                // ignore-set update or from ThoughtsCreated handlers are not logged here, though
                // they still pass through the outer finally.
                try
                {
                    // The function receives the open transaction. Everything it records stays
                    // uncommitted until the success check below.
                    response = await funcAsync(tx);
                }
                catch (Exception ex)
                {
                    // ToString includes the exception type, message and stack trace, so the whole
                    // text is logged before the rethrow.
                    logger.Error(LogMessage.Create(ex.ToString()));
                    // A bare throw keeps the original stack trace. The caller's task faults with
                    // the same exception, and the transaction is disposed without a commit.
                    throw;
                }

                // This is the only point where the work is made permanent. Anything that must
                // happen only for a persisted change belongs inside this branch and after the
                // commit, never before it.
                if (response.IsSuccess())
                {
                    // The commit has to come before the Evictor id is copied and before the
                    // listeners below are told anything. Otherwise a caller could act on ids, or
                    // raise events, for data that was never saved.
                    await tx.CommitAsync();
                    // The Evictor id is copied onto the response only after a successful commit,
                    // so a failed response never carries one.
                    response.EvictorId = tx.Evictor.Id;

                    // These paths are removed from the ignore set only once the commit has
                    // succeeded. If the transaction fails, the paths stay ignored.
                    if(tx.PathsToIgnoreInAsdv.IsNonEmpty())
                        brainLogic.AsdvIgnoreSetRemove(tx.PathsToIgnoreInAsdv);

                    // The event fires only when this transaction created thoughts, and only after
                    // they are committed. Handlers can therefore load the new thoughts straight
                    // away.
                    if (tx.CreatedThoughtIds.Count > 0)
                        OnThoughtsCreated(new ThoughtsCreatedEventArgs(brainId, [.. tx.CreatedThoughtIds]));
                }
                else
                {
                    // Errors are joined with "; ". For example, errors "A" and "B" log as "Error:
                    // A; B". The failed response is still returned to the caller rather than
                    // thrown.
                    logger.Error(LogMessage.Create("Error: " + string.Join("; ", response.Errors)));
                }

                // The same response object is returned whether or not a commit happened. Callers
                // must check IsSuccess themselves, because failure never turns into an exception
                // here.
                return response;
            }
            finally
            {
                // Runs after the return value has been chosen, and also after a failed commit or a
                // throwing event handler. The transaction is therefore released on every path once
                // it exists.
                if (tx is not null)
                {
                    // Disposal is awaited, so the task returned to the caller completes only after
                    // the transaction has been released.
                    await tx.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// This method builds its own transaction instead of using UseTransactionAsync so it can
        /// clear the undo/redo action before committing. That step must stay before CommitAsync, or
        /// brain setup would be committed as an undoable action. Unlike the shared helper, it does
        /// not log failures, does not raise ThoughtsCreated, and does not touch the ignore set.
        /// Exceptions propagate unlogged.
        /// </summary>
        public override async Task<BasicResponse> InitializeNewBrainAsync(Guid brainId, string name)
        {
            // Uses the single-argument CreateAsync, so no DataChangeReason is supplied here. The
            // shared helper always supplies one.
            var tx = await txProvider.CreateAsync(brainId);
            try
            {
                // An exception from setup leaves the try at once. The finally still disposes the
                // transaction, nothing is committed, and nothing is logged.
                var response = await brainLogic.InitializeNewBrainAsync(tx, name);
                if (response.IsSuccess())
                {
                    // This clear has to happen before the commit, so the commit does not record
                    // brain initialisation as something the user can undo.
                    tx.ClearUndoRedoAction(); //purge the stack of here's what you undo after we track everything
                    await tx.CommitAsync();
                    // As in the shared helper, the Evictor id is read from the transaction only
                    // after the commit has completed.
                    response.EvictorId = tx.Evictor.Id;
                }

                // A failed response comes back with no commit and no log entry. The caller sees
                // only the response's own errors.
                return response;
            }
            finally
            {
                if (tx is not null)
                {
                    // Disposal is awaited here too, after a commit, after a failed response or
                    // during exception unwinding.
                    await tx.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// The thumbnail date update returns nothing itself, so a success response is always
        /// produced. The transaction therefore commits whenever no exception is thrown.
        /// </summary>
        public Task<BasicResponse> TouchBrainThumbnailDateAsync(Guid brainId)
        {
            // The async lambda binds to the Task-returning overload with
            // DataChangeReason.Unspecified. Commit, logging and disposal therefore follow the
            // shared helper.
            return UseTransactionAsync(brainId, async tx =>
            {
                // If this call throws, the success response is never built and the shared helper
                // logs the exception and rethrows it.
                await brainLogic.UpdateBrainThumbnailDateAsync(tx);
                // A new success response is built on each call. The shared helper then commits and
                // writes its Evictor id onto it.
                return BasicResponse.CreateSuccess();
            });
        }

        public override Task<BasicResponse> SetBrainNameAsync(Guid brainId, string name)
        {
            // BrainLogic's response alone decides the commit. If the rename reports failure,
            // nothing recorded in this transaction is kept.
            return UseTransactionAsync(brainId, tx => brainLogic.SetBrainNameAsync(tx, name));
        }

        public override Task<BasicResponse> SetHomeThoughtAsync(Guid brainId, Guid homeId)
        {
            // The home id is not checked here. Any check belongs to BrainLogic, whose response
            // decides whether the change is committed.
            return UseTransactionAsync(brainId, tx => brainLogic.SetHomeThoughtAsync(tx, homeId));
        }

        /// <summary>
        /// Only calls that take longer than 50 ms are logged. The two timings separate
        /// access-context lookup from graph loading. For example, 12 ms then 80 ms total logs
        /// accessContext=12ms brainLogic=68ms total=80ms.
        /// </summary>
        public override async Task<ThoughtGraphResponse> GetThoughtGraphAsync(Guid brainId, Guid thoughtId, bool includeSiblings, bool includeForgottenThoughts, bool shouldExcludePrivateThoughts, bool shouldValidateVisibleParentTypes, CancellationTokenSource? cts = null)
        {
            // StartNew creates the timer and starts it in one step, so the access-context lookup
            // falls inside the measured time.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Reads need only an access context. No transaction is created, so nothing here is
            // committed or disposed.
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // This split time is taken right after the context lookup, so that tTotal - tAccess
            // covers only the BrainLogic call.
            long tAccess = sw.ElapsedMilliseconds;
            // The cancellation source is passed on as given, null included. This method adds no
            // check of its own between the two awaits.
            var result = await brainLogic.GetThoughtGraphAsync(accessContext, thoughtId, includeSiblings, includeForgottenThoughts, shouldExcludePrivateThoughts, shouldValidateVisibleParentTypes, cts);
            // Example: a load of 30 ms in total logs nothing and 51 ms logs a line. Exactly 50 ms
            // is not logged, because the test below is strictly greater than 50.
            long tTotal = sw.ElapsedMilliseconds;
            // The 50 ms threshold keeps normal graph loads out of the log.
            if (tTotal > 50)
                logger.Info(LogMessage.Create($"[PERF] LocalBrainLogicConnector.GetThoughtGraphAsync {thoughtId}: accessContext={tAccess}ms brainLogic={tTotal - tAccess}ms total={tTotal}ms"));
            // The result is returned unchanged whether or not the timing was logged. A failed
            // response is not logged here.
            return result;
        }

        public override async Task<GenericResponse<HashSet<Guid>>> GetRelatedThoughtIdsAsync(Guid brainId, Guid thoughtId, bool child, bool parent, bool jump)
        {
            // The child, parent and jump flags are forwarded as given. This wrapper adds no access
            // check beyond the context itself.
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            return await brainLogic.GetRelatedThoughtIdsAsync(accessContext, thoughtId, child, parent, jump);
        }

        public override async Task<GenericResponse<HashSet<Guid>>> GetParentThoughtIdsAsync(Guid brainId, Guid thoughtId, bool includeForgottenThoughts)
        {
            // Like every read below, this has no try or catch, so an exception from the lookup or
            // the query reaches the caller unlogged.
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            return await brainLogic.GetParentThoughtIdsAsync(accessContext, thoughtId, includeForgottenThoughts);
        }

        public override async Task<AttachmentsResponse> GetTopLevelAttachmentsAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Attachment.EntityType is the same type as the EntityType alias at the top of the
            // file, written out in full here.
            return await brainLogic.GetTopLevelAttachmentsAsync(accessContext, sourceId, sourceType);
        }

        public override async Task<Dictionary<Guid, List<Attachment>>> GetTopLevelAttachmentsBatchAsync(Guid brainId, HashSet<Guid> sourceIds)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The batch form returns a plain dictionary rather than a response object, so there is
            // no IsSuccess or error list to inspect.
            return await brainLogic.GetTopLevelAttachmentsBatchAsync(accessContext, sourceIds);
        }

    public override async Task<GenericResponse<double>> GetMinimumAttachmentPositionAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The position comes back as a double inside a GenericResponse. Callers read the value
            // only after checking success.
            return await brainLogic.GetMinimumAttachmentPositionAsync(accessContext, sourceId, sourceType);
        }

        public override async Task<AttachmentsResponse> GetAllAttachmentsAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same context-then-query pattern as the top-level read above, with the same source id
            // and type passed through.
            return await brainLogic.GetAllAttachmentsAsync(accessContext, sourceId, sourceType);
        }

        public override Task<BasicResponse> SaveNotesAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType, string notes, NoteType noteType, bool registerUndo = false)
        {
            // registerUndo defaults to false. A caller has to pass true for BrainLogic to receive
            // the save as undoable.
            return UseTransactionAsync(brainId, tx => brainLogic.SaveNotesAsync(tx, sourceId, sourceType, notes, noteType, registerUndo));
        }

        /// <summary>
        /// sourceThoughtId and thoughtTypeId may be null and are forwarded as null. The two boolean
        /// options are passed through unchanged.
        /// </summary>
        public override Task<ThoughtListResponse> CreateThoughtAsync(Guid targetBrainId, string name, LinkRelation linkDirection, ThoughtKind thoughtKind, Guid? sourceThoughtId, Guid? thoughtTypeId, bool autoCapitalize, bool processForMultiplesAndLabels)
        {
            // The transaction opens on the target brain. New thoughts are announced through the
            // ThoughtsCreated event only after a successful commit.
            return UseTransactionAsync(targetBrainId, tx => brainLogic.CreateThoughtAsync(tx, name, linkDirection, thoughtKind, sourceThoughtId, thoughtTypeId, autoCapitalize, processForMultiplesAndLabels));
        }

        public override Task<BasicResponse> ForgetThoughtsAsync(Guid brainId, List<Guid> thoughtIds)
        {
            // This is the only wrapper here that passes DataChangeReason.ForgetThoughts. Every other
            // write uses DataChangeReason.Unspecified.
            return UseTransactionAsync(brainId, DataChangeReason.ForgetThoughts, tx => brainLogic.ForgetThoughtsAsync(tx, thoughtIds));
        }

        /// <summary>
        /// This method also manages its own transaction rather than using UseTransactionAsync. As a
        /// result, a successful merge raises no ThoughtsCreated event, leaves the ignore set alone,
        /// and a failed response is returned without being logged.
        /// </summary>
        public override async Task<ThoughtListResponse> MergeSelectedThoughtsAsync(
            Guid brainId,
            List<Guid> thoughtIds,
            Guid primaryThoughtId,
            Dictionary<Guid, Guid> PrimaryLinkTypeId,
            Func<Guid, Task<string>> getNoteInMarkdownFunc
        )
        {
            // Uses the single-argument CreateAsync like InitializeNewBrainAsync, so no
            // DataChangeReason is given here.
            var tx = await txProvider.CreateAsync(brainId);
            try
            {
                // The markdown delegate and the primary link type dictionary are handed to
                // BrainLogic unchanged. Any call to the delegate happens while this transaction is
                // still open.
                var resp = await brainLogic.MergeSelectedThoughtsAsync(tx, thoughtIds, primaryThoughtId, PrimaryLinkTypeId, getNoteInMarkdownFunc);
                if (resp.IsSuccess())
                {
                    // The commit comes before the Evictor id is read, the same order the shared
                    // helper uses.
                    await tx.CommitAsync();
                    resp.EvictorId = tx.Evictor.Id;
                }
                // A failed merge response comes back uncommitted. The finally below still disposes
                // the transaction.
                return resp;
            }
            finally
            {
                if (tx is not null)
                {
                    await tx.DisposeAsync();
                }
            }
        }

        
        public override async Task <GenericResponse<string>> GetHistoricalNameAsync(Guid brainId, Guid entityId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The date is forwarded as given. This method does not convert it between local and
            // UTC time.
            return await brainLogic.GetHistoricalNameAsync(accessContext, entityId, dateTime);
        }

        public override async Task<GenericResponse<EntityType>> GetEntityTypeAsync(Guid brainId, Guid guid)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The result uses the EntityType alias imported at the top, which refers to
            // Attachment.EntityType.
            return await brainLogic.GetEntityTypeAsync(accessContext, guid);
        }

        public override async Task<ThoughtResponse> GetThoughtAsync(Guid brainId, Guid thoughtId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            return await brainLogic.GetThoughtAsync(accessContext, thoughtId);
        }

        public override async Task<ThoughtListResponse> GetThoughtsAsync(Guid brainId, HashSet<Guid> guids, bool includeForgotten, bool includeSystemThoughts = false, CancellationTokenSource? cancellationTokenSource = null)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // includeSystemThoughts defaults to false and the token source to null. Both are
            // forwarded unchanged.
            return await brainLogic.GetThoughtsAsync(accessContext, guids, includeForgotten, includeSystemThoughts, cancellationTokenSource);
        }

        public override async Task<ReportResultResponse> GetThoughtsByFilterAsync(Guid brainId, Guid reportId,
            List<Guid> selectedTypes, List<Guid> tags, List<Guid> excludeTags, DateTime startTime, DateTime endTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)

        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // All twelve report arguments are forwarded in the same order they arrive. No filter
            // value is checked or defaulted here.
            return await brainLogic.GetThoughtsByFilterAsync(accessContext, reportId, selectedTypes, tags, excludeTags, startTime, endTime,
                timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<List<Guid>> GetMostRecentlyModifiedThoughtIdsAsync(Guid brainId, int count, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The result is a bare list of ids. An empty list is the only way no results show up,
            // and an error in the query surfaces as an exception.
            return await brainLogic.GetMostRecentlyModifiedThoughtIdsAsync(accessContext, count, shouldHidePrivateThoughts);
        }

        public override async Task<List<(Guid thoughtId, DateTime timeStamp)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(Guid brainId, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The two FromLog overloads differ only in the newerThan and olderThan bounds. This
            // overload does not take them.
            return await brainLogic.GetMostRecentlyModifiedThoughtIdsFromLogAsync(accessContext, count, includeForgottenThoughts, shouldHidePrivateThoughts);
        }

        public override async Task<List<(Guid thoughtId, DateTime timeStamp)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(Guid brainId, int count, DateTime? newerThan, DateTime? olderThan, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // newerThan and olderThan are nullable and forwarded as given. This method does not
            // check that one is earlier than the other.
            return await brainLogic.GetMostRecentlyModifiedThoughtIdsFromLogAsync(accessContext, count, newerThan, olderThan, includeForgottenThoughts, shouldHidePrivateThoughts);
        }

        public override async Task<List<(Guid thoughtId, DateTime timeStamp)>> GetMostRecentlyAccessedThoughtIdsAsync(Guid brainId, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Returns pairs of thought id and timestamp, the same shape as the FromLog and
            // created-ids reads.
            return await brainLogic.GetMostRecentlyAccessedThoughtIdsAsync(accessContext, count, includeForgottenThoughts, shouldHidePrivateThoughts);
        }

        public override async Task<List<(Guid thoughtId, DateTime timeStamp)>> GetMostRecentlyCreatedThoughtIdsAsync(Guid brainId, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // count is forwarded without a check for zero or a negative value here.
            return await brainLogic.GetMostRecentlyCreatedThoughtIdsAsync(accessContext, count, includeForgottenThoughts, shouldHidePrivateThoughts);
        }

        public override async Task<ReportResultResponse> GetThoughtTypesByFilterAsync(Guid brainId, Guid reportId,
            DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting,
            ReportThoughtAccessType reportThoughtAccessType, string searchFilter, HashSet<Guid> thoughtsWithEventsInRange)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The nine report arguments after the context go through in the order this method
            // receives them.
            return await brainLogic.GetThoughtTypesByFilterAsync(accessContext, reportId, startTime, endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<ReportResultResponse> GetThoughtTagsByFilterAsync(Guid brainId, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter, HashSet<Guid> thoughtsWithEventsInRange)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same argument list and order as the type report above. Only the BrainLogic method
            // differs.
            return await brainLogic.GetThoughtTagsByFilterAsync(accessContext, reportId, startTime, endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<ReportResultResponse> GetForgottenThoughtsByFilterAsync(Guid brainId, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter, HashSet<Guid> thoughtsWithEventsInRange)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The call spans two source lines, but the arguments match the tag report in order.
            return await brainLogic.GetForgottenThoughtsByFilterAsync(accessContext, reportId, startTime,
                endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<ReportResultResponse> GetThoughtsByAttachmentsAsync(Guid brainId, Guid reportId, AttachmentFilterType attachmentsFilter, string query, int minLength, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter, HashSet<Guid> thoughtsWithEventsInRange)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The attachment filter, query and minLength are inserted before the usual time, sort
            // and access arguments.
            return await brainLogic.GetThoughtsByAttachmentsAsync(accessContext, reportId, attachmentsFilter, query, minLength, startTime, endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<ReportResultResponse> GetParentlessThoughtsByFilterAsync(Guid brainId, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter, HashSet<Guid> thoughtsWithEventsInRange)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Parentless-thought reports take the same argument set as the forgotten-thought
            // report.
            return await brainLogic.GetParentlessThoughtsByFilterAsync(accessContext, reportId, startTime, endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter, thoughtsWithEventsInRange);
        }

        public override async Task<ReportResultResponse> GetOrphanThoughtsByFilterAsync(Guid brainId, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Unlike the neighbouring reports, this one takes no thoughtsWithEventsInRange set.
            return await brainLogic.GetOrphanThoughtsByFilterAsync(accessContext, reportId, startTime, endTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter);
        }

        public override async Task<ReportResultResponse> GetDuplicateNameThoughtsByFilterAsync(Guid brainId, Guid reportId, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Takes no time range. Only the report id, result limit, sorting, access type and
            // search filter are forwarded.
            return await brainLogic.GetDuplicateNameThoughtsByFilterAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter);
        }

        public override Task<BasicResponse> DeleteLinksAsync(Guid brainId, List<Guid> linkIds)
        {
            // All link ids in the list are deleted in one transaction, so they commit together or
            // not at all.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteLinksAsync(tx, linkIds));
        }

        public override Task<BasicResponse> DeleteLinkTypeAsync(Guid brainId, Guid linkTypeId)
        {
            // A successful delete of the link type is committed, and the caller gets the
            // BasicResponse from BrainLogic.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteLinkTypeAsync(tx, linkTypeId));
        }

        public override Task<AttachmentsResponse> CreateAttachmentAsync(Guid brainId, Attachment attachment, bool isUserAction, AttachmentDisposition disposition, Stream? fileStream = null, string source = "")
        {
            // Only the Move disposition turns into a move. Every other disposition value is passed
            // as not-move.
            var isMove = disposition == AttachmentDisposition.InternalAndRemoveSource;
            // The disposition itself is not forwarded, only the derived flag. For example,
            // InternalAndRemoveSource gives isMove true and any other disposition gives false.
            return UseTransactionAsync(brainId, tx => brainLogic.AttachInternalFileAsync(tx, attachment, isUserAction, fileStream, isMove, source));
        }

        public override Task<AttachmentsResponse> CreateAttachmentsAsync(Guid brainId, List<(Attachment, AttachmentDisposition, Stream?, string)> attachmentInfoList, bool isUserAction)
        {
            // Each tuple keeps its own disposition, stream and source, and the list reaches
            // BrainLogic as given. No isMove flag is derived here, unlike the single form.
            return UseTransactionAsync(brainId, tx => brainLogic.AttachInternalFilesAsync(tx, attachmentInfoList, isUserAction));
        }

        public override Task<AttachmentsResponse> UpdateAttachmentAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType, Attachment attachment, Stream? stream, DateTime creationDateTimeUtc, DateTime modificationDateTimeUtc, DateTime? fileModificationDateTimeUtc, bool isUserAction)
        {
            // Three timestamps are forwarded. Only the file modification time may be null.
            return UseTransactionAsync(brainId, tx => brainLogic.UpdateAttachmentAsync(tx, sourceId, sourceType, attachment, stream, creationDateTimeUtc, modificationDateTimeUtc, fileModificationDateTimeUtc, isUserAction));
        }

        public override Task<AttachmentsResponse> UpdateAttachmentsAsync(Guid brainId, List<(Guid sourceId, Attachment.EntityType sourceType, Attachment attachment, Stream? stream, DateTime creationDateTimeUtc, DateTime modificationDateTimeUtc, DateTime? fileModificationDateTimeUtc)> attachmentsToUpdate, bool isUserAction, Action<int> updateProgress)
        {
            // Progress callbacks fire inside the transaction. If the final response fails, nothing
            // reported so far is committed.
            return UseTransactionAsync(brainId, tx => brainLogic.UpdateAttachmentsAsync(tx, attachmentsToUpdate, isUserAction, updateProgress));
        }

        public override Task<AttachmentsResponse> RemoveAttachmentAsync(Guid brainId, Guid attachmentId, bool isUserAction)
        {
            // isUserAction is forwarded unchanged with the attachment id. A successful removal
            // commits through the shared helper.
            return UseTransactionAsync(brainId, tx => brainLogic.RemoveAttachmentAsync(tx, attachmentId, isUserAction));
        }

        public override Task<AttachmentsResponse> RemoveAttachmentsAsync(Guid brainId, List<Guid> attachmentIds, bool isUserAction, Action<int> updateProgress)
        {
            // All listed attachments are removed in one transaction, and the progress callback
            // goes to BrainLogic unchanged.
            return UseTransactionAsync(brainId, tx => brainLogic.RemoveAttachmentsAsync(tx, attachmentIds, isUserAction, updateProgress));
        }

        public override Task<AttachmentsResponse> DeleteAttachmentFromBlobstoreAsync(Guid brainId, Attachment attachment, Attachment? hiddenTextAttachment, bool updateUndoRedoStack)
        {
            // The BrainLogic method called here has no Async suffix, but its result is still
            // awaited through the async helper overload. Success commits as with any write.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteAttachmentFromBlobstore(tx, attachment, hiddenTextAttachment, updateUndoRedoStack));
        }

        public override Task<IdResponse> CreatePinAsync(Guid brainId, Guid thoughtId)
        {
            // A successful pin is committed and its IdResponse is returned with the Evictor id
            // set.
            return UseTransactionAsync(brainId, tx => brainLogic.CreatePinAsync(tx, thoughtId));
        }

        public override Task<BasicResponse> RemovePinAsync(Guid brainId, Guid thoughtId)
        {
            // Removal commits only when BrainLogic reports success.
            return UseTransactionAsync(brainId, tx => brainLogic.RemovePinAsync(tx, thoughtId));
        }

        public override async Task<BrainSettingsResponse> GetBrainSettingsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Settings are read under the access context alone, with no transaction.
            return await brainLogic.GetBrainSettingsAsync(accessContext);
        }

        public override async Task<BrainSettingListResponse> GetBrainSettingListAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same context-then-read pattern as GetBrainSettingsAsync, but it returns the list
            // form of the settings.
            return await brainLogic.GetBrainSettingListAsync(accessContext);
        }

        public override Task<ThoughtResponse> SetThoughtColorAsync(Guid brainId, Guid thoughtId, Color? color, bool isForegroundColor)
        {
            // A null color is forwarded as null, together with the foreground flag.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtColorAsync(tx, thoughtId, color, isForegroundColor));
        }

        public override Task<BasicResponse> ClearInheritablePropertiesAsync(Guid brainId, List<Guid> thoughtIdList)
        {
            // All listed thoughts are cleared in one transaction, so the change commits for every
            // thought or for none.
            return UseTransactionAsync(brainId, tx => brainLogic.ClearInheritablePropertiesAsync(tx, thoughtIdList));
        }

        public override Task<BasicResponse> PasteThoughtColorsAsync(Guid brainId, List<Guid> thoughtIds, Color? backgroundColor, Color? foregroundColor)
        {
            // Either color may be null. Both are applied in one transaction, so they commit
            // together or not at all.
            return UseTransactionAsync(brainId, tx => brainLogic.PasteThoughtColorsAsync(tx, thoughtIds, backgroundColor, foregroundColor));
        }

        public override Task<BasicResponse> SetThoughtAcTypeAsync(Guid brainId, List<Guid> thoughtIds, int acType)
        {
            // acType is a plain int and is forwarded without a range check here.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtAcTypeAsync(tx, thoughtIds, acType));
        }

        public override Task<ThoughtResponse> SetThoughtNameAsync(Guid brainId, Guid thoughtId, string newName)
        {
            // The new name is forwarded as given, with no trimming or empty check in this method.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtNameAsync(tx, thoughtId, newName));
        }


        public override Task<ThoughtResponse> SetThoughtsNamesAsync(Guid brainId, Dictionary<Guid, string> newThoughtNames)
        {
            // Every rename in the dictionary shares one transaction, so either all of them commit
            // or none do.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtsNamesAsync(tx, newThoughtNames));
        }

        public override Task<ThoughtResponse> SetThoughtKindAsync(Guid brainId, Guid thoughtId, ThoughtKind kind)
        {
            // The new kind is forwarded unchanged. A successful change returns a ThoughtResponse
            // stamped with the Evictor id.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtKindAsync(tx, thoughtId, kind));
        }

        public override Task<ThoughtResponse> SetThoughtActivatedAsync(Guid brainId, Guid thoughtId, DateTime activated)
        {
            // The activation time is forwarded as given. This method does not convert it between
            // local and UTC time.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtActivatedAsync(tx, thoughtId, activated));
        }

        public override Task<ThoughtResponse> SetThoughtLabelAsync(Guid brainId, Guid thoughtId, string label)
        {
            // The label is forwarded unchanged. A failed response is logged by the shared helper
            // and not committed.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtLabelAsync(tx, thoughtId, label));
        }

        public override Task<StringResponse> SetThoughtDynamicWallpaperAsync(Guid brainId, Guid thoughtId, string? sourceImageFilePath)
        {
            // A null path is forwarded as null. The response type is StringResponse rather than a
            // thought response.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtDynamicWallpaperAsync(tx, thoughtId, sourceImageFilePath));
        }

        /// <summary>
        /// The stack is read from the undo manager using the caller's access context. The response
        /// is always a success.
        /// </summary>
        public override async Task<GenericResponse<UndoRedoStack>> GetUndoRedoStackAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // GetStack is synchronous. Only the context lookup is awaited before the stack is
            // wrapped in a success response.
            return GenericResponse<UndoRedoStack>.CreateSuccess(undoRedo.GetStack(accessContext));
        }

        /// <summary>
        /// Undo and redo go through the undo manager rather than a transaction here. Commit and
        /// event handling are left to that manager.
        /// </summary>
        public override async Task<GenericResponse<UndoRedoResult>> UndoRedoShiftAsync(Guid brainId, int steps)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // steps is forwarded without a check for zero or sign. The manager's response is
            // returned as is.
            return await undoRedo.UndoRedoShiftAsync(accessContext, steps);
        }

        public override Task<IdResponse> SetTagAsync(Guid brainId, List<Guid> thoughtIds, string tagName, bool autoCap)
        {
            // The two SetTagAsync overloads call the same BrainLogic method name. This one names
            // the tag by text and passes the autoCap flag.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtTagAsync(tx, thoughtIds, tagName, autoCap));
        }

        public override Task<IdResponse> SetTagAsync(Guid brainId, List<Guid> thoughtIds, Guid tagId)
        {
            // This overload names an existing tag by id, so no capitalisation flag applies.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtTagAsync(tx, thoughtIds, tagId));
        }

        public override Task<BasicResponse> RemoveTagAsync(Guid brainId, List<Guid> thoughtIds, Guid tagId)
        {
            // All listed thoughts lose the tag in one transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.RemoveThoughtTagAsync(tx, thoughtIds, tagId));
        }

        public override async Task<ThoughtListResponse> GetTagsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Tags are read under the access context only.
            return await brainLogic.GetTagsAsync(accessContext);
        }

        public override async Task<ThoughtListResponse> GetTypesAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Types are read the same way as tags, through a separate BrainLogic method.
            return await brainLogic.GetTypesAsync(accessContext);
        }

        public override async Task<GenericResponse<KeyedTreeNode>> GetThoughtTypeTreeAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Type and tag trees come from the same BrainLogic call and differ only by the
            // ThoughtKind passed.
            return await brainLogic.GetThoughtTreeAsync(accessContext, ThoughtKind.Type);
        }

        public override async Task<GenericResponse<KeyedTreeNode>> GetThoughtTagTreeAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // ThoughtKind.Tag selects the tag tree from the shared tree builder.
            return await brainLogic.GetThoughtTreeAsync(accessContext, ThoughtKind.Tag);
        }

        public override async Task<GenericResponse<KeyedTreeNodeLink>> GetLinkTypeTreeAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Link types use their own call and a tree keyed on Link rather than Thought, matching
            // the second alias at the top.
            return await brainLogic.GetLinkTypeTreeAsync(accessContext);
        }

        public override Task<IdResponse> SetTypeAsync(Guid brainId, List<Guid> thoughtIds, string typeName, bool autoCap)
        {
            // The type is named by text here, with the autoCap flag forwarded.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtTypeAsync(tx, thoughtIds, typeName, autoCap));
        }

        public override Task<IdResponse> SetTypeAsync(Guid brainId, List<Guid> thoughtIds, Guid typeId)
        {
            // The id overload forwards an existing type id without any flag.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtTypeAsync(tx, thoughtIds, typeId));
        }

        public override Task<BasicResponse> ClearThoughtTypeAsync(Guid brainId, List<Guid> thoughtIds)
        {
            // Clearing the type on several thoughts shares one transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.ClearThoughtTypeAsync(tx, thoughtIds));
        }

        public override Task<AttachPathResponse> AttachExternalPathAsync(Guid brainId, Attachment.EntityType sourceType, Guid sourceId, string? title, string path, BasicAttachmentType basicAttachmentType, bool createChild, bool ignoreExisting, Core.Model.Transient.UrlUpdateType urlUpdateType)
        {
            // BrainLogic takes urlUpdateType before ignoreExisting, the reverse of this method's
            // parameter order. Keep this mapping if either signature changes.
            return UseTransactionAsync(brainId, tx => brainLogic.AttachExternalPathAsync(tx, sourceType, sourceId, title, path, basicAttachmentType, createChild, urlUpdateType, ignoreExisting));
        }

        public override Task<AttachmentsResponse> ResolveAttachPathConflictsAsync(Guid brainId, Guid operationId)
        {
            // operationId is forwarded. This class keeps no state linking an attach call to its
            // later conflict resolution.
            return UseTransactionAsync(brainId, tx => brainLogic.ResolveAttachPathConflictsAsync(tx, operationId));
        }

        /// <summary>
        /// The client id comes before the transaction in the BrainLogic call, unlike most calls
        /// here.
        /// </summary>
        public override Task<BasicResponse> DeleteThoughtsAsync(Guid clientId, Guid brainId, List<Guid> thoughtIds)
        {
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteThoughtsAsync(clientId, tx, thoughtIds));
        }

        public override Task<BasicResponse> SetBrainThemeAsync(Guid brainId, List<BrainSetting> settings, ThemeData theme, FileStream? wallPaperFileStream)
        {
            // The wallpaper stream may be null and is passed as given. Settings, theme and stream
            // go to BrainLogic in the same transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.SetBrainThemeAsync(tx, settings, theme, wallPaperFileStream));
        }

        /// <summary>
        /// A single setting becomes a one-entry dictionary. Both entry points then share one
        /// transaction path and behave the same way.
        /// </summary>
        public override Task<BasicResponse> SetBrainSettingAsync(Guid brainId, List<BrainSetting> settings, BrainSettingKey key, string value)
        {
            // For example, key K with value "v" becomes a dictionary with the single entry K ->
            // "v".
            var settingsToUpdate = new Dictionary<BrainSettingKey, string> { { key, value } };
            // The result is returned as is, so this overload gives the same response the
            // multi-setting call would.
            return SetBrainSettingsAsync(brainId, settings, settingsToUpdate);
        }

        public override Task<BasicResponse> SetBrainSettingsAsync(Guid brainId, List<BrainSetting> settings, Dictionary<BrainSettingKey, string> settingsToUpdate)
        {
            // Both the settings list and the change dictionary are forwarded unchanged and
            // committed together on success.
            return UseTransactionAsync(brainId, tx => brainLogic.SetBrainSettingsAsync(tx, settings, settingsToUpdate));
        }

        /// <summary>
        /// The typed response is returned only as a plain Task, so callers of this method cannot
        /// see success or errors. The transaction is still committed only on success.
        /// </summary>
        public override Task ChangeWallpaperAsync(Guid brainId, FileStream fileStream)
        {
            return UseTransactionAsync(brainId, tx => brainLogic.ChangeWallpaperAsync(tx, fileStream));
        }

        public override Task<AttachmentsResponse> WriteBrainFileAsync(Guid brainId, string fileKey, Stream stream)
        {
            // The stream is forwarded without being read or rewound here. The file key is passed
            // as given.
            return UseTransactionAsync(brainId, tx => brainLogic.WriteBrainFileAsync(tx, fileKey, stream));
        }

        /// <summary>
        /// As with the wallpaper, the response is hidden behind a plain Task. The commit still
        /// depends on success.
        /// </summary>
        public override Task ChangeBrainIconAsync(Guid brainId, FileStream fileStream)
        {
            return UseTransactionAsync(brainId, tx => brainLogic.ChangeBrainIconAsync(tx, fileStream));
        }

        public override async Task<GenericResponse<ThoughtClipboardBundle>> GetThoughtClipboardBundleAsync(Guid brainId, List<Guid> thoughtIds, bool onlyTagAndTypeLinks)
        {
            // Welrelio id is passed again alongside the access context, because the bundle records
            // which brain it came from.
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // onlyTagAndTypeLinks is forwarded unchanged along with the thought id list.
            return await brainLogic.GetThoughtClipboardBundleAsync(accessContext, brainId, thoughtIds, onlyTagAndTypeLinks);
        }

        public override Task<GenericResponse<ThoughtPasteResponseData>> PasteThoughtsAsync(Guid brainId, Guid targetThoughtId, ThoughtClipboardBundle bundle, bool pasteFromTextOutline, bool wasDuplicated)
        {
            // A paste runs in one transaction. If it reports success, any thoughts it created
            // raise the ThoughtsCreated event after the commit.
            return UseTransactionAsync(brainId, tx => brainLogic.PasteThoughtsAsync(tx, targetThoughtId, bundle, pasteFromTextOutline, wasDuplicated));
        }

        public override Task<GenericResponse<ThoughtClipboardBundle>> ResolvePasteConflictsAsync(Guid brainId, Guid targetThoughtId, Guid bundleId, PasteConflictResponse pasteConflictResponse, bool pasteFromTextOutline)
        {
            // bundleId and the conflict choice go to BrainLogic. A successful resolution commits
            // and can raise ThoughtsCreated like a paste.
            return UseTransactionAsync(brainId, tx => brainLogic.ResolvePasteConflictsAsync(tx, targetThoughtId, bundleId, pasteConflictResponse, pasteFromTextOutline));
        }

        /// <summary>
        /// This is synchronous and takes no brain id or access context. The list is looked up by
        /// its id alone.
        /// </summary>
        public override Core.Response.ThoughtListRangeResponse GetThoughtListRange(Guid listId, int startIndex, int count)
        {
            // No await is involved, so the range is produced on the calling thread and returned
            // directly.
            return brainLogic.GetThoughtListRange(listId, startIndex, count);
        }
        public override Task ChangeThoughtIconAsync(Guid brainId, Guid thoughtId, Stream fileStream)
        {
            // Returned as a plain Task like the wallpaper and brain icon calls, so the typed
            // response is not visible to the caller. The commit still depends on success.
            return UseTransactionAsync(brainId, tx => brainLogic.ChangeThoughtIconAsync(tx, thoughtId, fileStream));
        }

        public override async Task<GenericResponse<List<Guid>>> GetPinIdsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Pin ids come back inside a GenericResponse under the caller's access context.
            return await brainLogic.GetPinIdsAsync(accessContext);
        }

        public override Task<LinkResponse> SetLinkNameAsync(Guid brainId, Guid linkId, string? name)
        {
            // A null name is forwarded as null. Success returns the LinkResponse from BrainLogic.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkNameAsync(tx, linkId, name));
        }

        public override Task<LinkResponse> SetLinkColorAsync(Guid brainId, Guid linkId, Color? color)
        {
            // A null color is forwarded as null in the same way.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkColorAsync(tx, linkId, color));
        }

        public override Task<LinkResponse> SetLinkThicknessAsync(Guid brainId, Guid linkId, int thick)
        {
            // The thickness is an int forwarded without a range check here.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkThicknessAsync(tx, linkId, thick));
        }

        public override Task<LinkResponse> SetLinkDirValueAsync(Guid brainId, Guid linkId, int dirVal)
        {
            // The connector name ends in Value while BrainLogic's method is SetLinkDirValAsync.
            // Both take the link id and an int.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkDirValAsync(tx, linkId, dirVal));
        }

        public override Task<BasicResponse> PasteLinkPropertiesAsync(Guid brainId, List<Guid> linkIds, int? colorInt, int thickness, int direction)
        {
            // colorInt may be null while thickness and direction are required. Every link in the
            // list is changed in one transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.PasteLinkPropertiesAsync(tx, linkIds, colorInt, thickness, direction));
        }

        public override Task<LinkResponse> SetLinkTypeAsync(Guid brainId, Guid linkId, Guid typeId)
        {
            // The new type id is forwarded with the link id.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkTypeAsync(tx, linkId, typeId));
        }

        public override Task<LinkResponse> CreateLinkTypeAsync(Guid brainId, string typeName)
        {
            // Creating a link type commits on success and returns the LinkResponse from
            // BrainLogic.
            return UseTransactionAsync(brainId, tx => brainLogic.CreateLinkTypeAsync(tx, typeName));
        }

        public override async Task<LinkResponse> GetLinkAsync(Guid brainId, Guid linkId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // A single link is read under the access context only.
            return await brainLogic.GetLinkAsync(accessContext, linkId);
        }

        public override async Task<LinkListResponse> GetLinksAsync(Guid brainId, IEnumerable<Guid> linkIds)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Any enumerable of ids is accepted and passed on without being copied into a list
            // here.
            return await brainLogic.GetLinksAsync(accessContext, linkIds);
        }

        public override async Task<LinkListResponse> GetLinksForThoughtAsync(Guid brainId, Guid thoughtId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Returns every link BrainLogic reports for one thought.
            return await brainLogic.GetLinksForThoughtAsync(accessContext, thoughtId);
        }

        public override async Task<Dictionary<Guid, List<Link>>> GetLinksForThoughtsBatchAsync(Guid brainId, HashSet<Guid> thoughtIds)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The batch form returns a plain dictionary keyed by thought id, with no response
            // wrapper.
            return await brainLogic.GetLinksForThoughtsBatchAsync(accessContext, thoughtIds);
        }

        public override async Task<LinkListResponse> GetLinksByTypeAsync(Guid brainId, Guid linkTypeId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Reads links of one type under the access context.
            return await brainLogic.GetLinksByTypeAsync(accessContext, linkTypeId);
        }

        public override async Task<(LinkResponse response, bool isReversed)> GetLinkBetweenThoughtsAsync(Guid brainId, Guid thoughtAId, Guid thoughtBId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The tuple from BrainLogic is returned as is, including the isReversed flag.
            return await brainLogic.GetLinkBetweenThoughtsAsync(accessContext, thoughtAId, thoughtBId);
        }

        public override Task<LinkResponse> MoveLinkAsync(Guid brainId, Guid linkId, Guid thoughtA, Guid thoughtB, LinkRelation relation)
        {
            // Both thought ids and the relation are forwarded in the order received.
            return UseTransactionAsync(brainId, tx => brainLogic.MoveLinkAsync(tx, linkId, thoughtA, thoughtB, relation));
        }

        public override Task<AttachmentsResponse> SetAttachmentNameAsync(Guid brainId, Guid attId, string name, bool replaceExistingAttachment = false)
        {
            // replaceExistingAttachment defaults to false and is forwarded with the new name.
            return UseTransactionAsync(brainId, tx => brainLogic.SetAttachmentNameAsync(tx, attId, name, replaceExistingAttachment));
        }

        public override Task<AttachmentsResponse> SetAttachmentThoughtNameAsync(Guid brainId, Guid attId, string name)
        {
            // Renames the attachment's thought name in its own transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.SetAttachmentThoughtNameAsync(tx, attId, name));
        }

        public override Task<AttachmentsResponse> SetAttachmentPositionAsync(Guid brainId, Guid attId, double position)
        {
            // The position is a double forwarded unchanged.
            return UseTransactionAsync(brainId, tx => brainLogic.SetAttachmentPositionAsync(tx, attId, position));
        }

        public override Task<LinkResponse> SetLinkPositionAsync(Guid brainId, Guid linkId, Guid activeThoughtId, double position)
        {
            // The active thought id travels with the position, because positions here are set
            // relative to a thought.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkPositionAsync(tx, linkId, activeThoughtId, position));
        }

        public override Task<LinkListResponse> SetLinkPositionsAsync(Guid brainId, Guid activeThoughtId, List<(Guid linkId, double position)> linkPositions)
        {
            // Every position in the list is set in one transaction with the same active thought.
            return UseTransactionAsync(brainId, tx => brainLogic.SetLinkPositionsAsync(tx, activeThoughtId, linkPositions));
        }

        public override Task<BasicResponse> ClearLinkPositionsAsync(Guid brainId, Guid activeThoughtId)
        {
            // Clears the positions tied to one active thought in a single transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.ClearLinkPositionsAsync(tx, activeThoughtId));
        }

        public override Task<BasicResponse> SetAttachmentLocationAsync(Guid brainId, Guid attachmentId, AttachmentType newType, string newLocation)
        {
            // The new attachment type and location are forwarded together.
            return UseTransactionAsync(brainId, tx => brainLogic.SetAttachmentLocationAsync(tx, attachmentId, newType, newLocation));
        }
        
        public override Task<BasicResponse> SetAttachmentFileInfoAsync(Guid brainId, Guid attachmentId, DateTime fileModTime, long fileLength)
        {
            // The file time and length are forwarded unchanged. This method does not check the
            // length for sign.
            return UseTransactionAsync(brainId, tx => brainLogic.SetAttachmentFileInfoAsync(tx, attachmentId, fileModTime, fileLength));
        }

        public override Task<BasicResponse> SetPinToIndexAsync(Guid brainId, Guid thoughtId, int targetIndex)
        {
            // targetIndex is forwarded with no range check here.
            return UseTransactionAsync(brainId, tx => brainLogic.SetPinToIndexAsync(tx, thoughtId, targetIndex));
        }

        public override Task<BasicResponse> MigratePinPositionsAsync(Guid brainId)
        {
            // Takes no arguments beyond the brain and runs as one transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.MigratePinPositionsAsync(tx));
        }

        public override Task<BasicResponse> RememberThoughtsAsync(Guid brainId, List<Guid> thoughtIds)
        {
            // All listed thoughts are processed in one transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.RememberThoughtsAsync(tx, thoughtIds));
        }

        public override Task<GenericResponse<List<Guid>>> CreateOrMoveLinksAsync(Guid brainId, List<Guid> sourceThoughts, Guid targetThought, LinkRelation relation)
        {
            // The source thought list and target are forwarded. The id list comes back inside the
            // GenericResponse.
            return UseTransactionAsync(brainId, tx => brainLogic.CreateOrMoveLinksAsync(tx, sourceThoughts, targetThought, relation));
        }

        public override Task<GenericResponse<List<Guid>>> ReparentThoughtAsync(Guid brainId, Guid sourceThoughtId, Guid newTargetThoughtId, LinkRelation sourceGate)
        {
            // The gate relation is forwarded with both thought ids.
            return UseTransactionAsync(brainId, tx => brainLogic.ReparentThoughtAsync(tx, sourceThoughtId, newTargetThoughtId, sourceGate));
        }

        public override Task<BlobWriteResponse> WriteAttachmentFileAsync(Guid brainId, Guid attachmentId, Stream fileStream, bool overwrite = false)
        {
            // overwrite defaults to false. The stream is passed on without being read here.
            return UseTransactionAsync(brainId, tx => brainLogic.WriteAttachmentFileAsync(tx, attachmentId, fileStream, overwrite));
        }

        public override async Task<BlobReadResponse> ReadAttachmentFileAsync(Guid brainId, Guid attachmentId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // File reads use only an access context. No transaction is created.
            return await brainLogic.ReadAttachmentFileAsync(accessContext, attachmentId);
        }

        public override async Task<AttachmentsResponse> GetAttachmentsByLocationAsync(Guid brainId, AttachmentType type, string location)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The attachment type and location are forwarded as given.
            return await brainLogic.GetAttachmentsByLocationAsync(accessContext, type, location);
        }

        public override async Task<AttachmentsResponse> GetAttachmentAsync(Guid brainId, Guid attachmentId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // A single attachment is read by id.
            return await brainLogic.GetAttachmentAsync(accessContext, attachmentId);
        }

        public override Task<AttachmentsResponse> RemoveNotesAssetAttachmentAsync(Guid brainId, Guid attachmentId)
        {
            // A successful removal commits through the shared helper.
            return UseTransactionAsync(brainId, tx => brainLogic.RemoveNotesAssetAttachmentAsync(tx, attachmentId));
        }

        public override Task<AttachmentsResponse> RestoreAttachmentAsync(Guid brainId, Guid sourceId, Attachment.EntityType sourceType, string filePath, Guid attachmentId, AttachmentType attachmentType)
        {
            // All six restore arguments are forwarded in order.
            return UseTransactionAsync(brainId, tx => brainLogic.RestoreAttachmentAsync(tx, sourceId, sourceType, filePath, attachmentId, attachmentType));
        }

        public override Task<BasicResponse> SetThoughtNotesIndicatorAsync(Guid brainId, Guid sourceId, bool hasNotes)
        {
            // The flag is forwarded unchanged, and success commits.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtNotesIndicatorAsync(tx, sourceId, hasNotes));
        }

        public override Task<BasicResponse> SetThoughtEventCountAsync(Guid brainId, Guid sourceId, int eventCount)
        {
            // The count is an int forwarded without a range check here.
            return UseTransactionAsync(brainId, tx => brainLogic.SetThoughtEventCountAsync(tx, sourceId, eventCount));
        }

        public override Task<GenericResponse<ThoughtIconInfo>> VerifyThoughtIconAsync(Guid brainId, Guid thoughtId)
        {
            // This passes true to the icon calculation and runs in a transaction. A successful
            // verification is committed, so it can persist changes and is not a pure read.
            return UseTransactionAsync(brainId, tx => brainLogic.CalculateThoughtIconAsync(tx, thoughtId, true));
        }

        public override async Task<GenericResponse<int>> CountThoughtsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Counts come back inside GenericResponse<int>.
            return await brainLogic.CountThoughtsAsync(accessContext);
        }

        public override async Task<GenericResponse<int>> CountLinksAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same pattern for links.
            return await brainLogic.CountLinksAsync(accessContext);
        }

        public override async Task<GenericResponse<int>> CountForgottenThoughtsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Forgotten thoughts are counted by their own BrainLogic call.
            return await brainLogic.CountForgottenThoughtsAsync(accessContext);
        }

        public override async Task<GenericResponse<int>> CountAttachmentsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The parameterless overload counts without a type filter.
            return await brainLogic.CountAttachmentsAsync(accessContext);
        }

        /// <summary>
        /// A single type is wrapped in a one-element set, so it uses the same query as the set
        /// overload.
        /// </summary>
        public override async Task<GenericResponse<int>> CountAttachmentsAsync(Guid brainId, AttachmentType attachmentType)
        {
            // The target-typed new builds a HashSet<AttachmentType> that always holds exactly one
            // element.
            HashSet<AttachmentType> attachmentTypes = new() { attachmentType };
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            return await brainLogic.CountAttachmentsAsync(accessContext, attachmentTypes);
        }

        public override async Task<GenericResponse<int>> CountAttachmentsAsync(Guid brainId, HashSet<AttachmentType> attachmentTypes)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The set is forwarded unchanged, so an empty set reaches BrainLogic as empty.
            return await brainLogic.CountAttachmentsAsync(accessContext, attachmentTypes);
        }

        public override async Task<GenericResponse<int>> CountInternalFileAttachmentsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Internal file attachments have a dedicated count call.
            return await brainLogic.CountInternalFileAttachmentsAsync(accessContext);
        }

        public override async Task<GenericResponse<int>> CountNotesAttachmentsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Notes attachments are counted separately.
            return await brainLogic.CountNotesAttachmentsAsync(accessContext);
        }

        public override async Task<GenericResponse<long>> GetInternalFilesSizeAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Sizes are returned as long, inside a GenericResponse.
            return await brainLogic.GetInternalFilesSizeAsync(accessContext);
        }

        public override async Task<GenericResponse<long>> GetIconFilesSizeAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Icon file sizes come from their own BrainLogic call.
            return await brainLogic.GetIconFilesSizeAsync(accessContext);
        }

        public override Task<BasicResponse> CreateSyncPointIfNeededAsync(Guid brainId)
        {
            // Runs in a transaction and commits whenever BrainLogic reports success.
            return UseTransactionAsync(brainId, tx => brainLogic.CreateSyncPointIfNeededAsync(tx));
        }

        public override async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(Guid brainId, Guid id, int maxLogs, bool includeRelatedLogs)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // maxLogs and includeRelatedLogs are forwarded with the entity id.
            return await brainLogic.GetModificationLogsAsync(accessContext, id, maxLogs, includeRelatedLogs);
        }

        public override async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(Guid brainId, DateTime startTime, DateTime endTime, int maxLogs)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The time-range overload forwards start, end and maxLogs. It does not check that
            // start precedes end.
            return await brainLogic.GetModificationLogsAsync(accessContext, startTime, endTime, maxLogs);
        }

        /// <summary>
        /// The transaction is opened on welrelio named by the user object itself, so user.BrainId
        /// must be set before this call.
        /// </summary>
        public override Task<BasicResponse> SaveBrainUserAsync(BrainUser user)
        {
            return UseTransactionAsync(user.BrainId, tx => brainLogic.SaveBrainUserAsync(tx, user));
        }

        public override async Task<GenericResponse<BrainUser>> GetBrainUserAsync(Guid brainId, Guid userId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The brain user is read by user id under the access context.
            return await brainLogic.GetBrainUserAsync(accessContext, userId);
        }

        public override async Task<CalendarEventResponse> GetCalendarEventAsync(Guid brainId, Guid eventId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // A single event is read by id.
            return await brainLogic.GetCalendarEventAsync(accessContext, eventId);
        }

        public override Task<CalendarEventResponse> CreateCalendarEventAsync(Guid brainId, CalendarEvent calEvent)
        {
            // The calendar event object is forwarded as given. Success commits.
            return UseTransactionAsync(brainId, tx => brainLogic.CreateCalendarEventAsync(tx, calEvent));
        }

        public override Task<BasicResponse> SaveCalendarEventAsync(Guid brainId, Guid calEventId, DateTime? localStartTime, CalendarEventUpdateInfo updateData, RecurringEventHandling howToHandleEvent)
        {
            // localStartTime may be null. The recurrence choice is forwarded with the update data.
            return UseTransactionAsync(brainId, tx => brainLogic.SaveCalendarEventAsync(tx, calEventId, localStartTime, updateData, howToHandleEvent));
        }

        public override Task<GenericResponse<int>> DeleteCalendarEventsAsync(Guid clientId, Guid brainId, List<CalendarEvent> calendarEvents, Action<int> updateProgress)
        {
            // Progress is reported through the callback during the transaction, before it commits.
            // Reported progress therefore does not mean the data is saved.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteCalendarEventsAsync(clientId, tx, calendarEvents, updateProgress));
        }

        public override async Task<CalendarEventListResponse> GetCalendarEventsAsync(Guid brainId, DateTime startTime, DateTime endTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Events between the two times are read without a transaction.
            return await brainLogic.GetCalendarEventsAsync(accessContext, startTime, endTime);
        }

        public override async Task<CalendarEventListResponse> GetCalendarEventsForSourceAsync(Guid brainId, Guid sourceId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The third argument is fixed to true here, so callers cannot change it.
            return await brainLogic.GetCalendarEventsForSourceAsync(accessContext, sourceId, true);
        }

        public override async Task<GenericResponse<List<Guid>>> GetRecurringInstancesForCalendarEventAsync(Guid brainId, Guid calendarEventId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Returns the ids of recurring instances for one event.
            return await brainLogic.GetRecurringInstancesForCalendarEventAsync(accessContext, calendarEventId);
        }

        public override async Task<CalendarEventListResponse> GetRecurringCalendarEventsAsync(Guid brainId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Takes no time range and reads all recurring events.
            return await brainLogic.GetRecurringCalendarEventsAsync(accessContext);
        }

        public override Task<AttachmentsResponse> MoveAttachmentInOrOutOfBrainAsync(Guid brainId, Guid attachmentId, string originalPath, string newAttachmentPath, InOutBrainOperation operation)
        {
            // The original and new paths are forwarded with the operation.
            return UseTransactionAsync(brainId, tx => brainLogic.MoveAttachmentInOrOutOfBrainAsync(tx, attachmentId, originalPath, newAttachmentPath, operation));
        }

        public override Task<AttachmentsResponse> MoveAttachmentsInOrOutOfBrainAsync(Guid brainId, List<Guid> attachmentIds, Dictionary<Guid, string> fileOrDirectoryNames, Dictionary<Guid, string> fileOrDirectoryOriginalPaths, InOutBrainOperation operation, bool isCopyOrMoveOutOfBrain, Action<int> updateProgress)
        {
            // Both dictionaries are keyed by attachment id and are passed through unchanged.
            return UseTransactionAsync(brainId, tx => brainLogic.MoveAttachmentsInOrOutOfBrainAsync(tx, attachmentIds, fileOrDirectoryNames, fileOrDirectoryOriginalPaths, operation, isCopyOrMoveOutOfBrain, updateProgress));
        }

        /// <summary>
        /// A preview runs in a full transaction. If BrainLogic reports success, whatever the
        /// transaction recorded is committed, just like any other write.
        /// </summary>
        public override Task<GenericResponse<List<FindAndReplaceResult>>> PreviewFindAndReplaceAsync(Guid brainId, FindAndReplaceType type, string find, string replace, bool ignoreCase, bool isRegex, IEnumerable<Guid> thoughtIds)
        {
            return UseTransactionAsync(brainId, tx => brainLogic.PreviewFindAndReplaceAsync(tx, type, find, replace, ignoreCase, isRegex, thoughtIds));
        }

        public override Task<BasicResponse> ExecuteFindAndReplaceAsync(Guid brainId, List<FindAndReplaceResult> previewResults, Action<int> progressCallback)
        {
            // Progress is reported before the commit. A later failure leaves every replacement
            // uncommitted.
            return UseTransactionAsync(brainId, tx => brainLogic.ExecuteFindAndReplaceAsync(tx, previewResults, progressCallback));
        }

        /// <summary>
        /// The attachment source object is forwarded unchanged.
        /// </summary>
        public override async Task<GenericResponse<String>> GetContentTitleAsync(Guid brainId, IAttachmentSource attachmentSource)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            return await brainLogic.GetContentTitleAsync(accessContext, attachmentSource);
        }

        public override async Task<GenericResponse<String>> GetLinkContentTitleFromThoughtIdsAsync(Guid brainId, Guid thoughtIdA, Guid thoughtIdB)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Both thought ids are forwarded in the order received.
            return await brainLogic.GetLinkContentTitleFromThoughtIdsAsync(accessContext, thoughtIdA, thoughtIdB);
        }

        public override Task<BasicResponse> SaveFieldInstanceAsync(Guid brainId, FieldInstance fieldInstance)
        {
            // A field instance save commits on success.
            return UseTransactionAsync(brainId, tx => brainLogic.SaveFieldInstanceAsync(tx, fieldInstance));
        }

        public override async Task<GenericResponse<FieldInstance>> GetFieldInstanceAsync(Guid brainId, Guid fieldInstanceId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Read by field instance id.
            return await brainLogic.GetFieldInstanceAsync(accessContext, fieldInstanceId);
        }

        public override async Task<GenericResponse<FieldInstance>> GetFieldInstanceFromSourceAsync(Guid brainId, Guid sourceId, Guid fieldDefinitionId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Read by source and definition id together.
            return await brainLogic.GetFieldInstanceFromSourceAsync(accessContext, sourceId, fieldDefinitionId);
        }

        public override Task<BasicResponse> DeleteFieldInstanceAsync(Guid brainId, Guid fieldInstanceId)
        {
            // Deletion commits on success through the shared helper.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteFieldInstanceAsync(tx, fieldInstanceId));
        }

        public override Task<BasicResponse> SaveFieldDefinitionAsync(Guid brainId, FieldDefinition fieldDefinition)
        {
            // A definition save commits on success.
            return UseTransactionAsync(brainId, tx => brainLogic.SaveFieldDefinitionAsync(tx, fieldDefinition));
        }

        public override async Task<GenericResponse<FieldDefinition>> GetFieldDefinitionAsync(Guid brainId, Guid fieldDefinitionId)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // A definition is read by id.
            return await brainLogic.GetFieldDefinitionAsync(accessContext, fieldDefinitionId);
        }

        public override Task<BasicResponse> DeleteFieldDefinitionAsync(Guid brainId, Guid fieldDefinitionId)
        {
            // Definition deletion runs in its own transaction.
            return UseTransactionAsync(brainId, tx => brainLogic.DeleteFieldDefinitionAsync(tx, fieldDefinitionId));
        }

        public override async Task<ThoughtResponse> GetFirstThoughtStartingWithAsync(Guid brainId, string query, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The query and both flags are forwarded unchanged.
            return await brainLogic.GetFirstThoughtStartingWithAsync(accessContext, query, includeForgottenThoughts, shouldHidePrivateThoughts);
        }

        public override async Task<HashSet<Guid>> GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The date is forwarded as given. The result is a bare set of ids with no response
            // wrapper.
            return await brainLogic.GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync(accessContext, dateTime);
        }

        public override async Task<HashSet<Guid>> GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same pattern for links.
            return await brainLogic.GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync(accessContext, dateTime);
        }

        public override async Task<HashSet<Guid>> GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same pattern for attachments.
            return await brainLogic.GetAttachmentsModifiedOrSyncUpdatedAfterDateTimeAsync(accessContext, dateTime);
        }

        public override async Task<HashSet<Guid>> GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same pattern for events.
            return await brainLogic.GetEventsModifiedOrSyncUpdatedAfterDateTimeAsync(accessContext, dateTime);
        }

        public override async Task<HashSet<Guid>> GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // Same pattern for tombstones.
            return await brainLogic.GetTombstonesModifiedOrSyncUpdatedAfterDateTimeAsync(accessContext, dateTime);
        }

        /// <summary>
        /// Bulk iteration runs under the access context only, with no transaction, so the
        /// callback's own writes are not grouped with this read.
        /// </summary>
        public override async Task PerformActionOnAllTagsAsync(Guid brainId, Func<Thought, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The token source is forwarded. This method adds no cancellation check of its own.
            await brainLogic.PerformActionOnAllTagsAsync(accessContext, func, cancellationTokenSource);
        }

        /// <summary>
        /// The last-seen id is passed through unchanged to BrainLogic.
        /// </summary>
        public override async Task PerformActionOnAllThoughtsAsync(Guid brainId, Guid lastThoughtId, Func<Thought, Task> action, CancellationTokenSource cancellationTokenSource)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            await brainLogic.PerformActionOnAllThoughtsAsync(accessContext, lastThoughtId, action, cancellationTokenSource);
        }

        public override async Task PerformActionOnAllLinksAsync(Guid brainId, Guid lastLinkId, Func<Link, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            // lastLinkId is passed through as lastThoughtId is in the thought variant.
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            await brainLogic.PerformActionOnAllLinksAsync(accessContext, lastLinkId, func, cancellationTokenSource);
        }

        public override async Task PerformActionOnAllAttachmentsAsync(Guid brainId, Guid lastAttachmentId, Func<Attachment, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The attachment variant follows the same pattern.
            await brainLogic.PerformActionOnAllAttachmentsAsync(accessContext, lastAttachmentId, func, cancellationTokenSource);
        }

        public override async Task PerformActionOnAllEventsAsync(Guid brainId, Guid lastEventId, Func<CalendarEvent, Task> func, CancellationTokenSource cancellationTokenSource)
        {
            var accessContext = await txProvider.GetAccessContextAsync(brainId);
            // The event variant follows the same pattern, again under the access context alone.
            await brainLogic.PerformActionOnAllEventsAsync(accessContext, lastEventId, func, cancellationTokenSource);
        }
    }
}
