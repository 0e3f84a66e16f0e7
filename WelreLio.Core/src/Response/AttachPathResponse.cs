using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Reply to attaching a path, either the created attachment or a conflict description.
/// </summary>
public class AttachPathResponse : Response<AttachPathResponse>
{
    [DataMember(Name = "data")]
    public AttachPathResponseData Data { get; set; }

    public static AttachPathResponse CreateSuccess(Attachment attachment)
    {
        return new AttachPathResponse { Data = new AttachPathResponseData { CreatedAttachment = attachment } };
    }

    /// <summary>
    /// Existing on the thought also counts as existing in welrelio, so both flags are set.
    /// </summary>
    public static AttachPathResponse CreateAlreadyExistsOnThoughtError()
    {
        return new AttachPathResponse
        {
            Data = new AttachPathResponseData
            {
                AttachmentPathExistsOnSource = true,
                AttachmentPathExistsInBrain = true,
            }
        };
    }

    /// <summary>
    /// The conflict is elsewhere in welrelio; the entity type, id and operation id identify it for
    /// the caller.
    /// </summary>
    public static AttachPathResponse CreateAlreadyExistsInBrainError(
        Attachment.EntityType conflictingAttachmentEntityType,
        Guid conflictingAttachmentEntityId,
        Guid operationId)
    {
        return new AttachPathResponse
        {
            Data = new AttachPathResponseData
            {
                AttachmentPathExistsOnSource = false,
                AttachmentPathExistsInBrain = true,
                ConflictingAttachmentEntityType = conflictingAttachmentEntityType,
                ConflictingAttachmentEntityId = conflictingAttachmentEntityId,
                OperationId = operationId
            }
        };
    }
}

[DataContract]
public class AttachPathResponseData
{
    public AttachPathResponseData()
    {
    }

    /// <summary>
    /// DataMember attributes mark these members, so under DataContract serialisers they are
    /// emitted.
    /// </summary>
    [DataMember(Name = "createdAttachment")]
    public Attachment CreatedAttachment { get; set; }
    [DataMember(Name = "attachmentPathExistsOnSource")]
    public bool AttachmentPathExistsOnSource { get; set; }
    [DataMember(Name = "attachmentPathExistsInBrain")]
    public bool AttachmentPathExistsInBrain { get; set; }
    [DataMember(Name = "conflictingAttachmentEntityType")]
    public Attachment.EntityType? ConflictingAttachmentEntityType { get; set; }
    [DataMember(Name = "conflictingAttachmentEntityId")]
    public Guid? ConflictingAttachmentEntityId { get; set; }
    [DataMember(Name = "operationId")]
    public Guid OperationId { get; set; }
}
