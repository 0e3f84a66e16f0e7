using System.Text.Json;
using WelreLio.Core.AI;
using WelreLio.Core.AI.Models;

namespace WelreLio.Client.AI;

/// <summary>
/// What the agent needs for one message: the brain, the conversation so far and the model options.
/// </summary>
public class AgentContext
{
    public BrainContext? BrainContext { get; set; }
    public List<AiMessage> MessageHistory { get; set; } = new();
    public AiProviderContinuationState? ProviderContinuationState { get; set; }
    public AiModelOptions? ModelOptions { get; set; }

    /// <summary>Asked with the tool name and its arguments before a tool that needs confirmation runs.</summary>
    public Func<string, JsonElement, Task<bool>>? ConfirmationHandler { get; set; }

    public int? TimeZoneOffsetInMinutes { get; set; }
}
