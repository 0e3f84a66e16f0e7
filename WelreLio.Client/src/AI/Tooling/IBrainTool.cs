using System.Text.Json;
using WelreLio.Core.AI.Models;

namespace WelreLio.Client.AI.Tooling;

/// <summary>
/// A tool the AI agent can call on a brain: its name, labels and input schema, and the call itself.
/// The members with bodies are the ones only some tools give.
/// </summary>
public interface IBrainTool
{
    string Name { get; }
    string DisplayName { get; }
    string DisplayDescription => Description;
    string Description { get; }
    bool RequiresConfirmation { get; }
    ToolCategory Category { get; }

    string InProgressLabel { get; }
    string CompletedLabel { get; }
    string InProgressLabelPlural { get; }
    string CompletedLabelPlural { get; }
    string FailedLabel { get; }
    string FailedLabelPlural { get; }
    string BlockedLabel { get; }
    string BlockedLabelPlural { get; }
    string? InProgressLabelWithCountFormat => null;
    string? CompletedLabelWithCountFormat => null;
    string FaIcon { get; }

    /// <summary>A tool the model provider runs itself (such as web search); it is not run here.</summary>
    bool IsVirtual => false;

    bool SupportsSummaries => false;

    JsonDocument InputSchema { get; }

    Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context);

    /// <summary>HTML shown when the user is asked to confirm a call; null shows none.</summary>
    Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context) => Task.FromResult<string?>(null);

    /// <summary>HTML summary of the results of the calls in one group; null shows none.</summary>
    string? GetSummaryHtml(List<object> resultDataList) => null;
}
