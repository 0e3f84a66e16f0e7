/*
 * Log record of one authentication attempt: when it happened, the user value and IP address
 * supplied, the outcome, the source type and free-form extra data. It is mapped to its own table
 * on top of the shared EntityBase configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Cloud.Core.Model;

public sealed class AuthenticationLogEntry : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entityTypeBuilder = modelBuilder.Entity<AuthenticationLogEntry>();
        EntityBase.BuildModel<AuthenticationLogEntry>(isSqlite, entityTypeBuilder);
        entityTypeBuilder.ToTable("AuthenticationLogEntries");
        // Only under SQLite is Time stored as a tick count through DateTimeToTicksConverter; other
        // providers keep their native date column.
        if (isSqlite)
            entityTypeBuilder.Property(m => m.Time).HasConversion(new DateTimeToTicksConverter());
    }

    public DateTime Time { get; set; }
    public string SuppliedUserValue { get; set; }
    public string IpAddress { get; set; }
    public AuthenticationResultStatus ResultStatus { get; set; }
    public AuthenticationSourceType SourceType { get; set; }
    public string ExtraData { get; set; }
}
