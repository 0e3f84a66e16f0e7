namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// The result of attaching a Brain Box item to a thought.
/// </summary>
public class BrainBoxAttachResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? AttachmentId { get; init; }
    public string? AttachmentName { get; init; }
}
