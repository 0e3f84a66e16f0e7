using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Data;

namespace WelreLio.Cloud.UserManagement.Vulcan;

/// <summary>
/// EF Core context over the license tables; it builds its own SQL Server options from the stored
/// connection string rather than taking injected options.
/// </summary>
public class LicenseDbContext : DbContext
{
    private readonly string connectionString;

    public DbSet<LicenseGroup> LicenseGroups { get; set; }

    public DbSet<LicenseGroupMember> LicenseGroupMembers { get; set; }

    public LicenseDbContext(string connectionString)
    {
        this.connectionString = connectionString;
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Configure LicenseGroupMember's composite primary key data annotation.
        // Use the FluentAPI on OnModelCreating instead of the DataAnnotation [Key], as it can only be applied to a single column.
        modelBuilder.Entity<LicenseGroupMember>().HasKey(e => new { e.LicenseGroupId, e.UserId });
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The 30 is passed through to the retry-policy helper; its meaning is set by that helper.
        optionsBuilder.UseSqlServerWithRetryPolicy(connectionString, 30);
    }
}
