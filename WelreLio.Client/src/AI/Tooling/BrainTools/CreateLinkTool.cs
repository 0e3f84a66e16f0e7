/*
 * Links two existing thoughts when an AI tool call asks for it, and renders the HTML shown for
 * confirmation and for the finished result. ExecuteAsync checks its three parameters in a fixed
 * order and loads both thoughts through the BrainContext. It refuses if either thought is private
 * and blocked for AI, then calls CreateOrModifyLinkAsync and returns a flat result object.
 * GetSummaryHtml reads that same flat shape back from JsonElement items, so the property names
 * written by ExecuteAsync and read by the summary must stay in step.
 * GetConfirmationDetailsHtmlAsync only reads the parameters and looks up thought names; it creates
 * no link.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class CreateLinkTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsCreateLinkTool");

    public string Name => "create_or_modify_link";
    public string DisplayName => "Create/Modify Link";
    public string Description => "Links two existing thoughts";
    public bool RequiresConfirmation => true;
    public string InProgressLabel => "Linking thoughts...";
    public string CompletedLabel => "Linked thoughts";
    public string InProgressLabelPlural => "Linking thoughts...";
    public string CompletedLabelPlural => "Linked thoughts";
    public string FailedLabel => "Failed to link thoughts";
    public string FailedLabelPlural => "Failed to link thoughts";
    public string BlockedLabel => "Access denied: Link thoughts";
    public string BlockedLabelPlural => "Access denied: Link thoughts";
    /// <summary>
    /// {0} is filled with a count, so a count of 3 gives "Created 3 links".
    /// </summary>
    public string CompletedLabelWithCountFormat => "Created {0} links";
    public string InProgressLabelWithCountFormat => "Creating {0} links...";
    public string FaIcon => "fa-link";
    public bool SupportsSummaries => true;

    public string GetSummaryHtml(List<object?> resultDataList)
    {
        // A null or empty list yields a placeholder div instead of an empty flex container.
        if (resultDataList == null || !resultDataList.Any())
        {
            return "<div class='text-vapp-text-dim'>No details available</div>";
        }

        var html = new System.Text.StringBuilder();

        html.Append("<div class='flex flex-col gap-1'>");
        foreach (var item in resultDataList)
        {
            // Only JsonElement items are rendered. Anything else, such as an unserialized
            // anonymous result object, is skipped without output.
            if (item is not System.Text.Json.JsonElement outer)
                continue;

            if (outer.ValueKind != System.Text.Json.JsonValueKind.Object)
                continue;

            // Extract fields from the FLAT response object
            string sourceId = outer.TryGetProperty("sourceThoughtId", out var srcEl)
                ? (srcEl.GetString() ?? "") : "";
            string targetId = outer.TryGetProperty("targetThoughtId", out var tgtEl)
                ? (tgtEl.GetString() ?? "") : "";
            // A missing property or a JSON null becomes an empty string, so a partial result
            // renders without failing on nulls.
            string sourceName = outer.TryGetProperty("sourceThoughtName", out var srcNameEl)
                ? (srcNameEl.GetString() ?? "") : "";
            string targetName = outer.TryGetProperty("targetThoughtName", out var tgtNameEl)
                ? (tgtNameEl.GetString() ?? "") : "";
            string linkType = outer.TryGetProperty("linkType", out var ltEl)
                ? (ltEl.GetString() ?? "") : "";

            // An entry with no link type is dropped completely, even when both thought names are
            // present.
            if (string.IsNullOrEmpty(linkType))
            {
                continue;
            }

            html.Append("<div class='flex items-center'>");
            // ExecuteAsync stores the enum name, such as "Child", so it is lower-cased before
            // matching. "Child" becomes "child" and maps to fa-down. Any unrecognised value falls
            // back to the generic fa-link icon.
            var arrowIcon = linkType.ToLowerInvariant() switch
            {
                "parent" => "fa-up",
                "child" => "fa-down",
                "jump" => "fa-left",
                _ => "fa-link"
            };
            html.Append($"<i class='fa-solid fa-fw {arrowIcon} text-[0.65rem]'></i>");
            // The link type comes from result data, so it is HTML-encoded before it is inserted
            // into markup.
            html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded font-semibold'>{System.Net.WebUtility.HtmlEncode(linkType)}</span>");
            html.Append("<span class='text-vapp-text-dim'>link created</span>");
            html.Append("</div>");
            // The "source arrow target" line appears only when both names are non-empty. It reuses
            // the same arrow icon as the header line.
            if (!string.IsNullOrEmpty(sourceName) && !string.IsNullOrEmpty(targetName))
            {
                html.Append("<div class='text-[0.6rem] ml-6'>");
                html.Append($"{System.Net.WebUtility.HtmlEncode(sourceName)} <i class='fa-solid fa-fw {arrowIcon} text-2xs'></i> {System.Net.WebUtility.HtmlEncode(targetName)}");
                html.Append("</div>");
            }
        };

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Each block (source, target, type) is emitted only when its parameter is present and, for
    /// IDs, parses as a GUID. Invalid input is left out silently rather than reported, because
    /// validation happens in ExecuteAsync.
    /// </summary>
    public async Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new System.Text.StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // Source thought
        if (parameters.TryGetProperty("sourceThoughtId", out var sourceIdEl))
        {
            var sourceId = sourceIdEl.GetString();
            if (!string.IsNullOrEmpty(sourceId) && Guid.TryParse(sourceId, out Guid sourceGuid))
            {
                var sourceResponse = await context.GetThoughtAsync(sourceGuid, false);
                // If the lookup returns no thought, the label falls back to the first characters
                // of the raw ID, for example "Unknown (3f2a9c1e...)". Math.Min keeps Substring
                // within the string's length.
                var sourceName = sourceResponse?.Thought?.Name ?? $"Unknown ({sourceId.Substring(0, Math.Min(8, sourceId.Length))}...)";
                html.Append($"<div><span class='text-vapp-text-dim'>Source:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(sourceName)}</span></div>");
            }
        }

        // Target thought
        if (parameters.TryGetProperty("targetThoughtId", out var targetIdEl))
        {
            var targetId = targetIdEl.GetString();
            if (!string.IsNullOrEmpty(targetId) && Guid.TryParse(targetId, out Guid targetGuid))
            {
                var targetResponse = await context.GetThoughtAsync(targetGuid, false);
                var targetName = targetResponse?.Thought?.Name ?? $"Unknown ({targetId.Substring(0, Math.Min(8, targetId.Length))}...)";
                html.Append($"<div><span class='text-vapp-text-dim'>Target:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(targetName)}</span></div>");
            }
        }

        if (parameters.TryGetProperty("linkType", out var typeEl))
        {
            var linkType = typeEl.GetString();
            // This match is case-sensitive, unlike ExecuteAsync. "Child" is shown as-is, while
            // "child" is shown as "Child link".
            var displayType = linkType switch
            {
                "child" => "Child link",
                "parent" => "Parent link",
                "jump" => "Jump link",
                _ => linkType
            };
            html.Append($"<div><span class='text-vapp-text-dim'>Type:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(displayType)}</span></div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    public ToolCategory Category => ToolCategory.Write;

    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            sourceThoughtId = new { type = "string", description = "Source thought GUID" },
            targetThoughtId = new { type = "string", description = "Target thought GUID" },
            linkType = new { type = "string", @enum = new[] { "child", "parent", "jump" }, description = "Link type: child, parent, or jump" }
        },
        required = new[] { "sourceThoughtId", "targetThoughtId", "linkType" }
    }));


    /// <summary>
    /// The checks run in this order: source ID, target ID, link type, source exists, target exists,
    /// source privacy, target privacy. Only then is the link written. The first failure returns an
    /// error result, so later checks never run for that call.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        // GetString throws when a property is not a JSON string, for example a number. This try
        // turns that exception into an error result instead of letting it escape.
        try
        {
            // Parse parameters
            if (!parameters.TryGetProperty("sourceThoughtId", out var sourceIdElement))
            {
                return ToolResult.Error("Missing required parameter: sourceThoughtId");
            }

            var sourceIdStr = sourceIdElement.GetString();
            // Guid.TryParse returns false for null, so a JSON null ID is reported as invalid
            // rather than missing.
            if (!Guid.TryParse(sourceIdStr, out Guid sourceId))
            {
                return ToolResult.Error($"Invalid source thought ID: {sourceIdStr}");
            }

            if (!parameters.TryGetProperty("targetThoughtId", out var targetIdElement))
            {
                return ToolResult.Error("Missing required parameter: targetThoughtId");
            }

            var targetIdStr = targetIdElement.GetString();
            if (!Guid.TryParse(targetIdStr, out Guid targetId))
            {
                return ToolResult.Error($"Invalid target thought ID: {targetIdStr}");
            }

            if (!parameters.TryGetProperty("linkType", out var linkTypeElement))
            {
                return ToolResult.Error("Missing required parameter: linkType");
            }

            var linkTypeStr = linkTypeElement.GetString()?.ToLowerInvariant();
            // Matching is done after lower-casing, so "Jump" is accepted. Any other value throws
            // here and comes back as an "Exception: Invalid link type..." error through the catch
            // below.
            var linkType = linkTypeStr switch
            {
                "child" => LinkRelation.Child,
                "parent" => LinkRelation.Parent,
                "jump" => LinkRelation.Jump,
                _ => throw new ArgumentException($"Invalid link type: {linkTypeStr}. Must be 'child', 'parent', or 'jump'.")
            };

            logger.Info(LogMessage.Create($"Creating link: {sourceId} -> {targetId} ({linkType})"));

            // Verify both thoughts exist and are not private (if filtering)
            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            // Both thoughts are fetched before any privacy check. As a result, a missing target is
            // reported even when the source would be blocked as private.
            var sourceThoughtResponse = await context.GetThoughtAsync(sourceId, false);
            if (!sourceThoughtResponse.IsSuccess() || sourceThoughtResponse.Thought == null)
            {
                return ToolResult.Error($"Source thought not found with ID: {sourceId}");
            }

            var targetThoughtResponse = await context.GetThoughtAsync(targetId, false);
            if (!targetThoughtResponse.IsSuccess() || targetThoughtResponse.Thought == null)
            {
                return ToolResult.Error($"Target thought not found with ID: {targetId}");
            }

            // Both privacy checks use the one shouldFilter value read above. They return the same
            // message, so only the log shows which side was blocked.
            if (context.IsPrivateAndBlockedForAi(sourceThoughtResponse.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked creating link with private source thought: {sourceId}"));
                return ToolResult.Error("Cannot create link with private thought");
            }

            if (context.IsPrivateAndBlockedForAi(targetThoughtResponse.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked creating link with private target thought: {targetId}"));
                return ToolResult.Error("Cannot create link with private thought");
            }

            // Create the link
            var response = await context.CreateOrModifyLinkAsync(sourceId, targetId, linkType);

            // A success status alone is not enough: the returned Item must also be non-null,
            // because it is passed back as relationshipIds.
            if (response.IsSuccess() && response.Item != null)
            {
                logger.Info(LogMessage.Create($"Successfully created link between thoughts"));
                // These property names are the ones GetSummaryHtml reads. The names come from
                // CleanedUpName, while the confirmation view shows Name.
                return ToolResult.Success(new
                {
                    sourceThoughtId = sourceId.ToString(),
                    sourceThoughtName = sourceThoughtResponse.Thought.CleanedUpName,
                    targetThoughtId = targetId.ToString(),
                    targetThoughtName = targetThoughtResponse.Thought.CleanedUpName,
                    linkType = linkType.ToString(),
                    relationshipIds = response.Item,
                    message = $"Created {linkType} link between thoughts"
                });
            }
            else
            {
                // Multiple errors are joined with ", ". A failure with no errors listed gets a
                // generic message.
                var errorMsg = response.HasErrors() ? string.Join(", ", response.Errors) : "Unknown error creating link";
                logger.Warn(LogMessage.Create($"Failed to create link: {errorMsg}"));
                return ToolResult.Error($"Failed to create link: {errorMsg}");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and returned, not the stack trace.
            logger.Error(LogMessage.Create($"Exception creating link: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
