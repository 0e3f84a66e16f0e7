/*
 * Opens and checks the per-brain SQLite databases, each stored as "User.db" for the user meta
 * brain or "Brain.db" otherwise, inside the directory the resolver factory returns for an access
 * context. GetConnection wraps that file in a BrainDataConnection configured through
 * SqliteDataConnectionHelper, using the compiled model when the platform asks for it.
 * GetBrainDatabaseStateAsync and InitializeNewBrainAsync derive the same path and then work
 * through that connection. The integrity-check time is written to the client database rather than
 * to the brain file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Runtime.CompilerServices;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.Data;

public sealed class SqliteBrainDataConnectionManager : IBrainDataConnectionManager
{
    public int ConnectionCount => -1;

    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    private readonly IClientDataConnectionManager clientDataConnectionManager;

    public SqliteBrainDataConnectionManager(BackendPlatformInfo backendPlatformInfo, IBrainFilePathResolverFactory brainFilePathResolverFactory, IClientDataConnectionManager clientDataConnectionManager)
    {
        this._backendPlatformInfo = backendPlatformInfo;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.clientDataConnectionManager = clientDataConnectionManager;
    }

    public bool SupportsConcurrentReadWrite => false;

    /// <summary>
    /// The time is kept on each brain's row in the client database (Brain.LastIndexIntegrityCheck);
    /// brains without a row there are skipped.
    /// </summary>
    public async Task SetLastIndexIntegrityCheckDateTimeAsync(DateTime theBackupTime, List<AccessContext> accessContexts)
    {
        // One client connection serves every access context, and all changed rows are written by
        // the single SaveChangesAsync call after the loop.
        await using var conn = clientDataConnectionManager.GetConnection();
        foreach (var accessContext in accessContexts)
        {
            var brain = await conn.GetAsync<WelreLio.Client.Model.Brain>(accessContext.BrainId);
            if (brain == null)
                continue;
            brain.LastIndexIntegrityCheck = theBackupTime;
            conn.Update(brain);
        }
        await conn.SaveChangesAsync();
    }

    public string GetConnectionReport()
    {
        return "SqliteBrainDataConnectionManager does not support connection reports.";
    }

    private string GetBrainDbFilePath(AccessContext accessContext)
    {
        // Both kinds of brain share one directory layout; only the file name differs, so the two
        // kinds never use the same database file.
        var baseFileName = accessContext.IsUserMetaBrain ? "User.db" : "Brain.db";
        return Path.Combine(brainFilePathResolverFactory.ResolveBrainDirectory(accessContext), baseFileName);
    }

    public BrainDataConnection GetConnection(AccessContext accessContext,
        [CallerMemberName] string callerName = "")
    {
        var brainDbFilePath = GetBrainDbFilePath(accessContext);

        IModel? model = null;
        if (_backendPlatformInfo.UseCompiledDbModels)
        {
            // The shared compiled model instance is used only when the platform enables it;
            // otherwise model stays null.
            model = BrainDbContextModel.BrainDbContextModel.Instance;
        }

        var brainDataConn =
            new BrainDataConnection(accessContext.BrainId, _backendPlatformInfo, allowDatabaseCreation: true,
                compiledModel: model,
                optionsBuilder =>
                {
                    SqliteDataConnectionHelper.Configure(optionsBuilder, brainDbFilePath);
                });

        if (!Utils.EnableUsageContextTracking)
        {
            brainDataConn.UsageContext = OperationContext.DescribeCall(callerName);
        }

        return brainDataConn;
    }

    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Data.SqliteBrainDataConnectionManager");

    /// <summary>
    /// A missing file and a file with zero thoughts both count as Empty; only a SQLite
    /// corrupt-database error (code 11), as thrown by the count query or wrapped in
    /// DbUpdateException, counts as Corrupted.
    /// </summary>
    public async Task<BrainDatabaseState> GetBrainDatabaseStateAsync(AccessContext accessContext)
    {
        var brainDbFilePath = GetBrainDbFilePath(accessContext);

        // The existence check comes first because opening a SQLite connection in the default mode
        // creates a missing file, which would leave an empty database behind only to report its
        // state.
        if (File.Exists(brainDbFilePath))
        {
            try
            {
                await using var conn = GetConnection(accessContext);

                // Check if there is any data.
                try
                {
                    // Any failure while counting other than a corrupt-database error, such as a
                    // missing table, is swallowed and falls through to Empty.
                    var countThoughts = await conn.CountThoughtsAsync();
                    // For example, 3 thoughts gives Valid, while 0 thoughts falls through to Empty
                    // below.
                    if (countThoughts > 0)
                    {
                        // There is some data.
                        return BrainDatabaseState.Valid;
                    }
                }
                catch (Exception ex) when (ex is not (SqliteException { SqliteErrorCode: 11 } or DbUpdateException { InnerException: SqliteException { SqliteErrorCode: 11 } }))
                {
                    // There is no data
                }

                // WelreLio has no data.
                return BrainDatabaseState.Empty;
            }
            catch (Exception ex) when (ex is SqliteException { SqliteErrorCode: 11 } or DbUpdateException { InnerException: SqliteException { SqliteErrorCode: 11 } })
            {
                // The full exception is logged before the brain is reported as Corrupt; the
                // exception itself is not rethrown.
                logger.Error($"Exception caught while verifying data for [{brainDbFilePath}]: {ex}");
                return BrainDatabaseState.Corrupt;
            }
        }
        else
        {
            // File not found -> can be treated as empty database
            return BrainDatabaseState.Empty;
        }
    }

    public async Task InitializeNewBrainAsync(AccessContext accessContext)
    {
        var brainDbFilePath = GetBrainDbFilePath(accessContext);
        // An existing file is never overwritten, so a second call for the same context throws.
        if (File.Exists(brainDbFilePath))
        {
            throw new Exception("Cannot initialize new Brain. File already exists.");
        }

        // The directory must exist before File.Create, and Close releases the handle so the
        // connection below can open the new empty file and build its schema.
        Directory.CreateDirectory(Path.GetDirectoryName(brainDbFilePath)!);
        File.Create(brainDbFilePath).Close();

        await using var conn = GetConnection(accessContext);
        await conn.InitializeAsync();
    }
}
