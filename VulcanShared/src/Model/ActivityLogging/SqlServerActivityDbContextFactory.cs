/*
 * Creates activity contexts on demand. Each GetDbContext call returns a new SQL Server context
 * over the same connection string, which the caller then owns and disposes.
 */
using WelreLio.Cloud.Core.Data;

namespace VulcanShared.Model.ActivityLogging;

public sealed class SqlServerActivityDbContextFactory : IActivityDbContextFactory
{
    private readonly string _sqlServerConnectionString;
    
    public SqlServerActivityDbContextFactory(string sqlServerConnectionString)
    {
        _sqlServerConnectionString = sqlServerConnectionString;
    }
    
    public ActivityDbContext GetDbContext()
    {
        var dbContext = new SqlServerActivityDbContext(_sqlServerConnectionString);

        return dbContext;
    }
}
