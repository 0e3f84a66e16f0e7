using System.Text.Json;
using System.Text.Json.Nodes;
using WelreLio.Core.AI.Models;
using WelreLio.Core.AI.ModelRegistry;

namespace WelreLio.Core.AI.Providers;

/// <summary>
/// OpenAI's Responses API (the reasoning models), or a local server that speaks it. Keys as for
/// <see cref="OpenAiProvider"/>.
/// </summary>
public class OpenAiResponseProvider(CoreConfiguration config, Uri? baseUri = null, Func<string?>? apiKeyResolver = null, AiProxyTransportConfig? proxy = null)
    : AiHttpProvider(baseUri != null ? OpenAiProvider.WithSlash(baseUri) : BaseUri(config.OpenAiApiBaseUrl), proxy)
{
    private readonly bool _isLocal = baseUri != null;

    public override string ProviderName => "OpenAIResponses";

    protected override string Path => "responses";

    protected override void AddHeaders(HttpRequestMessage request)
    {
        var key = apiKeyResolver?.Invoke() ?? config.OpenAiApiKey;
        if (!_isLocal || !string.IsNullOrEmpty(key))
            Bearer(request, key);
    }

    protected override JsonObject BuildBody(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options)
    {
        var input = new JsonArray();
        foreach (var message in messages)
        {
            if (message.Role == AiMessageRole.Tool)
            {
                input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = message.ToolCallId, ["output"] = ContentText(message.Content) });
                continue;
            }
            if (!string.IsNullOrEmpty(ContentText(message.Content)) || message.ToolCalls is not { Count: > 0 })
                input.Add(new JsonObject { ["role"] = message.Role.ToString().ToLowerInvariant(), ["content"] = ContentNode(message.Content) });
            foreach (var call in message.ToolCalls ?? [])
                input.Add(new JsonObject
                {
                    ["type"] = "function_call", ["call_id"] = call.Id, ["name"] = call.Name,
                    ["arguments"] = call.Parameters.ValueKind == JsonValueKind.Undefined ? "{}" : call.Parameters.GetRawText(),
                });
        }

        var body = new JsonObject { ["model"] = ModelId(options) ?? config.OpenAiModel, ["input"] = input };
        if (!string.IsNullOrEmpty(options.SystemPrompt))
            body["instructions"] = options.SystemPrompt;
        if (options.MaxTokens != null)
            body["max_output_tokens"] = options.MaxTokens;
        if (options.ReasoningEffort is { } effort && effort != ReasoningEffortLevel.None)
            body["reasoning"] = new JsonObject { ["effort"] = effort.ToString().ToLowerInvariant(), ["summary"] = "auto" };
        var toolList = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
        {
            ["type"] = "function", ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = Schema(t),
        }).ToArray());
        if (options.EnableWebSearch)
            toolList.Add(new JsonObject { ["type"] = "web_search" });
        if (toolList.Count > 0)
            body["tools"] = toolList;
        return body;
    }

    protected override AiResponse ParseResponse(JsonElement root)
    {
        var response = new AiResponse { ToolCalls = [], StopReason = Str(root, "status") };
        var text = new System.Text.StringBuilder();
        foreach (var item in root.GetProperty("output").EnumerateArray())
        {
            switch (Str(item, "type"))
            {
                case "message":
                    foreach (var part in item.GetProperty("content").EnumerateArray())
                        if (Str(part, "type") == "output_text")
                            text.Append(Str(part, "text"));
                    break;
                case "function_call":
                    response.ToolCalls.Add(new AiToolCall { Id = Str(item, "call_id"), Name = Str(item, "name"), Parameters = ParseArguments(Str(item, "arguments")) });
                    break;
                case "reasoning" when item.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.Array:
                    foreach (var part in summary.EnumerateArray())
                        response.ReasoningContent += Str(part, "text");
                    break;
            }
        }
        response.Content = text.ToString();
        if (root.TryGetProperty("usage", out var usage))
            response.Usage = new AiUsage { InputTokens = Int(usage, "input_tokens"), OutputTokens = Int(usage, "output_tokens") };
        if (Str(root, "id") is { } id)
            response.ProviderContinuationState = new AiProviderContinuationState { ProviderKey = ProviderName, ContinuationId = id, CreatedAtUtc = DateTime.UtcNow };
        return response;
    }
}
