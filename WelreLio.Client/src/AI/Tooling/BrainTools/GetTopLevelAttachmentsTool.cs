/*
 * Answers the get_top_level_attachments tool call for a thought, link or brain. ExecuteAsync
 * parses sourceId and resolves the optional sourceType and includeNotesAndAssets arguments to
 * defaults. It then passes all three straight to the BrainContext's attachment lookup without
 * loading the entity itself. The returned attachments are flattened to strings and numbers and
 * wrapped with the resolved source type and a count, and failures come back as a ToolResult error.
 */
using System.Text.Json;
using WelreLio.Core.Model;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class GetTopLevelAttachmentsTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsGetTopLevelAttachmentsTool");
    public string Name => "get_top_level_attachments";
    public string DisplayName => "Get Attachments";
    public string Description => "Get top-level attachments for a thought, link, or brain.";
    public bool RequiresConfirmation => false;
    public string InProgressLabel => "Getting attachments...";
    public string CompletedLabel => "Got attachments";
    public string InProgressLabelPlural => "Getting attachments...";
    public string CompletedLabelPlural => "Got attachments";
    public string FailedLabel => "Failed to get attachments";
    public string FailedLabelPlural => "Failed to get attachments";
    public string BlockedLabel => "Access denied: Get attachments";
    public string BlockedLabelPlural => "Access denied: Get attachments";
    public string FaIcon => "fa-paperclip";
    public ToolCategory Category => ToolCategory.Read;

    /// <summary>
    /// Only sourceId is required; the schema states the defaults that ExecuteAsync applies when the
    /// other two are absent.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            sourceId = new { type = "string", description = "The GUID of the thought/link/brain to get attachments for" },
            sourceType = new { type = "string", description = "Entity type: thought, link, brain (default: thought)" },
            includeNotesAndAssets = new { type = "boolean", description = "Include notes and asset attachments (default: true)" }
        },
        required = new[] { "sourceId" }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("sourceId", out var sourceIdEl))
                return ToolResult.Error("Missing required parameter: sourceId");
            var sourceIdStr = sourceIdEl.GetString();
            if (!Guid.TryParse(sourceIdStr, out var sourceId))
                return ToolResult.Error($"Invalid sourceId: {sourceIdStr}");

            // Thought is the default both when sourceType is omitted and, through the switch's
            // discard arm, when it names anything other than brain or link.
            var sourceType = Core.Model.Attachment.EntityType.Thought;
            if (parameters.TryGetProperty("sourceType", out var sourceTypeEl))
            {
                // Lowercasing makes the match case-insensitive, so "Brain" and "LINK" are
                // accepted; a JSON null gives a null typeStr, which also falls to Thought, while a
                // non-string value makes GetString throw into the catch.
                var typeStr = sourceTypeEl.GetString()?.ToLowerInvariant();
                sourceType = typeStr switch
                {
                    "brain" => Core.Model.Attachment.EntityType.Brain,
                    "link" => Core.Model.Attachment.EntityType.Link,
                    _ => Core.Model.Attachment.EntityType.Thought
                };
            }

            var includeNotesAndAssets = true;
            // GetBoolean accepts only JSON true or false; a string such as "true" throws and is
            // reported through the catch.
            if (parameters.TryGetProperty("includeNotesAndAssets", out var includeEl))
                includeNotesAndAssets = includeEl.GetBoolean();

            logger.Info(LogMessage.Create($"Getting top-level attachments for {sourceType} {sourceId}, includeNotesAndAssets={includeNotesAndAssets}"));

            var result = await context.GetTopLevelAttachmentsAsync(sourceId, sourceType, includeNotesAndAssets);

            if (!result.IsSuccess() || result.Item == null)
            {
                // Errors are joined into one message, e.g. errors "A" and "B" become "A, B"; with
                // none recorded, the generic message is used.
                return ToolResult.Error(result.HasErrors() ? string.Join(", ", result.Errors) : "Failed to get attachments");
            }

            var attachments = result.Item.Select(a => new
            {
                id = a.Id.ToString(),
                name = a.Name,
                type = a.Type.ToString(),
                location = a.Location,
                position = a.Position,
                creationDateTime = a.CreationDateTime.ToString("o"),
                modificationDateTime = a.ModificationDateTime.ToString("o")
            }).ToList();

            return ToolResult.Success(new
            {
                sourceId = sourceId.ToString(),
                sourceType = sourceType.ToString(),
                count = attachments.Count,
                attachments = attachments,
                message = $"Found {attachments.Count} attachment(s)"
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception getting top-level attachments: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
