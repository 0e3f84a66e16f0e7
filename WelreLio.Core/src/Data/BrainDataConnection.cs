using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.Data;

/// <summary>
/// One unit of work on a brain's database (SQLite on clients): reads, and changes that are written
/// by <see cref="SaveChangesAsync"/>. Queries are not tracked; a changed entity is written only when
/// passed to <see cref="UpdateSyncable{T}"/>, <see cref="InsertAsync{T}"/> or a delete.
/// </summary>
public sealed partial class BrainDataConnection : IDataConnection, IDisposable, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Data.BrainDataConnection");

    private readonly BrainDbContext ctx;
    private readonly bool isSqlite;
    private readonly bool allowDatabaseCreation;

    public Guid BrainId { get; init; }
    public string UsageContext { get; set; }
    public Guid ContextId { get; set; }
    public DateTime ConnectionCreatedDateTime { get; init; }
    public bool IsAlive { get; set; }

    public BrainDataConnection(Guid brainId, BackendPlatformInfo backendPlatformInfo, bool allowDatabaseCreation, IModel? compiledModel,
        Action<DbContextOptionsBuilder> configurationDelegate)
    {
        BrainId = brainId;
        isSqlite = backendPlatformInfo.EnvironmentType != EnvironmentType.Server;
        this.allowDatabaseCreation = allowDatabaseCreation;
        ctx = new BrainDbContext(isSqlite, compiledModel, configurationDelegate);
        ctx.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        if (Utils.EnableUsageContextTracking)
            UsageContext = Utils.GetUsageContext(2, 100);
        ConnectionCreatedDateTime = DateTime.UtcNow;
        IsAlive = true;
    }

    /// <summary>
    /// Only for SQLite: creates missing tables (when creation is allowed) and switches the journal
    /// to WAL.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!isSqlite)
            return;

        var connection = ctx.Database.GetDbConnection();
        try
        {
            await connection.OpenAsync();
            if (allowDatabaseCreation)
                await EnsureSchemasAsync(connection);

            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode = WAL;";
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    private async Task EnsureSchemasAsync(System.Data.Common.DbConnection connection)
    {
        await ctx.EnsureSchemaAsync<Thought>(connection);
        await ctx.EnsureSchemaAsync<Link>(connection);
        await ctx.EnsureSchemaAsync<Attachment>(connection);
        await ctx.EnsureSchemaAsync<BrainSetting>(connection);
        await ctx.EnsureSchemaAsync<BrainUser>(connection);
        await ctx.EnsureSchemaAsync<CalendarEvent>(connection);
        await ctx.EnsureSchemaAsync<FieldDefinition>(connection);
        await ctx.EnsureSchemaAsync<FieldInstance>(connection);
        await ctx.EnsureSchemaAsync<ModificationLog>(connection);
        await ctx.EnsureSchemaAsync<SyncPoint>(connection);
        await ctx.EnsureSchemaAsync<Tombstone>(connection);
    }

    /// <summary>
    /// Brings the database's tables up to the model: missing tables and columns are added
    /// (nothing is removed). Only for SQLite; a server database is managed outside.
    /// </summary>
    public async Task MigrateAsync()
    {
        if (!isSqlite)
            return;
        var connection = ctx.Database.GetDbConnection();
        try
        {
            await connection.OpenAsync();
            await EnsureSchemasAsync(connection);
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    public IQueryable<T> Query<T>() where T : SyncEntityBase => ctx.Set<T>();

    public Task<T?> GetAsync<T>(Guid entityId) where T : SyncEntityBase =>
        ctx.Set<T>().SingleOrDefaultAsync(e => e.Id == entityId);

    public Task<List<T>> GetManyAsync<T>(IEnumerable<Guid> entityIds) where T : SyncEntityBase
    {
        var ids = entityIds.ToList();
        return ctx.Set<T>().Where(e => ids.Contains(e.Id)).ToListAsync();
    }

    public Task<List<T>> GetAllInBrainAsync<T>() where T : SyncEntityBase => ctx.Set<T>().ToListAsync();

    public Task<bool> ExistsAsync<T>(Guid entityId) where T : SyncEntityBase => ctx.Set<T>().AnyAsync(e => e.Id == entityId);

    public Task<int> CountAsync<T>() where T : SyncEntityBase => ctx.Set<T>().CountAsync();

    /// <summary>
    /// Those of the ids that have a row of this entity type.
    /// </summary>
    public Task<List<Guid>> GetExistingEntityIdsAsync<T>(IEnumerable<Guid> entityIds) where T : SyncEntityBase
    {
        var ids = entityIds.ToList();
        return ctx.Set<T>().Where(e => ids.Contains(e.Id)).Select(e => e.Id).ToListAsync();
    }

    public async Task InsertAsync<T>(T entity) where T : SyncEntityBase => await ctx.AddAsync(entity);

    public async Task InsertAsync<T>(IEnumerable<T> entities) where T : SyncEntityBase => await ctx.AddRangeAsync(entities);

    /// <summary>
    /// Marks the entity changed. With <paramref name="broadcast"/> (the default) its modification
    /// time becomes now, so the next sync passes the change on; with <paramref name="saveChanges"/>
    /// it is written at once.
    /// </summary>
    public void UpdateSyncable<T>(T entity, bool broadcast = true, bool saveChanges = false) where T : SyncEntityBase
    {
        if (broadcast)
            entity.ModificationDateTime = DateTime.UtcNow;
        ctx.Update(entity);
        if (saveChanges)
            ctx.SaveChanges();
    }

    /// <summary>
    /// As <see cref="UpdateSyncable{T}(T, bool, bool)"/>; change events are raised by the
    /// transaction's evictor, not here, so the entity is always marked for sync.
    /// </summary>
    public void UpdateSyncable<T>(T entity, bool raiseEvents) where T : SyncEntityBase => UpdateSyncable(entity, true, false);

    public void Delete<T>(T entity) where T : SyncEntityBase => ctx.Remove(entity);

    /// <summary>
    /// An entity added in this unit of work and not yet written, or null.
    /// </summary>
    public T? GetAdded<T>(Guid entityId) where T : SyncEntityBase =>
        ctx.ChangeTracker.Entries<T>().FirstOrDefault(e => e.State == EntityState.Added && e.Entity.Id == entityId)?.Entity;

    /// <summary>
    /// Stored rows as this unit of work leaves them: the entities it adds, changes or deletes stand
    /// in for their rows, those that <paramref name="match"/> picks and are not deleted are kept.
    /// </summary>
    public List<T> WithPendingChanges<T>(IEnumerable<T> stored, Func<T, bool> match) where T : SyncEntityBase
    {
        var entries = ctx.ChangeTracker.Entries<T>().ToList();
        var tracked = entries.Select(e => e.Entity.Id).ToHashSet();
        return stored.Where(s => !tracked.Contains(s.Id))
            .Concat(entries.Where(e => e.State != EntityState.Deleted && match(e.Entity)).Select(e => e.Entity)).ToList();
    }

    public async Task DeleteAsync<T>(IEnumerable<Guid> entityIds) where T : SyncEntityBase
    {
        var ids = entityIds.ToList();
        await ctx.Set<T>().Where(e => ids.Contains(e.Id)).ExecuteDeleteAsync();
    }

    /// <summary>
    /// Forgets the entity, so later changes to it are not written.
    /// </summary>
    public void StopTracking<T>(T entity) where T : class => ctx.Entry(entity).State = EntityState.Detached;

    /// <summary>
    /// For bulk writes: changes are no longer looked for in entities already handed out; only what
    /// is passed to the write methods is written.
    /// </summary>
    public void StopTracking() => ctx.ChangeTracker.AutoDetectChangesEnabled = false;

    public Task<int> SaveChangesAsync() => ctx.SaveChangesAsync();

    /// <summary>
    /// False when already disposed (the owner of a transaction and the transaction may both
    /// dispose the connection).
    /// </summary>
    private bool DisposeInternal()
    {
        if (!IsAlive)
            return false;
        if (ctx.ChangeTracker.HasChanges())
            logger.Warn(LogMessage.Create("Uncommitted data changes detected."));
        IsAlive = false;
        return true;
    }

    public void Dispose()
    {
        if (DisposeInternal())
            ctx.Dispose();
    }

    public ValueTask DisposeAsync() => DisposeInternal() ? ctx.DisposeAsync() : ValueTask.CompletedTask;

    public sealed class BrainDbContext : DbContext
    {
        private readonly bool isSqlite;
        private readonly IModel? model;
        private readonly Action<DbContextOptionsBuilder> configurationDelegate;

        public BrainDbContext(bool isSqlite, IModel? model, Action<DbContextOptionsBuilder> configurationDelegate)
        {
            this.isSqlite = isSqlite;
            this.model = model;
            this.configurationDelegate = configurationDelegate;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // With a prebuilt model, OnModelCreating is not used.
            if (model != null)
                optionsBuilder.UseModel(model);
            configurationDelegate(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            Thought.BuildModel(isSqlite, modelBuilder);
            Link.BuildModel(isSqlite, modelBuilder);
            Attachment.BuildModel(isSqlite, modelBuilder);
            BrainSetting.BuildModel(isSqlite, modelBuilder);
            BrainUser.BuildModel(isSqlite, modelBuilder);
            CalendarEvent.BuildModel(isSqlite, modelBuilder);
            FieldDefinition.BuildModel(isSqlite, modelBuilder);
            FieldInstance.BuildModel(isSqlite, modelBuilder);
            ModificationLog.BuildModel(isSqlite, modelBuilder);
            SyncPoint.BuildModel(isSqlite, modelBuilder);
            Tombstone.BuildModel(isSqlite, modelBuilder);
        }
    }
}
