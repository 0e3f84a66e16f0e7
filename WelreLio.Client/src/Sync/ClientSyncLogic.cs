/*
 * Drives the client's side of one sync job against the server through the connector that the
 * client logic returns for the job's user. A typical order is: upload the local delta in numbered
 * chunks, poll until the server has a delta ready, download it at byte offsets, poll until the
 * server merge succeeds, commit sync points on server then client, and finalize. Each step returns
 * a response instead of throwing on server errors. Upload, download and both waits report success
 * when cancelled, so callers must check the token to tell a stop from completion.
 */
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.Client.Sync;

public sealed class ClientSyncLogic
{
  /// <summary>
  /// Upload and download chunk sizes differ, 2 MiB and 4 MiB, so chunk numbers and offsets in each
  /// direction follow their own size.
  /// </summary>
  private const int UPLOAD_CHUNK_SIZE = 2 * 1024 * 1024;
  private const int DOWNLOAD_CHUNK_SIZE = 4 * 1024 * 1024;
  private static readonly TimeSpan REMOTE_POLL_DELAY = TimeSpan.FromSeconds(1);
  private readonly IDataExchangeLogger dataExchangeLogger;
  private readonly IClientLogic clientLogic;
  private readonly SyncLogic syncLogic;
  private readonly ISyncDataStore syncDataStore;
  private readonly FileManager fileManager;
  private readonly IBrainDataConnectionManager brainDataConnectionManager;
  private readonly IClientDataConnectionManager clientDataConnectionManager;
  private readonly BrainAccessEntryCache brainAccessEntryCache;

  public ClientSyncLogic(
    IClientLogic clientLogic,
    SyncLogic syncLogic,
    ISyncDataStore syncDataStore,
    FileManager fileManager,
    IBrainDataConnectionManager brainDataConnectionManager,
    IClientDataConnectionManager clientDataConnectionManager,
    IDataExchangeLoggerProvider dataExchangeLoggerProvider,
    BrainAccessEntryCache brainAccessEntryCache)
  {
    this.clientLogic = clientLogic;
    this.syncLogic = syncLogic;
    this.syncDataStore = syncDataStore;
    this.fileManager = fileManager;
    this.brainDataConnectionManager = brainDataConnectionManager;
    this.clientDataConnectionManager = clientDataConnectionManager;
    this.brainAccessEntryCache = brainAccessEntryCache;
    dataExchangeLogger = dataExchangeLoggerProvider.GetLogger("WelreLio.Client.Sync.ClientSyncLogic");
  }

  /// <summary>
  /// Streams the local sync file to the server after announcing its full length, and resumes from
  /// byteOffset when it is above zero. Chunk numbers sent to the server start at 1. An empty file
  /// sends no chunks and finalizes with a count of 0.
  /// </summary>
  public async Task<BasicResponse> UploadDeltaFileToServerAsync(
    ClientSyncJob job,
    long byteOffset,
    Func<long, Task> progressDelegateAsync,
    CancellationTokenSource cts)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);
    long deltaLength = await syncDataStore.GetLengthAsync(job.Id, SyncDataType.Root, FileManager.LOCAL_SYNC_FILE);
    await serverLogicConnector.InitializeClientSyncDeltaAsync(job.Id, deltaLength);
    int chunkNumber = -1;
    long totalBytesTransferred = 0L;
    byte[] buffer = new byte[UPLOAD_CHUNK_SIZE];

    if (byteOffset > 0)
    {
      // Rebuilds the chunk counter for a resume: a byteOffset of 4 MiB is two whole 2 MiB chunks,
      // so chunkNumber becomes 1 and the next chunk goes out as number 3. An offset that is not a
      // multiple of the chunk size rounds down here, while the byte count keeps the exact offset.
      chunkNumber = (int)(byteOffset / UPLOAD_CHUNK_SIZE) - 1;
      totalBytesTransferred = byteOffset;
    }

    await using (Stream inputStream = await syncDataStore.GetStreamAsync(job.Id, SyncDataType.Root, FileManager.LOCAL_SYNC_FILE, FileAccess.Read, byteOffset, UPLOAD_CHUNK_SIZE))
    {
      while (totalBytesTransferred < deltaLength)
      {
        if (cts.IsCancellationRequested)
          return BasicResponse.CreateSuccess();
        chunkNumber++;
        int bytesRead = inputStream.Read(buffer, 0, UPLOAD_CHUNK_SIZE);
        // The last argument is the running byte total including this chunk, so the server sees how
        // far the upload has reached.
        BasicResponse writeResponse = await serverLogicConnector.WriteClientSyncDeltaChunkAsync(
          job.Id,
          buffer,
          chunkNumber + 1,
          bytesRead,
          totalBytesTransferred + bytesRead);
        if (!writeResponse.IsSuccess())
          return writeResponse;
        totalBytesTransferred += bytesRead;
        await progressDelegateAsync(totalBytesTransferred);
      }
    }

    string clientSignature = "";
    // chunkNumber + 1 equals the number of the last chunk sent, which is the total chunk count.
    BasicResponse finalizeResponse = await serverLogicConnector.FinalizeClientSyncDeltaAsync(job.Id, chunkNumber + 1, clientSignature);
    if (!finalizeResponse.IsSuccess())
      return finalizeResponse.ConvertTo<BasicResponse>();
    return BasicResponse.CreateSuccess();
  }

  /// <summary>
  /// Polls the server's sync status about once a second until a delta is ready, the sync failed,
  /// the status call fails, or the token is cancelled. On cancel it returns the length from the
  /// last poll, or the length of a freshly constructed status if no poll has run yet.
  /// </summary>
  public async Task<GenericResponse<long>> WaitForRemoteDeltaAsync(
    ClientSyncJob job,
    CancellationTokenSource cancellationTokenSource)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);
    SyncStatusResponse status = new();
    while (true)
    {
      if (cancellationTokenSource.IsCancellationRequested)
        return GenericResponse<long>.CreateSuccess(status.DeltaCompressedLength);
      status = await serverLogicConnector.GetCurrentSyncStatusAsync(job.Id);
      if (!status.IsSuccess())
        return status.ConvertTo<GenericResponse<long>>();
      if (status.SyncHasFailed)
        return Response<GenericResponse<long>>.CreateError("Sync failed in the cloud. Please use Menu > Brain > Perform Data Integrity Scan and try again.");
      if (status.IsDeltaReady)
        return GenericResponse<long>.CreateSuccess(status.DeltaCompressedLength);
      Thread.Sleep(REMOTE_POLL_DELAY);
    }
  }

  /// <summary>
  /// Pulls the server delta in chunks of up to 4 MiB, starting at offset so an interrupted download
  /// can resume. Each chunk is saved at the byte position it was requested from.
  /// </summary>
  public async Task<BasicResponse> DownloadDeltaFileFromServerAsync(
    ClientSyncJob job,
    long offset,
    Func<long, Task> progressDelegateAsync,
    CancellationTokenSource cts)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);

    long totalBytesTransferred = offset;
    while (totalBytesTransferred < job.RemoteDeltaCompressedLength)
    {
      if (cts.IsCancellationRequested)
        return BasicResponse.CreateSuccess();
      await using (BlobReadResponse getDeltaResp = await serverLogicConnector.GetServerSyncDeltaChunkAsync(
        job.Id,
        totalBytesTransferred,
        DOWNLOAD_CHUNK_SIZE))
      {
        if (!getDeltaResp.IsSuccess())
          return getDeltaResp.ConvertTo<BasicResponse>();
        if (!getDeltaResp.BlobExists)
          return Response<BasicResponse>.CreateError("Remote delta does not exist in the cloud");
        await fileManager.SaveRemoteWorkingSyncZipChunkAsync(job.Id, totalBytesTransferred, getDeltaResp.Stream);
        // The position advances by the bytes actually returned, so a short final chunk still lands
        // the total on the expected length.
        totalBytesTransferred += getDeltaResp.Stream.Length;
        await progressDelegateAsync(totalBytesTransferred);
      }
    }

    // Catches a total that overshot the expected length. A cancelled run has already returned
    // success before reaching this check.
    if (totalBytesTransferred != job.RemoteDeltaCompressedLength)
      return Response<BasicResponse>.CreateError(
        $"Final length of {totalBytesTransferred:#,0} is not equal to the expected length of {job.RemoteDeltaCompressedLength:#,0}");
    return BasicResponse.CreateSuccess();
  }

  /// <summary>
  /// Same polling pattern as WaitForRemoteDeltaAsync, but waits for the server to report a
  /// successful merge.
  /// </summary>
  public async Task<BasicResponse> WaitForRemoteAckAsync(
    ClientSyncJob job,
    CancellationTokenSource cancellationTokenSource)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);

    while (true)
    {
      if (cancellationTokenSource.IsCancellationRequested)
        return BasicResponse.CreateSuccess();
      SyncStatusResponse status = await serverLogicConnector.GetCurrentSyncStatusAsync(job.Id);
      if (!status.IsSuccess())
        return status.ConvertTo<BasicResponse>();
      if (status.SyncHasFailed)
        return Response<BasicResponse>.CreateError("Sync failed in the cloud. Please use Menu > Brain > Perform Data Integrity Scan and try again.");
      if (status.IsServerMergeSuccessful)
        return BasicResponse.CreateSuccess();
      Thread.Sleep(REMOTE_POLL_DELAY);
    }
  }

  /// <summary>
  /// The server commits first; the local sync points are committed only if the server succeeded, so
  /// a server failure leaves local state untouched.
  /// </summary>
  public async Task<BasicResponse> CommitSyncPointsAsync(ClientSyncJob job)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);
    BasicResponse syncCommitResponse = await serverLogicConnector.CommitSyncPointsAsync(job.Id);
    if (!syncCommitResponse.IsSuccess())
      return syncCommitResponse;
    await syncLogic.CommitSyncPointsAsync(job);
    return syncCommitResponse;
  }

  /// <summary>
  /// Decides whether a new sync point is needed, finalizes on the server, updates local sync
  /// points, and then, except for the user meta brain, marks the brain available and refreshes
  /// local records.
  /// </summary>
  public async Task<BasicResponse> FinalizeAsync(ClientSyncJob job)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);
    bool doesClientNeedNewSyncPoint;
    // Only a light job asks the local brain data, using the job's common sync point id; every
    // other job type always requests a new sync point.
    if (job.JobType == SyncJobType.Light)
    {
      await using BrainDataConnection brainDataConnection = brainDataConnectionManager.GetConnection(job.AccessContext);
      doesClientNeedNewSyncPoint =
        await brainDataConnection.NeedsNewSyncPointFromSyncPointIdAsync(job.EntityQuery.CommonSyncPointId!.Value);
    }
    else
    {
      doesClientNeedNewSyncPoint = true;
    }

    GenericResponse<SyncFinalizationResponse> syncFinalizationResponse =
      await serverLogicConnector.FinalizeSyncAsync(job.Id, doesClientNeedNewSyncPoint);
    if (!syncFinalizationResponse.IsSuccess())
      return syncFinalizationResponse.ConvertTo<BasicResponse>();
    // A new sync point is written if either side needs one; only when neither does is the existing
    // point moved forward.
    if (doesClientNeedNewSyncPoint || syncFinalizationResponse.Item.DidServerWriteNewSyncPoint)
      await syncLogic.WriteNewSyncPointAsync(job);
    else
      await syncLogic.MoveSyncPointForwardAsync(job);

    // The user meta brain skips the available state, the access list refresh and the attachment
    // cleanup below.
    if (job.AccessContext.IsUserMetaBrain)
      return BasicResponse.CreateSuccess();
    await clientLogic.SetBrainStateAsync(job.AccessContext, BrainState.Available);

    {
      // Access entries are replaced with the accessor list the server returned from finalization.
      await using ClientDataConnection connection = clientDataConnectionManager.GetConnection();
      await connection.ReplaceBrainAccessEntriesAsync(job.BrainId, syncFinalizationResponse.Item.Accessors);
      await connection.SaveChangesAsync();
    }
    {
      await using ClientDataConnection connection = clientDataConnectionManager.GetConnection();
      foreach (Guid attachmentId in job.AttachmentsToRevert)
      {
        Guid attachmentToRevertId = AttachmentToRevert.GetId(job.UserId, job.BrainId, attachmentId);
        connection.Delete<AttachmentToRevert>(attachmentToRevertId);
        // Saving after each delete means the deletions made before a failure are already kept.
        await connection.SaveChangesAsync();
      }
    }

    // Only full and delta jobs record the brain for auto sync; light jobs do not.
    if (job.JobType is SyncJobType.Full or SyncJobType.Delta)
    {
      await clientLogic.SaveAutoSyncBrainAsync(await clientLogic.GetAccessContextAsync(job.UserId, job.BrainId));
    }
    return BasicResponse.CreateSuccess();
  }

  public async Task SubmitSyncErrorReportAsync(ClientSyncJob job, string exceptionMessage)
  {
    ServerLogicConnectorBase serverLogicConnector = await clientLogic.GetServerLogicConnectorAsync(job.UserId);
    await serverLogicConnector.SubmitSyncErrorReportAsync(job.Id, exceptionMessage);
  }
}
