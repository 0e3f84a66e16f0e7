using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Client.Model;
using WelreLio.Core.Model;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using WelreLio.Core.Undo;

namespace WelreLio.Client.Sync
{
    /// <summary>
    /// Polls every 15 seconds and asks the orchestrator to sync each eligible brain. A normal brain
    /// is synced at most once per 5 minutes and a meta brain at most once per minute, measured from
    /// the last successful sync.
    /// </summary>
    public sealed class AutoSyncManager
    {
		public static readonly TimeSpan MIN_TIME_SINCE_BRAIN_UPDATE = TimeSpan.FromMinutes(1);

		static readonly TimeSpan MIN_TIME_BETWEEN_SYNCS_NORMAL = TimeSpan.FromMinutes(5);
		static readonly TimeSpan MIN_TIME_BETWEEN_SYNCS_META = TimeSpan.FromMinutes(1);
		static readonly TimeSpan SYNC_TIMER_DELAY = TimeSpan.FromSeconds(15);
		static readonly TimeSpan SKIP_NOTIFICATION_DELAY = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The plain bool flags are read by the background loop without locking, so a change made
        /// from another thread is seen on a later pass rather than at once.
        /// </summary>
        private bool isInitialized = false;
		private bool isStopped = false;
		private bool isDisabled = false;  // Used to disable auto-sync during AI undo/redo

		private readonly IClientLogic clientLogic;
		private readonly BrainDataManager brainDataManager;
		private readonly UndoRedoManager undoRedoManager;
		private readonly IClientSyncOrchestrator clientSyncOrchestrator;
		private readonly Core.BackendPlatformInfo _backendPlatformInfo;
		private readonly UserMetaDataManager userMetaDataManager;
		private readonly NotificationManager notificationManager;
		/// <summary>
		/// Keyed by AccessContext.CombinedKey and touched only by the background loop. Removing an
		/// entry means the next failure streak warns the user at once.
		/// </summary>
		private readonly Dictionary<string, DateTime> lastSkipNotificationDateTimes = new Dictionary<string, DateTime>();

		/// <summary>
		/// Never used in this class; kept for callers that read it.
		/// </summary>
		private static readonly ILogger logger = LogManager.GetLogger(typeof(AutoSyncManager).FullName);
		
		/// <summary>
		/// Brains with pending AI undo that blocks auto-sync until the grace period expires.
		/// </summary>
		private readonly HashSet<Guid> _brainsWithPendingAiUndo = new HashSet<Guid>();

		/// <summary>
		/// Event fired when auto-sync pause state changes for a brain.
		/// </summary>
		public event EventHandler<Guid> AutoSyncPauseStateChanged;

		public AutoSyncManager(
			IClientLogic clientLogic,
			BrainDataManager brainDataManager,
			UndoRedoManager undoRedoManager,
			IClientSyncOrchestrator clientSyncOrchestrator,
			Core.BackendPlatformInfo backendPlatformInfo,
			UserMetaDataManager userMetaDataManager,
			NotificationManager notificationManager)
		{
			this.clientLogic = clientLogic;
			this.brainDataManager = brainDataManager;
			this.undoRedoManager = undoRedoManager;
			this.clientSyncOrchestrator = clientSyncOrchestrator;
			this._backendPlatformInfo = backendPlatformInfo;
			this.userMetaDataManager = userMetaDataManager;
			this.notificationManager = notificationManager;
		}

		public void Stop()
		{
			isStopped = true;
		}

		/// <summary>
		/// Gets whether auto-sync is currently disabled.
		/// </summary>
		public bool IsDisabled => isDisabled;

		/// <summary>
		/// Disables auto-sync temporarily. Used during AI undo/redo operations.
		/// </summary>
		public void DisableAutoSync()
		{
			isDisabled = true;
			logger.Info(LogMessage.Create("Auto-sync has been disabled"));
		}

		/// <summary>
		/// Re-enables auto-sync after it was disabled.
		/// </summary>
		public void EnableAutoSync()
		{
			isDisabled = false;
			logger.Info(LogMessage.Create("Auto-sync has been enabled"));
		}

		/// <summary>
		/// Pauses auto-sync for a specific brain. Used during AI undo pending state.
		/// </summary>
		public void PauseAutoSyncForBrain(Guid brainId)
		{
			// The pause is per brain and separate from isDisabled. It lasts until
			// ResumeAutoSyncForBrain is called, and pausing a brain that is already paused changes
			// nothing.
			lock (_brainsWithPendingAiUndo)
			{
				_brainsWithPendingAiUndo.Add(brainId);
			}
			logger.Info(LogMessage.Create($"Auto-sync paused for brain {brainId} (AI undo pending)"));
			// Raised outside the lock and on the caller's thread, so a handler may call
			// IsAutoSyncPausedForBrain without deadlocking.
			AutoSyncPauseStateChanged?.Invoke(this, brainId);
		}

		/// <summary>
		/// Resumes auto-sync for a specific brain after AI undo grace period expires.
		/// </summary>
		public void ResumeAutoSyncForBrain(Guid brainId)
		{
			lock (_brainsWithPendingAiUndo)
			{
				_brainsWithPendingAiUndo.Remove(brainId);
			}
			logger.Info(LogMessage.Create($"Auto-sync resumed for brain {brainId}"));
			AutoSyncPauseStateChanged?.Invoke(this, brainId);
		}

		/// <summary>
		/// Checks if auto-sync is paused for a specific brain.
		/// </summary>
		public bool IsAutoSyncPausedForBrain(Guid brainId)
		{
			lock (_brainsWithPendingAiUndo)
			{
				return _brainsWithPendingAiUndo.Contains(brainId);
			}
		}

		/// <summary>
		/// Starts the background processing of pending auto sync scans.
		/// </summary>
		/// <param name="syncUserMetaBrains">Whether to auto sync meta brains or not.</param>
		public void Initialize(bool syncUserMetaBrains)
        {
			// Only the first call starts a loop. A later call with a different syncUserMetaBrains
			// value is ignored.
			if (isInitialized)
			{
				return;
			}
			isInitialized = true;

            // Fire-and-forget loop. Once Stop is called it ends at the next check and cannot be
            // restarted, because isInitialized stays true.
            Task.Run(async () =>
            {
				while (!isStopped)
				{
					try
					{
						if (!isDisabled)
						{
							await ProcessNormalBrainsAsync();
							if (syncUserMetaBrains)
							{
								await ProcessUserMetaBrainsAsync();
							}
						}
					}
					catch (Exception e)
					{
						// Exceptions are logged and swallowed so one failing brain or account
						// cannot end the loop. The remaining brains in that pass are skipped until
						// the next tick.
						logger.Error(LogMessage.Create($"Exception caught while processing auto-sync brains: {e}"));
					}
					// The delay comes after the work, so a tick lasts 15 seconds plus however long
					// the syncs take.
					await Task.Delay(SYNC_TIMER_DELAY);
				}
            });
		}

		/// <summary>
		/// Processes auto sync for normal (non user-meta) brains.
		/// </summary>
		private async Task ProcessNormalBrainsAsync()
        {
			foreach (var accessContext in clientLogic.AutoSyncAccessContexts)
			{
				// Stop is also checked between brains so a long pass ends early instead of
				// starting further syncs.
				if (isStopped)
				{
					break;
				}
				var activeBrainInfo = brainDataManager.GetBrainContexts(accessContext).FirstOrDefault()?.Brain;
				// Only the first brain context is looked at. A missing brain, or one not in Synced
				// state, is skipped silently.
				if (activeBrainInfo?.BrainStatus != BrainStatus.Synced)
				{
					continue;
				}
				
				// Skip if auto-sync is paused for this brain (AI undo pending)
				lock (_brainsWithPendingAiUndo)
				{
					if (_brainsWithPendingAiUndo.Contains(activeBrainInfo.Id))
					{
						logger.Info(LogMessage.Create($"Auto-sync blocked for brain {activeBrainInfo.Id} — AI undo/redo pending"));
						continue;
					}
				}
				
				// Check min time
				var lastSync = brainDataManager.GetLastSuccessfulSyncTime(accessContext);
				// A null time means no successful sync yet, so welrelio is due at once. Example:
				// last sync 3 minutes ago is under 5, so it is skipped this tick and tried again
				// about 2 minutes later.
				if (lastSync != null)
				{
					var timeSinceLastSync = DateTime.UtcNow - lastSync;
					if (timeSinceLastSync < MIN_TIME_BETWEEN_SYNCS_NORMAL)
					{
						continue;
					}
				}

				// Make sure at least one endpoint is up
				if (!await clientLogic.IsServerAvailableAsync(accessContext.UserId))
				{
					continue;
				}

				// Check if any of the endpoints have been skipped for too long
				if (clientLogic.ClientBrains.Single(b => b.BrainId == accessContext.BrainId && b.UserId == accessContext.UserId).ConsecutiveSyncFailureCount >= 5)
				{
					// After 5 consecutive failures welrelio is no longer auto-synced. The user is
					// warned at once, then again at most every 2 minutes while the failure count
					// stays at 5 or more.
					if (lastSkipNotificationDateTimes.ContainsKey(accessContext.CombinedKey))
					{
						if (DateTime.UtcNow - lastSkipNotificationDateTimes[accessContext.CombinedKey] > SKIP_NOTIFICATION_DELAY)
						{
							logger.Info(LogMessage.Create($"Continuing to skip auto-sync for Brain {accessContext.BrainId} of User {accessContext.UserId}"));
							notificationManager.BroadcastNotification(Notification.CreateBrainNotification(Localization.GetText("Sync.SkippingAutoSync"), accessContext.BrainId, accessContext.UserId, Notification.DurationType.Long));

							// Postpone the next check
							lastSkipNotificationDateTimes[accessContext.CombinedKey] = DateTime.UtcNow;
						}
					}
					else
					{
						logger.Info(LogMessage.Create($"Skipping auto-sync for Brain {accessContext.BrainId} of User {accessContext.UserId}"));
						notificationManager.BroadcastNotification(Notification.CreateBrainNotification(Localization.GetText("Sync.SkippingAutoSync"), accessContext.BrainId, accessContext.UserId, Notification.DurationType.Long));

						lastSkipNotificationDateTimes.Add(accessContext.CombinedKey, DateTime.UtcNow);
					}
					continue;
				}
				else
				{
					// Everything is fine, make sure there is no lastSkipNotificationDateTime
					if (lastSkipNotificationDateTimes.ContainsKey(accessContext.CombinedKey))
					{
						lastSkipNotificationDateTimes.Remove(accessContext.CombinedKey);
					}
				}

				// Sync
				{
					// Brains that do a full attachment sync are synced here without attachments.
					bool doSyncAttachments = !clientLogic.IsAttachmentsFullSyncBrain(activeBrainInfo);
					await clientSyncOrchestrator.RequestSyncAsync(activeBrainInfo, true, doSyncAttachments);
				}
			}
        }

		/// <summary>
		/// Processes auto sync for the user-meta brains.
		/// </summary>
		private async Task ProcessUserMetaBrainsAsync()
		{
			// Only authenticated accounts on the default cloud endpoint have a meta brain to sync.
			// Meta brains ignore the AI-undo pause and the failure-count skip.
			foreach (var account in clientLogic.Accounts.Where(a => a.EndpointId == Endpoint.ENDPOINT_DEAULT_CLOUD && a.IsAuthenticated))
			{
				if (isStopped)
				{
					break;
				}
				// A null result is not handled here. It throws when AccessContext is read, and the
				// catch in the loop then ends the pass.
				var metaBrain = await userMetaDataManager.GetMetaBrainInfoAsync(account.UserId);

				// Check min time
				var lastSync = brainDataManager.GetLastSuccessfulSyncTime(metaBrain.AccessContext);
				if (lastSync != null)
				{
					var timeSinceLastSync = DateTime.UtcNow - lastSync;
					if (timeSinceLastSync < MIN_TIME_BETWEEN_SYNCS_META)
					{
						continue;
					}
				}

				//Make sure at least one endpoint is up
				if (!await clientLogic.IsServerAvailableAsync(account.UserId))
				{
					continue;
				}

				// Sync
				{
					bool doSyncAttachments = !clientLogic.IsAttachmentsFullSyncBrain(metaBrain);
					await clientSyncOrchestrator.RequestSyncAsync(metaBrain, true, doSyncAttachments);
				}
			}
		}

	}
}
