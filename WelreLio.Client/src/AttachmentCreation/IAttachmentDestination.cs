/*
 * Describes the entity an attachment is added to: its type, id, parent thought and whether it is
 * new.
 */
using WelreLio.Core.Model;

namespace WelreLio.Client.AttachmentCreation;

public interface IAttachmentDestination
{
    Task<bool> PrepareAsync(BrainContext brainContext, string proposedThoughtName, bool activateLastCreatedThought);

    Attachment.EntityType EntityType { get; }

    Guid EntityId { get; }

    bool IsNewEntity { get; }

    Guid ParentThoughtId { get; }
}
