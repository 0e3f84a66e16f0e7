/*
 * Deletes aged server files through the blob store's listing and delete calls: sync artifact
 * directories older than two days and diagnostic bundles older than fourteen days. The constructor
 * accepts only the file-based sync data store, checks its type and keeps nothing from it.
 * CleanAsync runs both passes synchronously and returns a completed task. A failure in one pass is
 * logged and does not stop the other.
 */
using WelreLio.Core.Data;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core;

public sealed class FileSystemDistributedMaintenanceManager : IDistributedMaintenanceManager
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.FileSystemDistributedMaintenanceManager");

    private static readonly TimeSpan MAX_SYNC_ARTIFACTS_AGE = TimeSpan.FromDays(2);
    private static readonly TimeSpan MAX_DIAGNOSTIC_REPORT_AGE = TimeSpan.FromDays(14);

    private readonly IServerBlobStore serverBlobStore;

    #region Constructors

    public FileSystemDistributedMaintenanceManager(IServerBlobStore serverBlobStore, ISyncDataStore syncDataStore)
    {
        if (syncDataStore is not FileSyncDataStore)
        {
            throw new InvalidOperationException($"{nameof(FileSystemDistributedMaintenanceManager)} is only for use with {nameof(FileSyncDataStore)}.");
        }

        this.serverBlobStore = serverBlobStore;
    }

    #endregion

    #region Public Methods

    public Task CleanAsync()
    {
        try
        {
            CleanSyncArtifacts();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception caught while cleaning sync artifacts: {ex}"));
        }

        try
        {
            CleanDiagnosticReports();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception caught while cleaning diagnostic reports: {ex}"));
        }

        return Task.CompletedTask;
    }

    #endregion

    #region Private Methods

    private void CleanSyncArtifacts()
    {
        var utcNow = DateTime.UtcNow;
        // The cutoff is two days before now. An artifact created 50 hours ago falls before it and
        // is deleted; one created 47 hours ago is kept.
        var threeDaysAgo = utcNow - MAX_SYNC_ARTIFACTS_AGE;
        var list = serverBlobStore.GetSyncList();
        foreach (var item in list)
        {
            if (item.Value < threeDaysAgo)
            {
                serverBlobStore.DeleteSyncArtifacts(item.Key);
            }
        }
    }

    private void CleanDiagnosticReports()
    {
        List<KeyValuePair<Guid, DateTime>> list;
        try
        {
            list = serverBlobStore.GetDiagnosticBundleList();
        }
        catch (NotImplementedException)
        {
            logger.Warn(LogMessage.Create(
                $"{nameof(serverBlobStore.GetDiagnosticBundleList)} is not implemented in the current blob store implementation. Skipping diagnostic report cleanup."));
            return;
        }


        var utcNow = DateTime.UtcNow;
        // The cutoff is fourteen days before now, compared against each bundle's UTC time from the
        // listing.
        var thirtyDaysAgo = utcNow - MAX_DIAGNOSTIC_REPORT_AGE;

        foreach (var item in list)
        {
            if (item.Value < thirtyDaysAgo)
            {
                serverBlobStore.DeleteDiagnosticBundle(item.Key);
            }
        }
    }

    #endregion
}
