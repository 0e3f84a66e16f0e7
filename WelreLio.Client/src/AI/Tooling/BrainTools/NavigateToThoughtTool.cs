/*
 * Lets the AI assistant switch the app's active thought. ExecuteAsync parses the thought ID and an
 * optional showSiblings flag, then fetches the thought to confirm it exists and is not private and
 * blocked for AI. Only then does it call ActivateThoughtAsync, returning the ID, name and flag it
 * used. Everything else is fixed labels, an icon and a category.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    public class NavigateToThoughtTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsNavigateToThoughtTool");

        public string Name => "navigate_to_thought";

        public string DisplayName => "Navigate To Thought";

        public string Description => "Navigate to (activate) a specific thought, making it the current active thought";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Navigating...";

        public string CompletedLabel => "Navigated";

        public string InProgressLabelPlural => "Navigating...";

        public string CompletedLabelPlural => "Navigated";

        public string FailedLabel => "Failed to navigate";

        public string FailedLabelPlural => "Failed to navigate";

        public string BlockedLabel => "Access denied: Navigate";

        public string BlockedLabelPlural => "Access denied: Navigate";

        /// <summary>
        /// {0} is the slot for a count, so 3 gives "Navigated 3 times". The in-progress format has
        /// no slot, so a count never shows there.
        /// </summary>
        public string CompletedLabelWithCountFormat => "Navigated {0} times";

        public string InProgressLabelWithCountFormat => "Navigating...";

        public string FaIcon => "fa-compass";

        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// Only thoughtId is required; showSiblings may be omitted and then defaults to true.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new
                {
                    type = "string",
                    description = "The GUID of the thought to navigate to"
                },
                showSiblings = new
                {
                    type = "boolean",
                    description = "Whether to show sibling thoughts in the view (default: true)"
                }
            },
            required = new[] { "thoughtId" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                // TryGetProperty throws on a non-object parameters value, which the catch converts
                // to an error result.
                if (!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                var thoughtIdStr = thoughtIdProp.GetString();
                // JSON null yields a null string that TryParse rejects; a non-string value throws
                // from GetString into the catch.
                if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                {
                    return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
                }

                // An explicit false is kept. A showSiblings of JSON null or a string such as
                // "true" makes GetBoolean throw, which fails the whole call instead of falling
                // back to the default.
                bool showSiblings = true; // Default value
                if (parameters.TryGetProperty("showSiblings", out var showSiblingsProp))
                {
                    showSiblings = showSiblingsProp.GetBoolean();
                }

                logger.Info(LogMessage.Create($"Navigating to thought: {thoughtId}, showSiblings: {showSiblings}"));

                // Check for private thought
                bool shouldFilterPrivateThoughts = AiToolSettings.ShouldFilterPrivateThoughts;

                // The fetch and privacy check must come before activation; moving
                // ActivateThoughtAsync above them would activate the thought before it is known to
                // exist or to be allowed for AI.
                var response = await context.GetThoughtAsync(thoughtId);
                if (!response.IsSuccess() || response.Thought == null)
                {
                    var errorsMsg = response.HasErrors() ? string.Join(", ", response.Errors) : "Thought not found";
                    return ToolResult.Error($"Thought not found with ID: {thoughtId}. {errorsMsg}");
                }

                var thought = response.Thought;

                if (context.IsPrivateAndBlockedForAi(thought, shouldFilterPrivateThoughts))
                {
                    logger.Info(LogMessage.Create($"Blocked navigation to private thought: {thoughtId}"));
                    return ToolResult.Error("Cannot navigate to private thought");
                }

                // Activate the thought
                await context.ActivateThoughtAsync(thoughtId, showSiblings);

                logger.Info(LogMessage.Create($"Successfully navigated to thought '{thought.Name}'"));

                // thoughtId is echoed from the parsed Guid, so it comes back normalized: an input
                // in upper case or wrapped in braces returns as lowercase hyphenated digits.
                return ToolResult.Success(new
                {
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thought.Name,
                    showSiblings = showSiblings,
                    summary = $"Navigated to thought '{thought.Name}'"
                });
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, lookup or activation are logged and become an error
                // result carrying only the message.
                logger.Error(LogMessage.Create($"Exception navigating to thought: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
