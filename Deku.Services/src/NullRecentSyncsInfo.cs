/*
 * No-op IRecentSyncsInfo: it reports zero active syncs, returns a new empty list on every read,
 * never raises its events, and its methods do nothing.
 */
using VulcanShared;
using VulcanShared.Model;

namespace Deku.Services;

public class NullRecentSyncsInfo : IRecentSyncsInfo
{
    public int ActiveSyncCount => 0;

    public List<SyncInfo> PendingSyncs => [];

    public List<SyncInfo> ActiveSyncs => [];

    public List<SyncInfo> RecentSyncs => [];

    public List<SyncInfo> CancelledSyncs => [];

    public event EventHandler RecentSyncsChanged;
    public event EventHandler ManualSyncStarted;

    public void Initialize()
    { }

    public void CancelSync(Guid syncId)
    { }
}
