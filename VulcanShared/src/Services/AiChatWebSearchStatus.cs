namespace VulcanShared.Services;

/// <summary>
/// Status of a web search operation in the AI chat.
/// </summary>
public enum AiChatWebSearchStatus
{
    /// <summary>No search in progress, or still thinking (no actual search yet).</summary>
    InProgress,

    /// <summary>Actively searching - show spinner with search query.</summary>
    Searching,

    /// <summary>A search has completed during this response.</summary>
    Complete
}
