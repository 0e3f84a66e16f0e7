using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;
using WelreLio.Sys;

namespace WelreLio.Core.Model;

/// <summary>
/// One setting of a brain, stored as text. Its id follows from the brain and the key, so each
/// brain has at most one setting per key.
/// </summary>
[DataContract]
[Table("BrainSettings")]
public class BrainSetting : SyncEntityBase
{
    [DataMember(Name = "Value")]
    [Column("Value")]
    public string? Value { get; set; }

    public BrainSetting()
    {
    }

    /// <summary>The brain's setting for the key, holding the value, made now.</summary>
    public BrainSetting(Guid brainId, BrainSettingKey key, string? value)
    {
        Id = GetId(brainId, key);
        BrainId = brainId;
        Value = value;
        CreationDateTime = ModificationDateTime = DateTime.UtcNow;
    }

    public static Guid GetId(Guid brainId, BrainSettingKey key) => GuidUtility.Create(brainId, key.AsInt().ToString());

    /// <summary>
    /// The key this setting is stored under; <see cref="BrainSettingKey.Invalid"/> when none.
    /// </summary>
    public BrainSettingKey GetBrainSettingKey() =>
        Enum.GetValues<BrainSettingKey>().FirstOrDefault(k => GetId(BrainId, k) == Id, BrainSettingKey.Invalid);

    public static BrainSetting CreateNew(Guid brainId, BrainSettingKey key)
    {
        var now = DateTime.UtcNow;
        return new BrainSetting
        {
            Id = GetId(brainId, key),
            BrainId = brainId,
            CreationDateTime = now,
            ModificationDateTime = now,
        };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder) =>
        BuildModel(isSqlite, modelBuilder.Entity<BrainSetting>());
}
