using Microsoft.EntityFrameworkCore;

namespace WelreLio.Cloud.Core.Data;

public static class DbContextOptionsBuilderExtensions
{
    /// <summary>
    /// SQL Server with transient-failure retries; commandTimeout is in seconds.
    /// </summary>
    public static DbContextOptionsBuilder UseSqlServerWithRetryPolicy(this DbContextOptionsBuilder optionsBuilder, string connectionString, int commandTimeout)
    {
        return optionsBuilder.UseSqlServer(connectionString, o => o.EnableRetryOnFailure().CommandTimeout(commandTimeout));
    }
}
