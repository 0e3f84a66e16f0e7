/*
 * Implements the set_tag tool, which adds one named tag to one or more thoughts. ExecuteAsync
 * parses the GUID array and the tag name, then fetches the thoughts and keeps only the ids the
 * fetch returned. When private filtering is on, it refuses the whole request if any fetched
 * thought is private, and otherwise tags through a single-thought or a selection call depending on
 * the count. The success payload's tagName and taggedThoughts fields are what GetSummaryHtml
 * renders. GetConfirmationDetailsHtmlAsync previews the tag, and it names the thoughts only when
 * there are three or fewer.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Net;
using WelreLio.Core.Response;
using WelreLio.Core.Model;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    /// <summary>
    /// AI tool for setting a tag on one or more thoughts
    /// </summary>
    public class SetTagTool : IBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsSetTagTool");

        public string Name => "set_tag";
        public string DisplayName => "Set Tag";
        public string Description => "Add a tag to one or more thoughts. Creates the tag if it doesn't exist.";
        public bool RequiresConfirmation => true;
        public string InProgressLabel => "Setting tag...";
        public string CompletedLabel => "Set tag";
        public string InProgressLabelPlural => "Setting tags...";
        public string CompletedLabelPlural => "Set tags";
        public string FailedLabel => "Failed to set tag";
        public string FailedLabelPlural => "Failed to set tags";
        public string BlockedLabel => "Access denied: Set tag";
        public string BlockedLabelPlural => "Access denied: Set tags";
        public string CompletedLabelWithCountFormat => "Set {0} tags";
        public string InProgressLabelWithCountFormat => "Setting {0} tags...";
        public string FaIcon => "fa-tag";
        public bool SupportsSummaries => true;

        /// <summary>
        /// A null or empty list gives a placeholder. Entries that are not JSON objects are skipped,
        /// and a missing tagName just leaves out the badge.
        /// </summary>
        public string? GetSummaryHtml(List<object> resultDataList)
        {
            if (resultDataList == null || !resultDataList.Any())
            {
                return "<div class='text-vapp-text-dim'>No details available</div>";
            }

            var html = new StringBuilder();
            html.Append("<div class='flex flex-col gap-1'>");

            foreach (var raw in resultDataList)
            {
                if (raw is JsonElement je && je.ValueKind == JsonValueKind.Object)
                {
                    var tagName = je.TryGetProperty("tagName", out var tnProp) ? tnProp.GetString() : "";

                    // Show tag badge
                    if (!string.IsNullOrEmpty(tagName))
                    {
                        html.Append("<div class='flex items-center gap-2 mb-1'>");
                        html.Append("<i class='fa-solid fa-fw fa-tag text-[0.65rem] text-vapp-accent-primary'></i>");
                        html.Append($"<span class='text-[0.6rem] py-0.5 rounded bg-vapp-surface-selected text-vapp-accent-primary font-semibold'>{WebUtility.HtmlEncode(tagName)}</span>");
                        html.Append("</div>");
                    }

                    // Show taggedThoughts array
                    if (je.TryGetProperty("taggedThoughts", out var taggedProp) && taggedProp.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var t in taggedProp.EnumerateArray())
                        {
                            RenderThought(html, t);
                        }

                        var count = taggedProp.GetArrayLength();
                        html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>Tagged {count} thought(s)</div>");
                    }
                }
            }

            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// Draws one row for each thought that has a non-empty name; a nameless entry adds nothing.
        /// </summary>
        private void RenderThought(StringBuilder html, JsonElement thought)
        {
            var name = thought.TryGetProperty("name", out var nprop) ? nprop.GetString() : "";
            var id = thought.TryGetProperty("id", out var idprop) ? idprop.GetString() : "";

            if (!string.IsNullOrEmpty(name))
            {
                html.Append("<div class='flex items-center gap-2'>");
                html.Append("<i class='fa-solid fa-fw fa-lightbulb text-[0.65rem] text-vapp-text-dim'></i>");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(name)}</span>");
                html.Append("</div>");
            }
        }

        /// <summary>
        /// The tag row and thoughts row appear only when their parameters are present, and every
        /// value is HTML-encoded.
        /// </summary>
        public async Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
        {
            var html = new StringBuilder();
            html.Append("<div class='space-y-1 text-xs'>");

            if (parameters.TryGetProperty("tagName", out var tagNameProp))
            {
                // A JSON null tag name is shown as an empty label instead of failing.
                var tagName = tagNameProp.GetString() ?? "";
                html.Append("<div><span class='text-vapp-text-dim'>Tag:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(tagName)}</span></div>");
            }

            if (parameters.TryGetProperty("thoughtIds", out var thoughtIdsProp) && thoughtIdsProp.ValueKind == JsonValueKind.Array)
            {
                var thoughtIds = new List<Guid>();
                // Entries that do not parse as GUIDs are skipped silently here, whereas
                // ExecuteAsync rejects the whole call on the first one.
                foreach (var id in thoughtIdsProp.EnumerateArray())
                {
                    if (Guid.TryParse(id.GetString(), out var guid)) thoughtIds.Add(guid);
                }
                if (thoughtIds.Count > 0)
                {
                    html.Append("<div><span class='text-vapp-text-dim'>Thoughts:</span> ");
                    // Up to three thoughts are fetched one by one to show their names; with five
                    // ids the preview shows "5 thought(s)" and makes no fetch.
                    if (thoughtIds.Count <= 3)
                    {
                        var names = new List<string>();
                        foreach (var id in thoughtIds)
                        {
                            var thought = await context.GetThoughtAsync(id, false);
                            // Guid.ToString gives 36 characters, so the eight-character Substring
                            // cannot go out of range.
                            var name = thought?.Thought?.Name ?? "Unknown (" + id.ToString().Substring(0, 8) + "...)" ;
                            names.Add(name);
                        }
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(string.Join(", ", names))}</span></div>");
                    }
                    else
                    {
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{thoughtIds.Count} thought(s)</span></div>");
                    }
                }
            }

            html.Append("</div>");
            return html.ToString();
        }
        public ToolCategory Category => ToolCategory.Write;
        /// <summary>
        /// The schema is rebuilt and parsed on every access, so each caller gets its own
        /// JsonDocument.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                thoughtIds = new { type = "array", items = new { type = "string" }, description = "Array of thought GUIDs to tag" },
                tagName = new { type = "string", description = "Name of the tag to add (will be created if it doesn't exist)" }
            },
            required = new[] { "thoughtIds", "tagName" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            // Validation failures and exceptions, including GetString on a non-string array item,
            // all come back as ToolResult.Error.
            try
            {
                // Parse thought IDs
                if (!parameters.TryGetProperty("thoughtIds", out var thoughtIdsProp))
                {
                    return ToolResult.Error("Missing required parameter: thoughtIds");
                }

                if (thoughtIdsProp.ValueKind != JsonValueKind.Array)
                {
                    return ToolResult.Error("thoughtIds must be an array");
                }

                var thoughtIds = new List<Guid>();
                // The first entry that fails to parse aborts the whole call before anything is
                // fetched or tagged; a JSON null entry gives "Invalid thought ID: " with nothing
                // after it.
                foreach (var idProp in thoughtIdsProp.EnumerateArray())
                {
                    var guidString = idProp.GetString();
                    if (Guid.TryParse(guidString, out var guid))
                    {
                        thoughtIds.Add(guid);
                    }
                    else
                    {
                        return ToolResult.Error($"Invalid thought ID: {guidString}");
                    }
                }

                // An empty array passes the type check, so it is rejected here before the tag name
                // is even read.
                if (thoughtIds.Count == 0)
                {
                    return ToolResult.Error("At least one thought ID is required");
                }

                // Parse tag name
                if (!parameters.TryGetProperty("tagName", out var tagNameProp))
                {
                    return ToolResult.Error("Missing required parameter: tagName");
                }

                var tagName = tagNameProp.GetString();
                if (string.IsNullOrWhiteSpace(tagName))
                {
                    return ToolResult.Error("Tag name cannot be empty");
                }

                logger.Info(LogMessage.Create($"Setting tag '{tagName}' for {thoughtIds.Count} thought(s)"));

                // Filter out private thoughts
                var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

                // Get thoughts to validate they exist
                var thoughtsResponse = await context.GetThoughtsAsync(thoughtIds, context.IncludeForgottenThoughts, false, false, null);
                // Only a failed or empty fetch stops the call; a partial result continues with the
                // ids that were found.
                if (!thoughtsResponse.IsSuccess() || thoughtsResponse.Thoughts == null || thoughtsResponse.Thoughts.Count == 0)
                {
                    var errorMsg = thoughtsResponse.HasErrors() ? string.Join(", ", thoughtsResponse.Errors) : "No thoughts found";
                    return ToolResult.Error($"No thoughts found with the provided IDs. {errorMsg}");
                }

                var thoughts = thoughtsResponse.Thoughts;
                // Requested order is kept and ids the fetch did not return are dropped. For a
                // request of [A, B, C] where only A and C come back, the result is [A, C]. A
                // duplicated id is kept once for each time it appears.
                thoughtIds = thoughtIds.Where(id => thoughts.Any(t => t.Id == id)).ToList();

                // Check for private thoughts using unified filtering
                if (shouldFilter)
                {
                    // One blocked thought stops the whole request, so nothing is tagged, and the
                    // returned error leaves the names out while the log keeps them.
                    var privateThoughts = thoughts.Where(t => context.IsPrivateAndBlockedForAi(t, shouldFilter)).ToList();
                    if (privateThoughts.Any())
                    {
                        var names = string.Join(", ", privateThoughts.Select(t => $"'{t.Name}'"));
                        logger.Info(LogMessage.Create($"Blocked setting tag on private thoughts: {names}"));
                        return ToolResult.Error($"Cannot set tag on private thought(s)");
                    }
                }

                // Use appropriate client method based on count
                if (thoughtIds.Count == 1)
                {
                    await context.SetTagAsync(thoughtIds[0], tagName, true);
                }
                else
                {
                    await context.SetSelectionTagAsync(thoughtIds, tagName, true);
                }

                // Names come from the fetched list in the order the response returned them, which
                // can differ from the order of thoughtIds.
                var thoughtNames = thoughts.Select(t => t.Name).ToList();
                // Uses the count of fetched ids for the threshold while listing the names of the
                // thoughts that were fetched.
                var thoughtNamesStr = thoughtIds.Count <= 3
                    ? string.Join(", ", thoughtNames.Select(n => $"'{n}'"))
                    : $"{thoughtIds.Count} thoughts";

                logger.Info(LogMessage.Create($"Successfully set tag '{tagName}' for {thoughtNamesStr}"));

                // taggedCount is the number of fetched ids that were tagged, while taggedThoughts lists
                // the thoughts that were fetched. GetSummaryHtml counts the taggedThoughts array.
                return ToolResult.Success(new
                {
                    tagName = tagName,
                    taggedCount = thoughtIds.Count,
                    taggedThoughts = thoughts.Select(t => new { id = t.Id.ToString(), name = t.Name }).ToList(),
                    summary = $"Set tag '{tagName}' for {thoughtNamesStr}"
                });
            }
            catch (Exception ex)
            {
                // The failure is logged and returned with the exception message only, so the tool
                // never throws to its caller.
                logger.Error(LogMessage.Create($"Exception setting tag: {ex.Message}"));
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }
    }
}
