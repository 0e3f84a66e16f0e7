using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace WelreLio.Client.Data;

public class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// One stateless instance is shared by every context the helper configures.
    /// </summary>
    public static readonly SqlitePragmaInterceptor Instance = new SqlitePragmaInterceptor();

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        SetPragmas(connection);
    }

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        SetPragmas(connection);
        return Task.CompletedTask;
    }

    private static void SetPragmas(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // busy_timeout makes a locked database wait up to 200 milliseconds before failing, and
        // journal_mode WAL switches the file to write-ahead logging, which creates the -wal and
        // -shm companion files.
        cmd.CommandText = "PRAGMA busy_timeout = 200; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();
    }
}
