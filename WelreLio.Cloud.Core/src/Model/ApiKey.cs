/*
 * Persisted API key belonging to a user, mapped to the ApiKeys table through the shared EntityBase
 * model setup. It carries the key and its display string, creation and last-use times, a usage
 * counter and an expired flag.
 */
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Cloud.Core.Model;

public class ApiKey : EntityBase
{
    public ApiKey(Guid userId, string name, string key, string keyDisplayString, DateTime created, DateTime? lastUsed, int usageCount, bool isExpired)
    {
        // A new Id is generated on every construction instead of being passed in, so two instances
        // built from identical arguments get different identifiers.
        Id = Guid.NewGuid();
        UserId = userId;
        Name = name;
        Key = key;
        KeyDisplayString = keyDisplayString;
        Created = created;
        LastUsed = lastUsed;
        UsageCount = usageCount;
        IsExpired = isExpired;
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entityTypeBuilder = modelBuilder.Entity<ApiKey>();
        // The common EntityBase configuration is applied first, then the table name is set on the
        // same builder.
        EntityBase.BuildModel<ApiKey>(isSqlite, entityTypeBuilder);
        entityTypeBuilder.ToTable("ApiKeys");
    }

    public Guid UserId { get; set; }
    public string Name { get; set; }
    public string Key { get; set; }
    public string KeyDisplayString { get; set; }
    public DateTime Created { get; set; }
    public DateTime? LastUsed { get; set; }
    public int UsageCount { get; set; }
    public bool IsExpired { get; set; }
}
