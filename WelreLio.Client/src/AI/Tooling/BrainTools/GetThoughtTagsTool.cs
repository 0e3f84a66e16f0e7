/*
 * Answers the get_thought_tags tool call by turning a thoughtId argument into a list of the
 * thought's tags. ExecuteAsync validates the GUID and loads the thought through the BrainContext.
 * It refuses if the context reports the thought private and blocked under the current AI filter
 * setting, and only then asks the context for the tags. Each tag is flattened to strings and
 * returned with a count and a message, and failures come back as a ToolResult error.
 */
using System.Text.Json;
using WelreLio.Core.Model;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetThoughtTagsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetThoughtTagsTool");
    public string Name => "get_thought_tags";
    public string DisplayName => "Get Thought Tags";
    public string Description => "Get the tags applied to a thought.";
    public bool RequiresConfirmation => false;
    public string InProgressLabel => "Getting tags...";
    public string CompletedLabel => "Got tags";
    public string InProgressLabelPlural => "Getting tags...";
    public string CompletedLabelPlural => "Got tags";
    public string FailedLabel => "Failed to get tags";
    public string FailedLabelPlural => "Failed to get tags";
    public string BlockedLabel => "Access denied: Get tags";
    public string BlockedLabelPlural => "Access denied: Get tags";
    public string FaIcon => "fa-tags";
    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// Builds a fresh schema document on every read by serializing an anonymous object and parsing
    /// the text back; thoughtId is its only property and is required.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new { type = "string", description = "The GUID of the thought to get tags for" }
        },
        required = new[] { "thoughtId" }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdEl))
                return ToolResult.Error("Missing required parameter: thoughtId");
            // GetString throws if the value is not a JSON string, such as a number, and the catch
            // below turns that into an error result; a JSON null yields null, which Guid.TryParse
            // rejects.
            var thoughtIdStr = thoughtIdEl.GetString();
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");

            logger.Info(LogMessage.Create($"Getting tags for thought {thoughtId}"));

            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            // The thought is loaded before any tag lookup, so a missing ID or a blocked private
            // thought ends the call before tags are read.
            var thoughtResult = await context.GetThoughtAsync(thoughtId, false);
            if (!thoughtResult.IsSuccess() || thoughtResult.Thought == null)
                return ToolResult.Error($"Thought not found with ID: {thoughtId}");

            if (context.IsPrivateAndBlockedForAi(thoughtResult.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked access to tags for private thought: {thoughtId}"));
                return ToolResult.Error("Cannot access tags for private thought");
            }

            var tags = await context.GetThoughtTagsAsync(thoughtId);
            var tagList = tags.Select(t => new
            {
                id = t.Id.ToString(),
                name = t.CleanedUpName,
                label = t.Label,
                typeId = t.TypeId?.ToString()
            }).ToList();

            // A count of zero is still a success and only the message changes, e.g. "No tags found
            // for thought ..." instead of "Found 3 tag(s) for thought ...".
            var message = tagList.Count == 0
                ? $"No tags found for thought {thoughtId}"
                : $"Found {tagList.Count} tag(s) for thought {thoughtId}";

            return ToolResult.Success(new
            {
                thoughtId = thoughtId.ToString(),
                count = tagList.Count,
                tags = tagList,
                message = message
            });
        }
        catch (Exception ex)
        {
            // Catches anything thrown above, including JSON type mismatches and failures inside
            // the context calls, and reports only the exception message.
            logger.Error(LogMessage.Create($"Exception getting thought tags: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
