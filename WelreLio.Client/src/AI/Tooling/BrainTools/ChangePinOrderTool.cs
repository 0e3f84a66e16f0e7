/*
 * Lets the AI move a pinned thought to a new position in the current brain's pin list, after user
 * confirmation. ExecuteAsync validates thoughtId and targetIndex, looks up the thought only to
 * name it in the reply, and hands the move to BrainContext.SetPinToIndexAsync. The confirmation
 * preview reads the same two parameters and shows whichever of them parse.
 */
using System.Text;
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Moves an existing pin to a new position in the pinned-thoughts list.
/// Backed by BrainContext.SetPinToIndexAsync.
/// </summary>
public class ChangePinOrderTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsChangePinOrderTool");

    public string Name => "change_pin_order";
    public string DisplayName => "Reorder Pinned Thought";
    /// <summary>
    /// This class passes targetIndex through unchanged and does no clamping of its own.
    /// </summary>
    public string Description => "Move a pinned thought to a new zero-based position in the pinned-thoughts list. The targetIndex is interpreted against the list excluding the moving pin; values outside [0, pinCount-1] are clamped.";
    public string DisplayDescription => "Move a pinned thought to a new position in the pinned-thoughts list.";
    public bool RequiresConfirmation => true;
    public string InProgressLabel => "Reordering pin...";
    public string CompletedLabel => "Reordered pin";
    public string InProgressLabelPlural => "Reordering pins...";
    public string CompletedLabelPlural => "Reordered pins";
    public string FailedLabel => "Failed to reorder pin";
    public string FailedLabelPlural => "Failed to reorder pins";
    public string BlockedLabel => "Access denied: Reorder pin";
    public string BlockedLabelPlural => "Access denied: Reorder pins";
    public string FaIcon => "fa-arrows-up-down";
    public ToolCategory Category => ToolCategory.Write;

    /// <summary>
    /// Rebuilt on each read by serializing an anonymous object and parsing the JSON back. Both
    /// parameters are required and neither has a default.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new
            {
                type = "string",
                description = "GUID of the pinned thought to move."
            },
            targetIndex = new
            {
                type = "integer",
                description = "Zero-based target position. 0 = first. Clamped to a valid range."
            }
        },
        required = new[] { "thoughtId", "targetIndex" }
    }));

    /// <summary>
    /// Each line is written only if its parameter parses. A missing or non-GUID thoughtId drops the
    /// thought line, and a non-numeric targetIndex drops the position line. An unknown thought is
    /// labelled with the first eight characters of its GUID, for example "Unknown (3f2a9c1e...)";
    /// Guid.ToString always returns 36 characters, so the Substring has enough text.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        if (parameters.TryGetProperty("thoughtId", out var thoughtIdElement) &&
            Guid.TryParse(thoughtIdElement.GetString(), out var thoughtId))
        {
            var thoughtName = (await context.GetThoughtAsync(thoughtId))?.Thought?.Name
                              ?? $"Unknown ({thoughtId.ToString().Substring(0, 8)}...)";
            html.Append("<div><span class='text-vapp-text-dim'>Thought:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span></div>");
        }

        if (parameters.TryGetProperty("targetIndex", out var indexElement) &&
            indexElement.ValueKind == JsonValueKind.Number)
        {
            html.Append("<div><span class='text-vapp-text-dim'>New position:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{indexElement.GetInt32()}</span></div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Returns an error result, before calling anything, for a missing or non-GUID thoughtId or for
    /// a targetIndex that is not a JSON number. A number that does not fit an Int32, or that has a
    /// fraction such as 2.5, passes the ValueKind check but makes GetInt32 throw; the catch below
    /// turns that into an "Exception: ..." error.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdElement))
            {
                return ToolResult.Error("Missing required parameter: thoughtId");
            }
            var thoughtIdStr = thoughtIdElement.GetString();
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
            {
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
            }

            if (!parameters.TryGetProperty("targetIndex", out var indexElement) ||
                indexElement.ValueKind != JsonValueKind.Number)
            {
                return ToolResult.Error("Missing or invalid required parameter: targetIndex (integer)");
            }
            var targetIndex = indexElement.GetInt32();

            // Look up name for friendlier response.
            string? thoughtName = null;
            // The lookup only supplies a display name, so a failed lookup does not stop the move
            // and the message falls back to the GUID. CleanedUpName is used here, while the
            // preview shows Name.
            var thought = await context.GetThoughtAsync(thoughtId);
            if (thought.IsSuccess() && thought.Thought != null)
            {
                thoughtName = thought.Thought.CleanedUpName;
            }

            logger.Info(LogMessage.Create($"Moving pin {thoughtId} to index {targetIndex}"));
            // The move applies to context.BrainId, and targetIndex is passed on exactly as
            // received.
            var response = await context.SetPinToIndexAsync(context.BrainId, thoughtId, targetIndex);

            if (response.IsSuccess())
            {
                return ToolResult.Success(new
                {
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thoughtName,
                    targetIndex = targetIndex,
                    message = $"Moved pin '{thoughtName ?? thoughtId.ToString()}' to position {targetIndex}"
                });
            }

            // Several errors are joined with ", ". A failed response that carries no errors gets a
            // generic message instead.
            var errorMsg = response.HasErrors() ? string.Join(", ", response.Errors) : "Unknown error reordering pin";
            logger.Warn(LogMessage.Create($"Failed to reorder pin: {errorMsg}"));
            return ToolResult.Error($"Failed to reorder pin: {errorMsg}");
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception reordering pin: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
