// Part of the cloud server stand-in (see Program.cs): a plain stand-in for the AI model that
// ProxyAiStreaming hands the app's request to (no model provider can be reached from here). It
// answers from the request it is given: a user turn that asks for one of the offered tools by its
// name's words, with a quoted value or one after "named", "called", "titled", "about" or "for",
// becomes a call of that tool; other turns are answered with what the request holds (the question,
// the conversation so far, the tools offered); after tool results it reports what they returned.
// The answer goes out as the provider events the app reads, word by word.
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WelreLio.Core.AI;

namespace WelreLio.CloudServer;

public static class AiModelStandIn
{
    private static readonly Regex QuotedValue = new("[\"“]([^\"”]+)[\"”]");
    private static readonly Regex ValueAfterKeyword = new(@"\b(?:named|called|titled|about|for)\s*:?\s+(.+)$|:\s*(.+)$", RegexOptions.IgnoreCase);
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+");

    /// <summary>The events of one answer to a proxy request (Messages, Tools, ModelId as the app sends them).</summary>
    public static IEnumerable<AiStreamEvent> Answer(JObject request, List<AiQuotaWindow> quotaWindows)
    {
        var messages = request["Messages"] as JArray ?? [];
        var tools = request["Tools"] as JArray ?? [];
        var last = messages.LastOrDefault();
        var role = (AiMessageRole?)last?.Value<int?>("Role");

        (string Name, JObject Input)? toolCall = null;
        string text;
        if (role == AiMessageRole.Tool)
        {
            text = DescribeToolResults(messages);
        }
        else
        {
            var question = ContentText(last?["Content"]);
            toolCall = FindToolCall(question, tools);
            text = toolCall != null
                ? $"I'll use {toolCall.Value.Name} with {toolCall.Value.Input.ToString(Newtonsoft.Json.Formatting.None)}."
                : Reflect(question, messages, tools, request.Value<string>("ModelId"));
        }

        yield return new AiMessageStartEvent { MessageId = "msg_" + Guid.NewGuid().ToString("N"), Role = "assistant" };
        foreach (Match word in Regex.Matches(text, @"\S+\s*"))
            yield return new AiTextDeltaEvent { BlockIndex = 0, TextDelta = word.Value };

        if (toolCall is { } call)
        {
            var json = call.Input.ToString(Newtonsoft.Json.Formatting.None);
            yield return new AiToolUseStartEvent { BlockIndex = 1, ToolCallId = "toolu_" + Guid.NewGuid().ToString("N"), ToolName = call.Name };
            // The input arrives in pieces, as a model streams it.
            for (var i = 0; i < json.Length; i += 16)
                yield return new AiToolInputDeltaEvent { BlockIndex = 1, PartialJson = json.Substring(i, Math.Min(16, json.Length - i)) };
            yield return new AiToolUseCompleteEvent { BlockIndex = 1 };
        }

        yield return new AiMessageCompleteEvent
        {
            StopReason = toolCall != null ? "tool_use" : "end_turn",
            Usage = new AiUsage { InputTokens = request.ToString().Length / 4, OutputTokens = text.Length / 4 + 1 },
            QuotaWindows = quotaWindows
        };
    }

    /// <summary>A message's text: a string, or the text parts of a list of content blocks.</summary>
    private static string ContentText(JToken? content) => content switch
    {
        JValue value => value.ToString(),
        JArray blocks => string.Concat(blocks.OfType<JObject>().Select(b => b.Value<string>("text"))),
        _ => ""
    };

    /// <summary>
    /// The offered tool all of whose name's words are in the question (the longest name wins), when
    /// every required string input can be taken from the question.
    /// </summary>
    private static (string Name, JObject Input)? FindToolCall(string question, JArray tools)
    {
        var words = Word.Matches(question.ToLowerInvariant()).Select(m => Stem(m.Value)).ToHashSet();
        var value = QuotedValue.Match(question) is { Success: true } quoted ? quoted.Groups[1].Value
            : ValueAfterKeyword.Match(question) is { Success: true } after ? (after.Groups[1].Success ? after.Groups[1] : after.Groups[2]).Value.Trim().TrimEnd('.', '!', '?') : null;
        if (string.IsNullOrWhiteSpace(value))
            return null;

        foreach (var tool in tools.OfType<JObject>().OrderByDescending(t => (t.Value<string>("Name") ?? "").Split('_').Length))
        {
            var name = tool.Value<string>("Name") ?? "";
            if (name.Length == 0 || !name.Split('_').All(part => words.Contains(Stem(part))))
                continue;
            var schema = tool["InputSchema"] as JObject;
            var required = schema?["required"]?.Values<string>().ToList() ?? [];
            var properties = schema?["properties"] as JObject;
            if (required.Any(r => properties?[r]?.Value<string>("type") != "string"))
                continue;
            var input = new JObject();
            foreach (var property in required)
                input[property!] = value;
            return (name, input);
        }
        return null;
    }

    private static string Stem(string word) => word.Length > 3 && word.EndsWith('s') ? word[..^1] : word;

    private static string Reflect(string question, JArray messages, JArray tools, string? modelId)
    {
        var userTurns = messages.Where(m => m.Value<int?>("Role") == (int)AiMessageRole.User).Select(m => ContentText(m["Content"])).ToList();
        var text = new StringBuilder();
        text.Append($"You asked ({Word.Matches(question).Count} words): “{question.Trim()}”. ");
        text.Append(userTurns.Count > 1
            ? $"This is your question {userTurns.Count} in this conversation; before it you asked “{userTurns[^2].Trim()}”. "
            : "This is the first question of this conversation. ");
        if (tools.Count > 0)
        {
            var names = tools.Select(t => t.Value<string>("Name")).Take(5);
            text.Append($"The brain offers me {tools.Count} tools, among them {string.Join(", ", names)}. ");
        }
        text.Append($"(Answered by the server's stand-in for {modelId ?? "the model"}.)");
        return text.ToString();
    }

    /// <summary>What the tool results after the last assistant turn returned.</summary>
    private static string DescribeToolResults(JArray messages)
    {
        var assistantIndex = messages.ToList().FindLastIndex(m => m.Value<int?>("Role") == (int)AiMessageRole.Assistant);
        var calls = (messages.ElementAtOrDefault(assistantIndex)?["ToolCalls"] as JArray ?? []).OfType<JObject>()
            .ToDictionary(c => c.Value<string>("Id") ?? "", c => c.Value<string>("Name") ?? "tool");
        var parts = messages.Skip(assistantIndex + 1).Select(m =>
        {
            var name = calls.GetValueOrDefault(m.Value<string>("ToolCallId") ?? "", "tool");
            var result = ContentText(m["Content"]);
            try
            {
                if (JToken.Parse(result) is JObject fields)
                    result = string.Join(", ", fields.Properties().Where(p => p.Value is JValue).Select(p => $"{p.Name} {p.Value}"));
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
            }
            return $"{name} answered: {result}.";
        });
        return "Done. " + string.Join(" ", parts);
    }
}
