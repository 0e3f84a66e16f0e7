using WelreLio.Core.AI;

namespace WelreLio.Client.AI;

/// <summary>
/// The agent's final answer to one message, with the history it ends in.
/// </summary>
public class AgentResponse
{
    public string? Content { get; set; }
    public List<AiMessage> UpdatedHistory { get; set; } = new();
    public AiUsage? Usage { get; set; }
    public int ToolCalls { get; set; }
}
