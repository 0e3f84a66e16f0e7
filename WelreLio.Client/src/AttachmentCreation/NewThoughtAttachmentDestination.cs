using WelreLio.Core.Model;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace WelreLio.Client.AttachmentCreation;

/// <summary>
/// Describes a destination for attachments pointing to a new thought (i.e. the Client is invoked
/// using a context menu from a thought).
/// </summary>
public sealed class NewThoughtAttachmentDestination : IAttachmentDestination
{
    private readonly Guid parentId;
    private readonly LinkRelation relation;

    private bool isPrepared;

    public Guid EntityId { get; private set; }

    public EntityType EntityType => EntityType.Thought;

    public bool IsNewEntity => true;

    public Guid ParentThoughtId => parentId;

    /// <param name="relation">How the new thought is linked from <paramref name="parentId"/>
    /// (Child unless told; Parent and Jump for drops on those zones); ignored without a parent.</param>
    public NewThoughtAttachmentDestination(Guid parentId, LinkRelation relation = LinkRelation.Child)
    {
        this.parentId = parentId;
        this.relation = relation;
    }

    public async Task<bool> PrepareAsync(
        BrainContext brainContext, string? proposedThoughtName, bool activateLastCreatedThought)
    {
        // The flag is set before the create call, so a failed creation is not retried. Later calls
        // report success only when the first call created the thought.
        if (isPrepared is true)
        {
            return EntityId != Guid.Empty;
        }
        else
        {
            isPrepared = true;
        }

        var thoughtListResponse = await brainContext.CreateThoughtAsync(
            parentId,
            parentId == Guid.Empty ? LinkRelation.NoValue : relation,
            proposedThoughtName,
            ThoughtKind.Normal,
            default,
            false,
            false,
            activateLastCreatedThought);

        if (thoughtListResponse.IsSuccess())
        {
            // The new note's id is taken from the first thought in the response, and all
            // attachments sharing this destination go to it.
            EntityId = thoughtListResponse.Thoughts.First().Id;
            return true;
        }
        else
        {
            return false;
        }
    }
}
