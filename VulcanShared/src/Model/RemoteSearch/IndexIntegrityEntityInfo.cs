using System;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// Container for entity information related to the integrity of the search indexes.
    /// </summary>
    public class IndexIntegrityEntityInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">The Id of the entity.</param>
        /// <param name="hasThoughtSourceType">Whether this entity has the type ThoughtType.Source or not.</param>
        /// <param name="isAttachmentSource">Whether this entity is an attachment source.</param>
        /// <param name="isAttachment">Whether this entity is an attachment.</param>
        /// <param name="isCalendarEvent">Whether this entity is a calendar event.</param>
        /// <param name="isDeleted">Whether this entity has been deleted.</param>
        public IndexIntegrityEntityInfo(Guid entityId, bool hasThoughtSourceType, bool isAttachmentSource, bool isAttachment, bool isCalendarEvent, bool isDeleted)
        {
            // Every flag is fixed here. The properties have no setters, so an instance cannot
            // change after it is built.
            EntityId = entityId;
            HasThoughtSourceType = hasThoughtSourceType;
            IsAttachmentSource = isAttachmentSource;
            IsAttachment = isAttachment;
            IsCalendarEvent = isCalendarEvent;
            IsDeleted = isDeleted;
        }

        /// <summary>
        /// Gets the Id of the entity.
        /// </summary>
        public Guid EntityId { get; }

        /// <summary>
        /// Gets whether this entity has the type ThoughtType.Source or not.
        /// </summary>
        public bool HasThoughtSourceType { get; }

        /// <summary>
        /// Gets whether this entity is an attachment source.
        /// </summary>
        public bool IsAttachmentSource { get; }

        /// <summary>
        /// Gets whether this entity is an attachment.
        /// </summary>
        public bool IsAttachment { get; }

        /// <summary>
        /// Gets whether this entity is a calendar event.
        /// </summary>
        public bool IsCalendarEvent { get; }

        /// <summary>
        /// Gets whether this entity has been deleted.
        /// </summary>
        public bool IsDeleted { get; }
    }
}
