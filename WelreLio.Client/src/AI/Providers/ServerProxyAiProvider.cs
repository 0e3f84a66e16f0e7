/*
 * Forwards AI chat requests to a server connector and relays the events it streams back. Each
 * streaming call picks the model from the options or from the constructor's fallback, resolves a
 * connector through the supplied delegate, builds one proxy request and yields the connector's
 * events unchanged. SendMessageAsync drains that same stream and folds its text, reasoning,
 * tool-call and completion events into a single AiResponse.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WelreLio.Client.Connectors;
using WelreLio.Core.AI;
using WelreLio.Core.AI.Models;
using WelreLio.Core.AI.Providers;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Providers
{
    /// <summary>
    /// AI provider that proxies requests through an eBrain server's ServerLogicConnector.
    /// Used in remote/collaborative brains where the client doesn't have direct AI API keys.
    /// </summary>
    public class ServerProxyAiProvider : IAiModelProvider
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ServerProxyAiProvider).FullName!);
        /// <summary>
        /// Awaited once at the start of every streaming request; the connector it returns is not
        /// kept between calls.
        /// </summary>
        private readonly Func<Task<ServerLogicConnectorBase>> _getConnectorAsync;
        /// <summary>
        /// Fallback model used whenever options.Model is null.
        /// </summary>
        private readonly AiModel _model;

        public string ProviderName => "ServerProxy";

        public ServerProxyAiProvider(Func<Task<ServerLogicConnectorBase>> connectorResolver, AiModel model)
        {
            // Both arguments are checked here, so a missing one fails at construction rather than
            // on the first request.
            _getConnectorAsync = connectorResolver ?? throw new ArgumentNullException(nameof(connectorResolver));
            _model = model ?? throw new ArgumentNullException(nameof(model));
        }

        /// <summary>
        /// Send a message and collect the streamed response.
        /// </summary>
        public async Task<AiResponse> SendMessageAsync(
            List<AiMessage> messages,
            List<AiTool> tools,
            AiModelOptions options,
            AiRequestMetadata? metadata = null,
            CancellationToken cancellationToken = default)
        {
            var response = new AiResponse();
            var textContent = "";
            var reasoningContent = "";
            var toolCalls = new List<AiToolCall>();
            // Tool calls are tracked per BlockIndex, so events of several calls may interleave.
            // For example, a start at block 2, deltas {"q": and 1}, then a completion give a call
            // whose parameters are {"q":1}.
            var toolStartInfo = new Dictionary<int, (string toolCallId, string toolName)>();
            var currentToolJson = new Dictionary<int, string>();

            await foreach (var evt in SendMessageStreamingAsync(messages, tools, options, metadata, cancellationToken))
            {
                switch (evt)
                {
                    case AiTextDeltaEvent textDelta:
                        // Text and reasoning pieces are concatenated in arrival order.
                        textContent += textDelta.TextDelta;
                        break;

                    case AiReasoningDeltaEvent reasoningDelta:
                        reasoningContent += reasoningDelta.ReasoningDelta;
                        break;

                    case AiToolUseStartEvent toolStart:
                        toolStartInfo[toolStart.BlockIndex] = (toolStart.ToolCallId, toolStart.ToolName);
                        // A start resets the buffer, so a second start for the same index drops
                        // any JSON gathered before it.
                        currentToolJson[toolStart.BlockIndex] = "";
                        break;

                    case AiToolInputDeltaEvent toolDelta:
                        // Deltas for an index that has no start event are dropped.
                        if (currentToolJson.ContainsKey(toolDelta.BlockIndex))
                            currentToolJson[toolDelta.BlockIndex] += toolDelta.PartialJson;
                        break;

                    case AiToolUseCompleteEvent toolComplete:
                        // A completion with no matching start is ignored and adds no tool call.
                        if (toolStartInfo.TryGetValue(toolComplete.BlockIndex, out var info) &&
                            currentToolJson.TryGetValue(toolComplete.BlockIndex, out var jsonStr))
                        {
                            // An empty buffer is parsed as {}, so tools without input still get an
                            // object. Text that is not valid JSON makes JsonDocument.Parse throw,
                            // which ends this method.
                            toolCalls.Add(new AiToolCall
                            {
                                Id = info.toolCallId,
                                Name = info.toolName,
                                Parameters = JsonDocument.Parse(string.IsNullOrEmpty(jsonStr) ? "{}" : jsonStr).RootElement
                            });
                        }
                        break;

                    case AiMessageCompleteEvent complete:
                        // If several completion events arrive, the last one wins; if none arrive,
                        // these fields keep their AiResponse defaults.
                        response.StopReason = complete.StopReason;
                        response.Usage = complete.Usage;
                        response.ProviderContinuationState = complete.ProviderContinuationState;
                        break;
                }
            }

            // Set after the stream ends, so a response without text or tool calls has an empty
            // string and an empty list.
            response.Content = textContent;
            response.ReasoningContent = reasoningContent;
            response.ToolCalls = toolCalls;

            return response;
        }

        /// <summary>
        /// Stream a message response in real-time.
        /// </summary>
        public async IAsyncEnumerable<AiStreamEvent> SendMessageStreamingAsync(
            List<AiMessage> messages,
            List<AiTool> tools,
            AiModelOptions options,
            AiRequestMetadata? metadata = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The model is chosen here only for logging; BuildProxyRequest applies the same rule
            // itself.
            var model = options.Model ?? _model;
            logger.Debug($"Sending AI request via server proxy — provider: {model.ProviderType}, model: {model.Id}");

            // Because this is an async iterator, its body, including resolving the connector, only
            // runs once the caller starts enumerating.
            var connector = await _getConnectorAsync();

            var proxyRequest = BuildProxyRequest(messages, tools, options, metadata);

            // With EnumeratorCancellation, a token given through WithCancellation also reaches the
            // connector here.
            await foreach (var evt in connector.StreamAiProxyAsync(proxyRequest, cancellationToken))
            {
                yield return evt;
            }
        }

        private AiProxyRequest BuildProxyRequest(
            List<AiMessage> messages,
            List<AiTool> tools,
            AiModelOptions options,
            AiRequestMetadata? metadata)
        {
            var model = options.Model ?? _model;

            // ModelId takes options.ModelId only when model.Id is null. Without metadata, the
            // group id, continuation state and pending metrics are null.
            return new AiProxyRequest
            {
                ProviderId = MapProviderType(model.ProviderType),
                ModelId = model.Id ?? options.ModelId,
                Messages = messages,
                Tools = tools,
                Temperature = options.Temperature,
                MaxTokens = options.MaxTokens,
                SystemPrompt = options.SystemPrompt,
                ReasoningEffort = (int?)options.ReasoningEffort,
                EnableWebSearch = options.EnableWebSearch,
                RequestGroupId = metadata?.RequestGroupId,
                BrainId = metadata?.BrainId ?? Guid.Empty,
                ProviderContinuationState = metadata?.ProviderContinuationState,
                PendingToolUsageMetrics = metadata?.PendingToolUsageMetrics,
            };
        }

        /// <summary>
        /// Map WelreLio.Core.AI.ModelRegistry.AiProviderType to the proxy request ProviderId string.
        /// </summary>
        private static string MapProviderType(WelreLio.Core.AI.ModelRegistry.AiProviderType providerType) => providerType switch
        {
            WelreLio.Core.AI.ModelRegistry.AiProviderType.Anthropic => "anthropic",
            WelreLio.Core.AI.ModelRegistry.AiProviderType.OpenAI => "openai",
            WelreLio.Core.AI.ModelRegistry.AiProviderType.OpenAIResponses => "openai-responses",
            _ => throw new ArgumentException($"Unknown provider type: {providerType}")
        };
    }
}
