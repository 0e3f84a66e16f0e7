/*
 * Removes a thought's pin entry while leaving the thought itself in place. Because
 * RequiresConfirmation is true, GetConfirmationDetailsHtmlAsync renders a small HTML summary
 * naming the thought for the user to approve, and ExecuteAsync performs the unpin. ExecuteAsync
 * looks up the thought only for its display name. A failed lookup does not stop the unpin, and the
 * reply then uses the raw GUID instead.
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
    /// Tool for removing a thought from the user's pinned-thoughts list.
    /// Distinct from delete_thought / soft_delete_thought: the thought
    /// itself is NOT touched — only the pin entry is removed.
    /// </summary>
    public class RemovePinTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsRemovePinTool");

        public string Name => "remove_pin";

        public string DisplayName => "Unpin Thought";

        public string Description => "Remove a thought from the user's pinned-thoughts list. The thought itself is not deleted.";

        public string DisplayDescription => "Remove a thought from the user's pinned-thoughts list.";

        /// <summary>
        /// Marks the tool as needing user approval, which GetConfirmationDetailsHtmlAsync supplies
        /// the details for.
        /// </summary>
        public bool RequiresConfirmation => true;

        public string InProgressLabel => "Unpinning thought...";
        public string CompletedLabel => "Unpinned thought";
        public string InProgressLabelPlural => "Unpinning thoughts...";
        public string CompletedLabelPlural => "Unpinned thoughts";
        public string FailedLabel => "Failed to unpin thought";
        public string FailedLabelPlural => "Failed to unpin thoughts";
        public string BlockedLabel => "Access denied: Unpin thought";
        public string BlockedLabelPlural => "Access denied: Unpin thoughts";

        public string FaIcon => "fa-thumbtack-slash";
        public ToolCategory Category => ToolCategory.Write;

        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new
                {
                    type = "string",
                    description = "GUID of the thought to unpin."
                }
            },
            required = new[] { "thoughtId" }
        }));

        /// <summary>
        /// When thoughtId is missing or not a GUID, the result is just the empty wrapper div rather
        /// than an error.
        /// </summary>
        public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<div class='space-y-1 text-xs'>");

            if (parameters.TryGetProperty("thoughtId", out JsonElement thoughtIdElement) &&
                Guid.TryParse(thoughtIdElement.GetString(), out Guid thoughtId))
            {
                // Uses Thought.Name whenever a thought is present, without checking IsSuccess.
                // Otherwise it shows the first eight characters of the GUID, e.g. "Unknown
                // (0f8fad5b...)".
                string thoughtName = (await context.GetThoughtAsync(thoughtId))?.Thought?.Name
                    ?? "Unknown (" + thoughtId.ToString().Substring(0, 8) + "...)";
                html.Append($"<div><span class='text-vapp-text-dim'>Thought:</span> ");
                // The name is HTML-encoded because it is inserted into markup; the surrounding
                // class names are literal.
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span></div>");
            }

            html.Append("</div>");
            return html.ToString();
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                if (!parameters.TryGetProperty("thoughtId", out JsonElement thoughtIdElement))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                string thoughtIdStr = thoughtIdElement.GetString()!;
                if (!Guid.TryParse(thoughtIdStr, out Guid thoughtId))
                {
                    return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
                }

                // Capture the name for the success message.
                string? thoughtName = null;
                var thoughtResponse = await context.GetThoughtAsync(thoughtId);
                if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
                {
                    // CleanedUpName is used here, while the confirmation view shows Name, so the
                    // two texts may differ.
                    thoughtName = thoughtResponse.Thought.CleanedUpName;
                }

                logger.Info(LogMessage.Create($"Unpinning thought {thoughtId}"));

                // Runs even when the name lookup above failed.
                var response = await context.RemovePinAsync(thoughtId);

                if (response.IsSuccess())
                {
                    // Falls back to the GUID string when no name was captured.
                    string display = thoughtName ?? thoughtId.ToString();
                    return ToolResult.Success(new
                    {
                        thoughtId = thoughtId.ToString(),
                        thoughtName = thoughtName,
                        message = $"Unpinned '{display}'"
                    });
                }
                else
                {
                    // Multiple errors are joined with ", "; a failed response with no error list
                    // gets a generic message.
                    string error = response.HasErrors()
                        ? string.Join(", ", response.Errors)
                        : "Unknown error unpinning thought";
                    logger.Warn(LogMessage.Create($"Failed to unpin thought: {error}"));
                    return ToolResult.Error($"Failed to unpin thought: {error}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception unpinning thought: {ex.Message}"));
                // Exceptions, including a non-string thoughtId making GetString throw, are turned
                // into an error result.
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
