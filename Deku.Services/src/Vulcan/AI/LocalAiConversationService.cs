namespace Vulcan.AI;

/// <summary>
/// Keeps AI conversations for local mode (no server account) in the application data directory,
/// under "AiConversations".
/// </summary>
public class LocalAiConversationService
{
    private readonly string _conversationsDirectory;

    public LocalAiConversationService(string applicationDataDirectory)
    {
        _conversationsDirectory = Path.Combine(applicationDataDirectory, "AiConversations");
    }
}
