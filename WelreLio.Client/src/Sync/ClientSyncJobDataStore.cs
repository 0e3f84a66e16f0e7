/*
 * Keeps sync-job state as JSON strings in an in-memory dictionary mirrored to
 * PersistedClientSyncJob rows, keyed by a Guid derived from a brain's id and its user id.
 * InitializeAsync or DeleteAllAndReinsertAsync fills the cache from the database; until then reads
 * return no jobs and updating a persisted job throws, because UpdateAsync only works on keys
 * present in the cache. Every read deserializes a fresh ClientSyncJob, so each caller holds its
 * own snapshot, and the Update methods refresh the passed job from the newly written JSON. One
 * SemaphoreSlim serializes all cache access, and inserts and updates keep holding it across their
 * database write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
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
	public sealed class ClientSyncJobDataStore
	{
		private static readonly ILogger logger = LogManager.GetLogger(typeof(ClientSyncJobDataStore).FullName);

		private readonly IClientDataConnectionManager clientDataConnectionManager;
		/// <summary>
		/// Maps JobKey to the serialized MutableClientSyncJob; writes in this class change an entry
		/// only after the matching database call has returned without throwing.
		/// </summary>
		private readonly Dictionary<Guid, string> data = new Dictionary<Guid, string>();
		/// <summary>
		/// A SemaphoreSlim with a maximum count of 1 acts as an async lock, since a C# lock block
		/// cannot contain an await; it is not reentrant, so no method here may call another that
		/// also takes it while holding it.
		/// </summary>
		private readonly System.Threading.SemaphoreSlim _mutex = new System.Threading.SemaphoreSlim(1, 1);

		/// <summary>
		/// Settable JSON form of ClientSyncJob; the JsonProperty names fix the stored keys, so
		/// renaming a C# property leaves rows already in the database readable.
		/// </summary>
		public sealed class MutableClientSyncJob
		{
			[JsonProperty("JobKey")]
			public Guid JobKey { get; set; }

			[JsonProperty("Id")]
			public Guid Id { get; set; }

			[JsonProperty("BrainId")]
			public Guid BrainId { get; set; }

			[JsonProperty("UserId")]
			public Guid UserId { get; set; }

			[JsonProperty("Status")]
			public ClientSyncJobStatus Status { get; set; }

			[JsonProperty("PreviousStatus")]
			public ClientSyncJobStatus PreviousStatus { get; set; }

			[JsonProperty("PredictedSyncJobType")]
			public SyncJobType PredictedSyncJobType { get; set; }

			[JsonProperty("JobType")]
			public SyncJobType JobType { get; set; }

			[JsonProperty("IsAutoSync")]
			public bool IsAutoSync { get; set; }

			[JsonProperty("IsLightSync")]
			public bool IsLightSync { get; set; }

			[JsonProperty("EntityQuery")]
			public EntityQuery EntityQuery { get; set; }

			[JsonProperty("BytesUploaded")]
			public long BytesUploaded { get; set; }

			[JsonProperty("RemoteDeltaCompressedLength")]
			public long RemoteDeltaCompressedLength { get; set; }

			[JsonProperty("BytesDownloaded")]
			public long BytesDownloaded { get; set; }

			[JsonProperty("AccessContext")]
			public AccessContext AccessContext { get; set; }

			[JsonProperty("AttachmentsToRevert")]
			public List<Guid> AttachmentsToRevert { get; set; }

			[JsonProperty("IsRunning")]
			public bool IsRunning { get; set; }
		}

		public ClientSyncJobDataStore(IClientDataConnectionManager clientDataConnectionManager)
		{
			this.clientDataConnectionManager = clientDataConnectionManager;
		}

		#region Initialize
		public async Task InitializeAsync()
		{
			await ReloadCacheAsync();
		}

		/// <summary>
		/// Rows are read before the mutex is taken so the database query does not block other
		/// callers; the cache is then replaced wholesale under the lock, with a later row winning
		/// if two share an Id.
		/// </summary>
		private async Task ReloadCacheAsync()
		{
			var temp = new Dictionary<Guid, string>();

			await using (var conn = clientDataConnectionManager.GetConnection())
			{
				var persistedJobs = await conn.GetAllAsync<PersistedClientSyncJob>();
				foreach (var c in persistedJobs)
				{
					temp[c.Id] = c.Data;
				}
			}

			await _mutex.WaitAsync();
			try
			{
				data.Clear();
				foreach (var kvp in temp)
				{
					data[kvp.Key] = kvp.Value;
				}
			}
			finally
			{
				_mutex.Release();
			}
		}
		#endregion

		#region Get
		/// <summary>
		/// Each call builds new job objects from the JSON, so changing a returned job does not
		/// change the store; use the Update methods for that.
		/// </summary>
		public async Task<List<ClientSyncJob>> GetAllAsync()
		{
			await _mutex.WaitAsync();
			try
			{
				var list = new List<ClientSyncJob>();
				foreach (var item in data.Values)
				{
					var mutable = Newtonsoft.Json.JsonConvert.DeserializeObject<MutableClientSyncJob>(item);
					var job = new ClientSyncJob();
					job.Modify(mutable);
					list.Add(job);
				}
				return list;
			}
			finally
			{
				_mutex.Release();
			}
		}
		#endregion

		/// <summary>
		/// Removes ALL jobs from the database and replaces them with fresh Pending jobs.
		/// This ensures no jobs from another user/session can be accidentally modified or run.
		/// Use this at initialization to guarantee isolation between users and sessions.
		/// </summary>
		/// <returns>Task.</returns>
		public async Task DeleteAllAndReinsertAsync()
		{
			await _mutex.WaitAsync();
			try
			{
				// From this point until ReloadCacheAsync finishes, readers see no jobs and
				// UpdateAsync throws for every key.
				data.Clear();
			}
			finally
			{
				_mutex.Release();
			}

			await using (var conn = clientDataConnectionManager.GetConnection())
			{
				await conn.DeleteAllAndReinsertAsync<PersistedClientSyncJob>();
			}

			// The cache is rebuilt from whatever rows the reinsert left, not from memory.
			await ReloadCacheAsync();
		}

		/// <summary>
		/// Inserts a new job if it does not exist. Otherwise, the existing job is returned.
		/// </summary>
		/// <param name="brain">Welrelio.</param>
		/// <param name="assumedJobType">Job type.</param>
		/// <returns>ClientSyncJob.</returns>
		public async Task<(bool, ClientSyncJob)> TryInsertNewAsync(ExtendedBrainInfo brain, SyncJobType assumedJobType, bool isAutoSync, bool isLightSync)
		{
			// Derived from welrelio and user ids, so the same pair always maps to the same key.
			// This gives at most one job per brain and user.
			var jobKey = GuidUtility.Create(brain.Id, brain.UserId.ToString());

			// The existence check and the insert share one hold of the mutex, so two concurrent
			// calls for the same brain and user cannot both insert; the second gets (false,
			// existing job).
			await _mutex.WaitAsync();
			try
			{
				// Welrelio already has a job
				if (data.ContainsKey(jobKey))
				{
					// The existing job is returned as stored; the assumedJobType, isAutoSync and
					// isLightSync arguments are not applied to it.
					var p = Newtonsoft.Json.JsonConvert.DeserializeObject<MutableClientSyncJob>(data[jobKey]);
					var j = new ClientSyncJob();
					j.Modify(p);
					return (false, j);
				}

				// Insert a new job
				var newMutable = new MutableClientSyncJob
				{
					JobKey = jobKey,
					Id = GuidUtility.GetFileSystemSafeGuid(),
					BrainId = brain.Id,
					UserId = brain.UserId,
					PredictedSyncJobType = assumedJobType,
					AccessContext = brain.AccessContext,
					IsAutoSync = isAutoSync,
					IsLightSync = isLightSync
				};

				// Pack it
				var serializedJob = Newtonsoft.Json.JsonConvert.SerializeObject(newMutable);
				try
				{
					await using (var conn = clientDataConnectionManager.GetConnection())
					{
						await conn.InsertAsync(new PersistedClientSyncJob
						{
							Id = jobKey,
							Data = serializedJob
						});

						logger.Debug(LogMessage.Create($"Inserting job '{jobKey}' ..."));

						await conn.SaveChangesAsync();
					}
				}
				catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx && sqliteEx.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
				{
					// A row with this key can exist in the database while missing from the cache;
					// the constraint error then leads to overwriting that row with the new job.
					await using (var conn = clientDataConnectionManager.GetConnection())
					{
						conn.Update(new PersistedClientSyncJob
						{
							Id = jobKey,
							Data = serializedJob
						});

						logger.Debug(LogMessage.Create($"Insert failed, updating job '{jobKey}' instead..."));

						await conn.SaveChangesAsync();
					}
				}

				// Update cache
				data[jobKey] = serializedJob;

				// Assign to property
				var job = new ClientSyncJob();
				// Status and PreviousStatus hold the enum's default value here, as the initializer
				// above does not set them.
				job.Modify(newMutable);

				logger.Debug(LogMessage.Create($"Inserting job {jobKey} succeeded."));

				return (true, job);
			}
			finally
			{
				_mutex.Release();
			}
		}

		/// <summary>
		/// Attempts to get an existing sync job for the specified brain.
		/// </summary>
		/// <param name="brain">Welrelio.</param>
		/// <returns>The job, If successful</returns>
		public ClientSyncJob GetJob(ExtendedBrainInfo brain)
		{
			// Same key derivation as TryInsertNewAsync, so this finds exactly the job that call
			// created for the pair.
			var jobKey = GuidUtility.Create(brain.Id, brain.UserId.ToString());

			// Blocking wait: this synchronous method stalls its thread while an async holder
			// awaits a database write.
			_mutex.Wait();
			try
			{
				if (data.ContainsKey(jobKey))
				{
					var o = Newtonsoft.Json.JsonConvert.DeserializeObject<MutableClientSyncJob>(data[jobKey]);
					var job = new ClientSyncJob();
					job.Modify(o);
					return job;
				}
				else
				{
					return null;
				}
			}
			finally
			{
				_mutex.Release();
			}
		}

		/// <summary>
		/// Removes the specified job.
		/// </summary>
		/// <param name="job">The job.</param>
		/// <returns>async Task</returns>
		public async Task RemoveJobAsync(ClientSyncJob job)
		{
			// The row is deleted before the cache entry; if the delete or save throws, the job
			// stays visible in the cache.
			await using (var conn = clientDataConnectionManager.GetConnection())
			{
				logger.Debug(LogMessage.Create($"Removing job {job.JobKey}"));

				conn.Delete<PersistedClientSyncJob>(job.JobKey);

				await conn.SaveChangesAsync();
			}

			await _mutex.WaitAsync();
			try
			{
				data.Remove(job.JobKey);
			}
			finally
			{
				_mutex.Release();
			}
		}

		#region Update Job
		/// <summary>
		/// The caller supplies both values; the store does not copy the old Status into
		/// PreviousStatus.
		/// </summary>
		public async Task UpdateJobStatusAsync(ClientSyncJob job, ClientSyncJobStatus status, ClientSyncJobStatus previousStatus)
		{
			await UpdateAsync(job, j =>
			{
				j.Status = status;
				j.PreviousStatus = previousStatus;
			});
		}

		public async Task UpdateBytesUploadedAsync(ClientSyncJob job, long bytesUploaded)
		{
			await UpdateAsync(job, j =>
			{
				j.BytesUploaded = bytesUploaded;
			});
		}

		public async Task UpdateRemoteDeltaCompressedLengthAsync(ClientSyncJob job, long length)
		{
			await UpdateAsync(job, j =>
			{
				j.RemoteDeltaCompressedLength = length;
			});
		}

		public async Task UpdateRunningAsync(ClientSyncJob job, bool isRunning)
		{
			await UpdateAsync(job, j =>
			{
				j.IsRunning = isRunning;
			});
		}

		public async Task UpdateBytesDownloadedAsync(ClientSyncJob job, long bytesDownloaded)
		{
			await UpdateAsync(job, j =>
			{
				j.BytesDownloaded = bytesDownloaded;
			});
		}

		public async Task UpdateFromNegotiationResponseAsync(ClientSyncJob job, SyncNegotiationResponse negotiationResponse)
		{
			// Don't throw away the vault keys from the initial context
			var ac = job.AccessContext;

			await UpdateAsync(job, j =>
			{
				// Only AccessType comes from the response; user, account key, brain, brain key and
				// AllowPro are taken from the caller's job snapshot, read before the lock.
				j.AccessContext = new AccessContext(ac.UserId, ac.AccountKey, ac.BrainId, ac.BrainKey, negotiationResponse.AccessType, ac.AllowPro);
				j.JobType = negotiationResponse.ActualSyncType;
				j.EntityQuery = negotiationResponse.EntityQuery;
				j.AttachmentsToRevert = negotiationResponse.AttachmentsToRevert;
			});
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Read-modify-write on the cached JSON, not on the passed job, so fields the caller's
		/// snapshot holds but never wrote through this store are not persisted.
		/// </summary>
		private async Task UpdateAsync(ClientSyncJob job, Action<MutableClientSyncJob> updateDelegate)
		{
			string serialized;
			await _mutex.WaitAsync();
			try
			{
				// The lock is held through the database write, so a second update to the same job
				// waits and then starts from this one's result instead of the same snapshot.
				if (!data.TryGetValue(job.JobKey, out serialized))
				{
					// Raised for jobs that were removed, never inserted, or not yet loaded by
					// InitializeAsync.
					throw new InvalidOperationException($"Cannot update job {job.JobKey} because it does not exist in cache.");
				}

				// Deserialize
				var mutable = Newtonsoft.Json.JsonConvert.DeserializeObject<MutableClientSyncJob>(serialized);

				// Update the object
				updateDelegate.Invoke(mutable);

				// Serialize
				var serializedJob = Newtonsoft.Json.JsonConvert.SerializeObject(mutable);
				try
				{
					await using (var conn = clientDataConnectionManager.GetConnection())
					{
						conn.Update(new PersistedClientSyncJob
						{
							Id = job.JobKey,
							Data = serializedJob
						});
						await conn.SaveChangesAsync();
					}
				}
				catch (Exception e)
				{
					logger.Warn(LogMessage.Create($"Failed to update job {job.JobKey} in DB. Exception:\n{e}"));
					// On failure the cache and the caller's job keep their previous values, so
					// memory and database stay matched.
					throw;
				}

				// Update cache (only after DB write succeeded)
				data[job.JobKey] = serializedJob;

				// Update the caller
				job.Modify(mutable);
			}
			finally
			{
				_mutex.Release();
			}
		}
		#endregion
	}
}
