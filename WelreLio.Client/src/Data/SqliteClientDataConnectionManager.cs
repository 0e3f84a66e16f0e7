/*
 * Manages the single client meta database at ApplicationDataDirectory/MetaDB/WelreLioMeta.db.
 * GetConnection hands out ClientDataConnection objects that carry a configuration delegate and a
 * constraint-aware insert delegate. EnsureSchemaCreatedAsync runs schema initialization once and
 * shares that task with every caller. ReadMetaSettingDirect reads one setting with plain ADO.NET,
 * without building an EF context.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using WelreLio.Client.Model;
using WelreLio.Core;

namespace WelreLio.Client.Data;

public sealed class SqliteClientDataConnectionManager : IClientDataConnectionManager
{
    private readonly string metaDbFilePath;
    private BackendPlatformInfo _backendPlatformInfo;
    private readonly EventBus _eventBus;
    /// <summary>
    /// Holds the first schema-creation task; because ??= only tests for null, a faulted task stays
    /// cached and later callers receive the same fault.
    /// </summary>
    private Task? _schemaCreatedTask;
    private readonly object _schemaCreatedLock = new();

    public SqliteClientDataConnectionManager(CoreConfiguration coreConfiguration, BackendPlatformInfo backendPlatformInfo, EventBus eventBus)
    {
        metaDbFilePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "MetaDB", "WelreLioMeta.db");
        _backendPlatformInfo = backendPlatformInfo;
        _eventBus = eventBus;
    }

    public Task EnsureSchemaCreatedAsync()
    {
        // The lock makes concurrent first callers share one task instead of each starting its own
        // initialization.
        lock (_schemaCreatedLock)
        {
            _schemaCreatedTask ??= CreateOrUpdateSchemaAsync();

            return _schemaCreatedTask;
        }
    }

    private async Task CreateOrUpdateSchemaAsync()
    {
        await using var conn = GetConnection();
        await conn.InitializeAsync();
    }

    /// <summary>
    /// Gets a connection from the file in the Meta DB folder
    /// </summary>
    public ClientDataConnection GetConnection()
    {
        if (!File.Exists(metaDbFilePath))
        {
            // No database file yet: make sure the folder exists and remove stale WAL/SHM files.
            Directory.CreateDirectory(Path.GetDirectoryName(metaDbFilePath)!);
            // SQLite names these companion files by appending -wal and -shm to the database path,
            // so leftovers from an earlier file would otherwise be paired with the new one.
            var walFile = metaDbFilePath + "-wal";
            var shmFile = metaDbFilePath + "-shm";
            if (File.Exists(walFile))
            {
                File.Delete(walFile);
            }

            if (File.Exists(shmFile))
            {
                File.Delete(shmFile);
            }
        }

        IModel? model = null;
        if (_backendPlatformInfo.UseCompiledDbModels)
        {
            model = ClientDbContextModel.ClientDbContextModel.Instance;
        }

        // The insert delegate is handed to the connection so that unique inserts can report a
        // conflict instead of throwing.
        return new ClientDataConnection(isSqlite: true, model: model,
            ConfigurationDelegate,
            TryInsertWithConstraintDelegateAsync,
            _eventBus);
    }

    private void ConfigurationDelegate(DbContextOptionsBuilder optionsBuilder)
    {
        SqliteDataConnectionHelper.Configure(optionsBuilder, metaDbFilePath);
    }

    /// <summary>
    /// Sqlite does not support a write lock (only a read lock), so there can be a race condition when inserting
    /// a unique record. The insertion must be attempted and the error handled.
    /// </summary>
    private static async Task<Exception?> TryInsertWithConstraintDelegateAsync(DbContext ctx, ClientEntityBase entity)
    {
        // The entity is tracked before the try, so on a conflict it must be removed again.
        await ctx.AddAsync(entity);
        try
        {
            await ctx.SaveChangesAsync();
            return null;
        }
        catch (DbUpdateException ex) when (ex.InnerException is SqliteException { SqliteErrorCode: 19 })
        {
            // Code 19 is SQLITE_CONSTRAINT; removing the entity stops the next SaveChangesAsync
            // from retrying the failed insert, and the exception is returned rather than thrown,
            // with null meaning success; other errors propagate.
            ctx.Remove(entity);
            return ex;
        }
    }

    public static string? ReadMetaSettingDirect(CoreConfiguration coreConfiguration, string settingName)
    {
        // Static and built from the same folder and file names as the constructor, so it can run
        // before any manager exists; returns null when the file is absent.
        var metaDbFilePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "MetaDB", "WelreLioMeta.db");
        if (!File.Exists(metaDbFilePath))
            return null;

        try
        {
            using var conn = new SqliteConnection($"Data Source={metaDbFilePath};Pooling=False;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM MetaSettings WHERE Name = @name";
            cmd.Parameters.AddWithValue("@name", settingName);
            // ExecuteScalar gives null when no row matches, and the as cast also yields null for a
            // non-string value.
            return cmd.ExecuteScalar() as string;
        }
        catch
        {
            // Any failure, such as a missing MetaSettings table or a locked file, is reported as
            // null, the same as an unknown setting.
            return null;
        }
    }
}
