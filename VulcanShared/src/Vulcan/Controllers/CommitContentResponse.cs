/*
 * Holds the outcome of committing content: the brain and thought it concerns, whether an error
 * occurred, and a message to display, all set once at construction.
 */
namespace Vulcan.Controllers;

public class CommitContentResponse
{
    public Guid BrainId { get; private set; }
    public Guid ThoughtId { get; private set; }
    public bool DidErrorOccur { get; private set; }
    public string DisplayMessage { get; private set; }

    public CommitContentResponse(Guid brainId, Guid thoughtId, bool didErrorOccur, string displayMessage)
    {
        BrainId = brainId;
        ThoughtId = thoughtId;
        DisplayMessage = displayMessage;
        DidErrorOccur = didErrorOccur;
    }
}
