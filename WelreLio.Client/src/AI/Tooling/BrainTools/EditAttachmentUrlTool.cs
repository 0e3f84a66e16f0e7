/*
 * Changes the URL stored on an ExternalUrl attachment. ExecuteAsync validates the attachmentId and
 * newUrl parameters and loads the attachment. It rejects other attachment types, and attachments
 * whose owning thought is private and blocked, before calling SetAttachmentLocationAsync. It
 * returns the old and new URL. GetConfirmationDetailsHtmlAsync previews the same parameters
 * against the current stored URL, and GetSummaryHtml renders "old → new" rows from the success
 * payloads.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using WelreLio.Client.AI;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for editing a URL attachment's URL.
/// Requires user confirmation.
/// </summary>
public class EditAttachmentUrlTool : IBrainTool
{

    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainTools.EditAttachmentUrlTool");

    public string Name => "edit_attachment_url";
    public string DisplayName => "Edit Attachment URL";
    public string Description => "Edit the URL of a URL attachment. Only works on URL attachments (not files or folders). Use list_attachments first to find the attachment ID and current URL.";
    public string DisplayDescription => "Edits the URL of a URL attachment.";
    
    // Always requires confirmation for destructive operations
    public bool RequiresConfirmation => true;
    
    // Progress labels for singular usage
    public string InProgressLabel => "Editing URL...";
    public string CompletedLabel => "Edited URL";
    
    // Progress labels for plural usage
    public string InProgressLabelPlural => "Editing URLs...";
    public string CompletedLabelPlural => "Edited URLs";
    
    // Failure message (reuses existing data with "success": false)
    public string FailedLabel => "Failed to edit URL";
    public string FailedLabelPlural => "Failed to edit URLs";
    
    // Blocked message (when user blocks execution)
    public string BlockedLabel => "Access denied: Edit URL";
    public string BlockedLabelPlural => "Access denied: Edit URLs";
    
    public string CompletedLabelWithCountFormat => "Edited {0} URLs";
    public string InProgressLabelWithCountFormat => "Editing {0} URLs...";
    
    public string FaIcon => "fa-link";

    public ToolCategory Category => ToolCategory.Write;

    // Indicates this tool supports client-side summarization
    public bool SupportsSummaries => true;

    // Generate user-friendly HTML for confirmation dialog
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // Try to get current URL for context
        if (parameters.TryGetProperty("attachmentId", out var attachmentIdEl))
        {
            string? attachmentIdStr = attachmentIdEl.GetString();
            if (!string.IsNullOrEmpty(attachmentIdStr) && Guid.TryParse(attachmentIdStr, out Guid currentAttachmentId))
            {
                // The current URL appears only when the id parses and an attachment is found. The
                // attachment type is not checked here, so the preview shows the location of any
                // attachment kind.
                var attachment = await context.GetAttachmentAsync(currentAttachmentId);
                if (attachment != null)
                {
                    html.Append("<div><span class='text-vapp-text-dim'>Current URL:</span> ");
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(attachment.Location)}</span></div>");
                }
            }
        }

        // Show new URL
        if (parameters.TryGetProperty("newUrl", out var urlEl))
        {
            string? newUrl = urlEl.GetString();
            // A whitespace-only URL passes this test and is shown, although ExecuteAsync rejects
            // it.
            if (!string.IsNullOrEmpty(newUrl))
            {
                html.Append("<div><span class='text-vapp-text-dim'>New URL:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(newUrl)}</span></div>");
            }
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Rebuilt and reparsed on every read. Both properties are required, and ExecuteAsync checks
    /// both are present before parsing either.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            attachmentId = new
            {
                type = "string",
                description = "GUID of the URL attachment to edit"
            },
            newUrl = new
            {
                type = "string",
                description = "The new URL for the attachment"
            }
        },
        required = new[] { "attachmentId", "newUrl" }
    }));

    /// <summary>
    /// Both parameters are checked for presence before either is parsed, so a missing newUrl is
    /// reported even when attachmentId is also malformed. All validation and the privacy check run
    /// before the update call.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            // Extract attachmentId
            if (!parameters.TryGetProperty("attachmentId", out var attachmentIdEl))
            {
                return ToolResult.Error("Missing required parameter: attachmentId");
            }

            // Extract newUrl
            if (!parameters.TryGetProperty("newUrl", out var urlEl))
            {
                return ToolResult.Error("Missing required parameter: newUrl");
            }

            string? attachmentIdStr = attachmentIdEl.GetString();
            // GetString throws if attachmentId is not a JSON string; the outer catch turns that
            // into an error result.
            if (string.IsNullOrWhiteSpace(attachmentIdStr) || !Guid.TryParse(attachmentIdStr, out Guid attachmentId))
            {
                return ToolResult.Error("Invalid attachmentId - must be a valid GUID");
            }

            string? newUrl = urlEl.GetString();
            if (string.IsNullOrWhiteSpace(newUrl))
            {
                return ToolResult.Error("newUrl cannot be empty");
            }

            // Fetch the attachment to check its type and get current URL
            var attachment = await context.GetAttachmentAsync(attachmentId);
            if (attachment == null)
            {
                return ToolResult.Error($"Attachment not found with ID: {attachmentId}");
            }

            // Only ExternalUrl attachments pass; file and folder attachments stop here, before the
            // privacy lookup.
            if (attachment.Type != AttachmentType.ExternalUrl)
            {
                return ToolResult.Error("This tool can only edit URL attachments. The specified attachment is not a URL.");
            }

            // Check privacy - block modification if thought is protected
            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            // SourceId is used as the owning thought's id. When no thought comes back, the privacy
            // check is skipped and the edit goes ahead.
            var thoughtResponse = await context.GetThoughtAsync(attachment.SourceId);
            if (thoughtResponse?.Thought != null && context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
            {
                return ToolResult.Error($"Cannot edit attachment on a private thought");
            }

            // Captured before the update so the result and the log report the prior value.
            string oldUrl = attachment.Location;

            logger.Info(LogMessage.Create($"Editing attachment URL from '{oldUrl}' to '{newUrl}' ({attachmentId})"));

            // Edit the attachment URL using the extension method
            var response = await context.SetAttachmentLocationAsync(newUrl, AttachmentType.ExternalUrl, attachmentId);
            // On failure the service's errors are joined with commas, or a generic message is used
            // when it gives none.
            if (!response.IsSuccess())
            {
                string errors = response.HasErrors() ? string.Join(", ", response.Errors) : "Failed to edit URL";
                return ToolResult.Error(errors);
            }

            // GetSummaryHtml reads the oldUrl and newUrl property names back from this payload.
            var result = new
            {
                attachmentId = attachmentId.ToString(),
                oldUrl = oldUrl,
                newUrl = newUrl,
                message = $"Updated URL from '{oldUrl}' to '{newUrl}'"
            };

            return ToolResult.Success(result);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Exception editing attachment URL: " + ex.Message));
            return ToolResult.Error("Exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Renders one "old → new" row per object result that has either URL. A missing side is drawn
    /// as an empty span. A null or empty list returns the placeholder line.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
        {
            return "<div class='text-vapp-text-dim'>No details available</div>";
        }

        var html = new StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");
        
        foreach (var item in resultDataList)
        {
            // resultDataList contains deserialized JsonElements  
            if (item is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    // Try to get properties
                    string oldUrl = element.TryGetProperty("oldUrl", out var oldEl) ? oldEl.GetString() : "";
                    string newUrl = element.TryGetProperty("newUrl", out var newEl) ? newEl.GetString() : "";
                    
                    // A row appears when at least one of the two URLs is present. Objects with
                    // neither add nothing, so a list of only such items yields just the empty
                    // wrapper div.
                    if (!string.IsNullOrEmpty(oldUrl) || !string.IsNullOrEmpty(newUrl))
                    {
                        html.Append("<div class='flex items-center gap-2'>");
                        html.Append("<i class='fa-solid fa-fw fa-link text-[0.65rem] text-vapp-text-dim'></i>");
                        html.Append($"<span class='text-vapp-text-primary'>{WebUtility.HtmlEncode(oldUrl)}</span>");
                        html.Append("<span class='text-vapp-text-dim'>→</span>");
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(newUrl)}</span>");
                        html.Append("</div>");
                    }
                }
            }
        }

        html.Append("</div>");
        return html.ToString();
    }
}
