using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace WelreLio.Client.AttachmentCreation;

/// <summary>
/// Describes a destination for attachments pointing to an existing entity (i.e. the Client is invoked
/// using a context menu from an existing entity).
/// </summary>
public sealed class ExistingEntityAttachmentDestination : IAttachmentDestination
{
    public Guid EntityId { get; private set; }

    public EntityType EntityType { get; private set; }

    public bool IsNewEntity => false;

    /// <summary>
    /// An existing entity has no parent thought, so reading this property always throws.
    /// </summary>
    public Guid ParentThoughtId => throw new NotSupportedException();

    public ExistingEntityAttachmentDestination(Guid entityId, EntityType entityType)
    {
        EntityId = entityId;
        EntityType = entityType;
    }

    /// <summary>
    /// An existing entity needs no preparation, so this always succeeds and ignores the name and
    /// activation arguments.
    /// </summary>
    public async Task<bool> PrepareAsync(
        BrainContext brainContext, string? proposedThoughtName, bool activateLastCreatedThought) => true;
}
