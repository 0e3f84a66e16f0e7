using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core.AI.ModelRegistry;

/// <summary>
/// Describes one selectable model. All properties are init-only, so values are fixed once the
/// object initializer runs. Id, DisplayName and DisplayGroup have no default.
/// </summary>
public class AiModel
{
    /// <summary>The model identifier sent to the API (e.g., "claude-opus-4-6", "grok-4-1-fast-reasoning")</summary>
    public string Id { get; init; }

    /// <summary>User-visible display name (e.g., "Claude Opus 4.6", "Grok 4.1 Fast")</summary>
    public string DisplayName { get; init; }

    /// <summary>Which AI provider serves this model</summary>
    public AiProviderType ProviderType { get; init; }

    /// <summary>Optional grouping label for UI combo boxes</summary>
    public string DisplayGroup { get; init; }

    /// <summary>What the model can do</summary>
    public ModelCapabilities Capabilities { get; init; }

    /// <summary>Whether this model should be hidden from users in UI dropdowns. Defaults to false.</summary>
    public bool IsHidden { get; init; }

    /// <summary>Controls global availability. Defaults to true.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Gives e.g. "Claude Opus 4.6 (claude-opus-4-6)", so models that share a display name can
    /// still be told apart by Id.
    /// </summary>
    public override string ToString()
        => $"{DisplayName} ({Id})";
}
