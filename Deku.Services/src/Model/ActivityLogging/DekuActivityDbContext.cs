using Microsoft.EntityFrameworkCore;
using WelreLio.Client.Data;
using VulcanShared.Model.ActivityLogging;

namespace Deku.Services.Model.ActivityLogging;
/// <summary>
/// Sends activity logging to the shared SQLite meta database under the application data directory.
/// </summary>
public class DekuActivityDbContext : ActivityDbContext
{
    private readonly string metaDbFilePath;

    public DekuActivityDbContext(string applicationDataDirectory)
    {
        // For example, a directory of C:\Data gives C:\Data\MetaDB\WelreLioMeta.db.
        metaDbFilePath = Path.Combine(applicationDataDirectory, "MetaDB", "WelreLioMeta.db");
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // this allows us to use the same database for both applications
        SqliteDataConnectionHelper.Configure(optionsBuilder, metaDbFilePath);
    }
}
