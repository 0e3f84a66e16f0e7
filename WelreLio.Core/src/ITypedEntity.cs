using System;

namespace WelreLio.Core
{
	/// <summary>
	/// Opt-in for entity types that have per-instance "type" metadata (BrainType, LinkType, ThoughtType)
	/// reachable as a typed nullable Guid. Drives <see cref="Data.SimpleEntityAccessHandler"/>'s
	/// cascade-on-delete against the Types table by type-discriminated filter instead of reflection.
	///
	/// Add a new implementation when adding a new entity that has a distinct
	/// <c>Type&lt;TEntityType&gt;EntityType</c> column (e.g., AttachmentType, NoteTemplateType).
	/// </summary>
	public interface ITypedEntity
	{
		/// <summary>
		/// Null means the entity has no type assigned, so the cascade on delete skips it.
		/// </summary>
		Guid? TypeId { get; }
	}
}
