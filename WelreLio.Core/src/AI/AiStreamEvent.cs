/*
 * Defines the events of a streamed AI reply and turns one JSON object into the matching event
 * subclass. Deserialize parses the text once only to read the integer eventType, then deserializes
 * the whole string a second time into the subclass chosen by that number. Each subclass
 * constructor stamps its own EventType, so a newly built event already reports its kind before any
 * property is set. Text, tool-input and tool-use events carry a BlockIndex, and the three web
 * search events carry an ItemId.
 */
using System.Text.Json;

namespace WelreLio.Core.AI;

public abstract class AiStreamEvent
{
    public AiStreamEventType EventType { get; set; }

    /// <summary>
    /// Returns null when the root has no eventType property or its number matches none of the
    /// listed kinds. Malformed JSON makes JsonDocument.Parse throw, a root that is not a JSON
    /// object makes TryGetProperty throw, and an eventType that is not an integer makes GetInt32
    /// throw.
    /// </summary>
    public static AiStreamEvent? Deserialize(string json, JsonSerializerOptions? options = null)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The lookup is exact and case-sensitive, so a property spelled "EventType" is not found
        // here, whatever the options passed in would accept later.
        if (!root.TryGetProperty("eventType", out var typeElem))
            return null;

        // The cast does not check the value; a number with no matching enum member reaches the
        // default arm and yields null.
        var eventType = (AiStreamEventType)typeElem.GetInt32();

        // The caller's options apply only to this second pass over the full string.
        return eventType switch
        {
            AiStreamEventType.MessageStart => JsonSerializer.Deserialize<AiMessageStartEvent>(json, options),
            AiStreamEventType.ReasoningStart => JsonSerializer.Deserialize<AiReasoningStartEvent>(json, options),
            AiStreamEventType.ReasoningDelta => JsonSerializer.Deserialize<AiReasoningDeltaEvent>(json, options),
            AiStreamEventType.ReasoningComplete => JsonSerializer.Deserialize<AiReasoningCompleteEvent>(json, options),
            AiStreamEventType.TextDelta => JsonSerializer.Deserialize<AiTextDeltaEvent>(json, options),
            AiStreamEventType.ToolUseStart => JsonSerializer.Deserialize<AiToolUseStartEvent>(json, options),
            AiStreamEventType.ToolInputDelta => JsonSerializer.Deserialize<AiToolInputDeltaEvent>(json, options),
            AiStreamEventType.ToolUseComplete => JsonSerializer.Deserialize<AiToolUseCompleteEvent>(json, options),
            AiStreamEventType.MessageComplete => JsonSerializer.Deserialize<AiMessageCompleteEvent>(json, options),
            AiStreamEventType.WebSearchStart => JsonSerializer.Deserialize<AiWebSearchStartEvent>(json, options),
            AiStreamEventType.WebSearchSearching => JsonSerializer.Deserialize<AiWebSearchSearchingEvent>(json, options),
            AiStreamEventType.WebSearchComplete => JsonSerializer.Deserialize<AiWebSearchCompleteEvent>(json, options),
            AiStreamEventType.Citation => JsonSerializer.Deserialize<AiCitationEvent>(json, options),
            _ => null
        };
    }
}

public class AiMessageStartEvent : AiStreamEvent
{
    public AiMessageStartEvent() { EventType = AiStreamEventType.MessageStart; }
    public string? MessageId { get; set; }
    public string? Role { get; set; }
}

public class AiReasoningStartEvent : AiStreamEvent
{
    public AiReasoningStartEvent() { EventType = AiStreamEventType.ReasoningStart; }
}

public class AiReasoningDeltaEvent : AiStreamEvent
{
    public AiReasoningDeltaEvent() { EventType = AiStreamEventType.ReasoningDelta; }
    public string? ReasoningDelta { get; set; }
}

public class AiReasoningCompleteEvent : AiStreamEvent
{
    public AiReasoningCompleteEvent() { EventType = AiStreamEventType.ReasoningComplete; }
    public string? ReasoningSummary { get; set; }
}

public class AiTextDeltaEvent : AiStreamEvent
{
    public AiTextDeltaEvent() { EventType = AiStreamEventType.TextDelta; }
    public int BlockIndex { get; set; }
    public string? TextDelta { get; set; }
}

public class AiToolUseStartEvent : AiStreamEvent
{
    public AiToolUseStartEvent() { EventType = AiStreamEventType.ToolUseStart; }
    public int BlockIndex { get; set; }
    public string? ToolCallId { get; set; }
    public string? ToolName { get; set; }
}

public class AiToolInputDeltaEvent : AiStreamEvent
{
    public AiToolInputDeltaEvent() { EventType = AiStreamEventType.ToolInputDelta; }
    public int BlockIndex { get; set; }
    public string? PartialJson { get; set; }
}

public class AiToolUseCompleteEvent : AiStreamEvent
{
    public AiToolUseCompleteEvent() { EventType = AiStreamEventType.ToolUseComplete; }
    public int BlockIndex { get; set; }
}

/// <summary>
/// Carries the reply's stop reason, usage, quota windows and continuation state, each of which may
/// be null.
/// </summary>
public class AiMessageCompleteEvent : AiStreamEvent
{
    public AiMessageCompleteEvent() { EventType = AiStreamEventType.MessageComplete; }
    public string? StopReason { get; set; }
    public AiUsage? Usage { get; set; }
    public List<AiQuotaWindow>? QuotaWindows { get; set; }
    public AiProviderContinuationState? ProviderContinuationState { get; set; }
}

public class AiWebSearchStartEvent : AiStreamEvent
{
    public AiWebSearchStartEvent() { EventType = AiStreamEventType.WebSearchStart; }
    public string? ItemId { get; set; }
    public int OutputIndex { get; set; }
}

public class AiWebSearchSearchingEvent : AiStreamEvent
{
    public AiWebSearchSearchingEvent() { EventType = AiStreamEventType.WebSearchSearching; }
    public string? ItemId { get; set; }
}

public class AiWebSearchCompleteEvent : AiStreamEvent
{
    public AiWebSearchCompleteEvent() { EventType = AiStreamEventType.WebSearchComplete; }
    public string? ItemId { get; set; }
    public bool IsSuccess { get; set; }
}
