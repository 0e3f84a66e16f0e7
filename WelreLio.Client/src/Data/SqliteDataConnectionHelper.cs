using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Data;

public class SqliteDataConnectionHelper
{
    public const string META_DB_FOLDER = "MetaDB";
    public const string META_DB_FILE = "WelreLioMeta.db";

    /// <summary>
    /// Pooling is disabled so each connection closes its file, and the interceptor runs on every
    /// open.
    /// </summary>
    public static void Configure(DbContextOptionsBuilder optionsBuilder, string dbFilePath)
    {
        var connectionString = $"Data Source={dbFilePath};Pooling=False;";
        optionsBuilder.UseSqlite(connectionString).AddInterceptors(SqlitePragmaInterceptor.Instance);
    }
}
