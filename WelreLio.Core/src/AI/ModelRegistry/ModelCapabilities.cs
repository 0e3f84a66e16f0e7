namespace WelreLio.Core.AI.ModelRegistry;

/// <summary>
/// SupportsReasoningLevel returns true only when SupportsReasoning is set and the level is listed.
/// Levels in the list are ignored while SupportsReasoning is false. DefaultReasoningLevel is never
/// checked against the list. Streaming and tools default to on; reasoning and web search default to
/// off.
/// </summary>
public class ModelCapabilities
{
    /// <summary>Whether this model supports a reasoning/thinking parameter</summary>
    public bool SupportsReasoning { get; init; }

    /// <summary>Which reasoning effort levels are supported. Empty when SupportsReasoning is false.</summary>
    public IReadOnlyList<ReasoningEffortLevel> SupportedReasoningLevels { get; init; } = [];

    /// <summary>Default reasoning effort level (used when not explicitly specified by caller)</summary>
    public ReasoningEffortLevel? DefaultReasoningLevel { get; init; }

    /// <summary>Maximum output tokens this model can generate, if known</summary>
    public int? MaxOutputTokens { get; init; }

    /// <summary>Whether this model supports streaming text generation</summary>
    public bool SupportsStreaming { get; init; } = true;

    /// <summary>Whether this model supports tool/function calling</summary>
    public bool SupportsTools { get; init; } = true;

    /// <summary>Recommended default temperature (0.0–1.0)</summary>
    public double DefaultTemperature { get; init; } = 1.0;

    /// <summary>
    /// Whether the model has built-in web search capability (e.g., Grok, Gemini).
    /// </summary>
    public bool SupportsWebSearch { get; init; }

    /// <summary>
    /// Convenience method to check if a specific reasoning level is supported.
    /// </summary>
    public bool SupportsReasoningLevel(ReasoningEffortLevel level)
        => SupportsReasoning && SupportedReasoningLevels.Contains(level);
}
