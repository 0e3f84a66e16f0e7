/*
 * One message in an AI exchange; the constructor starts its tool-call list empty rather than null.
 */
namespace WelreLio.Core.AI;

public class AiMessage
{
    public AiMessageRole Role { get; set; }

    public object Content { get; set; }

    public List<AiToolCall> ToolCalls { get; set; }

    public string? ToolCallId { get; set; }

    public AiMessage()
    {
        ToolCalls = [];
    }
}
