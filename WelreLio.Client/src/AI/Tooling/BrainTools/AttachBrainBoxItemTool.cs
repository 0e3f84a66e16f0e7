/*
 * Lets the AI attach an inbox (BrainBox) item to an existing thought, behind a user confirmation
 * step. The service provider passed to SetServiceProvider is the shared state here: the
 * confirmation preview and ExecuteAsync both resolve IBrainBoxProvider from it, so it must be set
 * before either one can show item details or attach anything. ExecuteAsync validates the two GUID
 * parameters, loads the target thought through the BrainContext, refuses blocked private thoughts,
 * and then hands the attach to the provider. Its success payload carries itemName and thoughtName,
 * which GetSummaryHtml later reads back from JsonElement results to render the list of attached
 * items.
 */
using System.Text;
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

public class AttachBrainBoxItemTool : IBrainTool, IServiceAwareBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsAttachBrainBoxItemTool");

    /// <summary>
    /// Null until SetServiceProvider is called. While it is null, ExecuteAsync returns an error and
    /// the confirmation preview leaves out the item and type lines.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    public string Name => "attach_brainbox_item";
    public string DisplayName => "Attach BrainBox Item";
    public string Description => "Attach a BrainBox item (URL or file) to an existing thought. Use list_brainbox_items first to see available items, then attach them to appropriate thoughts to organize the user's inbox.";
    public string DisplayDescription => "Attach a BrainBox item to an existing thought in welreLio.";
    public bool RequiresConfirmation => true;
    public string InProgressLabel => "Attaching item...";
    public string CompletedLabel => "Attached item";
    public string InProgressLabelPlural => "Attaching items...";
    public string CompletedLabelPlural => "Attached items";
    public string FailedLabel => "Failed to attach item";
    public string FailedLabelPlural => "Failed to attach items";
    public string BlockedLabel => "Access denied: Attach item";
    public string BlockedLabelPlural => "Access denied: Attach items";
    public string CompletedLabelWithCountFormat => "Attached {0} items";
    public string InProgressLabelWithCountFormat => "Attaching {0} items...";
    public string FaIcon => "fa-paperclip";
    public bool SupportsSummaries => true;
    public ToolCategory Category => ToolCategory.Write;

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Writes one block for each result that is a JSON object with a non-empty itemName; other
    /// entries add nothing. A null or empty list returns the "No details available" placeholder
    /// instead of an empty wrapper div. Names are HTML-encoded so that characters such as &lt; or
    /// &amp; in a name show as text rather than markup.
    /// </summary>
    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
        {
            return "<div class='text-vapp-text-dim'>No details available</div>";
        }

        var html = new StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");

        foreach (var result in resultDataList)
        {
            if (result is JsonElement json && json.ValueKind == JsonValueKind.Object)
            {
                // A missing property gives an empty string, and GetString returns null for a JSON
                // null. The IsNullOrEmpty checks below treat both cases the same way.
                var itemName = json.TryGetProperty("itemName", out var name) ? name.GetString() : "";
                var thoughtName = json.TryGetProperty("thoughtName", out var thought) ? thought.GetString() : "";

                if (!string.IsNullOrEmpty(itemName))
                {
                    html.Append("<div class='flex items-center gap-2'>");
                    html.Append("<i class='fa-solid fa-fw fa-paperclip text-[0.65rem] text-vapp-text-dim'></i>");
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(itemName)}</span>");
                    html.Append("</div>");
                    // The "attached to" line only appears under an item that has a thought name.
                    if (!string.IsNullOrEmpty(thoughtName))
                    {
                        html.Append("<div class='text-[0.6rem] text-vapp-text-dim ml-6'>");
                        html.Append($"attached to <span class='font-medium'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span>");
                        html.Append("</div>");
                    }
                }
            }
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Builds the preview from the raw parameters without strict validation. A missing or
    /// unparsable brainBoxItemId, an unset service provider or an unknown item simply leaves out
    /// the item and type lines. An absent or unparsable thoughtId leaves out the target line, so
    /// only the remove line is always written.
    /// </summary>
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // BrainBox item
        if (parameters.TryGetProperty("brainBoxItemId", out var brainBoxItemIdElement))
        {
            var brainBoxItemIdStr = brainBoxItemIdElement.GetString();
            if (!string.IsNullOrEmpty(brainBoxItemIdStr) && Guid.TryParse(brainBoxItemIdStr, out var brainBoxItemId))
            {
                // Resolved on each call from the injected provider. The as-cast turns a missing or
                // wrongly typed registration into null, which skips the item lines.
                var brainBoxProvider = _serviceProvider?.GetService(typeof(IBrainBoxProvider)) as IBrainBoxProvider;
                if (brainBoxProvider != null)
                {
                    // The item is looked up under the brain's UserId, the same ID ExecuteAsync
                    // passes to the attach call.
                    var item = await brainBoxProvider.GetBrainBoxItemAsync(context.Brain.UserId, brainBoxItemId);
                    if (item != null)
                    {
                        html.Append("<div><span class='text-vapp-text-dim'>Item:</span> ");
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(item.Name)}</span></div>");
                        html.Append("<div><span class='text-vapp-text-dim'>Type:</span> ");
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{item.Type}</span></div>");
                    }
                }
            }
        }

        // Target thought
        if (parameters.TryGetProperty("thoughtId", out var thoughtIdElement))
        {
            var thoughtId = thoughtIdElement.GetString();
            if (!string.IsNullOrEmpty(thoughtId) && Guid.TryParse(thoughtId, out var thoughtGuid))
            {
                var thought = await context.GetThoughtAsync(thoughtGuid);
                // An unknown thought still gets a target line, labelled with the first eight
                // characters of the ID, for example "Unknown (3f2a9c1e...)".
                var thoughtName = thought?.Thought?.Name ?? $"Unknown ({thoughtId.Substring(0, Math.Min(8, thoughtId.Length))}...)";
                html.Append("<div><span class='text-vapp-text-dim'>Target thought:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span></div>");
            }
        }

        // Remove from BrainBox
        var removeFromBrainBox = true;
        // When the parameter is absent, the value stays true, matching ExecuteAsync, so the
        // preview shows "Yes".
        if (parameters.TryGetProperty("removeFromBrainBox", out var removeElement))
        {
            removeFromBrainBox = removeElement.GetBoolean();
        }

        html.Append("<div><span class='text-vapp-text-dim'>Remove from BrainBox:</span> ");
        html.Append($"<span class='font-medium text-vapp-text-primary'>{(removeFromBrainBox ? "Yes" : "No")}</span></div>");

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Rebuilt on every read by serializing an anonymous object to JSON text and parsing it into a
    /// new JsonDocument. Only the two IDs are required; removeFromBrainBox falls back to true both
    /// here and in the preview.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            brainBoxItemId = new
            {
                type = "string",
                description = "The GUID of the BrainBox item to attach (from list_brainbox_items)"
            },
            thoughtId = new
            {
                type = "string",
                description = "The GUID of the thought to attach the item to"
            },
            removeFromBrainBox = new
            {
                type = "boolean",
                description = "Whether to remove the item from BrainBox after attaching (default: true)"
            }
        },
        required = new[] { "brainBoxItemId", "thoughtId" }
    }));

    /// <summary>
    /// Checks run in a fixed order, and the first failure returns an error result before anything
    /// is attached: first the parameters, then the service provider and IBrainBoxProvider, then the
    /// thought lookup and privacy check, and only then the attach. Any exception along the way,
    /// including one from the provider, is logged and returned as an "Exception: ..." error instead
    /// of propagating.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            // Get BrainBox item ID
            if (!parameters.TryGetProperty("brainBoxItemId", out var itemIdElement))
            {
                return ToolResult.Error("Missing required parameter: brainBoxItemId");
            }

            var brainBoxItemIdStr = itemIdElement.GetString();
            // Guid.TryParse also rejects a null string, so a JSON null ID ends here with an empty
            // ID in the message.
            if (!Guid.TryParse(brainBoxItemIdStr, out var brainBoxItemId))
            {
                return ToolResult.Error($"Invalid BrainBox item ID: {brainBoxItemIdStr}");
            }

            // Get thought ID
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdElement))
            {
                return ToolResult.Error("Missing required parameter: thoughtId");
            }

            var thoughtIdStr = thoughtIdElement.GetString();
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
            {
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");
            }

            // Get removeFromBrainBox - default to true
            var removeFromBrainBox = true;
            if (parameters.TryGetProperty("removeFromBrainBox", out var removeElement))
            {
                // A value that is not a JSON boolean makes GetBoolean throw. The outer catch turns
                // that into an error result.
                removeFromBrainBox = removeElement.GetBoolean();
            }

            logger.Info(LogMessage.Create($"Attaching BrainBox item {brainBoxItemId} to thought {thoughtId}, removeFromBrainBox={removeFromBrainBox}"));

            // Get BrainBox provider from service provider
            if (_serviceProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - service provider not set");
            }

            var brainBoxProvider = _serviceProvider.GetService(typeof(IBrainBoxProvider)) as IBrainBoxProvider;
            if (brainBoxProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - not registered in DI");
            }

            // Check if the target thought is private and should be filtered
            bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
            // The thought must load before anything is attached. A failed or empty lookup stops
            // here, and the loaded thought also feeds the privacy check and the thoughtName in the
            // response.
            var thoughtResponse = await context.GetThoughtAsync(thoughtId);
            if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
            {
                return ToolResult.Error($"Thought not found with ID: {thoughtId}");
            }

            // Whether the thought is blocked depends on both the thought itself and the
            // AiToolSettings.ShouldFilterPrivateThoughts flag read just above. When it is blocked,
            // nothing is attached.
            if (context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
            {
                logger.Info(LogMessage.Create($"Blocked attaching BrainBox item to private thought: {thoughtId}"));
                return ToolResult.Error("Cannot attach to private thought");
            }

            // Get thought name for response
            var thoughtName = thoughtResponse.Thought.Name;

            // Call the provider to attach the item to the thought
            var result = await brainBoxProvider.AttachBrainBoxItemToThoughtAsync(
                context.Brain.UserId,
                brainBoxItemId,
                context,
                thoughtId,
                removeFromBrainBox);

            // itemName comes from the provider's AttachmentName rather than from a separate item
            // lookup, and attachmentId is null when the provider returns none. With removal on,
            // the message reads, for example, "Attached 'notes.pdf' to 'Project X' and removed
            // from BrainBox".
            if (result.Success)
            {
                logger.Info(LogMessage.Create($"Successfully attached '{result.AttachmentName}' to thought '{thoughtName}'"));
                return ToolResult.Success(new
                {
                    brainBoxItemId = brainBoxItemId.ToString(),
                    itemName = result.AttachmentName,
                    thoughtId = thoughtId.ToString(),
                    thoughtName = thoughtName,
                    attachmentId = result.AttachmentId?.ToString(),
                    removedFromBrainBox = removeFromBrainBox,
                    message = $"Attached '{result.AttachmentName}' to '{thoughtName}'" + (removeFromBrainBox ? " and removed from BrainBox" : "")
                });
            }
            else
            {
                logger.Warn(LogMessage.Create($"Failed to attach BrainBox item: {result.ErrorMessage}"));
                // The provider's ErrorMessage is passed through unchanged as the tool error.
                return ToolResult.Error(result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception attaching BrainBox item: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
