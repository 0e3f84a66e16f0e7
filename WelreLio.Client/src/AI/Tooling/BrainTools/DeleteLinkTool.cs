/*
 * Deletes one link between two thoughts as a tool action. Before deleting, it checks that neither
 * connected thought is private and blocked for AI. ExecuteAsync validates the linkId, loads the
 * link and then both thoughts through the BrainContext, runs the privacy checks, deletes the link
 * and returns a payload with the link type and both thought names. GetSummaryHtml reads that
 * payload back by the same property names, so the two must change together.
 * GetConfirmationDetailsHtmlAsync looks up the same link without changing it, to describe its
 * endpoints and relation before confirmation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class DeleteLinkTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsDeleteLinkTool");

    public string Name => "delete_link";

    public string DisplayName => "Delete Link";

    public string Description => "Delete a link between thoughts. This is a destructive operation.";

    public bool RequiresConfirmation => true;

    public string InProgressLabel => "Deleting link...";
    public string CompletedLabel => "Deleted link";
    public string InProgressLabelPlural => "Deleting links...";
    public string CompletedLabelPlural => "Deleted links";
    public string FailedLabel => "Failed to delete link";
    public string FailedLabelPlural => "Failed to delete links";
    public string BlockedLabel => "Access denied: Delete link";
    public string BlockedLabelPlural => "Access denied: Delete links";
    /// <summary>
    /// The count replaces {0}; for example, a count of 3 gives "Deleted 3 links".
    /// </summary>
    public string CompletedLabelWithCountFormat => "Deleted {0} links";
    public string InProgressLabelWithCountFormat => "Deleting {0} links...";
    
    public string FaIcon => "fa-unlink";
    
    public bool SupportsSummaries => true;
    
    /// <summary>
    /// Builds one row per result, reading the keys that ExecuteAsync puts in its success payload.
    /// Items that are not JSON objects are skipped, so a list holding only such items yields an
    /// empty wrapper div instead of the placeholder.
    /// </summary>
    public string GetSummaryHtml(List<object>? resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No details available</div>";
        
        var sb = new System.Text.StringBuilder();
        sb.Append("<div class='flex flex-col gap-1'>");
        
        foreach (var item in resultDataList)
        {
            if (item is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                // A missing linkType becomes "", which hides the badge below, and a missing
                // thought or name becomes "Unknown". GetString throws if a present value is
                // neither a JSON string nor null.
                string? linkType = element.TryGetProperty("linkType", out var typeElement) 
                    ? typeElement.GetString() : "";
                string? thoughtAName = element.TryGetProperty("thoughtA", out var aElement) && aElement.TryGetProperty("name", out var aName)
                    ? aName.GetString() : "Unknown";
                string? thoughtBName = element.TryGetProperty("thoughtB", out var bElement) && bElement.TryGetProperty("name", out var bName)
                    ? bName.GetString() : "Unknown";
                
                sb.Append("<div class='flex items-center gap-2'>");
                sb.Append("<i class='fa-solid fa-fw fa-unlink text-[0.65rem] text-vapp-accent-danger'></i>");
                // Names are HTML-encoded so that markup characters in thought names render as
                // text.
                sb.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtAName)}</span>");
                sb.Append("<span class='text-vapp-text-dim'>⚡</span>");
                sb.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtBName)}</span>");
                if (!string.IsNullOrEmpty(linkType))
                {
                    sb.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded bg-vapp-surface-danger text-vapp-accent-danger'>{System.Net.WebUtility.HtmlEncode(linkType)} deleted</span>");
                }
                sb.Append("</div>");
            }
        }
        
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Produces only the empty wrapper div when linkId is absent, empty or not a GUID. Unlike
    /// ExecuteAsync, it has no try/catch, so a non-string linkId makes GetString throw to the
    /// caller.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<div class='space-y-1 text-xs'>");
        
        if (parameters.TryGetProperty("linkId", out var idElement))
        {
            var id = idElement.GetString();
            if (!string.IsNullOrEmpty(id) && Guid.TryParse(id, out var linkId))
            {
                var linkResponse = await context.GetLinkAsync(linkId);
                if (linkResponse.IsSuccess() && linkResponse.Link != null)
                {
                    var link = linkResponse.Link;
                    // IsSuccess is not checked here; any response with no Thought falls back to
                    // "Unknown".
                    var thoughtAResponse = await context.GetThoughtAsync(link.ThoughtIdA);
                    var thoughtBResponse = await context.GetThoughtAsync(link.ThoughtIdB);
                    var thoughtAName = thoughtAResponse?.Thought?.Name ?? "Unknown";
                    var thoughtBName = thoughtBResponse?.Thought?.Name ?? "Unknown";
                    // The relation is shown by its enum member name.
                    var relationType = link.Relation.ToString();
                    
                    sb.Append("<div><span class='text-vapp-text-dim'>Link:</span> ");
                    sb.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtAName)} ↔ {System.Net.WebUtility.HtmlEncode(thoughtBName)}</span></div>");
                    sb.Append("<div><span class='text-vapp-text-dim'>Type:</span> ");
                    sb.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(relationType)}</span></div>");
                }
                else
                {
                    sb.Append("<div><span class='text-vapp-text-dim'>Link:</span> ");
                    // When the lookup fails, only the first 8 characters of the id are shown. A
                    // standard 36-character GUID string therefore appears as its first 8
                    // characters followed by "...".
                    sb.Append($"<span class='font-medium text-vapp-text-primary'>Unknown ({id.Substring(0, Math.Min(8, id.Length))}...)</span></div>");
                }
            }
        }
        
        sb.Append("</div>");
        return sb.ToString();
    }

    public ToolCategory Category => ToolCategory.Write;

    /// <summary>
    /// A new JsonDocument is built on every access by serializing the anonymous schema and parsing
    /// it back. The schema declares a single required string property, linkId.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            linkId = new
            {
                type = "string",
                description = "The GUID of the link to delete"
            }
        },
        required = new[] { "linkId" }
    }));

    /// <summary>
    /// Steps run in a fixed order: parse the id, load the link, load both thoughts, check privacy,
    /// then delete. Each early return is an error result, and nothing is deleted on those paths.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("linkId", out var idElement))
            {
                return ToolResult.Error("Missing required parameter: linkId");
            }

            var linkIdStr = idElement.GetString();
            // A JSON null gives a null string, which TryParse rejects, so the message ends with an
            // empty id.
            if (!Guid.TryParse(linkIdStr, out var linkId))
            {
                return ToolResult.Error($"Invalid link ID: {linkIdStr}");
            }

            logger.Info(LogMessage.Create($"Deleting link: {linkId}"));

            // Check privacy settings for both thoughts in the link
            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            
            // Get the link first to check privacy of linked thoughts
            var linkResponse = await context.GetLinkAsync(linkId);
            if (!linkResponse.IsSuccess() || linkResponse.Link == null)
            {
                // Any response errors are joined with ", "; for example, errors "a" and "b" give
                // "Link not found with ID: <id>. a, b".
                var errorMessages = linkResponse.HasErrors() ? string.Join(", ", linkResponse.Errors!) : "Link not found";
                return ToolResult.Error($"Link not found with ID: {linkId}. {errorMessages}");
            }

            var link = linkResponse.Link;

            // Get both thoughts to check privacy and names
            var thoughtAResponse = await context.GetThoughtAsync(link.ThoughtIdA);
            var thoughtBResponse = await context.GetThoughtAsync(link.ThoughtIdB);
            
            // A failed thought lookup does not stop the deletion; it only sets that name to
            // "Unknown".
            var thoughtAName = thoughtAResponse.IsSuccess() && thoughtAResponse.Thought != null ? thoughtAResponse.Thought.Name : "Unknown";
            var thoughtBName = thoughtBResponse.IsSuccess() && thoughtBResponse.Thought != null ? thoughtBResponse.Thought.Name : "Unknown";
            var linkType = link.Relation.ToString();

            // Thought A is checked before thought B, and both checks return the same message. A
            // thought whose lookup failed is not checked, because there is no Thought object to
            // pass.
            if (thoughtAResponse.IsSuccess() && thoughtAResponse.Thought != null && context.IsPrivateAndBlockedForAi(thoughtAResponse.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked deleting link involving private thought A: {link.ThoughtIdA}"));
                return ToolResult.Error("Cannot delete link involving private thought");
            }

            if (thoughtBResponse.IsSuccess() && thoughtBResponse.Thought != null && context.IsPrivateAndBlockedForAi(thoughtBResponse.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked deleting link involving private thought B: {link.ThoughtIdB}"));
                return ToolResult.Error("Cannot delete link involving private thought");
            }

            // Delete the link
            await context.DeleteLinkAsync(linkId);
            
            // The return value of DeleteLinkAsync is not inspected; success is reported once the
            // call returns without throwing. The payload property names are the ones
            // GetSummaryHtml looks up.
            logger.Info(LogMessage.Create($"Successfully deleted {linkType} link between '{thoughtAName}' and '{thoughtBName}'"));
            return ToolResult.Success(new
            {
                linkId = linkId.ToString(),
                linkType,
                thoughtA = new { id = link.ThoughtIdA.ToString(), name = thoughtAName },
                thoughtB = new { id = link.ThoughtIdB.ToString(), name = thoughtBName },
                message = $"Deleted {linkType} link between '{thoughtAName}' and '{thoughtBName}'"
            });
        }
        catch (Exception ex)
        {
            // Every exception thrown after the try begins ends here and is returned as an error
            // result with its message, not rethrown. This includes a non-string linkId and
            // failures inside the context calls.
            logger.Error(LogMessage.Create("Exception deleting link: " + ex.Message));
            return ToolResult.Error("Exception: " + ex.Message);
        }
    }
}
