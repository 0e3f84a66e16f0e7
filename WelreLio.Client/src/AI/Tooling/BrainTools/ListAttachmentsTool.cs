/*
 * Lists attachments for a thought or a link and renders compact HTML summaries of such listings.
 * ExecuteAsync first tries the ID as a thought and applies the private-thought block. Only if that
 * lookup fails does it try the ID as a link, and the entity type found decides which attachment
 * query the context runs. Each attachment is returned with an extension and a canReadContent flag
 * from AttachmentTextHelper. GetSummaryHtml works separately on stored result payloads, emitting
 * one icon-and-name row per named entry plus a total.
 */
using System.Text.Json;
using System.Text;
using System.Net;
using WelreLio.Core.Model;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class ListAttachmentsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsListAttachmentsTool");
    public string Name => "list_attachments";
    public string DisplayName => "List Attachments";
    /// <summary>
    /// Description carries the canReadContent and read_attachment hint; DisplayDescription is the
    /// shorter text without it.
    /// </summary>
    public string Description => "List all attachments (files, URLs, etc.) for a thought or link. Includes canReadContent flag indicating which attachments can be read with read_attachment.";
    public string DisplayDescription => "List all attachments for a thought or link.";
    public bool RequiresConfirmation => false;
    public string InProgressLabel => "Listing attachments...";
    public string CompletedLabel => "Listed attachments";
    public string InProgressLabelPlural => "Listing attachments...";
    public string CompletedLabelPlural => "Listed attachments";
    public string FailedLabel => "Failed to list attachments";
    public string FailedLabelPlural => "Failed to list attachments";
    public string BlockedLabel => "Access denied: List attachments";
    public string BlockedLabelPlural => "Access denied: List attachments";
    public string FaIcon => "fa-paperclip";
    public bool SupportsSummaries => true;

    /// <summary>
    /// Accepts one or more stored results. Entries that are not JsonElement objects, or that lack
    /// an attachments array, are skipped without error, so a list holding only such entries yields
    /// an empty container with no count line.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No attachments found</div>";

        var html = new StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");

        var itemCount = 0;
        foreach (var item in resultDataList)
        {
            if (item is JsonElement jsonEl)
            {
                if (jsonEl.ValueKind == JsonValueKind.Object)
                {
                    if (jsonEl.TryGetProperty("attachments", out var attachmentsArray) &&
                        attachmentsArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var attachment in attachmentsArray.EnumerateArray())
                        {
                            RenderAttachment(html, attachment);
                            // The counter advances for every array element, including ones
                            // RenderAttachment leaves out because they have no name, so the total
                            // can exceed the visible rows.
                            itemCount++;
                        }
                    }
                }
            }
        }

        if (itemCount > 0)
        {
            html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>{itemCount} attachment(s)</div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    private void RenderAttachment(StringBuilder html, JsonElement attachment)
    {
        // A missing property defaults to an empty string and a JSON null name gives null; both
        // cases skip the row below.
        var name = attachment.TryGetProperty("name", out var n) ? n.GetString() : "";
        var type = attachment.TryGetProperty("attachmentType", out var t) ? t.GetString() : "";
        var location = attachment.TryGetProperty("location", out var l) ? l.GetString() : "";
        var createdAt = attachment.TryGetProperty("creationDateTime", out var d) ? d.GetString() : "";

        if (!string.IsNullOrEmpty(name))
        {
            html.Append("<div class='flex items-center gap-2'>");

            var icon = GetIconForAttachmentType(type);
            html.Append($"<i class='fa-solid fa-fw {icon} text-[0.65rem] text-vapp-text-dim'></i>");
            // The name is HTML-encoded so characters such as < or & in a file name display as text
            // instead of becoming markup; the icon class comes from the fixed set below.
            html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(name)}</span>");

            html.Append("</div>");
        }
    }

    private string GetIconForAttachmentType(string? type)
    {
        // Matching is case-insensitive, e.g. "URL" becomes "url" and maps to fa-link; a null or
        // unrecognized type falls back to the generic paperclip.
        return type?.ToLowerInvariant() switch
        {
            "file" => "fa-file",
            "url" => "fa-link",
            "folder" => "fa-folder",
            "notes" => "fa-note-sticky",
            _ => "fa-paperclip"
        };
    }

    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// The thoughtId property accepts either a thought or a link GUID, since ExecuteAsync tries
    /// both lookups.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new { type = "string", description = "The GUID of the thought or link to list attachments for" },
            includeNotes = new { type = "boolean", description = "Include notes attachments in the list (default: false)" }
        },
        required = new[] { "thoughtId" }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdEl))
                return ToolResult.Error("Missing required parameter: thoughtId");
            var thoughtIdStr = thoughtIdEl.GetString();
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");

            // Notes attachments are left out unless the caller passes true; a non-boolean value
            // makes GetBoolean throw into the catch.
            var includeNotes = false;
            if (parameters.TryGetProperty("includeNotes", out var includeEl))
                includeNotes = includeEl.GetBoolean();

            logger.Info(LogMessage.Create($"Listing attachments for: {thoughtId}, includeNotes={includeNotes}"));

            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            // A failed or empty thought lookup is not an error here; it sends control to the link
            // lookup below.
            var thoughtResult = await context.GetThoughtAsync(thoughtId, false);

            string entityName;
            Core.Model.Attachment.EntityType entityType;
            if (thoughtResult.IsSuccess() && thoughtResult.Thought != null)
            {
                // A private thought blocked under the current filter setting ends the call here,
                // before its attachments are queried and without falling through to the link
                // lookup.
                if (context.IsPrivateAndBlockedForAi(thoughtResult.Thought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Blocked access to attachments for private thought: {thoughtId}"));
                    return ToolResult.Error("Cannot access attachments for private thought");
                }
                entityName = thoughtResult.Thought.Name;
                entityType = Core.Model.Attachment.EntityType.Thought;
            }
            else
            {
                // Links get no name in this path, so the literal "Link" is used as the entity name
                // in messages and results.
                var linkResult = await context.GetLinkAsync(thoughtId, true);
                if (linkResult.IsSuccess() && linkResult.Link != null)
                {
                    entityName = "Link";
                    entityType = Core.Model.Attachment.EntityType.Link;
                }
                else
                {
                    return ToolResult.Error($"Thought or link not found with ID: {thoughtId}");
                }
            }

            // entityType records which lookup succeeded, so the same ID is queried as a thought or
            // as a link accordingly, with includeNotes passed through.
            var result = await context.GetTopLevelAttachmentsAsync(thoughtId, entityType, includeNotes);

            if (!result.IsSuccess() || result.Item == null)
            {
                return ToolResult.Error($"Failed to get attachments for {entityType} with ID: {thoughtId}");
            }

            var attachments = result.Item;

            // An empty list is reported as a success with count 0 and an empty attachments array,
            // not as an error.
            if (attachments == null || attachments.Count == 0)
            {
                logger.Info(LogMessage.Create($"No attachments found for {entityName}"));
                return ToolResult.Success(new
                {
                    thoughtId = thoughtId.ToString(),
                    entityName = entityName,
                    entityType = entityType.ToString(),
                    count = 0,
                    attachments = new object[] { },
                    message = $"No attachments found for '{entityName}'"
                });
            }

            var attachmentList = attachments.Select(a =>
            {
                // The extension is computed once per attachment and passed to CanReadContent, so
                // both reported fields rest on the same value.
                var fileExt = AttachmentTextHelper.GetFileExtension(a);
                var canRead = AttachmentTextHelper.CanReadContent(a, fileExt);
                return new
                {
                    id = a.Id.ToString(),
                    name = a.Name,
                    type = a.Type.ToString(),
                    location = a.Location,
                    position = a.Position,
                    fileExtension = fileExt,
                    dataLength = a.DataLength,
                    canReadContent = canRead,
                    creationDateTime = a.CreationDateTime.ToString("o"),
                    modificationDateTime = a.ModificationDateTime.ToString("o")
                };
            }).ToList();

            logger.Info(LogMessage.Create($"Found {attachmentList.Count} attachment(s) for '{entityName}'"));

            // The success shape matches the empty case above, so callers read count and
            // attachments the same way either way.
            return ToolResult.Success(new
            {
                thoughtId = thoughtId.ToString(),
                entityName = entityName,
                entityType = entityType.ToString(),
                count = attachmentList.Count,
                attachments = attachmentList,
                message = $"Found {attachmentList.Count} attachment(s) for '{entityName}'"
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception listing attachments: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
