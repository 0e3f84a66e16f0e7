/*
 * Activity database context bound to SQL Server. Each instance keeps the connection string it was
 * built with and applies it, with a retry policy, when Entity Framework configures the context.
 */
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Data;

namespace VulcanShared.Model.ActivityLogging;

public class SqlServerActivityDbContext : ActivityDbContext
{
    private readonly string _sqlServerConnectionString;

    public SqlServerActivityDbContext(string connectionString)
    {
        _sqlServerConnectionString = connectionString;
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlServerWithRetryPolicy(_sqlServerConnectionString, 30);
    }
}
