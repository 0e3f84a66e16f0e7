/*
 * Removes one tag from one thought for the AI tool layer, and builds the confirmation markup shown
 * for that request. GetConfirmationDetailsHtmlAsync and ExecuteAsync read the same two parameters,
 * thoughtId and tagId, but each parses them on its own. ExecuteAsync works in a fixed order: it
 * checks that both parameters are present, parses both GUIDs, loads the thought, applies the
 * private-thought filter, and only then calls RemoveTagAsync. Every failure comes back as a
 * ToolResult error rather than a thrown exception.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    /// <summary>
    /// Tool for removing a tag from a thought
    /// </summary>
    public class RemoveTagTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsRemoveTagTool");

        public string Name => "remove_tag";
        public string DisplayName => "Remove Tag";
        public string Description => "Remove a tag from a thought.";
        public bool RequiresConfirmation => true;

        public string InProgressLabel => "Removing tag...";
        public string CompletedLabel => "Removed tag";
        public string InProgressLabelPlural => "Removing tags...";
        public string CompletedLabelPlural => "Removed tags";
        public string FailedLabel => "Failed to remove tag";
        public string FailedLabelPlural => "Failed to remove tags";
        public string BlockedLabel => "Access denied: Remove tag";
        public string BlockedLabelPlural => "Access denied: Remove tags";
        /// <summary>
        /// {0} is a composite-format placeholder for the count, so a count of 3 gives "Removed 3
        /// tags".
        /// </summary>
        public string CompletedLabelWithCountFormat => "Removed {0} tags";
        public string InProgressLabelWithCountFormat => "Removing {0} tags...";

        public string FaIcon => "fa-tag";

        public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
        {
            // Resolve the thought name (the one losing its tag) so the user
            // sees what they're modifying — not just its GUID.
            StringBuilder html = new StringBuilder();
            // The wrapper div is always written, even when neither ID resolves to a row, so the
            // method never returns an empty string.
            html.Append("<div class='space-y-1 text-xs'>");

            // The thought row and the tag row are built independently. A bad thoughtId drops only
            // the thought row, and the tag row can still appear.
            if (parameters.TryGetProperty("thoughtId", out JsonElement thoughtIdElement))
            {
                string? thoughtIdStr = thoughtIdElement.GetString();
                // An empty or unparsable ID skips the row silently; ExecuteAsync is where bad
                // input is reported.
                if (!string.IsNullOrEmpty(thoughtIdStr) && Guid.TryParse(thoughtIdStr, out Guid thoughtGuid))
                {
                    // The length guard is kept even though a parsed GUID string already has at
                    // least 32 characters.
                    string thoughtName = (await context.GetThoughtAsync(thoughtGuid))?.Thought?.Name
                        ?? "Unknown (" + thoughtIdStr.Substring(0, Math.Min(8, thoughtIdStr.Length)) + "...)";
                    html.Append($"<div><span class='text-vapp-text-dim'>Thought:</span> ");
                    // Names are user content, so they are HTML-encoded before they go into the
                    // markup, the same as the tag name below.
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span></div>");
                }
            }

            if (parameters.TryGetProperty("tagId", out JsonElement tagIdElement))
            {
                string? tagIdStr = tagIdElement.GetString();
                if (!string.IsNullOrEmpty(tagIdStr) && Guid.TryParse(tagIdStr, out Guid tagGuid))
                {
                    // The tag is resolved with the thought lookup, so tag names come from
                    // GetThoughtAsync; an unresolved tag shows its first characters instead.
                    string tagName = (await context.GetThoughtAsync(tagGuid))?.Thought?.Name
                        ?? "Unknown (" + tagIdStr.Substring(0, Math.Min(8, tagIdStr.Length)) + "...)";
                    html.Append($"<div><span class='text-vapp-text-dim'>Tag:</span> ");
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(tagName)}</span></div>");
                }
            }

            // The closing tag matches the wrapper opened at the start, whichever rows were added.
            html.Append("</div>");
            return html.ToString();
        }
        public ToolCategory Category => ToolCategory.Write;

        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new { type = "string", description = "The GUID of the thought" },
                tagId = new { type = "string", description = "The GUID of the tag to remove" },
            },
            required = new[] { "thoughtId", "tagId" }
        }));

        /// <summary>
        /// Nothing is changed before every check passes. For example, a valid thoughtId with tagId
        /// "abc" returns "Invalid tagId: abc" before any lookup or removal is made.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                if (!parameters.TryGetProperty("thoughtId", out JsonElement thoughtIdElement))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                // Both parameters are checked for presence before either is parsed, so a call
                // missing both reports thoughtId first.
                if (!parameters.TryGetProperty("tagId", out JsonElement tagIdElement))
                {
                    return ToolResult.Error("Missing required parameter: tagId");
                }

                // A non-string JSON value makes GetString throw here, and the outer catch turns
                // that into an "Exception:" error.
                string thoughtIdStr = thoughtIdElement.GetString()!;
                string tagIdStr = tagIdElement.GetString()!;

                if (!Guid.TryParse(thoughtIdStr, out Guid thoughtId))
                {
                    return ToolResult.Error($"Invalid thoughtId: {thoughtIdStr}");
                }

                if (!Guid.TryParse(tagIdStr, out Guid tagId))
                {
                    return ToolResult.Error($"Invalid tagId: {tagIdStr}");
                }

                // This log line is written before the thought is looked up, so it also appears for
                // requests that later fail as not found or blocked.
                logger.Info(LogMessage.Create($"Removing tag {tagId} from thought {thoughtId}"));

                // Check if thought is private and AI filtering is enabled
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
                // The thought must exist before removal is tried, unlike remove_pin, which goes
                // ahead without it.
                var thoughtResponse = await context.GetThoughtAsync(thoughtId);
                // A failed response and a successful response with no thought both count as not
                // found.
                if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
                {
                    return ToolResult.Error($"Thought not found with ID: {thoughtId}");
                }

                // Only the thought is checked for privacy; the tag being removed is not.
                if (context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Blocked removing tag from private thought: {thoughtId}"));
                    return ToolResult.Error("Cannot remove tag from private thought");
                }

                // Remove the tag
                var response = await context.RemoveTagAsync(thoughtId, tagId);

                // The success result echoes the two GUIDs, not names, because the name lookup here
                // is used only for validation.
                if (response.IsSuccess())
                {
                    return ToolResult.Success(new
                    {
                        thoughtId = thoughtId.ToString(),
                        tagId = tagId.ToString(),
                        message = $"Removed tag {tagId} from thought {thoughtId}"
                    });
                }
                else
                {
                    // Multiple errors are joined with ", ", so errors "a" and "b" give "a, b". The
                    // generic text is used only when the response carries no errors.
                    string error = response.HasErrors() ? string.Join(", ", response.Errors) : "Failed to remove tag";
                    return ToolResult.Error(error);
                }
            }
            catch (Exception ex)
            {
                // This catch covers both parameter parsing and the context calls, and reports only
                // the exception message.
                logger.Error(LogMessage.Create($"Exception removing tag: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
