/*
 * Read-only view of an attachment's owning entity: its id, names, entity kind, creation and
 * modification times, and brain id.
 */
using System;

namespace WelreLio.Core.Model;

public interface IAttachmentSource {

    Guid Id { get; }

    string Name { get; }

    string CleanedUpName { get; }

    Attachment.EntityType SourceType { get; }

    DateTime CreationDateTime { get; }

    DateTime ModificationDateTime { get; }

    Guid BrainId { get; }

}
