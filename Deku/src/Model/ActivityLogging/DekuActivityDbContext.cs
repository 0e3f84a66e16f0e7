/*
 * Points the activity-logging database context at a SQLite file under a given application data
 * directory, and supplies a factory that creates a new context on each call from that same
 * directory.
 */
using Microsoft.EntityFrameworkCore;
using WelreLio.Client.Data;
using VulcanShared.Model.ActivityLogging;

namespace Deku.Model.ActivityLogging;

public class DekuActivityDbContext : ActivityDbContext
{
    readonly string metaDbFilePath;

    public DekuActivityDbContext(string applicationDataDirectory) : base() // Call the base constructor
    {
        // The path is fixed at construction, so every context made by the factory below opens the
        // same MetaDB/WelreLioMeta.db file.
        metaDbFilePath = Path.Combine(applicationDataDirectory, "MetaDB", "WelreLioMeta.db");
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        SqliteDataConnectionHelper.Configure(optionsBuilder, metaDbFilePath);
    }
}

public sealed class DekuActivityDbContextFactory : IActivityDbContextFactory
{
    private readonly string _applicationDataDirectory;

    public DekuActivityDbContextFactory(string applicationDataDirectory)
    {
        _applicationDataDirectory = applicationDataDirectory;
    }

    public ActivityDbContext GetDbContext() => new DekuActivityDbContext(_applicationDataDirectory);
}
