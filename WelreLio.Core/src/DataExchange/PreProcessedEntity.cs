using System.Runtime.Serialization;

namespace WelreLio.Core.DataExchange;

/// <summary>
/// Each data member has a fixed name, so the serialized names stay the same if a property is
/// renamed.
/// </summary>
[DataContract]
public sealed class PreProcessedEntity<T>
{
    /// <summary>
    /// Indicates whether the entity is new. When that is false, the client knows that it is receiving an updated
    /// version of an existing entity and will perform its own logic for replacing the existing.
    /// </summary>
    [DataMember(Name = "IsNew")]
    public bool IsNew { get; set; }

    /// <summary>
    /// The entity being pre-processed.
    /// </summary>
    [DataMember(Name = "Entity")]
    public T Entity { get; set; } = default!;

    public PreProcessedEntity()
    {
    }
}
