using System.Text.Json;
using WelreLio.Client.AI.Tooling;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.AI.Models;
using WelreLio.Core.AI.Providers;

namespace WelreLio.Client.AI;

/// <summary>What the onboarding generator reports while it fills a new brain.</summary>
public abstract class OnboardingGeneratorEvent { }

public class ThoughtCreatedEvent : OnboardingGeneratorEvent
{
    public string ThoughtName { get; init; } = "";
    public int TotalThoughtsCreated { get; init; }
}

public class LinkCreatedEvent : OnboardingGeneratorEvent { }

public class GenerationCompleteEvent : OnboardingGeneratorEvent
{
    public int TotalThoughts { get; init; }
    public int TotalLinks { get; init; }
}

public class GenerationErrorEvent : OnboardingGeneratorEvent
{
    public string ErrorMessage { get; init; } = "";
}

/// <summary>
/// Fills a newly made brain with starter thoughts about a topic: the default model is given the
/// thought-building tools and their calls run on the brain directly (the user asked for this, so
/// nothing is confirmed) until the model stops calling tools.
/// </summary>
public class OnboardingBrainGenerator
{
    private const int MaxIterations = 10;
    private static readonly string[] ToolNames = ["get_home_thought", "create_thought", "create_or_modify_link", "write_notes"];

    private readonly IAiModelProviderFactory providerFactory;
    private readonly BrainToolRegistry toolRegistry;

    public OnboardingBrainGenerator(IAiModelProviderFactory providerFactory, BrainToolRegistry toolRegistry)
    {
        this.providerFactory = providerFactory;
        this.toolRegistry = toolRegistry;
    }

    public async Task GenerateAsync(string topic, BrainContext context, Func<OnboardingGeneratorEvent, Task> onEvent, CancellationToken cancellationToken = default)
    {
        var model = AiModels.DefaultModel;
        var provider = providerFactory.GetProvider(model);
        var options = new AiModelOptions
        {
            Model = model,
            ModelId = model.Id,
            Temperature = model.Capabilities.DefaultTemperature,
            MaxTokens = model.Capabilities.MaxOutputTokens,
            ReasoningEffort = model.Capabilities.DefaultReasoningLevel,
        };
        var tools = ToolNames.Select(toolRegistry.GetTool).OfType<IBrainTool>().ToList();
        var aiTools = tools.Select(t => new AiTool { Name = t.Name, Description = t.Description, InputSchema = t.InputSchema }).ToList();
        var messages = new List<AiMessage>
        {
            new()
            {
                Role = AiMessageRole.User,
                Content = $"The user just created their first brain and wants to explore the topic \"{topic}\". Start from the brain's home thought (get_home_thought). " +
                          "Create 4-5 child thoughts of it about this topic with brief, interesting notes for each, then 3-4 child thoughts under each of those, " +
                          "and connect related thoughts with jump links where appropriate. Only use tool calls; do not answer with text."
            }
        };

        int thoughts = 0, links = 0;
        for (var iteration = 0; iteration < MaxIterations; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            AiResponse response;
            try
            {
                response = await provider.SendMessageAsync(messages, aiTools, options, new AiRequestMetadata { BrainId = context.BrainId }, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await onEvent(new GenerationErrorEvent { ErrorMessage = ex.Message });
                return;
            }

            messages.Add(new AiMessage { Role = AiMessageRole.Assistant, Content = response.Content ?? "", ToolCalls = response.ToolCalls });
            if (response.ToolCalls.Count == 0)
                break;

            foreach (var call in response.ToolCalls)
            {
                var tool = tools.FirstOrDefault(t => t.Name == call.Name);
                var result = tool == null ? ToolResult.Error($"Unknown tool: {call.Name}") : await tool.ExecuteAsync(call.Parameters, context);
                messages.Add(new AiMessage
                {
                    Role = AiMessageRole.Tool,
                    ToolCallId = call.Id,
                    Content = result.IsSuccess ? JsonSerializer.Serialize(result.Data) : result.ErrorMessage ?? "The tool failed."
                });
                if (!result.IsSuccess)
                    continue;

                if (call.Name == "create_thought")
                {
                    var data = JsonSerializer.SerializeToElement(result.Data);
                    thoughts++;
                    await onEvent(new ThoughtCreatedEvent
                    {
                        ThoughtName = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                        TotalThoughtsCreated = thoughts
                    });
                    // A thought made under another one is linked to it as it is made.
                    if (call.Parameters.ValueKind == JsonValueKind.Object && call.Parameters.TryGetProperty("linkToThoughtId", out var linkTo) && !string.IsNullOrEmpty(linkTo.ToString()))
                    {
                        links++;
                        await onEvent(new LinkCreatedEvent());
                    }
                }
                else if (call.Name == "create_or_modify_link")
                {
                    links++;
                    await onEvent(new LinkCreatedEvent());
                }
            }
        }

        await onEvent(new GenerationCompleteEvent { TotalThoughts = thoughts, TotalLinks = links });
    }
}
