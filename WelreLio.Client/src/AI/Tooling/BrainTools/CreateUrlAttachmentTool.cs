/*
 * Provides a write tool, run without confirmation, that attaches an external URL as a link
 * attachment to an existing thought. ExecuteAsync checks the thought ID and URL and defaults the
 * title to the URL. It loads the thought so it can refuse private thoughts under the current AI
 * privacy setting, then asks the BrainContext to attach the link and turns its errors into
 * readable messages. GetConfirmationDetailsHtmlAsync previews the target thought, a shortened URL
 * and the title. GetSummaryHtml renders the title, url and thoughtName fields that ExecuteAsync
 * returns.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool that creates a URL attachment on a thought.
/// </summary>
public class CreateUrlAttachmentTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsCreateUrlAttachmentTool");
    
    public string Name => "create_url_attachment";
    public string DisplayName => "Create URL Attachment";
    /// <summary>
    /// This description is the model's only guidance: ExecuteAsync itself does not check that the
    /// URL came from a search or is well-formed, only that it is not blank.
    /// </summary>
    public string Description => "Attach a URL from a web search to a thought. IMPORTANT: Only use URLs returned from web search results - never make up or guess URLs. Always search the web first to find valid, relevant URLs before using this tool. Prioritize Wikipedia and authoritative sources when available.";
    public string DisplayDescription => "Attach an external URL to a thought as a reference.";
    public bool RequiresConfirmation => false;
    
    // Status labels
    public string InProgressLabel => "Attaching URL...";
    public string CompletedLabel => "Attached URL";
    public string InProgressLabelPlural => "Attaching URLs...";
    public string CompletedLabelPlural => "Attached URLs";
    public string FailedLabel => "Failed to attach URL";
    public string FailedLabelPlural => "Failed to attach URLs";
    public string BlockedLabel => "Access denied: Attach URL";
    public string BlockedLabelPlural => "Access denied: Attach URLs";
    
    // Count variants for concurrency (Attached 5 URLs)
    public string CompletedLabelWithCountFormat => "Attached {0} URLs";
    public string InProgressLabelWithCountFormat => "Attaching {0} URLs...";
    
    // UI Helpers
    public string FaIcon => "fa-link";

    public bool SupportsSummaries => true;
    
    /// <summary>
    /// Renders a title row for each result object that has a non-empty "title", with the URL and
    /// the thought name indented beneath it when present; objects without a title are skipped
    /// entirely, even if they carry a URL.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No details available</div>";
        
        var sb = new StringBuilder();
        sb.Append("<div class='flex flex-col gap-1'>");
        
        foreach (var item in resultDataList)
        {
            if (item is JsonElement { ValueKind: JsonValueKind.Object } element)
            {
                var title = element.TryGetProperty("title", out var t) ? t.GetString() : "";
                var url = element.TryGetProperty("url", out var u) ? u.GetString() : "";
                var thoughtName = element.TryGetProperty("thoughtName", out var tn) ? tn.GetString() : "";
                
                if (!string.IsNullOrEmpty(title))
                {
                    sb.Append("<div class='flex items-center gap-2'>");
                    sb.Append("<i class='fa-solid fa-fw fa-link text-[0.65rem] text-vapp-text-dim'></i>");
                    sb.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(title)}</span>");
                    sb.Append("</div>");
                    
                    if (!string.IsNullOrEmpty(url))
                    {
                        sb.Append("<div class='text-[0.6rem] text-vapp-text-dim font-mono ml-6 truncate max-w-[300px]'>");
                        sb.Append($"{WebUtility.HtmlEncode(url)}");
                        sb.Append("</div>");
                    }
                    
                    if (!string.IsNullOrEmpty(thoughtName))
                    {
                        sb.Append("<div class='text-[0.6rem] text-vapp-text-dim ml-6'>");
                        sb.Append($"on <span class='font-medium'>{WebUtility.HtmlEncode(thoughtName)}</span>");
                        sb.Append("</div>");
                    }
                }
            }
        }
        
        sb.Append("</div>");
        
        return sb.ToString();
    }

    /// <summary>
    /// Looks up the target thought by ID so the preview can show its name; an ID that is missing,
    /// empty or not a GUID leaves out the "Thought" row altogether.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");
        
        if (parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
        {
            string? thoughtId = thoughtIdProp.GetString();
            if (!string.IsNullOrEmpty(thoughtId) && Guid.TryParse(thoughtId, out var guid))
            {
                var thought = await context.GetThoughtAsync(guid);
                var targetName = thought?.Thought?.Name ?? $"Unknown ({thoughtId.Substring(0, Math.Min(8, thoughtId.Length))}...)";
                html.Append("<div><span class='text-vapp-text-dim'>Thought:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(targetName)}</span></div>");
            }
        }
        
        if (parameters.TryGetProperty("url", out var urlProp))
        {
            string url = urlProp.GetString() ?? "";
            // Long URLs are cut to keep the preview compact: for example, a 75-character URL shows
            // its first 60 characters followed by "...", while a URL of 60 characters or fewer is
            // shown whole.
            string displayUrl = url.Length > 60 ? url.Substring(0, 60) + "..." : url;
            html.Append("<div><span class='text-vapp-text-dim'>URL:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(displayUrl)}</span></div>");
        }
        
        if (parameters.TryGetProperty("title", out var titleProp))
        {
            string? title = titleProp.GetString();
            // A blank title adds no row here, although ExecuteAsync would then use the URL as the
            // title.
            if (!string.IsNullOrWhiteSpace(title))
            {
                html.Append("<div><span class='text-vapp-text-dim'>Title:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(title)}</span></div>");
            }
        }
        
        html.Append("</div>");
        return html.ToString();
    }
    
    public ToolCategory Category => ToolCategory.Write;
    
    /// <summary>
    /// Both thoughtId and url are required; title is optional, and ExecuteAsync falls back to the
    /// URL when it is missing or blank.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new { type = "string", description = "The GUID of the thought to attach the URL to" },
            url = new { type = "string", description = "The URL to attach" },
            title = new { type = "string", description = "Display name for the attachment (optional, defaults to URL)" }
        },
        required = new[] { "thoughtId", "url" }
    }));
    
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdProp))
            {
                return ToolResult.Error("Missing required parameter: thoughtId");
            }
            
            var thoughtIdStr = thoughtIdProp.GetString();
            // Guid.TryParse also fails on a null string, so a JSON null ID is reported as "Invalid
            // thought ID: " with nothing after the colon.
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
            {
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
            }
            
            if (!parameters.TryGetProperty("url", out var urlProp))
            {
                return ToolResult.Error("Missing required parameter: url");
            }
            
            var url = urlProp.GetString();
            
            if (string.IsNullOrWhiteSpace(url))
            {
                return ToolResult.Error("URL cannot be empty");
            }
            
            string title = url;
            if (parameters.TryGetProperty("title", out var titleProp))
            {
                var customTitle = titleProp.GetString();
                if (!string.IsNullOrWhiteSpace(customTitle))
                {
                    title = customTitle;
                }
            }
            
            logger.Info(LogMessage.Create($"Creating URL attachment: '{title}' -> {url} on thought {thoughtId}"));
            
            // The setting is read before the thought is fetched and passed into the privacy check,
            // so the block follows the setting's current value.
            var filterPrivate = AiToolSettings.ShouldFilterPrivateThoughts;
            var thoughtResponse = await context.GetThoughtAsync(thoughtId);
            if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
            {
                return ToolResult.Error($"Thought not found with ID: {thoughtId}");
            }
            
            // The thought has to be loaded before attaching so this privacy check can run; a
            // private thought that is blocked ends the call before anything is attached.
            if (context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, filterPrivate))
            {
                logger.Info(LogMessage.Create($"Blocked creating URL attachment on private thought: {thoughtId}"));
                return ToolResult.Error("Cannot create attachment on private thought");
            }
            
            var thoughtName = thoughtResponse.Thought.Name;
            
            var response = await context.AttachExternalUrlPathAsync(
                thoughtId,
                Attachment.EntityType.Link,
                title,
                url);
            
            if (response.IsSuccess())
            {
                // The attachment ID is optional in the result: if the response carries no
                // attachments, attachmentId is null while the call is still reported as a success.
                var attachment = response.Data?.Attachments?.FirstOrDefault();
                logger.Info(LogMessage.Create($"Successfully created URL attachment on thought '{thoughtName}'"));
                
                return ToolResult.Success(new 
                {
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thoughtName,
                    url = url,
                    title = title, 
                    attachmentId = attachment?.Id.ToString(),
                    message = $"Attached '{title}' to '{thoughtName}'"
                });
            }
            else 
            {
                string error;
                // The duplicate case is checked first and compares whole error entries, so only an
                // entry that reads exactly "Attachment already exists" gets the friendlier
                // duplicate message.
                if (response.Errors.Contains("Attachment already exists"))
                {
                    error = $"URL is already attached to this thought: {url}";
                }
                else if (response.HasErrors())
                {
                    error = string.Join(", ", response.Errors);
                }
                else
                {
                    // HasErrors was false on this branch, so the "Unknown error creating URL
                    // attachment" text is used whenever Errors yields no first entry.
                    error = response.Errors.FirstOrDefault() ?? "Unknown error creating URL attachment";
                }
                
                logger.Warn(LogMessage.Create($"Failed to create URL attachment: {error}"));
                return ToolResult.Error($"Failed to attach URL: {error}");
            }
        }
        catch (Exception ex)
        {
            // Any exception from argument reading or the context calls ends up here, such as
            // GetString on a non-string thoughtId, and is returned as an error result instead of
            // being thrown.
            logger.Error(LogMessage.Create($"Exception creating URL attachment: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
