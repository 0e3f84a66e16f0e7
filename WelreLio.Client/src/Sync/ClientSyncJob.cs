using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using WelreLio.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Sys;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Newtonsoft.Json;

namespace WelreLio.Client.Sync
{
	// This is a more detailed job for the Sync application. This classes primary purpose is to track the status of Sync jobs in progress.
	
	public sealed class ClientSyncJob : ISyncJob, IDataExchangeLoggable
	{
		#region Properties
		// The key is simply a calculated Guid based on the combination of user and brain id
		public Guid JobKey { get; private set; }
		/// <summary>
		/// Unlike JobKey, which is derived from the user and brain, this is a fresh random id each
		/// time a job is inserted.
		/// </summary>
		public Guid Id { get; private set; }
		public Guid BrainId { get; private set; }
		public Guid UserId { get; private set; }
		public ClientSyncJobStatus Status { get; set; }
		public ClientSyncJobStatus PreviousStatus { get; set; }
		public SyncJobType PredictedSyncJobType { get; private set; }
		public SyncJobType JobType { get; private set; }  // We don't know this locally on the client, so it's filled in after a response from negotiation
		public bool IsAutoSync { get; private set; }
		// LightSync refers to Meta Sync and User Meta Sync. The primary goal is to not put any unnecessary notifications on the user.
		public bool IsLightSync { get; private set; }
		// This query is used to determine what to upload to the remote - it's filled in after negotiation
		public EntityQuery EntityQuery { get; private set; }

		public long BytesUploaded { get; private set; }
		public long RemoteDeltaCompressedLength { get; private set; }
		public long BytesDownloaded { get; private set; }

		// Updated after negotiation.
		public AccessContext AccessContext { get; private set; }
		/// <summary>
		/// Filled in from the negotiation response. It stays null until negotiation has run.
		/// </summary>
		public List<Guid> AttachmentsToRevert { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is running.
		/// </summary>
		public bool IsRunning { get; private set; }
		#endregion

		/// <summary>
		/// Copies every field from the stored form so the view matches the cache. This must be kept
		/// in step with MutableClientSyncJob whenever a property is added, or the new value is
		/// dropped when a job is loaded.
		/// </summary>
		public void Modify(ClientSyncJobDataStore.MutableClientSyncJob mutable)
		{
			JobKey = mutable.JobKey;
			Id = mutable.Id;
			BrainId = mutable.BrainId;
			UserId = mutable.UserId;
			Status = mutable.Status;
			PreviousStatus = mutable.PreviousStatus;
			PredictedSyncJobType = mutable.PredictedSyncJobType;
			JobType = mutable.JobType;
			IsAutoSync = mutable.IsAutoSync;
			IsLightSync = mutable.IsLightSync;
			EntityQuery = mutable.EntityQuery;
			BytesUploaded = mutable.BytesUploaded;
			RemoteDeltaCompressedLength = mutable.RemoteDeltaCompressedLength;
			BytesDownloaded = mutable.BytesDownloaded;
			AccessContext = mutable.AccessContext;
			AttachmentsToRevert = mutable.AttachmentsToRevert;
			IsRunning = mutable.IsRunning;
		}

		/// <summary>
		/// CommittingSyncPoints and Finalizing show the same text. Any status not listed, including
		/// values added later, falls back to the "Syncing" text.
		/// </summary>
		public static string GetUserNotificationMessage(ClientSyncJobStatus status)
		{
			switch (status)
			{
				case ClientSyncJobStatus.Failed:
					return Localization.GetText("Sync.Failed");
				case ClientSyncJobStatus.Finished:
					return Localization.GetText("Sync.Done");
				case ClientSyncJobStatus.Pending:
					return Localization.GetText("Sync.Syncing");
				case ClientSyncJobStatus.Negotiating:
					return Localization.GetText("Sync.Initializing");
				case ClientSyncJobStatus.CreatingLocalDelta:
					return Localization.GetText("Sync.PreparingLocalData");
				case ClientSyncJobStatus.UploadingLocalDelta:
					return Localization.GetText("Sync.Uploading");
				case ClientSyncJobStatus.WaitingForRemoteDelta:
					return Localization.GetText("Sync.PreparingRemoteData");
				case ClientSyncJobStatus.DownloadingRemoteDelta:
					return Localization.GetText("Sync.Downloading");
				case ClientSyncJobStatus.MergingLocally:
					return Localization.GetText("Sync.ProcessingDataLocally");
				case ClientSyncJobStatus.WaitingForRemoteMerge:
					return Localization.GetText("Sync.ProcessingDataRemotely");
				case ClientSyncJobStatus.CommittingSyncPoints:
					return Localization.GetText("Sync.Finalizing");
				case ClientSyncJobStatus.Finalizing:
					return Localization.GetText("Sync.Finalizing");

				default:
					return Localization.GetText("Sync.Syncing");
			}
		}
	}
}
