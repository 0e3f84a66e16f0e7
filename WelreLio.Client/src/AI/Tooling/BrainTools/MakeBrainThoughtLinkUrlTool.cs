using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    public class MakeBrainThoughtLinkUrlTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsMakeBrainThoughtLinkUrlTool");

        public string Name => "make_brain_thought_link_url";

        public string DisplayName => "Make Thought Link URL";

        public string Description => "Generate a brain:// URL that links to a thought. Use these URLs in markdown notes to create clickable links to other thoughts.\n\nThe URL format is: brain://[host]/[brainId]/[thoughtId]/[name]\n\nExample usage in markdown notes:\n- [Project Overview](brain://api.notes.example/abc123/xyz789/Project-Overview)\n\nReturns the complete brain:// URL ready to use in markdown links.";

        public string DisplayDescription => "Generates a brain:// URL that links to a thought, which can be used in markdown notes to create clickable links to other thoughts.";

        public bool RequiresConfirmation => false;

        public string InProgressLabel => "Generating thought link...";

        public string CompletedLabel => "Generated thought link";

        public string InProgressLabelPlural => "Generating thought links...";

        public string CompletedLabelPlural => "Generated thought links";

        public string FailedLabel => "Failed to generate thought link";

        public string FailedLabelPlural => "Failed to generate thought links";

        public string BlockedLabel => "Access denied: Generate thought link";

        public string BlockedLabelPlural => "Access denied: Generate thought links";

        public string FaIcon => "fa-link";

        /// <summary>
        /// Paired with GetSummaryHtml below.
        /// </summary>
        public bool SupportsSummaries => true;

        /// <summary>
        /// Builds one HTML block for a batch of results. Each item that is a JSON object with a
        /// non-empty thoughtName adds a name row, plus a monospace URL row when url is also
        /// non-empty. Any other item adds nothing, so a list made only of such items still returns
        /// the bare flex wrapper.
        /// </summary>
        public string GetSummaryHtml(System.Collections.Generic.List<object> resultDataList)
        {
            // Null or empty input returns a placeholder message instead of an empty wrapper.
            if (resultDataList == null || !resultDataList.Any())
                return "<div class='text-vapp-text-dim'>No details available</div>";

            var sb = new StringBuilder();
            sb.Append("<div class='flex flex-col gap-1'>");

            foreach (var resultData in resultDataList)
            {
                if (resultData is JsonElement element)
                {
                    if (element.ValueKind == JsonValueKind.Object)
                    {
                        // A missing property falls back to an empty string, and a JSON null makes
                        // GetString return null; both fail the IsNullOrEmpty checks below.
                        var thoughtName = element.TryGetProperty("thoughtName", out var nameProp) ? nameProp.GetString() : "";
                        var url = element.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : "";

                        if (!string.IsNullOrEmpty(thoughtName))
                        {
                            sb.Append("<div class='flex items-center gap-2'>");
                            sb.Append("<i class='fa-solid fa-fw fa-link text-[0.65rem] text-vapp-accent-primary'></i>");
                            // Name and URL are HTML-encoded because they come from tool results,
                            // so a name such as A & <B> renders as text rather than markup.
                            sb.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(thoughtName)}</span>");
                            sb.Append("</div>");

                            if (!string.IsNullOrEmpty(url))
                            {
                                sb.Append("<div class='text-[0.6rem] text-vapp-text-dim font-mono truncate ml-5'>");
                                sb.Append(WebUtility.HtmlEncode(url));
                                sb.Append("</div>");
                            }
                        }
                    }
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        public ToolCategory Category => ToolCategory.Read;

        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtId = new
                {
                    type = "string",
                    description = "The GUID of the thought to link to"
                }
            },
            required = new[] { "thoughtId" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                // TryGetProperty throws if parameters is not a JSON object; the catch below turns
                // that into an error result.
                if (!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
                {
                    return ToolResult.Error("Missing required parameter: thoughtId");
                }

                // A JSON null ID gives a null string, which Guid.TryParse rejects, so the message
                // ends with an empty ID. A non-string ID makes GetString throw into the catch.
                var thoughtIdStr = thoughtIdProp.GetString();
                if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                {
                    return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
                }

                logger.Info(LogMessage.Create($"Generating brain thought link URL for thought: {thoughtId}"));

                // Check for private thought
                bool shouldFilterPrivateThoughts = AiToolSettings.ShouldFilterPrivateThoughts;

                // The thought must be fetched first because the privacy check needs the thought
                // object, not just its ID.
                var response = await context.GetThoughtAsync(thoughtId);
                if (!response.IsSuccess() || response.Thought == null)
                {
                    // Context errors are joined with ", " when present; otherwise a generic
                    // not-found text is appended.
                    var errorsMsg = response.HasErrors() ? string.Join(", ", response.Errors) : "Thought not found";
                    return ToolResult.Error($"Thought not found with ID: {thoughtId}. {errorsMsg}");
                }

                var thought = response.Thought;

                if (context.IsPrivateAndBlockedForAi(thought, shouldFilterPrivateThoughts))
                {
                    logger.Info(LogMessage.Create($"Blocked access to private thought: {thoughtId}"));
                    return ToolResult.Error("Cannot generate link for private thought");
                }

                // Get the remote host from AiToolSettings
                string remoteHost = AiToolSettings.BrainThoughtLinkRemoteHost;
                // Checked only after the lookup and privacy checks pass, so an unknown or blocked
                // ID is reported before a missing host. A whitespace-only host counts as unset.
                if (string.IsNullOrWhiteSpace(remoteHost))
                {
                    logger.Warn(LogMessage.Create("BrainThoughtLinkRemoteHost not set in AiToolSettings"));
                    return ToolResult.Error("Remote host configuration not available. Cannot generate absolute thought link URL.");
                }

                // Generate absolute URL with remote host
                string url = context.MakeBrainThoughtLinkURL(thought, remoteHost, true);

                // A null or empty URL from the context is reported as a failure rather than
                // returned.
                if (string.IsNullOrEmpty(url))
                {
                    return ToolResult.Error($"Failed to generate thought link URL");
                }

                logger.Info(LogMessage.Create($"Generated brain thought link URL for '{thought.Name}': {url}"));

                // thoughtName uses the raw Name, while markdown uses CleanedUpName as link text.
                // With CleanedUpName Project Overview the markdown reads [Project Overview](url).
                // GetSummaryHtml reads thoughtName and url from this shape.
                return ToolResult.Success(new
                {
                    thoughtId = thought.Id.ToString(),
                    thoughtName = thought.Name,
                    url = url,
                    markdown = $"[{thought.CleanedUpName}]({url})",
                    summary = $"Generated link for '{thought.Name}'"
                });
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception generating brain thought link URL: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
