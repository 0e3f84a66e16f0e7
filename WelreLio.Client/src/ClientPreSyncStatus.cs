/*
 * Holds the outcome of a pre-sync check as settable properties: whether a sync may run,
 * user-facing and log failure reasons, which side has changes, and the sync type to use.
 */
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;

namespace WelreLio.Client;

public class ClientPreSyncStatus
{
    public bool CanSync { get; set; }
    public string? LocalizedFailReason { get; set; }
    public string? LogFailReason { get; set; }
    public bool LocalHasChanges { get; set; }
    public bool RemoteHasChanges { get; set; }
    public bool RequestFailed { get; set; }
    public EntityQuery? EntityQuery { get; set; }
    public SyncJobType ActualSyncType { get; set; }
    public bool ShouldIncreaseConsecutiveErrorCount { get; set; }
}
