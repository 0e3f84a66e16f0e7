/*
 * Looks up the brain's home thought by the id stored on context.Brain, loads it through the
 * context and returns a summary of it to the AI caller. The checks run in order: no brain, then an
 * empty home id, then a failed load, then the private check, and each one returns an error result
 * before the next step. Unexpected exceptions are logged and returned as errors.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Read-only tool that returns welrelio's home thought. It fails when the home thought is missing,
/// unset or private.
/// </summary>
public class GetHomeThoughtTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetHomeThoughtTool");

    public string Name => "get_home_thought";

    public string DisplayName => "Get Home Thought";

    public string Description => "Get the home thought for the current brain";

    public bool RequiresConfirmation => false;

    public string InProgressLabel => "Getting home thought...";

    public string CompletedLabel => "Got home thought";

    public string InProgressLabelPlural => "Getting home thoughts...";

    public string CompletedLabelPlural => "Got home thoughts";

    public string FailedLabel => "Failed to get home thought";

    public string FailedLabelPlural => "Failed to get home thoughts";

    public string BlockedLabel => "Access denied: Get home thought";

    public string BlockedLabelPlural => "Access denied: Get home thoughts";

    public string FaIcon => "fa-home";

    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// Declares no parameters; ExecuteAsync never reads its parameters argument.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new { },
        required = Array.Empty<string>()
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            // The null-conditional covers both a null context and a context without a brain.
            if (context?.Brain == null)
            {
                return ToolResult.Error("Brain context is not available");
            }

            var homeThoughtId = context.Brain.HomeThoughtId;
            // Guid.Empty marks an unset home thought, so no load is attempted.
            if (homeThoughtId == Guid.Empty)
            {
                return ToolResult.Error("Home thought is not set for this brain");
            }

            logger.Info(LogMessage.Create($"Getting home thought for brain '{context.Brain.Name}' ({context.BrainId})"));

            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            var thoughtResponse = await context.GetThoughtAsync(homeThoughtId);
            if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
            {
                // Joins the response's errors with ", " when there are any; for example, errors
                // ["x", "y"] give "Home thought could not be retrieved. x, y". Otherwise the
                // not-found text is used.
                var errors = thoughtResponse.HasErrors() ? string.Join(", ", thoughtResponse.Errors) : "Home thought not found";
                return ToolResult.Error($"Home thought could not be retrieved. {errors}");
            }

            var thought = thoughtResponse.Thought;
            // Runs only after a successful load, since the check needs the thought itself.
            if (context.IsPrivateAndBlockedForAi(thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked access to private home thought: {homeThoughtId}"));
                return ToolResult.Error("Cannot access home thought (private)");
            }

            // isPrivate and isForgotten are reported as stored, so a private thought that passes
            // the check above, for example when filtering is off, comes back with isPrivate true.
            var result = new
            {
                id = thought.Id.ToString(),
                name = thought.Name,
                label = thought.Label,
                type = thought.Kind.ToString(),
                hasNotes = thought.ThoughtIconInfo.HasNotes,
                isPrivate = thought.IsPrivate,
                isForgotten = thought.IsForgotten,
                description = $"Home thought is '{thought.Name}'"
            };

            logger.Info(LogMessage.Create($"Retrieved home thought '{thought.Name}' ({thought.Id})"));
            return ToolResult.Success(result);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception getting home thought: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
