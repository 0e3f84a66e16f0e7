// Part of the cloud server stand-in (see Program.cs): where the cloud copy of each brain lives.
// Each brain (the users' meta brains too) keeps its own SQLite database through the project's
// BrainDataConnection, as a device keeps it, and its attachment files in source folders beside
// it: {BaseDataDirectory}/Brains/{brainId}/Brain.db and .../{brainId}/{sourceId}/...
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;

namespace WelreLio.CloudServer;

public sealed class CloudBrainStore : IBrainDataConnectionManager, IBrainFilePathResolverFactory, INativeCoreUtilities
{
    /// <summary>
    /// BrainDataConnection maps a brain for SQLite unless the platform is the SQL Server cloud;
    /// the brains here are SQLite files, so their connections are made as an API host's.
    /// </summary>
    private static readonly BackendPlatformInfo SqliteBrainPlatform = BackendPlatformInfo.Create(Environment.MachineName,
        typeof(CloudBrainStore).Assembly.GetName().Version!, EnvironmentType.VulcanApi, OsType.Linux, Environment.OSVersion.Version,
        Environment.OSVersion.VersionString, Environment.MachineName);

    private readonly string _brainsDirectory;

    public CloudBrainStore(CloudConfiguration cloudConfiguration)
    {
        _brainsDirectory = Path.Combine(cloudConfiguration.BaseDataDirectory, "Brains");
    }

    /// <summary>
    /// The server's settings for the project's core classes (sync working files, temp files)
    /// under the same data directory.
    /// </summary>
    public static CoreConfiguration CreateCoreConfiguration(CloudConfiguration cloudConfiguration) => new()
    {
        ApplicationDataDirectory = cloudConfiguration.BaseDataDirectory,
        ExtractedResourcesDirectory = cloudConfiguration.BaseDataDirectory,
        BrainDataDirectory = Path.Combine(cloudConfiguration.BaseDataDirectory, "Brains"),
        SearchIndexDirectory = Path.Combine(cloudConfiguration.BaseDataDirectory, "SearchIndex"),
        WorkingDirectory = Path.Combine(cloudConfiguration.BaseDataDirectory, "Working")
    };

    public bool SupportsConcurrentReadWrite => false;

    public int ConnectionCount => -1;

    public string GetConnectionReport() => "The cloud server stand-in keeps no connection report.";

    /// <summary>
    /// A brain's tables are made the first time it is opened, so a brain (or meta brain) the
    /// server has not stored yet reads as empty.
    /// </summary>
    public BrainDataConnection GetConnection(AccessContext accessContext, [CallerMemberName] string callerName = "")
    {
        var databasePath = GetDatabasePath(accessContext.BrainId);
        var isNew = !File.Exists(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        var connection = new BrainDataConnection(accessContext.BrainId, SqliteBrainPlatform, allowDatabaseCreation: true, compiledModel: null,
            optionsBuilder => optionsBuilder.UseSqlite($"Data Source={databasePath};Pooling=False;"));
        if (isNew)
            connection.InitializeAsync().GetAwaiter().GetResult();
        return connection;
    }

    public async Task<BrainDatabaseState> GetBrainDatabaseStateAsync(AccessContext accessContext)
    {
        if (!File.Exists(GetDatabasePath(accessContext.BrainId)))
            return BrainDatabaseState.Empty;
        await using var connection = GetConnection(accessContext);
        return await connection.CountThoughtsAsync() > 0 ? BrainDatabaseState.Valid : BrainDatabaseState.Empty;
    }

    public async Task InitializeNewBrainAsync(AccessContext accessContext)
    {
        await using var connection = GetConnection(accessContext);
        await connection.InitializeAsync();
    }

    public Task SetLastIndexIntegrityCheckDateTimeAsync(DateTime theBackupTime, List<AccessContext> accessContexts) => Task.CompletedTask;

    private string GetDatabasePath(Guid brainId) => Path.Combine(_brainsDirectory, brainId.ToString(), "Brain.db");

    public void RegisterSpecialBrainDirectory(Guid brainId, string path) => throw new NotSupportedException();

    public string ResolveBrainDirectory(AccessContext accessContext) => Path.Combine(_brainsDirectory, accessContext.BrainId.ToString());

    public BrainFilePathResolver CreateWithAccessContext(AccessContext accessContext) =>
        CreateWithBaseDirectory(ResolveBrainDirectory(accessContext));

    public BrainFilePathResolver CreateWithBaseDirectory(string baseDirectory) =>
        new(sourceId => Path.Combine(baseDirectory, sourceId.ToString()));

    public bool RecycleDirectory(string path)
    {
        Directory.Delete(path, true);
        return true;
    }

    /// <summary>The server's folders are never locked: only a device shows a brain read-only.</summary>
    public void LockReadOnlyFolder(string folder, bool locked)
    {
    }

    public long GetFreeSpace(string path) => new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
}
