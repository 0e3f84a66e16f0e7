namespace WelreLio.Client.Sync;

/// <inheritdoc cref="ClientSyncOrchestrator"/>
public interface IClientSyncOrchestrator {
	/// <summary>
	/// Only fired if the newly synced brain is still the current brain.
	/// </summary>
	event EventHandler<OpenBrainAfterSyncEventArgs> OpenBrainAfterSync;

	/// <summary>
	/// This event takes async handlers that return a Task, and it is nullable, so raising code must
	/// allow for no subscribers.
	/// </summary>
	event Func<object, SyncJobStartingOrEndingEventArgs, Task>? SyncWillStartAsync;
	event EventHandler<SyncJobStartingOrEndingEventArgs> SyncEnded;
	event EventHandler<SyncJobStatusEventArgs> JobStatusChanged;
	event EventHandler<SyncAlertRequestedEventArgs> SyncAlertRequested;

	/// <param name="onDataIntegrityScanNeeded">
	/// For each brain ranked by priority, if it was downloaded more than 15m ago and it hasn't had a data integrity scan, request one.
	/// After each 100 thoughts and each 100 attachment sources, if more than 48h have passed, request a data integrity scan.
	/// </param>
	Task InitializeAsync(Func<bool> isSyncAllowedDelegate, Action<Guid> onDataIntegrityScanNeeded, Action<Guid> onAttachmentPathsToTrimNeeded);

	/// <param name="isLightSync">If true, the sync will only download changes since last sync and won't ask the server for new bulk data.</param>
	/// <param name="openBrainToThoughtAfterSync">If not null, welrelio will be opened to the given Thought after the sync completes (if it is still the current brain).</param>
	Task RequestSyncAsync(ExtendedBrainInfo brain, bool isAutoSync, bool isLightSync, Guid? openBrainToThoughtAfterSync = null);
	/// <summary>
	/// Cancelling takes the job object itself, so callers need one from GetClientSyncJobsAsync or a
	/// status event.
	/// </summary>
	void CancelSync(ClientSyncJob job);
	Task<ClientPreSyncStatus> GetClientPreSyncStatusAsync(ExtendedBrainInfo brain);
	Task<List<ClientSyncJob>> GetClientSyncJobsAsync();

	/// <returns>True if maintenance mode activated successfully, false if someone beat us to it.</returns>
	Task<bool> EnterMaintenanceModeAsync();

	/// <summary>
	/// Exit only after EnterMaintenanceModeAsync returned true; a false result means another caller
	/// holds maintenance mode.
	/// </summary>
	void ExitMaintenanceMode();
}
