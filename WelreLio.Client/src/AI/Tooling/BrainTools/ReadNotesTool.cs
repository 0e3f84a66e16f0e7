/*
 * Returns the markdown notes of an item named by one GUID that may identify either a thought or a
 * link. The thought lookup runs first and, when it succeeds, the private-thought filter is applied
 * to it. Otherwise the same ID is tried as a link, and a not-found error is returned only if both
 * lookups miss. Notes are then fetched by that ID for either kind, and the reply's name falls back
 * to "Link" when no thought was loaded.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    /// <summary>
    /// Tool for reading the notes (markdown content) of a thought or link
    /// </summary>
    public class ReadNotesTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsReadNotesTool");

        public string Name => "read_notes";

        public string DisplayName => "Read Notes";

        public string Description => "Read the notes/content of a thought or link in markdown format";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Reading notes...";
        public string CompletedLabel => "Read notes";
        public string InProgressLabelPlural => "Reading notes...";
        public string CompletedLabelPlural => "Read notes";
        public string FailedLabel => "Failed to read notes";
        public string FailedLabelPlural => "Failed to read notes";
        public string BlockedLabel => "Access denied: Read notes";
        public string BlockedLabelPlural => "Access denied: Read notes";
        public string FaIcon => "fa-book-open";
        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// Rebuilt on each access; thoughtId is the only property and is required, even though it
        /// may hold a link ID.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new
            {
                type = "string",
                description = "The GUID of the thought or link to read notes from"
            }
            },
            required = new[] { "thoughtId" }
        }));

        /// <summary>
        /// Every exit returns a ToolResult, and the steps run in a fixed order: parse the ID,
        /// resolve it as a thought and then as a link, then read the notes.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                // Parse parameters
                if (!parameters.TryGetProperty("thoughtId", out JsonElement thoughtIdElement))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                // A JSON null gives a null string that Guid.TryParse rejects; a non-string value
                // throws and is reported by the catch block.
                string thoughtIdStr = thoughtIdElement.GetString()!;
                if (!Guid.TryParse(thoughtIdStr, out Guid thoughtId))
                {
                    return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
                }

                logger.Info(LogMessage.Create($"Reading notes for thought: {thoughtId}"));

                // Check AI filtering
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

                // Check if it's a thought or link
                var thoughtResponse = await context.GetThoughtAsync(thoughtId);
                // Stays null when the ID resolves to a link, which is how the later replies know
                // to use "Link" as the name.
                Core.Model.Thought? thought = null;

                if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
                {
                    thought = thoughtResponse.Thought;

                    // Check if thought is private and AI filtering is enabled
                    if (context.IsPrivateAndBlockedForAi(thought, shouldFilter))
                    {
                        logger.Info(LogMessage.Create($"Blocked access to private thought notes: {thoughtId}"));
                        return ToolResult.Error("Cannot access notes for private thought");
                    }
                }
                else
                {
                    // It might be a link
                    var linkResponse = await context.GetLinkAsync(thoughtId);
                    // Links get no privacy check. A failed or empty thought lookup falls through
                    // to this point, so the not-found error covers both kinds.
                    if (!linkResponse.IsSuccess() || linkResponse.Link == null)
                    {
                        return ToolResult.Error($"Thought or link not found with ID: {thoughtId}");
                    }
                }

                // Get the notes in markdown format
                string notes = await context.GetNoteInMarkdownFormatAsync(thoughtId);

                // Whitespace-only notes count as no notes and return success with hasNotes false,
                // not an error.
                if (string.IsNullOrWhiteSpace(notes))
                {
                    logger.Info(LogMessage.Create($"No notes found for {thoughtId}"));
                    return ToolResult.Success(new
                    {
                        thoughtId = thoughtId.ToString(),
                        thoughtName = thought?.Name ?? "Link",
                        hasNotes = false,
                        notes = "",
                        message = $"No notes found for '{thought?.Name ?? "Link"}'"
                    });
                }

                // For a link, thought is null, so the name interpolates as empty in this log line
                // while the reply uses "Link".
                logger.Info(LogMessage.Create($"Successfully read notes for thought '{thought?.Name}' ({notes.Length} characters)"));
                return ToolResult.Success(new
                {
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thought?.Name ?? "Link",
                    hasNotes = true,
                    characterCount = notes.Length,
                    notes = notes,
                    message = $"Read notes for '{thought?.Name ?? "Link"}' ({notes.Length} characters)"
                });
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception reading notes: {ex.Message}"));
                // Exceptions, including those from parameter parsing, come back as an error result
                // rather than propagating.
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
