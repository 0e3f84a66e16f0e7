/*
 * Holds a SQL Server connection string and returns a new UserDbContext on every call; nothing is
 * cached or shared between contexts.
 */
namespace WelreLio.Cloud.UserManagement.Vulcan;

public sealed class VulcanUserDbContextFactory
{
    private readonly string sqlServerConnectionString;

    public VulcanUserDbContextFactory(string sqlServerConnectionString)
    {
        this.sqlServerConnectionString = sqlServerConnectionString;
    }

    public UserDbContext GetDbContext()
    {
        return new UserDbContext(sqlServerConnectionString);
    }
}
