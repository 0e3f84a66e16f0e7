/*
 * Implements the sync orchestrator interface without syncing: each method shown returns at once,
 * reports nothing to sync, and leaves no state behind.
 */
namespace WelreLio.Client.Sync;

public sealed partial class NullClientSyncOrchestrator : IClientSyncOrchestrator
{
  public event EventHandler<OpenBrainAfterSyncEventArgs>? OpenBrainAfterSync;
  public event Func<object, SyncJobStartingOrEndingEventArgs, Task>? SyncWillStartAsync;
  public event EventHandler<SyncJobStartingOrEndingEventArgs>? SyncEnded;
  public event EventHandler<SyncJobStatusEventArgs>? JobStatusChanged;
  public event EventHandler<SyncAlertRequestedEventArgs>? SyncAlertRequested;

  public Task InitializeAsync(
    Func<bool> isSyncAllowedDelegate,
    Action<Guid> onDataIntegrityScanNeeded, Action<Guid> onAttachmentPathsToTrimNeeded)
  {
    return Task.CompletedTask;
  }

  public Task RequestSyncAsync(
    ExtendedBrainInfo brain, bool isAutoSync, bool isLightSync, Guid? openBrainToThoughtAfterSync = null)
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// Always reports that maintenance mode was entered, so callers that wait for it can proceed.
  /// </summary>
  public Task<bool> EnterMaintenanceModeAsync()
  {
    return Task.FromResult(true);
  }

  public void ExitMaintenanceMode()
  {
  }

  public void CancelSync(ClientSyncJob job)
  {
  }

  /// <summary>
  /// Nothing is ever synced here, so the answer is always that the brain cannot sync.
  /// </summary>
  public Task<ClientPreSyncStatus> GetClientPreSyncStatusAsync(ExtendedBrainInfo brain)
  {
    return Task.FromResult(new ClientPreSyncStatus { CanSync = false });
  }

  public Task<List<ClientSyncJob>> GetClientSyncJobsAsync()
  {
    // Returns a new empty list on each call, so a caller that changes it affects nothing else.
    return Task.FromResult(new List<ClientSyncJob>());
  }
}
