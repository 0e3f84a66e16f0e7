using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using WelreLio.Client.AI;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.AI.Models;
using WelreLio.Core.AI.Providers;

namespace Vulcan.AI;

/// <summary>
/// The agent loop behind the AI chat: sends the conversation with the brain tools to the model's
/// provider, runs the tool calls the model asks for (through the tool executor, which asks the
/// user where needed; blocked tools are not run), hands the results back and repeats until the
/// model answers without tool calls or MaxIterations is reached. The streaming form reports each
/// step as an AgentStreamEvent and ends with an AgentCompleteEvent carrying the new history.
/// </summary>
public class BrainAiAgent : IAiAgent
{
    private const int MaxIterations = 25;

    private readonly IAiModelProviderFactory _providerFactory;
    private readonly BrainToolRegistry _toolRegistry;
    private readonly IToolExecutor _toolExecutor;
    private readonly AiToolPermissionManager _permissionManager;

    public BrainAiAgent(IAiModelProviderFactory providerFactory, BrainToolRegistry toolRegistry, IToolExecutor toolExecutor, AiToolPermissionManager permissionManager)
    {
        _providerFactory = providerFactory;
        _toolRegistry = toolRegistry;
        _toolExecutor = toolExecutor;
        _permissionManager = permissionManager;
    }

    public AiUsage AccumulatedUsage { get; private set; } = new();

    public int AccumulatedToolCalls { get; private set; }

    public async Task<AgentResponse> SendMessageAsync(string userMessage, AgentContext context, CancellationToken cancellationToken = default)
    {
        AgentCompleteEvent? complete = null;
        await foreach (var evt in SendMessageStreamingAsync(userMessage, context, cancellationToken))
        {
            if (evt is AgentCompleteEvent completeEvent)
                complete = completeEvent;
        }

        var history = complete?.UpdatedHistory ?? new List<AiMessage>();
        return new AgentResponse
        {
            Content = history.LastOrDefault(m => m.Role == AiMessageRole.Assistant)?.Content as string,
            UpdatedHistory = history,
            Usage = complete?.TotalUsage,
            ToolCalls = complete?.TotalToolCalls ?? 0
        };
    }

    public async IAsyncEnumerable<AgentStreamEvent> SendMessageStreamingAsync(string userMessage, AgentContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var options = context.ModelOptions ?? new AiModelOptions { Model = AiModels.DefaultModel, ModelId = AiModels.DefaultModel.Id };
        var provider = options.Model != null ? _providerFactory.GetProvider(options.Model) : _providerFactory.GetProvider(options.ModelId);
        var history = new List<AiMessage>(context.MessageHistory) { new AiMessage { Role = AiMessageRole.User, Content = userMessage } };
        // Without a brain there is nothing for the tools to work on, so none are offered.
        var tools = context.BrainContext == null
            ? new List<AiTool>()
            : _toolRegistry.GetAllBrainTools().Where(t => !_permissionManager.IsToolBlocked(t))
                .Select(t => new AiTool { Name = t.Name, Description = t.Description, InputSchema = t.InputSchema }).ToList();

        var usage = new AiUsage();
        AccumulatedUsage = usage;
        AccumulatedToolCalls = 0;
        var continuation = context.ProviderContinuationState;
        List<AiQuotaWindow>? quotaWindows = null;
        string? stopReason = null;
        var iteration = 0;
        var toolCallsPending = false;

        while (iteration < MaxIterations)
        {
            iteration++;
            yield return new AgentIterationStartEvent { IterationNumber = iteration, MaxIterations = MaxIterations };

            var text = new StringBuilder();
            var toolCalls = new List<AiToolCall>();
            var toolInputs = new Dictionary<int, (string Id, string Name, StringBuilder Json)>();
            var metadata = new AiRequestMetadata { BrainId = context.BrainContext?.BrainId ?? Guid.Empty, ProviderContinuationState = continuation };

            await foreach (var evt in provider.SendMessageStreamingAsync(history, tools, options, metadata, cancellationToken))
            {
                switch (evt)
                {
                    case AiReasoningStartEvent:
                        yield return new AgentReasoningStartEvent();
                        break;
                    case AiReasoningDeltaEvent reasoning:
                        yield return new AgentReasoningDeltaEvent { ReasoningDelta = reasoning.ReasoningDelta ?? "" };
                        break;
                    case AiReasoningCompleteEvent reasoningComplete:
                        yield return new AgentReasoningCompleteEvent { ReasoningSummary = reasoningComplete.ReasoningSummary ?? "" };
                        break;
                    case AiTextDeltaEvent textDelta:
                        text.Append(textDelta.TextDelta);
                        yield return new AgentTextDeltaEvent { TextDelta = textDelta.TextDelta ?? "" };
                        break;
                    case AiToolUseStartEvent toolStart:
                        toolInputs[toolStart.BlockIndex] = (toolStart.ToolCallId ?? "", toolStart.ToolName ?? "", new StringBuilder());
                        yield return CreatePreparingEvent(toolStart);
                        break;
                    case AiToolInputDeltaEvent inputDelta:
                        if (toolInputs.TryGetValue(inputDelta.BlockIndex, out var input))
                            input.Json.Append(inputDelta.PartialJson);
                        break;
                    case AiToolUseCompleteEvent toolUseComplete:
                        if (toolInputs.Remove(toolUseComplete.BlockIndex, out var done))
                            toolCalls.Add(new AiToolCall { Id = done.Id, Name = done.Name, Parameters = ParseParameters(done.Json.ToString()) });
                        break;
                    case AiMessageCompleteEvent messageComplete:
                        stopReason = messageComplete.StopReason;
                        AddUsage(usage, messageComplete.Usage);
                        quotaWindows = messageComplete.QuotaWindows ?? quotaWindows;
                        continuation = messageComplete.ProviderContinuationState ?? continuation;
                        break;
                    case AiWebSearchStartEvent webSearchStart:
                        yield return new AgentWebSearchStartEvent { ItemId = webSearchStart.ItemId ?? "" };
                        break;
                    case AiWebSearchSearchingEvent webSearchSearching:
                        yield return new AgentWebSearchSearchingEvent { ItemId = webSearchSearching.ItemId ?? "" };
                        break;
                    case AiWebSearchCompleteEvent webSearchComplete:
                        yield return new AgentWebSearchCompleteEvent { ItemId = webSearchComplete.ItemId ?? "", IsSuccess = webSearchComplete.IsSuccess };
                        break;
                    case AiCitationEvent citation:
                        yield return new AgentCitationEvent { Url = citation.Url, Title = citation.Title };
                        break;
                }
            }

            history.Add(new AiMessage { Role = AiMessageRole.Assistant, Content = text.ToString(), ToolCalls = toolCalls });
            toolCallsPending = toolCalls.Count > 0;
            if (!toolCallsPending)
                break;

            foreach (var call in toolCalls)
            {
                var tool = _toolRegistry.GetTool(call.Name);
                yield return new AgentToolExecutionStartEvent { ToolCallId = call.Id, ToolName = call.Name, InProgressLabel = tool?.InProgressLabel ?? call.Name };

                var blocked = tool != null && _permissionManager.IsToolBlocked(tool);
                ToolExecutionResult? result = tool == null || blocked || context.BrainContext == null
                    ? null
                    : await _toolExecutor.ExecuteAsync(tool, call.Parameters, context.BrainContext, context.ConfirmationHandler);
                AccumulatedToolCalls++;

                var resultText = tool == null ? $"Unknown tool: {call.Name}"
                    : blocked ? "This tool is blocked by the user's settings."
                    : result == null ? "No brain is open."
                    : result.WasDeclined ? "The user declined this action."
                    : result.IsSuccess ? JsonSerializer.Serialize(result.Result!.Data)
                    : result.Result?.ErrorMessage ?? "The tool failed.";
                history.Add(new AiMessage { Role = AiMessageRole.Tool, ToolCallId = call.Id, Content = resultText });

                yield return new AgentToolExecutionCompleteEvent
                {
                    ToolCallId = call.Id,
                    ToolName = call.Name,
                    IsSuccess = result?.IsSuccess == true,
                    WasBlocked = blocked || result?.WasDeclined == true,
                    CompletedLabel = result?.IsSuccess == true ? tool?.CompletedLabel ?? call.Name : tool?.FailedLabel ?? call.Name,
                    ResultSummary = resultText,
                    ResultData = result?.Result?.ResponseData
                };
            }
        }

        string? completionMessage = null;
        if (toolCallsPending)
        {
            // The loop ran out while the model still wanted tools.
            stopReason = "max_iterations";
            completionMessage = $"Stopped after {MaxIterations} steps. Send another message to continue.";
        }

        yield return new AgentCompleteEvent
        {
            TotalIterations = iteration,
            TotalToolCalls = AccumulatedToolCalls,
            TotalUsage = usage,
            StopReason = stopReason,
            UpdatedHistory = history,
            MaxIterations = MaxIterations,
            CompletionMessage = completionMessage,
            QuotaWindows = quotaWindows,
            ProviderContinuationState = continuation
        };
    }

    private AgentToolPreparingEvent CreatePreparingEvent(AiToolUseStartEvent toolStart)
    {
        var tool = _toolRegistry.GetTool(toolStart.ToolName ?? "");
        var name = toolStart.ToolName ?? "";
        return new AgentToolPreparingEvent
        {
            ToolCallId = toolStart.ToolCallId ?? "",
            ToolName = name,
            BlockIndex = toolStart.BlockIndex,
            InProgressLabel = tool?.InProgressLabel ?? name,
            InProgressLabelPlural = tool?.InProgressLabelPlural ?? name,
            CompletedLabel = tool?.CompletedLabel ?? name,
            CompletedLabelPlural = tool?.CompletedLabelPlural ?? name,
            FailedLabel = tool?.FailedLabel ?? name,
            FailedLabelPlural = tool?.FailedLabelPlural ?? name,
            BlockedLabel = tool?.BlockedLabel ?? name,
            BlockedLabelPlural = tool?.BlockedLabelPlural ?? name,
            FaIcon = tool?.FaIcon ?? "",
            SupportsSummaries = tool?.SupportsSummaries ?? false
        };
    }

    /// <summary>
    /// A tool call without input arrives as an empty string; it becomes an empty object.
    /// </summary>
    private static JsonElement ParseParameters(string json)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        return document.RootElement.Clone();
    }

    private static void AddUsage(AiUsage total, AiUsage? usage)
    {
        if (usage == null)
            return;
        total.InputTokens += usage.InputTokens;
        total.OutputTokens += usage.OutputTokens;
        total.ReasoningTokens += usage.ReasoningTokens;
        if (usage.CachedInputTokens.HasValue)
            total.CachedInputTokens = (total.CachedInputTokens ?? 0) + usage.CachedInputTokens.Value;
    }
}
