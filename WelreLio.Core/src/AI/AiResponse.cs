/*
 * Holds a model reply: text, reasoning text, tool calls, stop reason, usage and continuation
 * state. The constructor sets ToolCalls to an empty list, so a new response never starts with it
 * null.
 */
namespace WelreLio.Core.AI;

public class AiResponse
{
    public string? Content { get; set; }
    public string? ReasoningContent { get; set; }
    public List<AiToolCall> ToolCalls { get; set; }
    public string? StopReason { get; set; }
    public AiUsage Usage { get; set; }
    public AiProviderContinuationState? ProviderContinuationState { get; set; }

    public AiResponse()
    {
        ToolCalls = [];
    }
}
