using System.Text.Json;
using System.Text.Json.Nodes;
using WelreLio.Core.AI.Models;

namespace WelreLio.Core.AI.Providers;

/// <summary>
/// OpenAI's Chat Completions API at the configured address, or a local server that speaks it
/// (<c>baseUri</c>). The key is
/// the user's own when <c>apiKeyResolver</c> gives one (null: none chosen, so the configured key).
/// </summary>
public class OpenAiProvider(CoreConfiguration config, Uri? baseUri = null, Func<string?>? apiKeyResolver = null, AiProxyTransportConfig? proxy = null)
    : AiHttpProvider(baseUri != null ? WithSlash(baseUri) : BaseUri(config.OpenAiApiBaseUrl), proxy)
{
    private readonly bool _isLocal = baseUri != null;

    public override string ProviderName => "OpenAI";

    protected override string Path => "chat/completions";

    internal static Uri WithSlash(Uri uri) => uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");

    protected override void AddHeaders(HttpRequestMessage request)
    {
        var key = apiKeyResolver?.Invoke() ?? config.OpenAiApiKey;
        if (!_isLocal || !string.IsNullOrEmpty(key))
            Bearer(request, key);
    }

    protected override JsonObject BuildBody(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options)
    {
        var list = new JsonArray();
        if (!string.IsNullOrEmpty(options.SystemPrompt))
            list.Add(new JsonObject { ["role"] = "system", ["content"] = options.SystemPrompt });
        foreach (var message in messages)
        {
            var item = new JsonObject { ["role"] = message.Role.ToString().ToLowerInvariant(), ["content"] = ContentNode(message.Content) };
            if (message.Role == AiMessageRole.Tool)
                item["tool_call_id"] = message.ToolCallId;
            if (message.ToolCalls?.Count > 0)
                item["tool_calls"] = new JsonArray(message.ToolCalls.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Parameters.ValueKind == JsonValueKind.Undefined ? "{}" : c.Parameters.GetRawText() },
                }).ToArray());
            list.Add(item);
        }

        var body = new JsonObject { ["model"] = ModelId(options) ?? config.OpenAiModel, ["messages"] = list };
        if (options.MaxTokens != null)
            body["max_completion_tokens"] = options.MaxTokens;
        if (tools.Count > 0)
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = Schema(t) },
            }).ToArray());
        return body;
    }

    protected override AiResponse ParseResponse(JsonElement root)
    {
        var choice = root.GetProperty("choices")[0];
        var message = choice.GetProperty("message");
        var response = new AiResponse { Content = Str(message, "content"), StopReason = Str(choice, "finish_reason"), ToolCalls = [] };
        if (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
            foreach (var call in calls.EnumerateArray())
            {
                var function = call.GetProperty("function");
                response.ToolCalls.Add(new AiToolCall { Id = Str(call, "id"), Name = Str(function, "name"), Parameters = ParseArguments(Str(function, "arguments")) });
            }
        if (root.TryGetProperty("usage", out var usage))
            response.Usage = new AiUsage { InputTokens = Int(usage, "prompt_tokens"), OutputTokens = Int(usage, "completion_tokens") };
        return response;
    }
}
