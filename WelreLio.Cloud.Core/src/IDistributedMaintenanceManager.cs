namespace WelreLio.Cloud.Core;

/// <summary>
/// Periodic cleanup of stored artifacts that have outlived their use.
/// </summary>
public interface IDistributedMaintenanceManager
{
    Task CleanAsync();
}
