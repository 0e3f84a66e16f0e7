/*
 * Decides, before a sync job runs, whether a brain may be synchronized and how, then opens the
 * sync session on the server. NegotiateAsync calls the private pre-sync check to learn
 * eligibility, the actual sync type and whether either side has changes. For a merge it uses that
 * check's EntityQuery and gathers attachments to revert; for other types it builds a window from
 * the beginning of time. It then calls InitializeSyncAsync. For a merge, the pre-sync check finds
 * the common sync point with GetEntityQueryAsync, can scan attachments for invalid paths, and
 * collapses duplicate access entries. It then compares local and remote changes concurrently.
 */
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.Sync;
public sealed class SyncNegotiator
{
    public SyncNegotiator(
        IClientLogic clientLogic,
        IBrainDataConnectionManager brainDataConnectionManager,
        SyncLogic syncLogic,
        IClientDataConnectionManager clientDataConnectionManager,
        IDataExchangeLoggerProvider dataExchangeLoggerProviderFactory,
        BrainAccessEntryCache brainAccessEntryCache)
    {
        this.clientLogic = clientLogic;
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.syncLogic = syncLogic;
        this.clientDataConnectionManager = clientDataConnectionManager;
        this.brainAccessEntryCache = brainAccessEntryCache;
        dataExchangeLogger = dataExchangeLoggerProviderFactory.GetLogger("WelreLio.Client.Sync.SyncNegotiator");
    }

    /// <summary>
    /// Returns one of three results: an error response; a response with ChangesExist false when
    /// neither side changed; or the sync type, query, server-granted access type and attachments to
    /// revert. Pre-sync refusals keep their ShouldIncreaseConsecutiveErrorCount and log text, so
    /// the caller's error counting still sees them.
    /// </summary>
    public async Task<SyncNegotiationResponse> NegotiateAsync(ClientSyncJob job)
    {
        var serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);

        GenericResponse<ClientPreSyncStatus> preSyncStatusResponse;
        try
        {
            // true turns on the attachment path scan, which GetClientPreSyncStatusAsync skips.
            preSyncStatusResponse = await GetClientPreSyncStatusInternalAsync(
                job.AccessContext,
                job.PredictedSyncJobType,
                true);
        }
        catch (Exception e)
        {
            // Only this call is guarded here. An exception is logged for the job and turned into a
            // localized error, while exceptions from later steps propagate to the caller.
            await dataExchangeLogger.LogAsync(LogLevel.Error, job, e.Message);
            return Response<SyncNegotiationResponse>.CreateError(Localization.GetText("Sync.Error.FailedToRetrievePreSyncStatus"));
        }

        if (preSyncStatusResponse.HasErrors())
        {
            return preSyncStatusResponse.ConvertTo<SyncNegotiationResponse>();
        }

        var preSyncStatus = preSyncStatusResponse.Item!;
        // The pre-sync check reports a refusal as a successful response with CanSync false; it
        // becomes an error response here.
        if (!preSyncStatus.CanSync)
        {
            // A missing reason becomes an empty error text.
            var failResponse = Response<SyncNegotiationResponse>.CreateError(preSyncStatus.LocalizedFailReason ?? "");
            failResponse.ShouldIncreaseConsecutiveErrorCount = preSyncStatus.ShouldIncreaseConsecutiveErrorCount;
            failResponse.LogErrorMessage = preSyncStatus.LogFailReason;
            return failResponse;
        }

        // With nothing to exchange, no server session is initialized.
        if (!preSyncStatus.LocalHasChanges && !preSyncStatus.RemoteHasChanges)
        {
            return new SyncNegotiationResponse { ChangesExist = false };
        }

        EntityQuery entityQuery;
        List<Guid> attachmentsToRevert;
        if (preSyncStatus.ActualSyncType == SyncJobType.Delta)
        {
            // On the merge (Delta) path the pre-sync status always sets EntityQuery, so the
            // null-forgiving access holds.
            entityQuery = preSyncStatus.EntityQuery!;

            // Disposed in finally so the connection is released even if the query throws.
            var conn = clientDataConnectionManager.GetConnection();
            try
            {
                var attachmentsToRevertList = await conn.GetAttachmentsToRevertAsync(job.UserId, job.BrainId);
                attachmentsToRevert = attachmentsToRevertList.Select(a => a.AttachmentId).ToList();
            }
            finally
            {
                await conn.DisposeAsync();
            }

            if (attachmentsToRevert.Count > 0)
            {
                // The count uses thousands separators, e.g. 1234 is logged as "1,234".
                await dataExchangeLogger.LogAsync(LogLevel.Info, job,
                    $"Reverting {attachmentsToRevert.Count:#,0} Attachments");
            }
        }
        else
        {
            // Non-merge types have no common sync point, so the window runs from DateTime.MinValue
            // to now plus the tolerance and covers everything up to this moment.
            var now = DateTime.UtcNow;
            entityQuery = new EntityQuery
            {
                BrainId = job.BrainId,
                NewSyncPointDateTime = now,
                WindowOpenDateTime = DateTime.MinValue,
                WindowCloseDateTime = now + SyncMerger.SYNC_TIME_TOLERANCE
            };
            // Attachments are only reverted on the merge path.
            attachmentsToRevert = new List<Guid>();
        }

        // The response Item is the AccessType the server grants for this session.
        var syncInitResponse = await serverLogicConnector.InitializeSyncAsync(
            job.Id, job.BrainId, entityQuery, preSyncStatus.ActualSyncType,
            attachmentsToRevert, job.IsLightSync);
        if (!syncInitResponse.IsSuccess())
        {
            return syncInitResponse.ConvertTo<SyncNegotiationResponse>();
        }

        return new SyncNegotiationResponse
        {
            ActualSyncType = preSyncStatus.ActualSyncType,
            EntityQuery = entityQuery,
            ChangesExist = true,
            AccessType = syncInitResponse.Item!,
            AttachmentsToRevert = attachmentsToRevert
        };
    }

    /// <summary>
    /// Never returns null. When the check fails without a status, the first error text becomes
    /// LocalizedFailReason and RequestFailed is set. Passing false skips the attachment scan.
    /// </summary>
    public async Task<ClientPreSyncStatus> GetClientPreSyncStatusAsync(ExtendedBrainInfo brain)
    {
        var r = await GetClientPreSyncStatusInternalAsync(brain.AccessContext, brain.PredictedSyncJobType, false);
        if (r.Item != null)
        {
            return r.Item;
        }

        return new ClientPreSyncStatus { RequestFailed = true, LocalizedFailReason = r.Errors[0] };
    }

    /// <summary>
    /// Steps run in order: eligibility, actual sync type, then for a merge the query window, the
    /// optional attachment scan, access entry cleanup and change checks. Any service error ends the
    /// check early as an error response.
    /// </summary>
    private async Task<GenericResponse<ClientPreSyncStatus>> GetClientPreSyncStatusInternalAsync(
        AccessContext accessContext,
        SyncJobType predictedSyncJobType,
        bool shouldCheckDataIntegrity)
    {
        var result = new ClientPreSyncStatus();

        var serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(accessContext.UserId);

        // Sends the brain ID together with the client's current UTC time.
        var syncEligibilityResponse = await serverLogicConnector.GetSyncEligibilityAsync(accessContext.BrainId, DateTime.UtcNow);
        if (syncEligibilityResponse.HasErrors())
        {
            return syncEligibilityResponse.ConvertTo<GenericResponse<ClientPreSyncStatus>>();
        }

        // Ineligibility is returned as a success carrying CanSync false, so callers can read the
        // reason and the error-count flag.
        if (!syncEligibilityResponse.CanSync)
        {
            result.CanSync = false;
            // Every listed reason counts as a consecutive error except SyncServicesUnavailable,
            // which clears the flag again.
            result.ShouldIncreaseConsecutiveErrorCount = true;
            switch (syncEligibilityResponse.FailReason)
            {
                case SyncFailReason.TimeDifference:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.TimeDifference");
                    break;

                case SyncFailReason.Unauthorized:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.Unauthorized");
                    break;

                case SyncFailReason.MinimumClientVersion:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.MinimumClientVersion");
                    break;

                case SyncFailReason.TestClientNoLongerSupported:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.TestClientNoLongerSupported");
                    break;

                case SyncFailReason.BrainIsAssigningNewGUID:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.BrainIsAssigningNewGUID");
                    break;

                case SyncFailReason.BrainIsBackingUp:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.BrainIsBackingUp");
                    break;

                case SyncFailReason.SyncIsAlreadyRunning:
                // A sync already running and a locking error both show the same preparing message.
                case SyncFailReason.LockingError:
                    result.LocalizedFailReason = Localization.GetText("Sync.ServerIsPreparing");
                    break;

                case SyncFailReason.TeamBrainServicesRequired:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.TeamBrainServicesRequired");
                    break;

                case SyncFailReason.ProServicesRequired:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.ProServicesRequired");
                    break;

                case SyncFailReason.SyncRestriction:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.SyncRestriction");
                    break;

                case SyncFailReason.SyncServicesUnavailable:
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.SyncServicesUnavailable");
                    result.ShouldIncreaseConsecutiveErrorCount = false;
                    break;

                default:
                    // Any reason not listed above falls back to the unknown-state text.
                    result.LocalizedFailReason = Localization.GetText("Sync.Error.UnknownBrainState");
                    break;
            }

            return GenericResponse<ClientPreSyncStatus>.CreateSuccess(result);
        }

        SyncJobType actualSyncJobType;
        // The user's meta brain is always merged, with no existence check.
        if (UserMetaBrainHelper.IsUserMetaBrainId(accessContext.BrainId, accessContext.UserId))
        {
            actualSyncJobType = SyncJobType.Delta;
        }
        else
        {
            // Any other predicted type, such as ClientDownload, is used unchanged.
            actualSyncJobType = predictedSyncJobType;
            // A predicted upload or merge is only a guess. If welrelio already exists on the
            // server it becomes a merge, otherwise an upload.
            if (predictedSyncJobType == SyncJobType.ClientUpload || predictedSyncJobType == SyncJobType.Delta)
            {
                var existResponse = await serverLogicConnector.DoesBrainExistAsync(accessContext.BrainId);
                if (existResponse.HasErrors())
                {
                    return existResponse.ConvertTo<GenericResponse<ClientPreSyncStatus>>();
                }

                actualSyncJobType = existResponse.Item ? SyncJobType.Delta : SyncJobType.ClientUpload;
            }
        }

        result.ActualSyncType = actualSyncJobType;

        if (actualSyncJobType == SyncJobType.Delta)
        {
            // Any failure here, including finding no common sync point, ends the check.
            var entityQueryResponse = await GetEntityQueryAsync(accessContext, serverLogicConnector);
            if (entityQueryResponse.HasErrors())
            {
                return entityQueryResponse.ConvertTo<GenericResponse<ClientPreSyncStatus>>();
            }

            var entityQuery = entityQueryResponse.Item!;
            if (shouldCheckDataIntegrity)
            {
                var conn = brainDataConnectionManager.GetConnection(accessContext, "GetClientPreSyncStatusInternalAsync");
                try
                {
                    var invalidAttachmentsToLog = new List<Attachment>();
                    var invalidAttachmentCount = 0;
                    // Streams every attachment in the query window. All invalid paths are counted,
                    // but only the first 50 are kept for the log, so a scan with 120 invalid paths
                    // reports 120 and lists 50.
                    await foreach (var a in conn.GetEntitiesForDataExchangeAsync<Attachment>(entityQuery))
                    {
                        if (a.HasInvalidFilePath())
                        {
                            invalidAttachmentCount++;
                            if (invalidAttachmentsToLog.Count < 50)
                            {
                                invalidAttachmentsToLog.Add(a);
                            }
                        }
                    }

                    if (invalidAttachmentCount > 0)
                    {
                        var localized = Localization.GetText("Sync.Error.InvalidPaths");
                        // Returns before the access-entry and change checks. The user sees only
                        // the localized text, while the log text adds the count and listed paths.
                        return GenericResponse<ClientPreSyncStatus>.CreateSuccess(new ClientPreSyncStatus
                        {
                            CanSync = false,
                            LocalizedFailReason = localized,
                            LogFailReason = localized
                                + " " + UnsafeAttachmentPathLogFormatter.Format(invalidAttachmentCount, invalidAttachmentsToLog),
                            ShouldIncreaseConsecutiveErrorCount = true
                        });
                    }
                }
                finally
                {
                    await conn.DisposeAsync();
                }
            }

            var clientAccessors = new Dictionary<Guid, AccessType>();
            var hasDuplicateAccessEntries = false;
            var brainAccessEntries = await brainAccessEntryCache.GetBrainAccessEntriesForBrainAsync(accessContext.BrainId);
            foreach (var be in brainAccessEntries)
            {
                // When an accessor appears again, its two access types are merged with
                // GetBestAccessType. The map then ends with exactly one entry per accessor.
                if (clientAccessors.TryGetValue(be.AccessorId, out var existingAccessType))
                {
                    var bestAccessType = AccessTypeHelper.GetBestAccessType(existingAccessType, be.AccessType);
                    clientAccessors[be.AccessorId] = bestAccessType;
                    hasDuplicateAccessEntries = true;

                    logger.Warn(LogMessage.Create(
                        $"Duplicate BrainAccessEntry in MetaDB for BrainId={accessContext.BrainId}, AccessorId={be.AccessorId}. Existing={existingAccessType}, New={be.AccessType}, Kept={bestAccessType}."));
                }
                else
                {
                    clientAccessors.Add(be.AccessorId, be.AccessType);
                }
            }

            if (hasDuplicateAccessEntries)
            {
                // Collapse duplicate rows to deterministic max-permission values before using them for this sync.
                var cleanupConn = clientDataConnectionManager.GetConnection();
                try
                {
                    // The deduplicated map is written back to the client database for this brain.
                    await cleanupConn.ReplaceBrainAccessEntriesAsync(accessContext.BrainId, clientAccessors);
                }
                finally
                {
                    await cleanupConn.DisposeAsync();
                }

                // Repaired rows are rows read minus distinct accessors, e.g. 5 rows for 3
                // accessors reports 2.
                logger.Info(LogMessage.Create(
                    $"Repaired {brainAccessEntries.Count - clientAccessors.Count} duplicate BrainAccessEntry row(s) in MetaDB for BrainId={accessContext.BrainId}."));
            }

            // Started without awaiting so the server request runs while the local change check
            // runs; it is awaited afterwards.
            var remoteStatusTask = serverLogicConnector.GetPreSyncStatusAsync(accessContext.BrainId, entityQuery, clientAccessors);
            var localHasChanges = await syncLogic.GetHasChangesAsync(accessContext, entityQuery);

            var remoteStatusResponse = await remoteStatusTask;
            if (remoteStatusResponse.HasErrors())
            {
                return remoteStatusResponse.ConvertTo<GenericResponse<ClientPreSyncStatus>>();
            }

            result.CanSync = true;
            result.LocalHasChanges = localHasChanges;
            // Either side having changes is enough for NegotiateAsync to proceed.
            result.RemoteHasChanges = remoteStatusResponse.Item!.HasChanges;
            result.EntityQuery = entityQuery;
        }
        else
        {
            // Without a query window, an upload assumes local changes and a download assumes
            // remote ones, so NegotiateAsync goes on to initialize. Any other type sets both flags
            // false.
            result.CanSync = true;
            result.LocalHasChanges = actualSyncJobType == SyncJobType.ClientUpload;
            result.RemoteHasChanges = actualSyncJobType == SyncJobType.ClientDownload;
        }

        return GenericResponse<ClientPreSyncStatus>.CreateSuccess(result);
    }

    /// <summary>
    /// Pages through the server's sync point IDs. The first ID that exists locally becomes the
    /// common sync point, and the window opens at its time minus the tolerance. Later local ones at
    /// or after that opening are added as additional common points, and the scan stops at the first
    /// older one or at an empty page. With tolerance T and a first match at time X, a point at X −
    /// T/2 is added, while one at X − 2T ends the loop.
    /// </summary>
    private async Task<GenericResponse<EntityQuery>> GetEntityQueryAsync(
        AccessContext accessContext,
        ServerLogicConnectorBase serverLogicConnector)
    {
        var entityQuery = new EntityQuery();
        entityQuery.BrainId = accessContext.BrainId;
        entityQuery.NewSyncPointDateTime = DateTime.UtcNow;
        // The window closes at the new sync point plus the tolerance.
        entityQuery.WindowCloseDateTime = entityQuery.NewSyncPointDateTime + SyncMerger.SYNC_TIME_TOLERANCE;

        DateTime? windowOpenDateTime = null;

        int start = 0;
        var isComplete = false;
        while (true)
        {
            // start is the offset of the next page in the server's list.
            var remoteIdsResponse = await serverLogicConnector.GetSyncPointIdsAsync(accessContext.BrainId, start);
            if (!remoteIdsResponse.IsSuccess())
            {
                // The first error from the server is inserted into the localized message.
                return Response<GenericResponse<EntityQuery>>.CreateError(Localization.GetText("Sync.Error.FailedToRetrieveSyncPoints", remoteIdsResponse.Errors.FirstOrDefault()!));
            }

            var remoteSyncPointIds = remoteIdsResponse.Item!;
            if (remoteSyncPointIds.Count == 0)
            {
                break;
            }

            // A fresh connection per page, disposed in finally.
            var conn = brainDataConnectionManager.GetConnection(accessContext, "GetEntityQueryAsync");
            try
            {
                foreach (var syncPointId in remoteSyncPointIds)
                {
                    var c = await conn.GetAsync<SyncPoint>(syncPointId);
                    // IDs missing locally cannot be common points and are skipped.
                    if (c == null)
                    {
                        continue;
                    }
                    
                    if (!windowOpenDateTime.HasValue)
                    {
                        windowOpenDateTime = c.SyncPointDateTime - SyncMerger.SYNC_TIME_TOLERANCE;
                        entityQuery.CommonSyncPointId = c.Id;
                        // The first match only sets the window, so it is not also added to
                        // AdditionalCommonSyncPointIds.
                        continue;
                    }
                    else
                    {
                        if (c.SyncPointDateTime >= windowOpenDateTime.Value)
                        {
                            entityQuery.AdditionalCommonSyncPointIds.Add(c.Id);
                        }
                        else
                        {
                            isComplete = true;
                            break;
                        }
                    }
                }
            }
            finally
            {
                await conn.DisposeAsync();
            }

            if (isComplete)
            {
                break;
            }

            // Advances by the page size, e.g. after a page of 100 IDs the next request starts at
            // 100.
            start += remoteSyncPointIds.Count;
        }
        
        // No server sync point exists locally, so the two sides share no history to merge from.
        if (!windowOpenDateTime.HasValue)
        {
            return Response<GenericResponse<EntityQuery>>.CreateError(Localization.GetText("Sync.Error.NoCommonSyncPoint"));
        }

        entityQuery.WindowOpenDateTime = windowOpenDateTime.Value;
        return GenericResponse<EntityQuery>.CreateSuccess(entityQuery);
    }
    
    /// <summary>
    /// Shared by all instances for general warnings, while dataExchangeLogger records entries tied
    /// to a job.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.Sync.SyncNegotiator");
    
    private readonly IDataExchangeLogger dataExchangeLogger;
    private readonly IClientLogic clientLogic;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly SyncLogic syncLogic;
    private readonly IClientDataConnectionManager clientDataConnectionManager;
    private readonly BrainAccessEntryCache brainAccessEntryCache;
}
