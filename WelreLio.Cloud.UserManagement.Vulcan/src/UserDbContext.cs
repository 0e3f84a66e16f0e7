/*
 * Entity Framework Core context over SQL Server exposing users, user groups and group memberships;
 * each instance is built from a connection string and sets up its provider through the shared
 * retry-policy helper when first used.
 */
using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.UserManagement;

namespace WelreLio.Cloud.UserManagement.Vulcan;

public sealed class UserDbContext : DbContext
{
    private readonly string connectionString;

    public DbSet<VulcanUser> Users { get; set; }

    public DbSet<UserGroup> Groups { get; set; }

    public DbSet<UserGroupMembership> GroupMemberships { get; set; }

    public UserDbContext(string connectionString)
    {
        this.connectionString = connectionString;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlServerWithRetryPolicy(connectionString, 30);
    }
}
