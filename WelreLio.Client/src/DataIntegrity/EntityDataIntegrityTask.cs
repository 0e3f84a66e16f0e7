using WelreLio.Core.Model;

namespace WelreLio.Client.DataIntegrity;

/// <summary>
/// A per-record check; the runner calls ProcessAsync for every T in welrelio, one task at a time, on
/// a connection it saves every 1000 records.
/// </summary>
public abstract class EntityDataIntegrityTask<T>
  where T : SyncEntityBase
{
  public abstract Task ProcessAsync(DataIntegrityRunContext runContext, T entity);

  /// <summary>
  /// Called by the runner once per scan before any entity of T is processed, to reset per-run
  /// state.
  /// </summary>
  public virtual void PrepareForRun()
  {

  }
}
