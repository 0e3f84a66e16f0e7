// Part of the cloud server stand-in (see Program.cs): the server's side of a sync, as the app's
// ClientSyncOrchestrator drives it (negotiate, upload local.brz, wait, download remote.brz, commit
// sync points, finalize). The work is done by the project's own sync classes: JsonExporter writes
// what the cloud copy has that the device lacks, SyncLogic unpacks the device's upload, merges it
// (SyncMerger) and imports it (ImportPreProcessor, JsonImporter), and writes the sync points.
// Jobs are kept in memory; a job cut off by a restart fails and the app starts a new one.
using System.Collections.Concurrent;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using LogLevel = WelreLio.Core.Model.LogLevel;

namespace WelreLio.CloudServer;

/// <summary>One sync of one brain from one device, as InitializeSync set it up.</summary>
public sealed class CloudSyncJob : ISyncJob
{
    public required Guid Id { get; init; }
    public Guid BrainId => AccessContext.BrainId;
    public Guid UserId => AccessContext.UserId;
    public required AccessContext AccessContext { get; init; }
    public required EntityQuery EntityQuery { get; init; }
    public required SyncJobType JobType { get; init; }
    public required List<Guid> AttachmentsToRevert { get; init; }
    public required bool IsLightSync { get; init; }
    public required Version ClientVersion { get; init; }
    public long ClientDeltaLength { get; set; }
    public bool IsDeltaReady { get; set; }
    public bool IsServerMergeSuccessful { get; set; }
    public bool SyncHasFailed { get; set; }
    public long DeltaCompressedLength { get; set; }
    public long DeltaUncompressedLength { get; set; }
}

public sealed class CloudSyncManager
{
    private const int MinimumSyncFrameworkVersion = 12;

    /// <summary>The device's archive as the server keeps it; its own export is local.brz.</summary>
    private const string ClientArchive = "remote.brz";

    private const string ServerArchive = "local.brz";

    private static readonly string[] EntityFiles =
    [
        "thoughts.json", "links.json", "attachments.json", "settings.json", "tombstones.json", "syncpoints.json", "brainusers.json",
        "calendarevents.json", "fielddefinitions.json", "fieldinstances.json", "modificationlogs.json",
    ];

    private static readonly WelreLio.Sys.Logging.ILogger logger = LogManager.GetLogger("WelreLio.CloudServer.CloudSyncManager");

    private readonly ConcurrentDictionary<Guid, CloudSyncJob> _jobs = new();

    /// <summary>One brain's data is changed by one job at a time.</summary>
    private readonly SemaphoreSlim _brainLock = new(1, 1);

    private readonly ISyncDataStore _syncDataStore;
    private readonly SyncLogic _syncLogic;
    private readonly JsonExporter _jsonExporter;
    private readonly IBrainDataConnectionManager _brainDataConnectionManager;
    private readonly ICoreBlobStore _blobStore;
    private readonly IServerDataConnectionManager _serverDataConnectionManager;
    private readonly ServerLogicHelper _serverLogicHelper;
    private readonly IDataExchangeLogger _dataExchangeLogger;

    public CloudSyncManager(ISyncDataStore syncDataStore, SyncLogic syncLogic, JsonExporter jsonExporter, IBrainDataConnectionManager brainDataConnectionManager,
        ICoreBlobStore blobStore, IServerDataConnectionManager serverDataConnectionManager, ServerLogicHelper serverLogicHelper,
        IDataExchangeLoggerProvider dataExchangeLoggerProvider)
    {
        _syncDataStore = syncDataStore;
        _syncLogic = syncLogic;
        _jsonExporter = jsonExporter;
        _brainDataConnectionManager = brainDataConnectionManager;
        _blobStore = blobStore;
        _serverDataConnectionManager = serverDataConnectionManager;
        _serverLogicHelper = serverLogicHelper;
        _dataExchangeLogger = dataExchangeLoggerProvider.GetLogger("WelreLio.CloudServer.CloudSyncManager");
    }

    /// <summary>
    /// Whether this device may sync the brain now. Sync needs no licence here: an account without
    /// one syncs where the app lets it.
    /// </summary>
    public async Task<SyncEligibilityResponse> GetSyncEligibilityAsync(Guid userId, Guid brainId, DateTime clientTime, int syncFrameworkVersion)
    {
        if (syncFrameworkVersion < MinimumSyncFrameworkVersion)
            return SyncEligibilityResponse.CreateIneligible(SyncFailReason.MinimumClientVersion);
        if ((DateTime.UtcNow - clientTime.ToUniversalTime()).Duration() >= SyncMerger.SYNC_TIME_TOLERANCE)
            return SyncEligibilityResponse.CreateIneligible(SyncFailReason.TimeDifference);
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            return SyncEligibilityResponse.CreateEligible();

        await using var conn = _serverDataConnectionManager.GetConnection();
        var brain = await conn.GetAsync<ServerBrain>(brainId);
        if (brain == null)
            return SyncEligibilityResponse.CreateEligible();
        if (brain.BrainState == BrainState.Deleting)
            return SyncEligibilityResponse.CreateIneligible(SyncFailReason.BrainIsDeleting);
        if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Reader, brainId))
            return SyncEligibilityResponse.CreateIneligible(SyncFailReason.Unauthorized);
        return SyncEligibilityResponse.CreateEligible();
    }

    /// <summary>
    /// Registers the sync under the device's id and answers the access it syncs with. A download
    /// starts building remote.brz at once; an upload or merge waits for the device's delta.
    /// </summary>
    public async Task<GenericResponse<AccessType>> InitializeSyncAsync(Guid userId, Guid syncId, Guid brainId, EntityQuery entityQuery,
        SyncJobType syncJobType, bool isLightSync, List<Guid>? attachmentsToRevert, Version clientVersion)
    {
        if (_jobs.ContainsKey(syncId))
            return Response<GenericResponse<AccessType>>.CreateError("Sync already initialized");

        AccessType accessType;
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
        {
            accessType = AccessType.Admin;
        }
        else
        {
            bool exists;
            await using (var conn = _serverDataConnectionManager.GetConnection())
                exists = await conn.GetAsync<ServerBrain>(brainId) != null;
            if (exists == (syncJobType == SyncJobType.ClientUpload))
                return Response<GenericResponse<AccessType>>.CreateError(exists ? "The brain is already in the cloud." : "The brain is not in the cloud.");
            accessType = exists ? await _serverLogicHelper.GetUserAccessTypeForBrainAsync(userId, brainId) : AccessType.Admin;
            if (!accessType.IsAccessTypeAtLeast(AccessType.Reader))
                return Response<GenericResponse<AccessType>>.CreateUnauthorizedError();
        }

        var job = new CloudSyncJob
        {
            Id = syncId,
            AccessContext = new AccessContext(userId, userId.ToString(), brainId, brainId.ToString(), accessType, false),
            EntityQuery = entityQuery,
            JobType = syncJobType,
            AttachmentsToRevert = attachmentsToRevert ?? [],
            IsLightSync = isLightSync,
            ClientVersion = clientVersion
        };
        _jobs[syncId] = job;
        await _dataExchangeLogger.LogAsync(LogLevel.Info, job, $"Initialized {syncJobType} sync with {accessType} access");

        if (syncJobType == SyncJobType.ClientDownload)
            RunInBackground(job, () => ExportAsync(job));
        return GenericResponse<AccessType>.CreateSuccess(accessType);
    }

    public BasicResponse InitializeClientSyncDelta(Guid userId, Guid syncId, long deltaLength)
    {
        if (!TryGetJob(userId, syncId, out var job))
            return Response<BasicResponse>.CreateError("Sync job not found");
        job.ClientDeltaLength = deltaLength;
        return BasicResponse.CreateSuccess();
    }

    public async Task<BasicResponse> WriteClientSyncDeltaChunkAsync(Guid userId, Guid syncId, int chunkIndex, long totalBytesSent, Stream chunk)
    {
        if (!TryGetJob(userId, syncId, out var job))
            return Response<BasicResponse>.CreateError("Sync job not found");
        if (totalBytesSent > job.ClientDeltaLength)
            return Fail(job, $"Total bytes sent {totalBytesSent:#,0} is greater than the expected {job.ClientDeltaLength:#,0}");
        await _syncDataStore.WriteChunkAsync(syncId, SyncDataType.Root, ClientArchive, chunk, chunkIndex);
        return BasicResponse.CreateSuccess();
    }

    /// <summary>Joins the chunks into the device's archive and starts taking it in.</summary>
    public async Task<BasicResponse> FinalizeClientSyncDeltaAsync(Guid userId, Guid syncId, int chunkCount)
    {
        if (!TryGetJob(userId, syncId, out var job))
            return Response<BasicResponse>.CreateError("Sync job not found");
        var length = await _syncDataStore.FinalizeBlobAsync(syncId, SyncDataType.Root, ClientArchive, chunkCount);
        if (length != job.ClientDeltaLength)
            return Fail(job, $"Final length of {length:#,0} is not equal to expected {job.ClientDeltaLength:#,0}");
        RunInBackground(job, () => job.JobType == SyncJobType.ClientUpload ? TakeInUploadAsync(job) : MergeAsync(job));
        return BasicResponse.CreateSuccess();
    }

    public SyncStatusResponse GetCurrentSyncStatus(Guid userId, Guid syncId)
    {
        if (!TryGetJob(userId, syncId, out var job))
            return Response<SyncStatusResponse>.CreateError("Sync job not found");
        return SyncStatusResponse.CreateSuccess(job.SyncHasFailed, job.IsDeltaReady, job.DeltaCompressedLength, job.DeltaUncompressedLength,
            job.IsServerMergeSuccessful);
    }

    /// <summary>A slice of remote.brz: the bytes from startOffset, at most chunkSize of them.</summary>
    public async Task<BlobReadResponse> GetServerSyncDeltaChunkAsync(Guid userId, Guid syncId, long startOffset, int chunkSize)
    {
        if (!TryGetJob(userId, syncId, out var job) || !job.IsDeltaReady)
            return Response<BlobReadResponse>.CreateError("Sync job not found");
        await using var stream = await _syncDataStore.GetStreamAsync(syncId, SyncDataType.Root, ServerArchive, FileAccess.Read, startOffset, chunkSize);
        var buffer = new byte[Math.Max(0, Math.Min(chunkSize, stream.Length - startOffset))];
        await stream.ReadExactlyAsync(buffer);
        return BlobReadResponse.CreateSuccess(new MemoryStream(buffer), DateTime.UtcNow);
    }

    /// <summary>Stores the sync points that came with the device's delta.</summary>
    public async Task<BasicResponse> CommitSyncPointsAsync(Guid userId, Guid syncId)
    {
        if (!TryGetJob(userId, syncId, out var job) || !job.IsServerMergeSuccessful)
            return Response<BasicResponse>.CreateError("Sync job not found");
        if (job.JobType != SyncJobType.ClientDownload && job.AccessContext.CanWrite)
        {
            await _brainLock.WaitAsync();
            try
            {
                await _syncLogic.CommitSyncPointsAsync(job);
            }
            catch (Exception e)
            {
                return Fail(job, $"Exception committing the sync points: {e}");
            }
            finally
            {
                _brainLock.Release();
            }
        }
        return BasicResponse.CreateSuccess();
    }

    /// <summary>
    /// Ends the sync: a new brain is listed in the cloud with its uploader as owner, both sides
    /// get the new sync point, and the device learns who may reach the brain.
    /// </summary>
    public async Task<GenericResponse<SyncFinalizationResponse>> FinalizeSyncAsync(Guid userId, Guid syncId, bool doesClientNeedNewSyncPoint)
    {
        if (!TryGetJob(userId, syncId, out var job) || !job.IsServerMergeSuccessful)
            return Response<GenericResponse<SyncFinalizationResponse>>.CreateError("Sync job not found");

        var accessors = new Dictionary<Guid, AccessType>();
        bool didServerWriteNewSyncPoint;
        await _brainLock.WaitAsync();
        try
        {
            if (!job.AccessContext.IsUserMetaBrain)
            {
                await using var conn = _serverDataConnectionManager.GetConnection();
                if (job.JobType == SyncJobType.ClientUpload)
                {
                    await conn.InsertAsync(new ServerBrain { Id = job.BrainId, BrainState = BrainState.Available, BrainStateContext = "" });
                    await conn.InsertAsync(new ServerBrainAccessEntry(job.BrainId, userId, AccessType.Admin));
                    await conn.SaveChangesAsync();
                }
                foreach (var entry in await conn.GetBrainAccessEntriesForBrainAsync(job.BrainId))
                    accessors[entry.AccessorId] = accessors.TryGetValue(entry.AccessorId, out var accessType)
                        ? AccessTypeHelper.GetBestAccessType(accessType, entry.AccessType)
                        : entry.AccessType;
            }

            bool needsNewSyncPoint;
            await using (var brainConn = _brainDataConnectionManager.GetConnection(job.AccessContext))
                needsNewSyncPoint = doesClientNeedNewSyncPoint || job.EntityQuery.CommonSyncPointId == null
                                    || await brainConn.NeedsNewSyncPointFromSyncPointIdAsync(job.EntityQuery.CommonSyncPointId.Value);
            if (needsNewSyncPoint)
                await _syncLogic.WriteNewSyncPointAsync(job);
            else
                await _syncLogic.MoveSyncPointForwardAsync(job);
            didServerWriteNewSyncPoint = needsNewSyncPoint;
        }
        finally
        {
            _brainLock.Release();
        }

        _jobs.TryRemove(syncId, out _);
        await _syncLogic.CleanUpWorkingDirectoryAsync(job);
        await _dataExchangeLogger.LogAsync(LogLevel.Info, job, "Finalized");
        return GenericResponse<SyncFinalizationResponse>.CreateSuccess(new SyncFinalizationResponse
        {
            DidServerWriteNewSyncPoint = didServerWriteNewSyncPoint,
            Accessors = accessors
        });
    }

    /// <summary>The device gave up on the sync: what it reports is logged and the job dropped.</summary>
    public async Task<BasicResponse> SubmitSyncErrorReportAsync(Guid userId, Guid syncId, string exception)
    {
        logger.Warn(LogMessage.Create($"Client sync error report for sync {syncId}: {exception}"));
        if (!TryGetJob(userId, syncId, out var job))
            return Response<BasicResponse>.CreateError("Sync job not found");
        _jobs.TryRemove(syncId, out _);
        await _syncLogic.CleanUpWorkingDirectoryAsync(job);
        return BasicResponse.CreateSuccess();
    }

    private bool TryGetJob(Guid userId, Guid syncId, out CloudSyncJob job) =>
        _jobs.TryGetValue(syncId, out job!) && job.UserId == userId;

    private BasicResponse Fail(CloudSyncJob job, string message)
    {
        job.SyncHasFailed = true;
        _dataExchangeLogger.Log(LogLevel.Error, job, message);
        return Response<BasicResponse>.CreateError("Sync failed in the cloud");
    }

    /// <summary>The device polls the job's status; a failure shows there as SyncHasFailed.</summary>
    private void RunInBackground(CloudSyncJob job, Func<Task> work)
    {
        _ = Task.Run(async () =>
        {
            await _brainLock.WaitAsync();
            try
            {
                await work();
            }
            catch (Exception e)
            {
                Fail(job, $"Exception processing the sync: {e}");
            }
            finally
            {
                _brainLock.Release();
            }
        });
    }

    /// <summary>A new brain: its cloud copy is made from the whole upload.</summary>
    private async Task TakeInUploadAsync(CloudSyncJob job)
    {
        // What an earlier upload of this brain left before it failed goes first.
        _blobStore.DeleteAllBrainFiles(job.AccessContext);
        await _brainDataConnectionManager.InitializeNewBrainAsync(job.AccessContext);
        await _syncLogic.ProcessIncomingAsync(job, hasLocalData: false, localDeltaNeedsToBeUnpacked: false, null);
        job.IsServerMergeSuccessful = true;
    }

    /// <summary>
    /// Merges the device's changes into the cloud copy and builds what the device gets back. The
    /// cloud copy's own changes in the sync window that the device changed (or deleted) too go
    /// through SyncMerger with the device's, so where both changed an entity the later change wins,
    /// a deletion stays unless the entity changed after it, and a file stays unless the device's
    /// row of it wins; only the winners are written to the cloud copy. remote.brz then holds the
    /// window's changes of the cloud copy after the merge: the other devices' changes and the
    /// merge's winners.
    /// </summary>
    private async Task MergeAsync(CloudSyncJob job)
    {
        if (job.AccessContext.CanWrite)
        {
            await _jsonExporter.ExportAsync(ExportRequest.ForSync(job, job.AttachmentsToRevert), job.IsLightSync, job.ClientVersion, (_, _) => { });
            await KeepOnlyEntitiesTheDeviceChangedAsync(job);
            await _syncLogic.ProcessIncomingAsync(job, hasLocalData: true, localDeltaNeedsToBeUnpacked: false, null);
            await _syncDataStore.CleanUpDataAsync(job.Id, SyncDataType.Local);
        }
        else
        {
            await _dataExchangeLogger.LogAsync(LogLevel.Info, job, $"{job.AccessContext.AccessType} access: the device's changes are not taken in");
        }
        await ExportAsync(job);
    }

    private async Task ExportAsync(CloudSyncJob job)
    {
        var result = await _jsonExporter.ExportAsync(ExportRequest.ForSync(job, job.AttachmentsToRevert), job.IsLightSync, job.ClientVersion, (_, _) => { });
        job.DeltaCompressedLength = result.CompressedLength;
        job.DeltaUncompressedLength = result.UncompressedLength;
        job.IsServerMergeSuccessful = true;
        job.IsDeltaReady = true;
    }

    /// <summary>
    /// Leaves in the export of the cloud copy's own changes (the Local area) only the entities
    /// whose ids the device's archive holds as well, the ones SyncMerger has to decide between: a
    /// tombstone keeps the id of the entity it deletes, so a deletion on one side meets a change of
    /// that entity on the other.
    /// </summary>
    private async Task KeepOnlyEntitiesTheDeviceChangedAsync(CloudSyncJob job)
    {
        var kept = new Dictionary<string, List<JObject>>();
        await using (var archiveStream = await _syncDataStore.GetStreamAsync(job.Id, SyncDataType.Root, ClientArchive, FileAccess.Read, 0, 0))
        using (var archive = new ZipFile(archiveStream))
        {
            var deviceIds = new HashSet<string>();
            foreach (var entry in EntityFiles.Select(archive.GetEntry).Where(entry => entry != null))
                using (var reader = new StreamReader(archive.GetInputStream(entry), DataExchangeConstants.ENCODING))
                    await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<JObject>(reader))
                        deviceIds.Add((string)entity["Id"]!);
            foreach (var file in EntityFiles)
            {
                if (!_syncDataStore.Exists(job.Id, SyncDataType.Local, file))
                    continue;
                using (var reader = await _syncDataStore.GetReaderAsync(job.Id, SyncDataType.Local, file))
                    await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<JObject>(reader))
                        if (deviceIds.Contains((string)entity["Id"]!))
                            (kept.TryGetValue(file, out var list) ? list : kept[file] = []).Add(entity);
            }
        }

        await _syncDataStore.CleanUpDataAsync(job.Id, SyncDataType.Local);
        foreach (var (file, entities) in kept)
        {
            await using var writer = await _syncDataStore.GetWriterAsync(job.Id, SyncDataType.Local, file);
            await JsonFileEntityStore.WriteEntitiesAsync(entities, writer);
        }
    }
}
