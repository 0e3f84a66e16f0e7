namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// Base of the tables held by SyncDataConnection (sync jobs, workers, worker processes).
/// </summary>
public abstract class SyncDataEntity : EntityBase
{
}
