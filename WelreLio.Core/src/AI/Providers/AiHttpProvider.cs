using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelreLio.Core.AI.Models;

namespace WelreLio.Core.AI.Providers;

/// <summary>
/// Shared part of the vendor providers: one JSON request per call to the API address the settings
/// give (through the proxy when one is set). A streamed call makes the same request and hands the answer on as stream
/// events (text, tool calls, then completion).
/// </summary>
public abstract class AiHttpProvider : IAiModelProvider
{
    private readonly HttpClient _http;

    protected AiHttpProvider(Uri? baseUri, AiProxyTransportConfig? proxy)
    {
        var handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(proxy?.ProxyAddress))
        {
            var address = string.IsNullOrEmpty(proxy.ProxyPort) ? proxy.ProxyAddress : $"{proxy.ProxyAddress}:{proxy.ProxyPort}";
            handler.Proxy = new WebProxy(address)
            {
                Credentials = string.IsNullOrEmpty(proxy.ProxyUsername) ? null : new NetworkCredential(proxy.ProxyUsername, proxy.ProxyPassword),
            };
            handler.UseProxy = true;
        }
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// The address with a closing slash, or null when none is set.
    /// </summary>
    protected static Uri? BaseUri(string? address) =>
        string.IsNullOrWhiteSpace(address) ? null : new Uri(address.EndsWith('/') ? address : address + "/");

    private void EnsureAddress()
    {
        if (_http.BaseAddress == null)
            throw new InvalidOperationException($"No API address is configured for the {ProviderName} provider.");
    }

    public abstract string ProviderName { get; }

    protected abstract string Path { get; }

    protected abstract void AddHeaders(HttpRequestMessage request);

    protected abstract JsonObject BuildBody(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options);

    protected abstract AiResponse ParseResponse(JsonElement root);

    public async Task<AiResponse> SendMessageAsync(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options,
        AiRequestMetadata metadata = null, CancellationToken cancellationToken = default)
    {
        EnsureAddress();
        using var request = new HttpRequestMessage(HttpMethod.Post, Path)
        {
            Content = new StringContent(BuildBody(messages, tools ?? [], options).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        AddHeaders(request);
        using var response = await _http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{ProviderName} request failed ({(int)response.StatusCode}): {text}", null, response.StatusCode);
        using var doc = JsonDocument.Parse(text);
        return ParseResponse(doc.RootElement);
    }

    public async IAsyncEnumerable<AiStreamEvent> SendMessageStreamingAsync(List<AiMessage> messages, List<AiTool> tools, AiModelOptions options,
        AiRequestMetadata metadata = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await SendMessageAsync(messages, tools, options, metadata, cancellationToken);
        yield return new AiMessageStartEvent { Role = "assistant" };
        if (!string.IsNullOrEmpty(response.ReasoningContent))
        {
            yield return new AiReasoningStartEvent();
            yield return new AiReasoningDeltaEvent { ReasoningDelta = response.ReasoningContent };
            yield return new AiReasoningCompleteEvent { ReasoningSummary = response.ReasoningContent };
        }
        int block = 0;
        if (!string.IsNullOrEmpty(response.Content))
            yield return new AiTextDeltaEvent { BlockIndex = block++, TextDelta = response.Content };
        foreach (var call in response.ToolCalls ?? [])
        {
            yield return new AiToolUseStartEvent { BlockIndex = block, ToolCallId = call.Id, ToolName = call.Name };
            yield return new AiToolInputDeltaEvent { BlockIndex = block, PartialJson = call.Parameters.ValueKind == JsonValueKind.Undefined ? "{}" : call.Parameters.GetRawText() };
            yield return new AiToolUseCompleteEvent { BlockIndex = block++ };
        }
        yield return new AiMessageCompleteEvent
        {
            StopReason = response.StopReason, Usage = response.Usage, ProviderContinuationState = response.ProviderContinuationState,
        };
    }

    protected static void Bearer(HttpRequestMessage request, string? apiKey)
    {
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("No API key is configured for this AI provider.");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    protected static string ModelId(AiModelOptions options) => options.Model?.Id ?? options.ModelId;

    /// <summary>
    /// A message's content as JSON: text stays text, anything else is written as it is.
    /// </summary>
    protected static JsonNode? ContentNode(object content) =>
        content switch
        {
            null => null,
            string s => JsonValue.Create(s),
            JsonElement e => JsonNode.Parse(e.GetRawText()),
            _ => JsonSerializer.SerializeToNode(content),
        };

    protected static string ContentText(object content) =>
        content switch
        {
            null => "",
            string s => s,
            _ => JsonSerializer.Serialize(content),
        };

    protected static JsonNode Schema(AiTool tool) =>
        tool.InputSchema == null ? new JsonObject { ["type"] = "object" } : JsonNode.Parse(tool.InputSchema.RootElement.GetRawText())!;

    protected static JsonElement ParseArguments(string? json)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        return doc.RootElement.Clone();
    }

    protected static int Int(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;

    protected static string? Str(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
