using System.Text.Json;
using System.Text.Json.Nodes;
using WelreLio.Core.AI.Models;

namespace WelreLio.Core.AI.Providers;

/// <summary>
/// Claude models through Anthropic's Messages API, at the address and with the key from the
/// configuration.
/// </summary>
public class AnthropicProvider(CoreConfiguration config, AiProxyTransportConfig? proxy = null)
    : AiHttpProvider(BaseUri(config.AnthropicApiBaseUrl), proxy)
{
    public override string ProviderName => "Anthropic";

    protected override string Path => "messages";

    protected override void AddHeaders(HttpRequestMessage request)
    {
        if (string.IsNullOrEmpty(config.AnthropicApiKey))
            throw new InvalidOperationException("No Anthropic API key is configured.");
        request.Headers.Add("x-api-key", config.AnthropicApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
    }

    protected override JsonObject BuildBody(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options)
    {
        var list = new JsonArray();
        var system = options.SystemPrompt;
        foreach (var message in messages)
        {
            switch (message.Role)
            {
                case AiMessageRole.System:
                    system = string.IsNullOrEmpty(system) ? ContentText(message.Content) : system + "\n\n" + ContentText(message.Content);
                    break;
                case AiMessageRole.Tool:
                    list.Add(new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = new JsonArray(new JsonObject
                        {
                            ["type"] = "tool_result", ["tool_use_id"] = message.ToolCallId, ["content"] = ContentText(message.Content),
                        }),
                    });
                    break;
                case AiMessageRole.Assistant when message.ToolCalls?.Count > 0:
                    var blocks = new JsonArray();
                    if (!string.IsNullOrEmpty(ContentText(message.Content)))
                        blocks.Add(new JsonObject { ["type"] = "text", ["text"] = ContentText(message.Content) });
                    foreach (var call in message.ToolCalls)
                        blocks.Add(new JsonObject
                        {
                            ["type"] = "tool_use", ["id"] = call.Id, ["name"] = call.Name,
                            ["input"] = call.Parameters.ValueKind == JsonValueKind.Undefined ? new JsonObject() : JsonNode.Parse(call.Parameters.GetRawText()),
                        });
                    list.Add(new JsonObject { ["role"] = "assistant", ["content"] = blocks });
                    break;
                default:
                    list.Add(new JsonObject
                    {
                        ["role"] = message.Role == AiMessageRole.Assistant ? "assistant" : "user", ["content"] = ContentNode(message.Content),
                    });
                    break;
            }
        }

        var body = new JsonObject
        {
            ["model"] = ModelId(options) ?? config.AnthropicModel,
            ["max_tokens"] = options.MaxTokens ?? 4096,
            ["temperature"] = options.Temperature,
            ["messages"] = list,
        };
        if (!string.IsNullOrEmpty(system))
            body["system"] = system;
        if (tools.Count > 0)
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = Schema(t),
            }).ToArray());
        return body;
    }

    protected override AiResponse ParseResponse(JsonElement root)
    {
        var response = new AiResponse { ToolCalls = [], StopReason = Str(root, "stop_reason") };
        var text = new System.Text.StringBuilder();
        foreach (var block in root.GetProperty("content").EnumerateArray())
        {
            switch (Str(block, "type"))
            {
                case "text":
                    text.Append(Str(block, "text"));
                    break;
                case "thinking":
                    response.ReasoningContent += Str(block, "thinking");
                    break;
                case "tool_use":
                    response.ToolCalls.Add(new AiToolCall { Id = Str(block, "id"), Name = Str(block, "name"), Parameters = block.GetProperty("input").Clone() });
                    break;
            }
        }
        response.Content = text.ToString();
        if (root.TryGetProperty("usage", out var usage))
            response.Usage = new AiUsage { InputTokens = Int(usage, "input_tokens"), OutputTokens = Int(usage, "output_tokens") };
        return response;
    }
}
