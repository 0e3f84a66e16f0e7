using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// Base of the server tables: a Guid key, compared by Id alone. BuildModel applies the shared
/// mapping; on SQLite the key is stored as text.
/// </summary>
public abstract class EntityBase
{
    public Guid Id { get; set; }

    public static void BuildModel<T>(bool isSqlite, EntityTypeBuilder<T> entityTypeBuilder) where T : EntityBase
    {
        entityTypeBuilder.HasKey(e => e.Id);
        if (isSqlite)
            entityTypeBuilder.Property(e => e.Id).HasConversion<string>();
    }

    public override bool Equals(object? obj) => obj is EntityBase o && o.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();
}
