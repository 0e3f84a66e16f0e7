/*
 * Deletes or forgets thoughts named by GUID in the tool parameters. ExecuteAsync parses the ids
 * and rejects the whole call if any id is malformed. It then fetches the matching thoughts through
 * the context and keeps only the ids that came back. If any fetched thought is private and
 * blocked, it stops; otherwise it calls the forget or delete operation. The success payload
 * (operation, count, deletedThoughts, message) is the shape GetSummaryHtml later reads back as
 * JsonElements. GetConfirmationDetailsHtmlAsync renders the pending action from the same
 * parameters, looking up names only when at most three ids are given.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using WelreLio.Client.AI;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for deleting or forgetting thoughts from welrelio.
/// Requires user confirmation.
/// </summary>
public class DeleteThoughtTool : IBrainTool
{

    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsDeleteThoughtTool");

    public string Name => "delete_thought";
    public string DisplayName => "Delete Thought";
    public string Description => "Delete or forget one or more thoughts. This is a destructive operation.";
    
    // Always requires confirmation for destructive operations
    public bool RequiresConfirmation => true;
    
    // Progress labels for singular usage
    public string InProgressLabel => "Deleting thought...";
    public string CompletedLabel => "Deleted thought";
    
    // Progress labels for plural usage
    public string InProgressLabelPlural => "Deleting thoughts...";
    public string CompletedLabelPlural => "Deleted thoughts";
    
    // Failure message (reuses existing data with "success": false)
    public string FailedLabel => "Failed to delete thought";
    public string FailedLabelPlural => "Failed to delete thoughts";
    
    // Blocked message (when user blocks execution)
    public string BlockedLabel => "Access denied: Delete thought";
    public string BlockedLabelPlural => "Access denied: Delete thoughts";
    
    /// <summary>
    /// The {0} placeholder receives a thought count when the caller formats this string.
    /// </summary>
    public string CompletedLabelWithCountFormat => "Deleted {0} thoughts";
    public string InProgressLabelWithCountFormat => "Deleting {0} thoughts...";
    
    public string FaIcon => "fa-trash";

    public bool SupportsSummaries => true;

    /// <summary>
    /// Builds one row per element of each result's deletedThoughts array, and skips items that are
    /// not JSON objects. A null or empty list gives the placeholder line. Example: two results
    /// listing 2 and 1 thoughts give three rows and the footer "Deleted 3 thought(s)".
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
        {
            return "<div class='text-vapp-text-dim'>No details available</div>";
        }

        var html = new StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");
        
        int deletedCount = 0;
        // Shared across all items, so each row uses the most recent operation seen, and the footer
        // uses the last one. It stays "deleted" when no item carries the property.
        string operation = "deleted";
        
        foreach (var item in resultDataList)
        {
            // resultDataList contains deserialized JsonElements
            if (item is JsonElement element)
            {
                // Check if it's a success response with data
                if (element.ValueKind == JsonValueKind.Object)
                {
                    // Get operation type
                    if (element.TryGetProperty("operation", out var opEl))
                    {
                        // A JSON null operation falls back to "deleted" instead of leaving
                        // operation null.
                        operation = opEl.GetString() ?? "deleted";
                    }

                    // Try to get deletedThoughts array
                    if (element.TryGetProperty("deletedThoughts", out var thoughtsArray) && 
                        thoughtsArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var thought in thoughtsArray.EnumerateArray())
                        {
                            RenderDeletedThought(html, thought, operation);
                            // Counts every array element, including ones RenderDeletedThought
                            // draws nothing for because they have no name.
                            deletedCount++;
                        }
                    }
                }
            }
        }

        if (deletedCount > 0)
        {
            // Only the exact lowercase "forgot" that ExecuteAsync writes produces "Forgotten"; any
            // other value reads "Deleted".
            string verb = operation == "forgot" ? "Forgotten" : "Deleted";
            html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>{verb} {deletedCount} thought(s)</div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Writes nothing when the name is missing, null or empty, so nameless entries leave no trace
    /// in the HTML. The id is optional and only adds a trailing label. Both values are HTML-encoded
    /// because they come from stored thought data.
    /// </summary>
    private void RenderDeletedThought(StringBuilder html, JsonElement thought, string operation)
    {
        string name = thought.TryGetProperty("name", out var n) ? n.GetString() : "";
        string id = thought.TryGetProperty("id", out var i) ? i.GetString() : "";

        if (!string.IsNullOrEmpty(name))
        {
            html.Append("<div class='flex items-center gap-2'>");
            html.Append("<i class='fa-solid fa-fw fa-trash text-[0.65rem] text-vapp-accent-danger'></i>");
            html.Append($"<span class='font-medium text-vapp-text-primary line-through'>{WebUtility.HtmlEncode(name)}</span>");
            
            // Uses the same "forgot" test as the footer, so the badge colour and text always agree
            // with the footer verb.
            string badgeClass = operation == "forgot" ? "bg-vapp-surface-3 text-vapp-accent-warning" : "bg-vapp-surface-danger text-vapp-accent-danger";
            string badgeText = operation == "forgot" ? "Forgotten" : "Deleted";
            html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded {badgeClass}'>{badgeText}</span>");

            if (!string.IsNullOrEmpty(id))
            {
                html.Append($"<span class='text-vapp-text-dim text-[0.65rem] font-mono'>(ID: {WebUtility.HtmlEncode(id)})</span>");
            }
            html.Append("</div>");
        }
    }

    /// <summary>
    /// Previews the request before it runs. A missing forget flag shows "Delete permanently". Ids
    /// that fail to parse are silently dropped here, whereas ExecuteAsync rejects the whole call
    /// for them, so the preview can list fewer thoughts than the request holds.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // Determine operation type
        bool forget = false;
        if (parameters.TryGetProperty("forget", out var forgetEl))
        {
            forget = forgetEl.GetBoolean();
        }

        string operation = forget ? "Forget" : "Delete permanently";
        html.Append($"<div><span class='text-vapp-text-dim'>Action:</span> ");
        html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(operation)}</span></div>");

        // Get thought IDs
        if (parameters.TryGetProperty("thoughtIds", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
        {
            var thoughtIds = new List<Guid>();
            foreach (var idEl in idsEl.EnumerateArray())
            {
                if (Guid.TryParse(idEl.GetString(), out Guid guid))
                {
                    thoughtIds.Add(guid);
                }
            }

            if (thoughtIds.Count > 0)
            {
                html.Append($"<div><span class='text-vapp-text-dim'>Thoughts:</span> ");
                
                // Show thought names if we can fetch them (up to first 3)
                if (thoughtIds.Count <= 3)
                {
                    var names = new List<string>();
                    foreach (var id in thoughtIds)
                    {
                        var response = await context.GetThoughtAsync(id);
                        // If the lookup returns no response or no thought, the label is built from
                        // the first 8 characters of the GUID's hyphenated form. For example, an id
                        // beginning "3f2a9c1e-" shows as "Unknown (3f2a9c1e...)".
                        string name = response?.Thought?.Name ?? $"Unknown ({id.ToString().Substring(0, 8)}...)";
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

    public ToolCategory Category => ToolCategory.Delete;

    /// <summary>
    /// Expression-bodied, so every read serializes the anonymous object and parses a new
    /// JsonDocument. Only thoughtIds is required; an absent forget is treated as false by both
    /// methods.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtIds = new
            {
                type = "array",
                items = new { type = "string" },
                description = "Array of thought GUIDs to delete"
            },
            forget = new
            {
                type = "boolean",
                description = "Forget instead of delete (softer deletion that can be undone) (default: false)"
            }
        },
        required = new[] { "thoughtIds" }
    }));

    /// <summary>
    /// The checks run in a fixed order: parameter shape, id parsing, the fetch, then privacy. Every
    /// one of them finishes before any forget or delete call, so a failing check leaves the stored
    /// thoughts unchanged.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        
        try
        {
            // Parse thought IDs
            if (!parameters.TryGetProperty("thoughtIds", out var idsEl))
            {
                return ToolResult.Error("Missing required parameter: thoughtIds");
            }

            if (idsEl.ValueKind != JsonValueKind.Array)
            {
                return ToolResult.Error("thoughtIds must be an array");
            }

            var thoughtIds = new List<Guid>();
            // Stops at the first id that does not parse, so one bad entry fails the whole batch.
            // An empty array passes this loop and is rejected just below.
            foreach (var idEl in idsEl.EnumerateArray())
            {
                string idStr = idEl.GetString();
                if (Guid.TryParse(idStr, out Guid guid))
                {
                    thoughtIds.Add(guid);
                }
                else
                {
                    return ToolResult.Error($"Invalid thought ID: {idStr}");
                }
            }

            if (thoughtIds.Count == 0)
            {
                return ToolResult.Error("At least one thought ID is required");
            }

            // Parse forget flag
            bool forget = false;
            if (parameters.TryGetProperty("forget", out var forgetEl))
            {
                forget = forgetEl.GetBoolean();
            }

            logger.Info(LogMessage.Create($"{(forget ? "Forgetting" : "Deleting")} {thoughtIds.Count} thought(s)"));

            // The privacy setting is read once, before the fetch, and governs the whole batch.
            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            // First, fetch the thoughts so we know what will be deleted
            // Include forgotten thoughts based on the unified setting
            bool shouldIncludeForgotten = context.IncludeForgottenThoughts;
            // Whether already-forgotten thoughts can be found, and so deleted or forgotten again,
            // depends on the context's IncludeForgottenThoughts flag.
            var thoughtsResponse = await context.GetThoughtsAsync(thoughtIds, shouldIncludeForgotten, false);
            
            // Fails only when nothing at all comes back; a partial match continues with the subset
            // that was found.
            if (!thoughtsResponse.IsSuccess() || thoughtsResponse.Thoughts == null || thoughtsResponse.Thoughts.Count == 0)
            {
                string errorMsg = thoughtsResponse.HasErrors() 
                    ? string.Join(", ", thoughtsResponse.Errors) 
                    : "No thoughts found";
                return ToolResult.Error($"No thoughts found with the provided IDs. {errorMsg}");
            }

            var thoughtsToDelete = thoughtsResponse.Thoughts;
            // Narrows the ids to those the fetch returned, keeping request order and any
            // duplicates. Example: a request for [A, B, C] where only A and C exist sends [A, C]
            // on.
            thoughtIds = thoughtIds.Where(id => thoughtsToDelete.Any(t => t.Id == id)).ToList();

            // Check privacy - block deletion if any thought is protected
            if (shouldFilter)
            {
                // The check is all-or-nothing: one blocked thought aborts the batch before any
                // thought is changed.
                var privateThoughts = thoughtsToDelete.Where(t => context.IsPrivateAndBlockedForAi(t, shouldFilter)).ToList();
                if (privateThoughts.Any())
                {
                    string names = string.Join(", ", privateThoughts.Select(t => $"'{t.Name}'"));
                    logger.Info(LogMessage.Create($"Blocked {(forget ? "forgetting" : "deleting")} private thoughts: {names}"));
                    return ToolResult.Error($"Cannot {(forget ? "forget" : "delete")} private thought(s)");
                }
            }

            var thoughtNames = thoughtsToDelete.Select(t => t.Name).ToList();

            // Execute deletion or forget
            if (forget)
            {
                // The ids passed on are only those that were found. So a request that partly
                // matches sends just the fetched ids.
                await context.ForgetThoughtsAsync(thoughtIds);
            }
            else
            {
                // Reaching the success result depends only on this await finishing without
                // throwing. An exception from it goes to the catch below.
                await context.DeleteThoughtsAsync(thoughtIds);
            }

            string action = forget ? "Forgot" : "Deleted";
            // Three or fewer thoughts are listed by quoted name, for example "'Alpha', 'Beta'";
            // four or more collapse to a count such as "5 thoughts".
            string namesDisplay = thoughtsToDelete.Count > 3 
                ? $"{thoughtsToDelete.Count} thoughts"
                : string.Join(", ", thoughtNames.Select(n => $"'{n}'"));

            logger.Info(LogMessage.Create($"Successfully {action.ToLowerInvariant()} {namesDisplay}"));

            // The count and deletedThoughts come from the fetched thoughts, not from the id list.
            // The lowercase operation value ("forgot" or "deleted") is what GetSummaryHtml tests.
            return ToolResult.Success(new
            {
                operation = action.ToLowerInvariant(),
                count = thoughtsToDelete.Count,
                deletedThoughts = thoughtsToDelete.Select(t => new
                {
                    id = t.Id.ToString(),
                    name = t.Name
                }).ToList(),
                message = $"{action} {namesDisplay}"
            });
        }
        catch (Exception ex)
        {
            // Also catches the exceptions JsonElement throws when an id element is not a string or
            // forget is not a boolean, and returns them as tool errors.
            logger.Error(LogMessage.Create($"Exception deleting thoughts: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
