/*
 * Wraps one Entity Framework Core context over the client database and serves generic entity
 * access plus brain-specific queries through IDataConnection. Queries are untracked and automatic
 * change detection is off. Adds, updates and removals are therefore queued explicitly and written
 * only when SaveChangesAsync runs. ReplaceBrainAccessEntriesAsync and DeleteAllAndReinsertAsync
 * instead save inside their own transaction, which also writes anything already queued. Many brain
 * methods throw unless the connection is SQLite-backed; on SQLite, InitializeAsync checks every
 * mapped table and turns on WAL journaling, and meta settings are cached per connection.
 */
using System.Collections.Concurrent;
using WelreLio.Client.Model.ActivityLogging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Sys.Logging;
using System.Data.Common;
using System.Linq.Expressions;
using WelreLio.Core.Model;
using System.Linq;
using WelreLio.Sys;
using BrainStatus = WelreLio.Client.BrainStatus;
using System.Threading.Tasks;

namespace WelreLio.Client.Data;

/// <summary>
/// Each instance owns its context, and disposing the connection disposes the context; IsAlive
/// reports whether that has happened yet.
/// </summary>
public sealed class ClientDataConnection : IDataConnection, IDisposable, IAsyncDisposable
{
  /// <summary>
  /// Created in the constructor and released only by Dispose or DisposeAsync.
  /// </summary>
  private readonly ClientDbContext ctx;
  private readonly bool isSqlite;
  /// <summary>
  /// Receives the context and the entity and returns the resulting exception, or null;
  /// TryInsertWithConstraintAsync only forwards to it.
  /// </summary>
  private readonly Func<DbContext, ClientEntityBase, Task<Exception?>> tryInsertWithConstraintDelegateAsync;
  private readonly EventBus _eventBus;

  /// <summary>
  /// Null until the first meta-setting read or write on SQLite, which then loads every MetaSetting
  /// row into it.
  /// </summary>
  private ConcurrentDictionary<string, string>? metaSettingsCache;
  private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.Data.ClientDataConnection");

  public Guid BrainId { get; init; }

  public string? UsageContext { get; set; }

  public Guid ContextId { get; set; }

  public DateTime ConnectionCreatedDateTime { get; init; }

  /// <summary>
  /// True from construction until DisposeInternal clears it.
  /// </summary>
  public bool IsAlive { get; set; }

  public ClientDataConnection(bool isSqlite, IModel? model, Action<DbContextOptionsBuilder> configurationDelegate, Func<DbContext, ClientEntityBase, Task<Exception?>> tryInsertWithConstraintDelegateAsync, EventBus eventBus)
  {
    this.isSqlite = isSqlite;
    this.tryInsertWithConstraintDelegateAsync = tryInsertWithConstraintDelegateAsync;
    ctx = new ClientDbContext(isSqlite, model, configurationDelegate);
    // With no-tracking queries, fetched entities are not attached, so a changed entity is only
    // saved after Update or Remove is called on it.
    ctx.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
    // Because change detection is off, edits to already-tracked entities are not noticed unless
    // Update is called explicitly.
    ctx.ChangeTracker.AutoDetectChangesEnabled = false;
    _eventBus = eventBus;
    BrainId = Guid.Empty;
    SetUsageContext();
    ConnectionCreatedDateTime = DateTime.UtcNow;
    IsAlive = true;
  }

  public async Task InitializeAsync()
  {
    // Non-SQLite connections need no schema work here.
    if (!isSqlite)
      return;

    var connection = ctx.Database.GetDbConnection();
    try
    {
      await connection.OpenAsync();
      // The thirteen types checked here are the same ones, in the same order, that OnModelCreating
      // maps.
      await SchemaVerificationLogic.EnsureSchemaAsync<Account>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<AttachmentToRevert>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<Brain>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<BrainActivation>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<BrainAutoSync>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<BrainAttachmentsFullSync>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<BrainPastThoughtsList>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<ClientBrain>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<ClientBrainAccessEntry>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<Endpoint>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<MetaSetting>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<PersistedClientSyncJob>(ctx, connection);
      await SchemaVerificationLogic.EnsureSchemaAsync<Activity>(ctx, connection);

      var command = connection.CreateCommand();
      try
      {
        // WAL journaling lets readers run while one writer is active, and SQLite keeps the mode in
        // the database file.
        command.CommandText = "PRAGMA journal_mode = WAL;";
        await command.ExecuteNonQueryAsync();
      }
      finally
      {
        await command.DisposeAsync();
      }
    }
    finally
    {
      await connection.DisposeAsync();
    }
  }

  private void SetUsageContext()
  {
    if (Utils.EnableUsageContextTracking)
      UsageContext = Utils.GetUsageContext(2, 100);
  }

  /// <summary>
  /// Each statement runs at once against the database; none of them waits for SaveChangesAsync.
  /// </summary>
  public async Task MigrateFromPre12Async()
  {
    if (!isSqlite)
      throw new NotSupportedException();

    // Replaces NULL authentication-token ids with a fixed GUID literal. The other two statements
    // set NULL status and failure-count columns to 0.
    _ = await ctx.Database.ExecuteSqlAsync($"UPDATE [Accounts] SET [AuthenticationTokenId] = '00000000-0000-0000-0000-000000000000' WHERE [AuthenticationTokenId] IS NULL");

    _ = await ctx.Database.ExecuteSqlAsync($"UPDATE [ClientBrains] SET [BrainStatus] = 0 WHERE [BrainStatus] IS NULL");

    _ = await ctx.Database.ExecuteSqlRawAsync("UPDATE [ClientBrains] SET [ConsecutiveSyncFailureCount] = 0 " +
                                              "WHERE [ConsecutiveSyncFailureCount] IS NULL");
  }

  /// <summary>
  /// SingleOrDefaultAsync throws if more than one row has the id, and returns null if none does.
  /// </summary>
  public Task<T?> GetAsync<T>(Guid entityId)
      where T : ClientEntityBase, new()
  {
    return ctx.Set<T>().SingleOrDefaultAsync(e => e.Id == entityId);
  }

  /// <summary>
  /// Looks only at entries the change tracker holds, with no database query. With untracked
  /// queries, those are just entities passed to Add, Update or Remove on this connection.
  /// </summary>
  public T? GetAdded<T>(Guid entityId) where T : ClientEntityBase
  {
    EntityEntry<T>? entityEntry = ctx.ChangeTracker.Entries<T>().FirstOrDefault(e => e.Entity.Id == entityId);
    if (entityEntry == null)
      return null;

    return entityEntry.Entity;
  }

  public Task<List<T>> GetAllAsync<T>()
      where T : ClientEntityBase, new()
  {
    return ctx.Set<T>().ToListAsync();
  }

  public Task<int> CountAsync<T>()
      where T : ClientEntityBase, new()
  {
    return ctx.Set<T>().CountAsync();
  }

  /// <summary>
  /// Access entries are refused here and in Update and Delete, so that every change to them goes
  /// through ReplaceBrainAccessEntriesAsync and fires its event.
  /// </summary>
  public async Task InsertAsync<T>(T entity)
      where T : ClientEntityBase
  {
    if (entity is ClientBrainAccessEntry)
      throw new Exception("Use ReplaceBrainAccessEntries to update BrainAccessEntries");
    await ctx.AddAsync(entity);
  }

  public void Update<T>(T entity)
      where T : ClientEntityBase
  {
    if (entity is ClientBrainAccessEntry)
      throw new Exception("Use ReplaceBrainAccessEntries to update BrainAccessEntries");
    ctx.Update(entity);
  }

  public void Delete<T>(T entity)
      where T : ClientEntityBase
  {
    if (entity is ClientBrainAccessEntry)
      throw new Exception("Use ReplaceBrainAccessEntries to update BrainAccessEntries");
    ctx.Remove(entity);
  }

  public void Delete<T>(Guid entityId)
      where T : ClientEntityBase, new()
  {
    // A stub with only the key set is enough for Remove to queue a DELETE by primary key.
    T entity = new T { Id = entityId };
    if (entity is ClientBrainAccessEntry)
      throw new Exception("Use ReplaceBrainAccessEntries to update BrainAccessEntries");
    ctx.Remove(entity);
  }

  public Task<int> SaveChangesAsync()
  {
    // Writes every queued add, update and removal and returns the number of rows affected.
    return ctx.SaveChangesAsync();
  }

  private void DisposeInternal()
  {
    // Pending changes are not saved on disposal; the warning is the only sign they are dropped.
    if (ctx.ChangeTracker.HasChanges())
      logger.Warn(LogMessage.Create("Uncommitted data changes detected."));
    IsAlive = false;
  }

  public void Dispose()
  {
    DisposeInternal();
    ctx.Dispose();
  }

  public ValueTask DisposeAsync()
  {
    DisposeInternal();
    return ctx.DisposeAsync();
  }

  /// <summary>
  /// Rewrites the whole table with the rows it already holds. Example: three jobs are read, then
  /// all rows are deleted, then the same three objects are added and saved, all in one transaction.
  /// </summary>
  public async Task DeleteAllAndReinsertAsync<T>() where T : ClientEntityBase, new()
  {
    if (typeof(T) != typeof(PersistedClientSyncJob))
      throw new InvalidOperationException("This method is only intended to be used for PersistedClientSyncJob");

    List<T> entities = await ctx.Set<T>().ToListAsync();

    // The table name comes from the EF model metadata and is null when T is not mapped to a table.
    var entityType = ctx.Model.FindEntityType(typeof(T));
    string? tableName = entityType?.GetTableName();

    if (tableName is null)
      throw new InvalidOperationException($"Could not find table name for type {typeof(T).Name}");

    // detach
    foreach (var entityEntry in ctx.ChangeTracker.Entries<T>())
      entityEntry.State = EntityState.Detached;

    var transaction = await ctx.Database.BeginTransactionAsync();
    try
    {
      // The raw DELETE bypasses the change tracker, and the transaction ties it to the following
      // save.
      _ = await ctx.Database.ExecuteSqlRawAsync($"DELETE FROM [{tableName}]");

      await ctx.AddRangeAsync(entities);
      // This save also writes any other changes already queued on this connection.
      _ = await ctx.SaveChangesAsync();
      await transaction.CommitAsync();
    }
    catch (Exception ex)
    {
      // Undoes the DELETE if re-inserting failed, then rethrows so the caller sees the original
      // error.
      await transaction.RollbackAsync();
      throw;
    }
    finally
    {
      if (transaction is not null)
        await transaction.DisposeAsync();
    }
  }

  /// <summary>
  /// Keys cannot be changed in place, so each affected row is queued for removal and replaced by a
  /// copy carrying the new keys. The final call to ReplaceBrainAccessEntriesAsync saves all of
  /// these changes together.
  /// </summary>
  public async Task ChangeBrainGuidInMetaDatabaseAsync(Guid brainId, Guid newBrainId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    // Built from the old and new brain ids; its GetGuid result replaces attachment ids and
    // client-brain ids below.
    var gt = new GuidTransformer(brainId, newBrainId);

    foreach (var e in ctx.Set<AttachmentToRevert>().Where(a => a.BrainId == brainId))
    {
      ctx.Remove(e);

      // CurrentValues.ToObject produces a separate instance with the same property values, so
      // editing it leaves the entry being deleted unchanged.
      AttachmentToRevert newEntity = (AttachmentToRevert)ctx.Entry(e).CurrentValues.ToObject();
      newEntity.BrainId = newBrainId;
      newEntity.AttachmentId = gt.GetGuid(newEntity.AttachmentId);
      // The id is recomputed from user, brain and attachment, because both brain and attachment
      // ids have changed.
      newEntity.Id = AttachmentToRevert.GetId(newEntity.UserId, newEntity.BrainId, newEntity.AttachmentId);

      await ctx.AddAsync(newEntity);
    }

    foreach (Brain e in ctx.Set<Brain>().Where(o => o.Id == brainId))
    {
      ctx.Remove(e);
      Brain newEntity = (Brain)ctx.Entry(e).CurrentValues.ToObject();

      newEntity.Id = newBrainId;

      await ctx.AddAsync(newEntity);
    }

    foreach (ClientBrain e in ctx.Set<ClientBrain>().Where(o => o.BrainId == brainId))
    {
      ctx.Remove(e);
      ClientBrain newEntity = (ClientBrain)ctx.Entry(e).CurrentValues.ToObject();

      newEntity.BrainId = newBrainId;
      newEntity.Id = gt.GetGuid(newEntity.Id);
      // The copy starts as an unsynced local brain instead of inheriting the old sync date and
      // status.
      newEntity.LastSyncDate = DateTime.MinValue;
      newEntity.BrainStatus = BrainStatus.Local;

      await ctx.AddAsync(newEntity);
    }

    // Wir kopieren alle! Access-Entries, auch richtige User-Ids.
    // idealerweise wäre es nur mit der Guest-Id notwendig, ist aber wohl keine starke Einschränkung.

    Dictionary<Guid, AccessType> brainAccessors = new ();
    // Dictionary.Add throws if two rows for the old brain share an accessor id.
    foreach (ClientBrainAccessEntry e in ctx.Set<ClientBrainAccessEntry>().Where(o => o.BrainId == brainId))
      brainAccessors.Add(e.AccessorId, e.AccessType);
    // The removal is only queued here. The transaction in ReplaceBrainAccessEntriesAsync commits
    // it together with every other queued removal and addition from this method.
    ctx.RemoveRange(ctx.Set<ClientBrainAccessEntry>().Where(o => o.BrainId == brainId));

    await ReplaceBrainAccessEntriesAsync(newBrainId, brainAccessors);
  }

  public Task<List<AttachmentToRevert>> GetAttachmentsToRevertAsync(Guid userId, Guid brainId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    return ctx.Set<AttachmentToRevert>().Where(a => a.UserId == userId && a.BrainId == brainId).ToListAsync();
  }

  public Task<List<BrainActivation>> GetBrainActivationsAsync(Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    return ctx.Set<BrainActivation>().Where(a => a.UserId == userId).ToListAsync();
  }

  /// <summary>
  /// Unlike the neighbouring brain methods, this works on any provider and returns null when no
  /// list exists for the pair.
  /// </summary>
  public Task<BrainPastThoughtsList?> GetBrainPastThoughtsAsync(Guid brainId, Guid userId)
  {
    return ctx.Set<BrainPastThoughtsList>().FirstOrDefaultAsync(e => e.BrainId == brainId && e.UserId == userId);
  }

  public async Task LogBrainActivationAsync(Guid brainId, Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    // Upsert: an existing row gets a new access time, otherwise a row with a fresh id is queued.
    BrainActivation? brainActivation = await ctx.Set<BrainActivation>().FirstOrDefaultAsync(a => a.BrainId == brainId && a.UserId == userId);
    if (brainActivation != null)
    {
      brainActivation.Accessed = DateTime.UtcNow;
      // Needed because the row was read untracked; without it the new time would never be saved.
      ctx.Update(brainActivation);
    }
    else
    {
      await ctx.AddAsync(new BrainActivation { Id = Guid.NewGuid(), BrainId = brainId, UserId = userId, Accessed = DateTime.UtcNow });
    }
  }

  public async Task RemoveBrainAutoSyncAsync(Guid brainId, Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    BrainAutoSync? brainAutoSync = await ctx.Set<BrainAutoSync>().FirstOrDefaultAsync(s => s.BrainId == brainId && s.UserId == userId);
    if (brainAutoSync != null)
      ctx.Remove(brainAutoSync);
  }

  public async Task SaveAutoSyncBrainAsync(Guid brainId, Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    // An existing row is left as it is, so calling this twice queues only one insert.
    BrainAutoSync? brainAutoSync = await ctx.Set<BrainAutoSync>().FirstOrDefaultAsync(s => s.BrainId == brainId && s.UserId == userId);
    if (brainAutoSync == null)
      await ctx.AddAsync(new BrainAutoSync { Id = Guid.NewGuid(), BrainId = brainId, UserId = userId, AutoSync = true });
  }

  public async Task EnableBrainAttachmentsFullSyncAsync(Guid brainId, Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    // Enable only inserts when absent and Disable only removes when present, so repeated calls
    // change nothing.
    BrainAttachmentsFullSync? fullSync = await ctx.Set<BrainAttachmentsFullSync>().FirstOrDefaultAsync(s => s.BrainId == brainId && s.UserId == userId);
    if (fullSync == null)
      await ctx.AddAsync(new BrainAttachmentsFullSync { Id = Guid.NewGuid(), BrainId = brainId, UserId = userId, FullSync = true });
  }

  public async Task DisableBrainAttachmentsFullSyncAsync(Guid brainId, Guid userId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    BrainAttachmentsFullSync? fullSync = await ctx.Set<BrainAttachmentsFullSync>().FirstOrDefaultAsync(s => s.BrainId == brainId && s.UserId == userId);
    if (fullSync != null)
      ctx.Remove(fullSync);
  }

  /// <summary>
  /// Replaces the stored id list or creates one for the pair; the result is always true.
  /// </summary>
  public async Task<bool> SaveBrainPastThoughtsAsync(Guid brainId, Guid userId, List<Guid> thoughtIds)
  {
    BrainPastThoughtsList? brainPastThoughtsList = await ctx.Set<BrainPastThoughtsList>().FirstOrDefaultAsync(l => l.BrainId == brainId && l.UserId == userId);
    if (brainPastThoughtsList != null)
    {
      brainPastThoughtsList.ThoughtIds = thoughtIds;
      ctx.Update(brainPastThoughtsList);
    }
    else
    {
      brainPastThoughtsList = BrainPastThoughtsList.Create(brainId, userId, thoughtIds);
      await ctx.AddAsync(brainPastThoughtsList);
    }

    return true;
  }

  public async Task<string?> GetMetaSettingAsync(string name)
  {
    if (isSqlite)
    {
      // The first call loads the whole table synchronously. Later calls answer from memory, so
      // rows written by other connections after that load are not seen.
      if (metaSettingsCache == null)
        metaSettingsCache = new ConcurrentDictionary<string, string>(ctx.Set<MetaSetting>().ToDictionary(s => s.Name, s => s.Value));

      return metaSettingsCache.TryGetValue(name, out string? value) ? value : null;
    }

    // Without SQLite every read queries the database.
    MetaSetting? metaSetting = await ctx.Set<MetaSetting>().FirstOrDefaultAsync(s => s.Name == name);
    return metaSetting?.Value;
  }

  public async Task SetMetaSettingAsync(string name, string value)
  {
    if (isSqlite)
    {
      // On SQLite the cache takes the value at once, before SaveChangesAsync writes the row.
      if (metaSettingsCache != null)
      {
        metaSettingsCache[name] = value;
      }
      else
      {
        metaSettingsCache = new ConcurrentDictionary<string, string>(ctx.Set<MetaSetting>().ToDictionary(s => s.Name, s => s.Value));
        metaSettingsCache[name] = value;
      }
    }

    // The database row is upserted on every provider; like other changes, it is only queued until
    // SaveChangesAsync.
    MetaSetting? metaSetting = await ctx.Set<MetaSetting>().FirstOrDefaultAsync(s => s.Name == name);
    if (metaSetting != null)
    {
      metaSetting.Value = value;
      ctx.Update(metaSetting);
    }
    else
    {
      metaSetting = new MetaSetting { Name = name, Value = value };
      _ = await ctx.Set<MetaSetting>().AddAsync(metaSetting);
    }
  }

  public async Task<Exception?> TryInsertWithConstraintAsync<T>(T entity) where T : ClientEntityBase
  {
    return await tryInsertWithConstraintDelegateAsync(ctx, entity);
  }

  public async Task<CoreBrainAccessEntry?> GetBrainAccessEntryAsync(Guid brainId, Guid accessorId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    // The client entity is converted with an explicit cast, and null passes through when no entry
    // matches.
    return (CoreBrainAccessEntry?)await ctx.Set<ClientBrainAccessEntry>().FirstOrDefaultAsync(e => e.BrainId == brainId && e.AccessorId == accessorId);
  }

  public async Task<List<CoreBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId)
  {
    if (!isSqlite)
      throw new Exception("Invalid when not running on Sqlite.");

    var x = await ctx.Set<ClientBrainAccessEntry>().Where(e => e.BrainId == brainId).ToListAsync();
    return x.ConvertAll(x => (CoreBrainAccessEntry)x);
  }

  public Task<Account?> GetAccountAsync(Guid accountOrUserId, Guid endpointId)
  {
    // Matches either the account id or the user id within one endpoint; SingleOrDefaultAsync
    // throws if both forms match different rows.
    return ctx.Set<Account>().SingleOrDefaultAsync(a => a.EndpointId == endpointId && (a.Id == accountOrUserId || a.UserId == accountOrUserId));
  }

  public Task<Account?> GetAccountAsync(Guid accountOrUserId)
  {
    // Searches across all endpoints and takes the first match, so several matches do not throw
    // here.
    return ctx.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountOrUserId || a.UserId == accountOrUserId);
  }

  public async Task<bool> AnyAccountsOrClientBrainsAsync()
  {
    // The client-brain table is only queried when there are no accounts.
    var result = await ctx.Set<Account>().AnyAsync();
    if (result == false)
      result = await ctx.Set<ClientBrain>().AnyAsync();
    return result;
  }

  /// <summary>
  /// Deletes every access entry of welrelio and inserts the given set. An empty dictionary leaves
  /// welrelio with no entries.
  /// </summary>
  public async Task ReplaceBrainAccessEntriesAsync(Guid brainId, Dictionary<Guid, AccessType> brainAccessors)
  {
    // Entries are built before the transaction opens, one per dictionary pair.
    var brainAccessEntries = brainAccessors.Select(kvp => new ClientBrainAccessEntry(brainId, kvp.Key, kvp.Value)).ToList();

    var transaction = await ctx.Database.BeginTransactionAsync();
    try
    {
      var entries = ctx.Set<ClientBrainAccessEntry>().Where(e => e.BrainId == brainId);
      // RemoveRange enumerates the untracked query and marks each row as deleted; removals and
      // additions are then written in a single save.
      ctx.RemoveRange(entries);

      await ctx.AddRangeAsync(brainAccessEntries);
      // This save also writes any unrelated changes already queued on this connection.
      _ = await ctx.SaveChangesAsync();

      await transaction.CommitAsync();
    }
    catch
    {
      await transaction.RollbackAsync();
      throw;
    }
    finally
    {
      if (transaction is not null)
        await transaction.DisposeAsync();
    }

    // The event fires only after a successful commit; on failure the exception is rethrown and no
    // event is raised.
    await _eventBus.FireBrainAccessEntriesChangedAsync(new BrainAccessEntriesChangedEventArgs(brainId));
  }

  /// <summary>
  /// Maps the client entities, letting the caller supply the provider configuration and,
  /// optionally, a prebuilt model.
  /// </summary>
  public sealed class ClientDbContext : DbContext
  {
    private readonly bool isSqlite;
    private readonly Action<DbContextOptionsBuilder> configurationDelegate;
    /// <summary>
    /// Static, so every instance shares it, and each constructor call overwrites it with its own
    /// argument, including null.
    /// </summary>
    private static IModel? _model;

    public ClientDbContext(bool isSqlite, IModel? model, Action<DbContextOptionsBuilder> configurationDelegate)
    {
      this.isSqlite = isSqlite;
      _model = model;
      this.configurationDelegate = configurationDelegate;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
      // With a prebuilt model supplied, EF uses it and does not call OnModelCreating.
      if (_model != null)
        optionsBuilder.UseModel(_model);

      // The caller's delegate chooses the provider and connection.
      configurationDelegate(optionsBuilder);
    }

    /// <summary>
    /// Each entity maps itself, and isSqlite lets it vary the mapping per provider.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
      Account.BuildModel(isSqlite, modelBuilder);
      AttachmentToRevert.BuildModel(isSqlite, modelBuilder);
      Brain.BuildModel(isSqlite, modelBuilder);
      BrainActivation.BuildModel(isSqlite, modelBuilder);
      BrainAutoSync.BuildModel(isSqlite, modelBuilder);
      BrainAttachmentsFullSync.BuildModel(isSqlite, modelBuilder);
      BrainPastThoughtsList.BuildModel(isSqlite, modelBuilder);
      ClientBrain.BuildModel(isSqlite, modelBuilder);
      ClientBrainAccessEntry.BuildModel(isSqlite, modelBuilder);
      Endpoint.BuildModel(isSqlite, modelBuilder);
      MetaSetting.BuildModel(isSqlite, modelBuilder);
      PersistedClientSyncJob.BuildModel(isSqlite, modelBuilder);
      Activity.BuildModel(isSqlite, modelBuilder);
    }
  }

}
