/*
 * Builds a snapshot of the current brain context for an AI tool call: the brain's id and name, the
 * active thought, and the context's forgotten and private flags, all read from the BrainContext
 * passed in. The tool takes no input, so ExecuteAsync ignores its parameters. When private-thought
 * filtering applies and the context judges the active thought private and blocked, the thought's
 * details are replaced by a placeholder before anything is returned. Any exception is logged and
 * turned into an error result.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetContextTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetContextTool");

    public string Name => "get_current_context";
    public string DisplayName => "Get Context";
    public string Description => "Get information about the current brain context including active thought, brain name, and brain ID";
    public bool RequiresConfirmation => false;
    public string InProgressLabel => "Getting context...";
    public string CompletedLabel => "Got context";
    public string InProgressLabelPlural => "Getting context...";
    public string CompletedLabelPlural => "Got context";
    public string FailedLabel => "Failed to get context";
    public string FailedLabelPlural => "Failed to get context";
    public string BlockedLabel => "Access denied: Get context";
    public string BlockedLabelPlural => "Access denied: Get context";
    public string FaIcon => "fa-info-circle";
    public ToolCategory Category => ToolCategory.Read;
    /// <summary>
    /// Each read serializes an anonymous object and parses it into a new JsonDocument. The schema
    /// declares an object with no properties and nothing required.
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
            logger.Info(LogMessage.Create("Getting current brain context"));

            // Read once per call from the static settings and handed to IsPrivateAndBlockedForAi,
            // so the private check follows the setting in force at call time.
            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            var brain = context.Brain;
            var activeThought = context.ActiveThought;
            var brainId = context.BrainId;
            var activeThoughtId = context.ActiveThoughtId;

            // Filter active thought if private / blacklisted
            object? activeThoughtData = null;
            // Stays "None" when there is no active thought, so contextDescription reads like
            // "Current brain: 'Work', Active thought: 'None'" and activeThought is serialized as
            // null.
            string activeThoughtName = "None";
            if (activeThought != null)
            {
                if (context.IsPrivateAndBlockedForAi(activeThought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Redacted private active thought from context: {activeThought.Id}"));
                    // The placeholder keeps the same field names as the normal shape plus an error
                    // field, so the caller learns that a thought is active but not which one.
                    activeThoughtData = new
                    {
                        id = "[Hidden]",
                        name = "[Private Thought]",
                        label = "",
                        type = "Unknown",
                        hasNotes = false,
                        createdDate = "",
                        modifiedDate = "",
                        error = "Active thought is private and cannot be accessed"
                    };
                    activeThoughtName = "[Private Thought]";
                }
                else
                {
                    activeThoughtData = new
                    {
                        id = activeThought.Id.ToString(),
                        name = activeThought.Name,
                        label = activeThought.Label,
                        type = activeThought.Kind.ToString(),
                        hasNotes = activeThought.ThoughtIconInfo.HasNotes,
                        createdDate = activeThought.CreationDateTime.ToString("o"),
                        modifiedDate = activeThought.ModificationDateTime.ToString("o")
                    };
                    activeThoughtName = activeThought.Name;
                }
            }

            // brain may be null here; both brainName and the description then fall back to
            // "Unknown", while brainId is still taken from context.BrainId.
            var responseData = new
            {
                brainId = brainId.ToString(),
                brainName = brain?.Name ?? "Unknown",
                activeThought = activeThoughtData,
                activeThoughtId = activeThoughtId.ToString(),
                includeForgottenThoughts = context.IncludeForgottenThoughts,
                hidePrivateThoughts = context.ShouldHidePrivateThoughts,
                contextDescription = $"Current brain: '{brain?.Name ?? "Unknown"}', Active thought: '{activeThoughtName}'"
            };

            logger.Info(LogMessage.Create($"Retrieved context - Brain: '{brain?.Name}', Active: '{activeThoughtName}'"));

            // All the work above is synchronous; this await gives the async method something to
            // await and does not change the result.
            await Task.CompletedTask;
            return ToolResult.Success(responseData);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception getting context: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
