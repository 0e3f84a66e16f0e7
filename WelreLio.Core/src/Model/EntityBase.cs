using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using WelreLio.Core.Data;

namespace WelreLio.Core.Model;

/// <summary>
/// Defines the properties and behaviour that is shared by all BrainObject types.
/// </summary>
[DataContract]
public abstract class EntityBase : IEquatable<EntityBase>
{
	/// <summary>
	/// Gets/sets the id
	/// </summary>
	[Key]
	[Column("Id")]
	[DataMember(Name = "Id", IsRequired = true)]
	public Guid Id { get; set; }

	/// <summary>
	/// Called to compare this object with another for equality.
	/// </summary>
	public override bool Equals(object? obj)
	{
		// Anything that is not an EntityBase becomes null here, so the comparison returns false.
		return Equals(obj as EntityBase);
	}

	/// <summary>
	/// Called to compare this object with an EntityBase-derived object for equality.
	/// </summary>
	public bool Equals(EntityBase? o)
	{
		// Ignore properties we don't want to commit for the comparison
		if (o == null)
		{
			return false;
		}

		// Identity is the Id alone. Other fields and the concrete type are not compared.
		return Id == o.Id;
	}

	/// <summary>
	/// Get the hash code of this object.
	/// </summary>
	public override int GetHashCode()
	{
		// The hash uses only Id, so Id must not change while the object is in a hash-based
		// collection.
		return Id.GetHashCode();
	}
}
