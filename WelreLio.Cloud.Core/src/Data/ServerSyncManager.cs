using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using LogLevel = WelreLio.Core.Model.LogLevel;

namespace WelreLio.Cloud.Core.Data
{
	public class ServerSyncManager
	{
		private const string GENERIC_SYNC_FAILED_MESSAGE = "Sync failed in the cloud";
		private const string SYNC_NOT_FOUND_MESSAGE = "Sync job not found";
		private const int MIN_SYNC_FRAMEWORK_VERSION = 12;

		private static readonly ILogger logger = LogManager.GetLogger(typeof(ServerSyncManager).FullName);

		private readonly IDataExchangeLogger dataExchangeLogger;
		private readonly bool isSyncDisabled;
		private readonly ISyncWorkerQueue syncWorkerQueue;
		private readonly IBrainDataConnectionManager brainDataConnectionManager;
		private readonly ServerLogic serverLogic;
		private readonly SyncLogic syncLogic;
		private readonly IUserManager userManager;
		private readonly IServerDataConnectionManager serverDataConnectionManager;
		private readonly ISyncDataStore syncDataStore;

		public ServerSyncManager(ISyncDataStore syncDataStore, ISyncWorkerQueue syncWorkerQueue, IBrainDataConnectionManager brainDataConnectionManager, ServerLogic serverLogic, IUserManager userManager, SyncLogic syncLogic, IServerDataConnectionManager serverDataConnectionManager, IDataExchangeLoggerProvider dataExchangeLoggerProvider)
		{
			this.syncDataStore = syncDataStore;
			this.syncWorkerQueue = syncWorkerQueue;
			this.brainDataConnectionManager = brainDataConnectionManager;
			this.serverLogic = serverLogic;
			this.syncLogic = syncLogic;
			this.userManager = userManager;
			this.serverDataConnectionManager = serverDataConnectionManager;
			this.dataExchangeLogger = dataExchangeLoggerProvider.GetLogger(typeof(ServerSyncManager).FullName);

			this.isSyncDisabled = System.Environment.GetEnvironmentVariable("IS_BRAIN_SYNC_DISABLED") == "TRUE";
		}

		private CoreBrainAccessEntry GetBrainAccessEntry(List<ServerBrainAccessEntry> accessEntries, Guid userId)
		{
			CommonUser user = userManager.GetUserById(userId);
			List<Guid> groupIds = userManager.GetGroupIdsByUserId(userId);
			return ServerBrainAccessEntry.GetBest(accessEntries, user, groupIds);
		}

		/// <summary>
		/// This is an interesting method that is used by the send sync - on the cloud. It doesn't really answer that question though. It answers whether
		/// or not we should let the the user sync welrelio or whether is should return a message back saying you can't sync without doing X first, or
		/// it's not allowed from this client, things like that. The real question is can the client open welrelio and send data on this doomed brain.
		///
		/// So that means these are the scenarios:
		/// 1. welrelio doesn't exist yet on the cloud - so we allow the sync to proceed and create that brain.
		/// 2. welrelio exists and the data users have gets passed in as paremeters which may or may not include locally themselves and if welrelio
		///    is in a free account state or not
		/// 3. out of the above data we decide if this particular client will be eligible to sync this brain and return that fact as well as why
		///
		/// </summary>
		public async Task<SyncEligibilityResponse> GetSyncEligibilityAsync(Guid brainId, DateTime clientTime, Guid userId, OsType osType, Version appVersion, int syncFrameworkVersion)
		{
			if (isSyncDisabled)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.DisabledTemporarily);
			}

			await using (var dataConnection = serverDataConnectionManager.GetConnection())
			{
				if (await dataConnection.IsRestrictedAsync(brainId))
				{
					return SyncEligibilityResponse.CreateIneligible(SyncFailReason.Restricted);
				}
			}

			// The minimum we can support is framework 12
			if (syncFrameworkVersion < MIN_SYNC_FRAMEWORK_VERSION)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.TooOldForEverything);
			}

			if ((osType == OsType.Android_Phone || osType == OsType.Android_Tablet) &&
				appVersion.Major == 11 && appVersion.Minor == 0 && appVersion.Build >= 56 && appVersion.Build <= 58)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.TooOldForEverything);
			}

			// Min Android version of 14.9.36
			if (appVersion.Major == 14 && appVersion.Minor == 9 && appVersion.Build < 36)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.TooOldForAndroid);
			}

			if (appVersion.Major == 15 && appVersion.Minor == 0 && appVersion.Build >= 556 && appVersion.Build <= 558)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.TooOldForEverything);
			}

			var lateness = DateTime.UtcNow.Subtract(clientTime);
			if (Math.Abs(lateness.TotalMilliseconds) >= SyncMerger.SYNC_TIME_TOLERANCE.TotalMilliseconds)
			{
				return SyncEligibilityResponse.CreateIneligible(SyncFailReason.ClockMisTimed);
			}

			if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
			{
				return SyncEligibilityResponse.CreateEligible();
			}

			ServerBrain brain;
			await using (var dataConnection = serverDataConnectionManager.GetConnection())
			{
				brain = await dataConnection.GetAsync<ServerBrain>(brainId);
			}

			if (brain != null)
			{
				List<ServerBrainAccessEntry> brainAccessEntries;

				await using (var dataConnection = serverDataConnectionManager.GetConnection())
				{
					brainAccessEntries = await dataConnection.GetBrainAccessEntriesForBrainAsync(brainId);
				}

				if (brainAccessEntries.Count > 0)
				{
					var accessEntry = GetBrainAccessEntry(brainAccessEntries, userId);
					if (accessEntry == null)
					{
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.NoAccess);
					}

					if (accessEntry.AccessType == AccessType.Owner || accessEntry.AccessType == AccessType.Collaborator)
					{
						if (brainAccessEntries.Count(e => e.AccessType == AccessType.Owner || e.AccessType == AccessType.Collaborator) > 1)
						{
							var user = await userManager.GetUserByIdAsync(userId);
							if (user.AccountType != AccountType.Free && user.AccountType != AccountType.Trial)
							{
								return SyncEligibilityResponse.CreateIneligible(SyncFailReason.NotProAccount);
							}
						}
					}
				}
			}

			if (brain != null && brain.BrainState != BrainState.LiveInCloud)
			{
				switch (brain.BrainState)
				{
					case BrainState.Deleting:
						Task.Run(async () =>
						{
							try
							{
								await this.serverLogic.DeleteBrainAsync(brainId);
							}
							catch (Exception err)
							{
								logger.Error(LogMessage.Create($"Exception caught trying to delete Brain {brainId}: {err}"));
							}
						}).EnableExceptionLogging();
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.ExistsButIsBeingDeleted);

					case BrainState.Locked:
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.Suspended);

					case BrainState.SummoningLocally:
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.LocalProcessAlreadyInflight);

					case BrainState.BanishingLocally:
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.BeingBanishedLocally);

					default:
						return SyncEligibilityResponse.CreateIneligible(SyncFailReason.Unknown);
				}
			}

			return SyncEligibilityResponse.CreateEligible();
		}

		/// <summary>
		/// Called once to create the new sync, which when returns will be compared to
		/// the sync Id the client has. Syncs cannot be submitted on more than one computer
		/// at a time. The Sync Id is the same across all computers but the cloud doesn't know which they are,
		/// it only knows by user and brain.
		/// </summary>
		public async Task<GenericResponse<AccessType>> InitializeSyncAsync(Guid syncId , Guid brainId, Guid userId, Guid clientMachineId, EntityQuery entityQuery, bool isRemoteOnly, List<Guid> attachmentsToRevert, bool isLightSync, Version clientVersion)
		{
			try
			{
				ServerSyncJob progress;
				await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
				{
					progress = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
				}

				if (progress != null)
				{
					await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId, BrainId = brainId }, "Sync already initialized");
					return Response<GenericResponse<AccessType>>.CreateError("Sync already initialized");
				}

				progress = new ServerSyncJob
				{
					BrainId = brainId,
					Id = syncId,

					UserId = userId,
					ClientMachineId = clientMachineId,

					CommonSyncPointId = entityQuery.CommonSyncPointId,
					AdditionalCommonSyncPointIds = entityQuery.AdditionalCommonSyncPointIds,

					WindowOpenDateTime = entityQuery.WindowOpenDateTime,
					WindowCloseDateTime = entityQuery.WindowCloseDateTime,

					NewSyncPointDateTime = entityQuery.NewSyncPointDateTime,
					LocalSyncInitializationTime = DateTime.UtcNow,
					IsLightSync = isLightSync,
					// priority and delta status is assigned later
					JobStatus = SyncJobStatus.Active_Submitted,

					ClientVersion = clientVersion
				};

				if (entityQuery.AllCommonSyncPointIds.Any())
				{
					progress.JobType = SyncJobType.SelectiveUpload;
				}
				else if (isRemoteOnly)
				{
					progress.JobType = SyncJobType.Download;
				}
				else
				{
					progress.JobType = SyncJobType.Both;
				}

				if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
				{
					progress.AccessType = AccessType.Owner;
				}
				else
				{
					await using (var dataConnection = serverDataConnectionManager.GetConnection("InitializeSyncAsync"))
					{
						ServerBrain brain = await dataConnection.GetAsync<ServerBrain>(brainId);
						if (brain != null)
						{
							progress.AccessType = await serverLogic.GetUserAccessTypeForBrainAsync(userId, brainId);
							if (!isRemoteOnly)
							{
								if (progress.AccessType == AccessType.Adder)
								{
									progress.JobType = SyncJobType.Download;
								}

								progress.AttachmentsToRevert = attachmentsToRevert;
							}
						}
						else if (progress.JobType == SyncJobType.Both)
						{
							progress.AccessType = AccessType.Owner;
						}
						else
						{
							throw new Exception($"Brain {brainId} not found for user {userId} job type {progress.JobType}. This is not a meta brain nor an upload.");
						}
					}
				}

				await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
				{
					await syncDataConnection.InsertAsync(progress);
				}

				await dataExchangeLogger.LogAsync(LogLevel.Info, progress, "Initializing");

				if (progress.JobType == SyncJobType.Download || progress.JobType == SyncJobType.SelectiveUpload)
				{
					await SetJobStatusAsync(progress, SyncJobStatus.Active_Egress_EgressTaskEnqueued);
					await syncWorkerQueue.EnqueueEgressTaskAsync(progress.Id);
				}
				else
				{
					await SetJobStatusAsync(progress, SyncJobStatus.Active_Ingress_AwaitingClientDelta);
				}

				return GenericResponse<AccessType>.CreateSuccess(progress.AccessType);
			}
			catch (Exception ex)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId, BrainId = brainId }, $"Exception caught in InitializeSync: {ex}");
			}

			return Response<GenericResponse<AccessType>>.CreateError();
		}

		private async Task SetJobStatusAsync(ServerSyncJob sync, SyncJobStatus jobStatus)
		{
			using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				await syncDataConnection.SetJobStatusAsync(sync.Id, jobStatus);
			}

			await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"STATUS » [{(int)jobStatus}] {jobStatus}");
		}

		/// <summary>
		/// Saves a serialized chunk of the client delta file to save the server from having to upload a huge file all at once. Chunks are
		/// sent up consecutively and the length and chunk index guarantees the pieces are in the right places in the file.
		/// </summary>
		public async Task<BasicResponse> SaveClientSyncChunkAsync(Stream stream, Guid syncId, int chunkIndex, long totalBytesSent)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				return Response<BasicResponse>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (totalBytesSent > sync.ClientDeltaLength)
			{
				await this.UpdateJobStatusAsync(sync, LogLevel.Error, $"Total bytes sent {totalBytesSent:#,0} is greater than the expected {sync.ClientDeltaLength:#,0}", SyncJobStatus.Failed_Transfer_ExtraDataReceived);
				return Response<BasicResponse>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			if (!sync.IsActive)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Ignoring client delta chunk because job is not active. Job status: {sync.JobStatus}");
				return Response<BasicResponse>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, "Saving delta chunk from client.");

			await this.syncDataStore.WriteChunkAsync(syncId, SyncDataType.Job, "remote.brz", stream, chunkIndex);

			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				await syncDataConnection.SetTotalBytesReceivedAsync(sync.Id, totalBytesSent);
			}

			return BasicResponse.CreateSuccess();
		}

		public async Task<BasicResponse> InitializeClientSyncDeltaAsync(Guid syncId, long deltaLength)
		{
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				await syncDataConnection.SetClientDeltaLengthAsync(syncId, deltaLength);
			}

			return BasicResponse.CreateSuccess();
		}

		/// <summary>
		/// Validates the complete upload by testing the SHA hashes against the entire file. This is the final step in this process, before
		/// triggering the merge on the server.
		/// </summary>
		public async Task<BasicResponse> FinalizeClientSyncBlobAsync(Guid syncId, int chunkCount, string expectedMd5String)
		{
			bool isReadyForMerge;
			ServerSyncJob sync;

			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
				var blobLength = await this.syncDataStore.FinalizeBlobAsync(syncId, SyncDataType.Job, "remote.brz", chunkCount);
				if (blobLength != sync.ClientDeltaLength)
				{
					await this.UpdateJobStatusAsync(sync, LogLevel.Error, $"Final length of {blobLength:#,0} is not equal to expected {sync.ClientDeltaLength:#,0}", SyncJobStatus.Failed_Transfer_IncorrectFinalClientSize);

					return Response<BasicResponse>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
				}

				isReadyForMerge = (sync.JobType == SyncJobType.Both) && (sync.MergeHasStarted != true);
				if (isReadyForMerge)
				{
					await syncDataConnection.SetMergeHasStartedAsync(sync.Id);
				}
			}

			if (isReadyForMerge)
			{
				await SetJobStatusAsync(sync, SyncJobStatus.Active_Ingress_IngressTaskEnqueued);
				await this.syncWorkerQueue.EnqueueIngressTaskAsync(syncId);
			}

			return BasicResponse.CreateSuccess();
		}

		public async Task<BasicResponse> SubmitSyncErrorReportAsync(Guid syncId, string exception, Guid userId)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Client Sync Error Report: " + exception);
				return Response<BasicResponse>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (sync.UserId != userId)
			{
				return Response<BasicResponse>.CreateUnauthorizedError();
			}

			await this.UpdateJobStatusAsync(sync, LogLevel.Warn, "Client Sync Error Report: " + exception, SyncJobStatus.Cancelled_Client_ErrorReport);
			return BasicResponse.CreateSuccess();
		}

		/// <summary>
		/// Returns a representation of the status of the sync that a client can determine the next steps. Here's a sample interaction:
		///
		/// * Request sync, get Id, server verified eligibility.
		/// * We now expect a profile as well as welrelio but I don't know we if really can guarantee that timing. But I eventually
		///   decide that we do need both.
		/// * Then these chunks, quantity determined by BUCKET_SPLIT `syncData.Metadata.BucketOutputs[x].Count`
		///   * restricted
		///   * sent (core -> server)
		/// * Create a Guid sync identifier and omit it with each subsequent call for status. Each call for status will automatically restart the server
		///   if it has timed out, so there's no need to worry about the server not being there for a long time.
		///   * Get progress, which yield progress object
		///   * Look at progress, if zero then we don't know anything yet, just keep calling but put a 10 second pause between calls, surpress logging of
		///     progress missing since we know nothing yet (error? creating progress?). Eventually will either error back to us or send us restricted bucket
		///     and metadata.
		///   * If progress.RestrictedBuckets[x] == syncData.Metadata.BucketOutputs[x] then we know we're done with restricted.
		///   * If progress.ShareableBuckets[x] == normal flow awaiting more data, don't send yet, put 10 second pause between progress checks
		///   * If progress.IsFinishing == false, continue sharable bucket sends (cached in DataExchangeIO). See that we're all done, can send complete
		///     status call.
		///   * If progress.IsMerging == false, continue waiting, use a loop to check status.
		///   * When progress.IsFinished == true:
		///     * Check error message. If null, then all is well. If not null, and error this syncId can no longer be used. Can move forward to sync a new
		///       one if user chooses.
		///   * If progress.IsFinished == false, continue waiting, use a loop to check status.
		///   * If we get back a response that rawStatus is STATUS_FINISHING then the client can start retrieving chunks of the send from the server at their
		///     leisure. Send the request to the server to start preparing the file in advance before the first chunk is retrieved. The preparation process
		///     can take awhile so this is a trigger to start it early as possible.
		///   * Perform as many chunk requests as needed and write the file into a standard location, say downloads is good. We need to check this so we
		///     don't repeat the requests the next time we ask about the sync status and it says it's still in the finishing stage.
		///   * When the chunks are all downloaded then we configure the UI for ready to process them which -should- be all done by this one completed chunk
		///     in the chunks.size
		///   * When we then move to Mapped and Merged, we can remove any local chunks stored and all other files for that syncId ever created on any computer.
		///   * Perform the necessary commands to actually effect the changes along with the progress call showing the bucket is completed for that section
		///   * When the all the buckets are done, confirm the process request, which will blow away the sync Guid. The process Guid will, however, remain
		///     intact until the end of time or until a new sync is initialized across all the computers for that user brain.
		///   * We need to get the syncPoint from the result...we only get sendSyncPoint in the syncResult.
		/// </summary>
		public async Task<SyncStatusResponse> GetStatusAsync(Guid syncId, Guid userId)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				return Response<SyncStatusResponse>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (sync.UserId != userId)
			{
				return Response<SyncStatusResponse>.CreateUnauthorizedError();
			}

			if (sync.IsActive)
			{
				return SyncStatusResponse.CreateSuccess(false, sync.IsServerDeltaReady ?? false, sync.ServerDeltaCompressedLength ?? 0, sync.ServerDeltaUncompressedLength ?? 0, sync.IsReadyToFinalize);
			}
			else if (sync.IsFailed)
			{
				return SyncStatusResponse.CreateSuccess(true, sync.IsServerDeltaReady ?? false, sync.ServerDeltaCompressedLength ?? 0, sync.ServerDeltaUncompressedLength ?? 0, sync.IsReadyToFinalize);
			}

			await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Not returning sync status to client because of unexpected job status. Job status: {sync.JobStatus}");
			return Response<SyncStatusResponse>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
		}

		public async Task<GenericResponse<byte[]>> GetSyncDeltaChunkAsync(Guid syncId, long startOffset, int chunkSize)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				return Response<GenericResponse<byte[]>>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (sync.TotalBytesSent != startOffset)
			{
				// This just means the client is asking again. This happens when the client has a network issue and requests the
				// same chunk twice. We're handling the client's network issues now, so it's not an issue anymore, so no need for
				// error level logging.
				await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"StartOffset of {startOffset:#,0} does not match TotalBytesSent of {sync.TotalBytesSent:#,0}");
				await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
				{
					await syncDataConnection.SetTotalBytesSentAsync(sync.Id, startOffset);
				}
			}

			if (!sync.IsActive)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Not responding with delta chunk because job is not active. Job status: {sync.JobStatus}");
				return Response<GenericResponse<byte[]>>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			if (chunkSize > 20971520)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Chunk size of {chunkSize} is too large");
				return Response<GenericResponse<byte[]>>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			if (sync.JobType == SyncJobType.Both && sync.MergeHasStarted != true)
			{
				await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
				{
					await syncDataConnection.SetMergeHasStartedAsync(sync.Id);
				}
				await SetJobStatusAsync(sync, SyncJobStatus.Active_Ingress_IngressTaskEnqueued);
				await this.syncWorkerQueue.EnqueueIngressTaskAsync(sync.Id);
			}

			if (!syncDataStore.Exists(syncId, SyncDataType.Delta, "local.brz"))
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, "Delta not found");
				return Response<GenericResponse<byte[]>>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			var deltaLength = await this.syncDataStore.GetLengthAsync(syncId, SyncDataType.Delta, "local.brz");
			var length = (int)Math.Min(deltaLength - startOffset, chunkSize);

			await using var deltaFileStream = await this.syncDataStore.GetStreamAsync(syncId, SyncDataType.Delta, "local.brz", FileAccess.Read, startOffset, length);

			var data = new byte[length];
			await deltaFileStream.ReadAsync(data, 0, length);


			if (deltaLength <= chunkSize)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Sending only delta chunk to client. Total stream length is {deltaLength:#,0} bytes.");
			}
			else if (startOffset == 0)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Sending first delta chunk to client. Total stream length is {deltaLength:#,0} bytes.");
			}
			else if (length < chunkSize)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Sending final delta chunk to client.");
			}

			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				await syncDataConnection.SetTotalBytesSentAsync(sync.Id, startOffset + length);
			}

			return GenericResponse<byte[]>.CreateSuccess(data);
		}

		public async Task<BasicResponse> CommitSyncPointsAsync(Guid syncId, Guid userId)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				return Response<BasicResponse>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (sync.UserId != userId)
			{
				return Response<BasicResponse>.CreateUnauthorizedError();
			}

			if (!sync.IsActive)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Not committing sync points because job is not active. Job status: {sync.JobStatus}");
				return Response<BasicResponse>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			if (sync.JobStatus > SyncJobStatus.Active_Finalize_SyncPointsCommitted)
			{
				return BasicResponse.CreateSuccess();
			}

			if (sync.JobStatus == SyncJobStatus.Active_Finalize_CommittingSyncPoints)
			{
				while (true)
				{
					await Task.Delay(2000);

					await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
					{
						sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
					}

					if (sync == null || !sync.IsActive)
					{
						return Response<BasicResponse>.CreateError();
					}

					if (sync.JobStatus > SyncJobStatus.Active_Finalize_SyncPointsCommitted)
					{
						return BasicResponse.CreateSuccess();
					}
				}
			}

			await this.UpdateJobStatusAsync(sync, LogLevel.Info, "Starting CommitSyncPoints", SyncJobStatus.Active_Finalize_CommittingSyncPoints);

			try
			{
				if (sync.JobType == SyncJobType.Both || sync.JobType == SyncJobType.SelectiveUpload)
				{
					// we can get runtime errors if one user had access to welrelio and now does not so let's ignore that
					if (sync.AccessType != AccessType.Adder)
					{
						await syncDataStore.CopyFileAsync(sync.Id, SyncDataType.Job, SyncDataType.Working, "syncpoints.json");
						await syncLogic.CommitSyncPointsAsync(sync);
					}
				}

				await this.UpdateJobStatusAsync(sync, LogLevel.Info, "Finished CommitSyncPoints", SyncJobStatus.Active_Finalize_SyncPointsCommitted);

				return BasicResponse.CreateSuccess();
			}
			catch (Exception ex)
			{
				await this.UpdateJobStatusAsync(sync, LogLevel.Error, $"Exception caught in CommitSyncPoints: {ex}", SyncJobStatus.Failed_SyncPoints_Exception);
				return Response<BasicResponse>.CreateError();
			}
			finally
			{
				if (!DataExchangeConstants.KEEP_MERGE_FILES)
				{
					await this.syncDataStore.DeleteAsync(sync.Id);
				}
			}
		}

		/// <summary>
		/// This is done after the download of the data has been completed by the client. It does not delete the upload, which is
		/// done by the <see cref="SyncProjectSource.Finish"/> method. That assumes error is null, but otherwise times out.
		/// This is more for making sure all was sent and correct than the <see cref="SyncProjectSource.Prepare"/> method that starts it and
		/// sends all the chunks. The chunks are within restricted because they're staged there. We may not have all the restricted
		/// stuff map all to real data that we can use such as userStationId etc but when we consider the boot order of welrelio we'll
		/// never get to that point on either side because we've deleted all the data at that point.
		/// </summary>
		public async Task<GenericResponse<SyncFinalizationResponse>> FinalizeSyncAsync(Guid syncId, Guid userId, bool doesClientNeedNewSyncPoint)
		{
			ServerSyncJob sync;
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				sync = await syncDataConnection.GetAsync<ServerSyncJob>(syncId);
			}

			if (sync == null)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Error, new ServerSyncJob { Id = syncId }, "Sync object not found.");
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateError(SYNC_NOT_FOUND_MESSAGE);
			}

			if (sync.UserId != userId)
			{
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateUnauthorizedError();
			}

			if (!sync.IsActive)
			{
				await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Not finalizing sync because job is not active. Job status: {sync.JobStatus}");
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			if (!sync.IsReadyToFinalize)
			{
				await this.UpdateJobStatusAsync(sync, LogLevel.Error, "Request to finalize is invalid. Not ready to finalize.", SyncJobStatus.Failed_Finalize_NotReady);
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateError(GENERIC_SYNC_FAILED_MESSAGE);
			}

			await SetJobStatusAsync(sync, SyncJobStatus.Active_Finalize_Finalizing);

			bool didServerWriteNewSyncPoint = false;
			Dictionary<Guid, AccessType> accessors = new Dictionary<Guid, AccessType>();

			await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "Acknowledging");
			try
			{
				var accessContext = sync.AccessContext;
				if (!accessContext.IsUserMetaBrain)
				{
					// Either welrelio is being added or it's moving from an anonymous state to a full user state.
					if (sync.JobType != SyncJobType.SelectiveUpload && sync.JobType != SyncJobType.Download)
					{
						await using (var dataConnection = serverDataConnectionManager.GetConnection())
						{
							foreach (ServerBrainAccessEntry accessEntry in await dataConnection.GetBrainAccessEntriesForBrainAsync(sync.BrainId))
							{
								dataConnection.Delete(accessEntry);
							}

							await dataConnection.InsertAsync(new ServerBrainAccessEntry(sync.BrainId, sync.UserId, AccessType.Owner));

							await dataConnection.SaveChangesAsync();
						}

						accessors[sync.UserId] = AccessType.Owner;
					}

					await this.serverLogic.SetBrainStateAsync(sync.BrainId, BrainState.LiveInCloud);
				}

				bool shouldWriteNewSyncPoint;
				if (doesClientNeedNewSyncPoint || sync.JobType == SyncJobType.Both || sync.JobType == SyncJobType.Download)
				{
					shouldWriteNewSyncPoint = true;
				}
				else
				{
					await using (var dataConnection = brainDataConnectionManager.GetConnection(sync.AccessContext))
					{
						shouldWriteNewSyncPoint = await dataConnection.NeedsNewSyncPointFromSyncPointIdAsync(sync.CommonSyncPointId.Value);
					}
				}

				if (shouldWriteNewSyncPoint)
				{
					await syncLogic.WriteNewSyncPointAsync(sync);
					didServerWriteNewSyncPoint = true;
				}
				else
				{
					await syncLogic.MoveSyncPointForwardAsync(sync);
				}

				await syncLogic.CleanUpWorkingDirectoryAsync(sync);
			}
			catch (Exception ex)
			{
				await this.UpdateJobStatusAsync(sync, LogLevel.Error, $"Exception caught in FinalizeSync: {ex}", SyncJobStatus.Failed_Finalize_Exception);
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateError();
			}

			try
			{
				if (accessors.Count == 0)
				{
					await using (var dataConnection = serverDataConnectionManager.GetConnection())
					{
						var accessEntries = await dataConnection.GetBrainAccessEntriesForBrainAsync(sync.BrainId);
						foreach (ServerBrainAccessEntry accessEntry in accessEntries)
						{
							if (accessors.TryGetValue(accessEntry.AccessorId, out var accessType))
							{
								var newAccessType = AccessTypeHelper.GetBestAccessType(accessType, accessEntry.AccessType);
								accessors[accessEntry.AccessorId] = newAccessType;
							}
							else
							{
								accessors.Add(accessEntry.AccessorId, accessEntry.AccessType);
							}
						}
					}
				}

				await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
				{
					SyncJobStatus status = SyncJobStatus.Complete_StandardSuccess;
					await syncDataConnection.SetSuccessfulCompletionDateTimeAsync(sync.Id, DateTime.UtcNow, status);
					await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"STATUS » [{(int)status}] {status}");
				}

				return GenericResponse<SyncFinalizationResponse>.CreateSuccess(new SyncFinalizationResponse() { DidServerWriteNewSyncPoint = didServerWriteNewSyncPoint, Accessors = accessors });
			}
			catch (Exception ex)
			{
				await this.UpdateJobStatusAsync(sync, LogLevel.Error, $"Exception caught in FinalizeSync last steps: {ex}", SyncJobStatus.Failed_Finalize_Exception);
				return Response<GenericResponse<SyncFinalizationResponse>>.CreateError();
			}
		}

		private async Task UpdateJobStatusAsync(ServerSyncJob sync, LogLevel logLevel, string message, SyncJobStatus jobStatus)
		{
			await dataExchangeLogger.LogAsync(logLevel, sync, message);
			await using (var syncDataConnection = serverDataConnectionManager.GetSyncConnection())
			{
				await syncDataConnection.SetJobStatusAsync(sync.Id, jobStatus);
			}

			await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"STATUS » [{(int)jobStatus}] {jobStatus}");
		}
	}
}
