/*
 * Holds a SQL Server connection string and returns a new LicenseDbContext on every call, which the
 * caller disposes.
 */
namespace WelreLio.Cloud.UserManagement.Vulcan;

public sealed class LicenseDbContextFactory
{
    private readonly string sqlServerConnectionString;

    public LicenseDbContextFactory(string sqlServerConnectionString)
    {
        this.sqlServerConnectionString = sqlServerConnectionString;
    }

    public LicenseDbContext GetDbContext()
    {
        return new LicenseDbContext(sqlServerConnectionString);
    }
}
