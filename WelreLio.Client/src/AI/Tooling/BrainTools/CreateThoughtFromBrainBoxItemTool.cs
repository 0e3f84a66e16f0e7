/*
 * Turns a BrainBox item into a new thought linked to an existing one, then attaches the item to
 * that thought. The BrainBox provider is resolved on each call from the service provider given to
 * SetServiceProvider. Without that setter, ExecuteAsync returns an error and the confirmation view
 * omits the item line. ExecuteAsync loads the item, picks the name, the link target (the active
 * thought by default, with a privacy check for an explicit target) and the direction, creates the
 * thought, then attaches the item. If attaching fails after the thought exists, the call still
 * reports success, with attachmentCreated false. GetSummaryHtml reads back the property names of
 * that result.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for creating a new thought from a BrainBox item and attaching the item to it
/// </summary>
public class CreateThoughtFromBrainBoxItemTool : IBrainTool, IServiceAwareBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsCreateThoughtFromBrainBoxItemTool");
    /// <summary>
    /// This stays null until SetServiceProvider is called. Both GetConfirmationDetailsHtmlAsync and
    /// ExecuteAsync read it.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    public string Name => "create_thought_from_brainbox_item";
    public string DisplayName => "Create Thought from BrainBox Item";
    public string Description => "Create a new thought from a BrainBox item. The item will be attached to the new thought. " +
           "You must link the new thought to an existing thought as child, parent, or jump. " +
           "Use this tool when an item deserves its own thought rather than being attached to an existing one.";
    public string DisplayDescription => "Create a new thought from a BrainBox item and attach the item to it.";
    public bool RequiresConfirmation => true;
    public string InProgressLabel => "Creating thought from BrainBox item...";
    public string CompletedLabel => "Created thought from BrainBox item";
    public string InProgressLabelPlural => "Creating thoughts from BrainBox items...";
    public string CompletedLabelPlural => "Created thoughts from BrainBox items";
    public string FailedLabel => "Failed to create thought from BrainBox item";
    public string FailedLabelPlural => "Failed to create thoughts from BrainBox items";
    public string BlockedLabel => "Access denied: Create thought from BrainBox item";
    public string BlockedLabelPlural => "Access denied: Create thoughts from BrainBox items";
    public string CompletedLabelWithCountFormat => "Created {0} thoughts from BrainBox";
    public string InProgressLabelWithCountFormat => "Creating {0} thoughts from BrainBox...";
    public string FaIcon => "fa-lightbulb";
    public bool SupportsSummaries => true;

    public ToolCategory Category => ToolCategory.Write;

    /// <summary>
    /// Set the service provider to resolve BrainBox provider at execution time
    /// </summary>
    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        // Only the reference is stored; the provider itself is resolved later, on each call.
        _serviceProvider = serviceProvider;
    }

    public string? GetSummaryHtml(List<object?> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
        {
            return "<div class='text-vapp-text-dim'>No details available</div>";
        }

        var html = new System.Text.StringBuilder();

        html.Append("<div class='flex flex-col gap-1'>");
        foreach (var item in resultDataList)
        {
            if (item is not System.Text.Json.JsonElement outer)
                continue;

            if (outer.ValueKind != System.Text.Json.JsonValueKind.Object)
                continue;

            // A missing property or a JSON null becomes an empty string.
            string thoughtName = outer.TryGetProperty("thoughtName", out var nameEl)
                ? (nameEl.GetString() ?? "") : "";
            string itemName = outer.TryGetProperty("brainBoxItemName", out var itemNameEl)
                ? (itemNameEl.GetString() ?? "") : "";
            string linkedToName = outer.TryGetProperty("linkedToName", out var linkedEl)
                ? (linkedEl.GetString() ?? "") : "";

            // The item and link sub-lines are nested under this check, so an entry without a
            // thought name renders nothing at all.
            if (!string.IsNullOrEmpty(thoughtName))
            {
                html.Append("<div class='flex items-center gap-2'>");
                html.Append("<i class='fa-solid fa-fw fa-lightbulb text-[0.65rem] text-vapp-text-dim'></i>");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span>");
                html.Append("</div>");

                if (!string.IsNullOrEmpty(itemName))
                {
                    html.Append("<div class='text-[0.6rem] text-vapp-text-dim ml-6'>");
                    html.Append($"with <span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(itemName)}</span> attached");
                    html.Append("</div>");
                }

                // linkedToName is set by ExecuteAsync only for an explicit link target. A thought
                // linked to the active thought by default therefore shows no "linked to" line.
                if (!string.IsNullOrEmpty(linkedToName))
                {
                    html.Append("<div class='text-[0.6rem] text-vapp-text-dim ml-6'>");
                    html.Append($"linked to <span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(linkedToName)}</span>");
                    html.Append("</div>");
                }
            }
        };

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Each block appears only when its input is present and usable. Unparseable IDs, a missing
    /// provider and items that are not found are all left out silently.
    /// </summary>
    public async Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new System.Text.StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // BrainBox item info
        string? itemName = null;
        if (parameters.TryGetProperty("brainBoxItemId", out var itemIdEl))
        {
            var itemIdStr = itemIdEl.GetString();
            if (!string.IsNullOrEmpty(itemIdStr) && Guid.TryParse(itemIdStr, out var itemId))
            {
                // If no service provider was set, or IBrainBoxProvider is not registered, the item
                // line is skipped and itemName stays null.
                var brainBoxProvider = _serviceProvider?.GetService(typeof(IBrainBoxProvider)) as IBrainBoxProvider;
                if (brainBoxProvider != null)
                {
                    // Items are looked up per user, using the user ID of the current brain.
                    var item = await brainBoxProvider.GetBrainBoxItemAsync(context.Brain.UserId, itemId);
                    if (item != null)
                    {
                        // The item name is kept so the thought-name block can fall back to it
                        // below.
                        itemName = item.Name;
                        html.Append($"<div><span class='text-vapp-text-dim'>From BrainBox:</span> ");
                        html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(item.Name)}</span></div>");
                    }
                }
            }
        }

        // Thought name
        if (parameters.TryGetProperty("thoughtName", out var nameEl))
        {
            // The item-name fallback runs only when thoughtName is absent. A present but empty
            // thoughtName shows no name line, while ExecuteAsync would use the item name in that
            // case.
            var thoughtName = nameEl.GetString();
            if (!string.IsNullOrEmpty(thoughtName))
            {
                html.Append($"<div><span class='text-vapp-text-dim'>Thought name:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(thoughtName)}</span></div>");
            }
        }
        else if (itemName != null)
        {
            html.Append($"<div><span class='text-vapp-text-dim'>Thought name:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(itemName)}</span> (from item)</div>");
        }

        // Parent thought
        if (parameters.TryGetProperty("linkToThoughtId", out var linkIdEl))
        {
            var linkId = linkIdEl.GetString();
            if (!string.IsNullOrEmpty(linkId) && Guid.TryParse(linkId, out Guid linkGuid))
            {
                var linkResponse = await context.GetThoughtAsync(linkGuid, false);
                var linkName = linkResponse?.Thought?.Name ?? $"Unknown ({linkId.Substring(0, Math.Min(8, linkId.Length))}...)";
                html.Append($"<div><span class='text-vapp-text-dim'>Link to:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(linkName)}</span></div>");

                // The direction is shown only inside a valid link-target block. A direction given
                // without a target is not displayed.
                if (parameters.TryGetProperty("linkDirection", out var dirEl))
                {
                    var dir = dirEl.GetString();
                    // This match is case-sensitive. Unrecognised values are shown raw, while
                    // ExecuteAsync would treat them as child.
                    var displayDir = dir switch
                    {
                        "child" => "as child",
                        "parent" => "as parent",
                        "jump" => "as jump",
                        _ => dir
                    };
                    html.Append($"<div><span class='text-vapp-text-dim'>Direction:</span> ");
                    html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(displayDir)}</span></div>");
                }
            }
        }

        // Remove from BrainBox
        bool removeFromBrainBox = true;
        // The default of true matches ExecuteAsync. GetBoolean throws if the value is not a JSON
        // true or false, and this method has no catch.
        if (parameters.TryGetProperty("removeFromBrainBox", out var removeEl))
        {
            removeFromBrainBox = removeEl.GetBoolean();
        }
        html.Append($"<div><span class='text-vapp-text-dim'>Remove from BrainBox:</span> ");
        html.Append($"<span class='font-medium text-vapp-text-primary'>{(removeFromBrainBox ? "Yes" : "No")}</span></div>");

        // Activate
        if (parameters.TryGetProperty("activate", out var activateEl) && activateEl.GetBoolean())
        {
            html.Append($"<div><span class='text-vapp-text-dim'>Navigate:</span> ");
            html.Append($"<span class='font-medium text-vapp-text-primary'>Yes</span></div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// Only brainBoxItemId is required. The other properties fall back to defaults in ExecuteAsync:
    /// the item name, the active thought, child, true and false.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(
        JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                brainBoxItemId = new
                {
                    type = "string",
                    description = "The GUID of the BrainBox item to create a thought from"
                },
                thoughtName = new
                {
                    type = "string",
                    description = "Name for the new thought (optional, defaults to item name)"
                },
                linkToThoughtId = new
                {
                    type = "string",
                    description = "GUID of thought to link the new thought to (optional)"
                },
                linkDirection = new
                {
                    type = "string",
                    @enum = new[] { "child", "parent", "jump" },
                    description = "How to link: child (default), parent, or jump"
                },
                removeFromBrainBox = new
                {
                    type = "boolean",
                    description = "Whether to remove the item from BrainBox after creating (default: true)"
                },
                activate = new
                {
                    type = "boolean",
                    description = "Navigate to the new thought after creating (default: false)"
                }
            },
            required = new[] { "brainBoxItemId" }
        })
    );

    /// <summary>
    /// Errors found before the thought is created leave nothing changed. Once CreateThoughtAsync
    /// succeeds, the thought exists even if the attachment step then fails.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            // Parse brainBoxItemId
            if (!parameters.TryGetProperty("brainBoxItemId", out var itemIdEl))
            {
                return ToolResult.Error("Missing required parameter: brainBoxItemId");
            }

            var itemIdStr = itemIdEl.GetString();
            // Guid.TryParse returns false for null, so a JSON null ID is reported as invalid.
            if (!Guid.TryParse(itemIdStr, out Guid brainBoxItemId))
            {
                return ToolResult.Error($"Invalid BrainBox item ID: {itemIdStr}");
            }

            // Get BrainBox provider
            if (_serviceProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - service provider not set");
            }

            // The provider is resolved on every call. Whether or not a service provider was set,
            // an unregistered type returns null here and is reported as an error.
            var brainBoxProvider = _serviceProvider.GetService(typeof(IBrainBoxProvider)) as IBrainBoxProvider;

            if (brainBoxProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - not registered in DI");
            }

            // Get the BrainBox item
            var brainBoxItem = await brainBoxProvider.GetBrainBoxItemAsync(context.Brain.UserId, brainBoxItemId);
            if (brainBoxItem == null)
            {
                return ToolResult.Error($"BrainBox item not found with ID: {brainBoxItemId}");
            }

            // Parse optional parameters
            string thoughtName = brainBoxItem.Name; // Default to item name
            // A custom name replaces the item name only when it has non-whitespace text. For
            // example, "   " keeps the item name.
            if (parameters.TryGetProperty("thoughtName", out var nameEl))
            {
                var customName = nameEl.GetString();
                if (!string.IsNullOrWhiteSpace(customName))
                {
                    thoughtName = customName;
                }
            }

            // Parse link target
            var thoughtId = context.ActiveThoughtId; // Default to active thought
            // This stays null unless an explicit, valid target is accepted below. It controls
            // whether linkedTo and linkedToName are filled in the result.
            string? linkedToName = null;
            // An empty or unparseable linkToThoughtId falls back to the active thought silently. A
            // well-formed ID whose thought does not exist is an error.
            if (parameters.TryGetProperty("linkToThoughtId", out var linkIdEl))
            {
                var linkIdStr = linkIdEl.GetString();
                if (!string.IsNullOrEmpty(linkIdStr) && Guid.TryParse(linkIdStr, out Guid parsedId))
                {
                    // Verify link target is not private (if filtering)
                    var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
                    var thoughtResponse = await context.GetThoughtAsync(parsedId, false);
                    if (!thoughtResponse.IsSuccess() || thoughtResponse.Thought == null)
                    {
                        return ToolResult.Error($"Link target thought not found with ID: {parsedId}");
                    }

                    // Only an explicitly given target is fetched and checked here, using the
                    // current private-thought filter setting.
                    if (context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
                    {
                        logger.Info(LogMessage.Create($"Blocked linking to private thought: {parsedId}"));
                        return ToolResult.Error("Cannot link to private thought");
                    }

                    thoughtId = parsedId;
                    linkedToName = thoughtResponse.Thought.Name;
                }
            }

            // Parse link direction
            var linkDirection = LinkRelation.Child;
            // Unknown or null directions fall back to Child rather than failing, unlike
            // CreateLinkTool, which rejects an invalid link type.
            if (parameters.TryGetProperty("linkDirection", out var dirEl))
            {
                var dirStr = dirEl.GetString()?.ToLowerInvariant();
                linkDirection = dirStr switch
                {
                    "child" => LinkRelation.Child,
                    "parent" => LinkRelation.Parent,
                    "jump" => LinkRelation.Jump,
                    _ => LinkRelation.Child
                };
            }

            // Parse removeFromBrainBox (default true)
            bool removeFromBrainBox = true;
            if (parameters.TryGetProperty("removeFromBrainBox", out var removeEl))
            {
                // GetBoolean throws on a value that is not a boolean. The outer catch turns that
                // into an "Exception:" error result.
                removeFromBrainBox = removeEl.GetBoolean();
            }

            // Parse activate (default false)
            bool activate = false;
            if (parameters.TryGetProperty("activate", out var activateEl))
            {
                activate = activateEl.GetBoolean();
            }

            logger.Info(LogMessage.Create($"Creating thought '{thoughtName}' from BrainBox item {brainBoxItemId}, link direction: {linkDirection}"));

            // Create the new thought using BrainContext
            var createResponse = await context.CreateThoughtAsync(
                thoughtId, linkDirection, thoughtName, ThoughtKind.Normal,
                null, true, true, activate);

            // Success also requires at least one returned thought. The first one is taken as the
            // new thought.
            if (!createResponse.IsSuccess() || createResponse.Thoughts == null || !createResponse.Thoughts.Any())
            {
                var errorMsg = createResponse.HasErrors() ? string.Join(", ", createResponse.Errors) : "Unknown error creating thought";
                logger.Warn(LogMessage.Create($"Failed to create thought: {errorMsg}"));
                return ToolResult.Error($"Failed to create thought: {errorMsg}");
            }

            var newThought = createResponse.Thoughts.First();
            logger.Info(LogMessage.Create($"Created thought '{newThought.Name}' with ID {newThought.Id}"));

            // Attach the BrainBox item to the new thought using the BrainBox provider
            var attachResult = await brainBoxProvider.AttachBrainBoxItemToThoughtAsync(
                context.Brain.UserId,
                brainBoxItemId,
                context,
                newThought.Id,
                removeFromBrainBox);

            // By this point the thought has been created. A failed attachment is therefore
            // reported inside a success result and does not roll the thought back.
            if (!attachResult.Success)
            {
                // removedFromBrainBox is reported as false on this path, whatever was requested.
                logger.Warn(LogMessage.Create($"Thought created but attachment failed: {attachResult.ErrorMessage}"));
                // Thought was created but attachment failed - still return success for thought creation
                // but include the attachment error
                return ToolResult.Success(new
                {
                    thoughtId = newThought.Id.ToString(),
                    thoughtName = newThought.Name,
                    brainBoxItemId = brainBoxItemId.ToString(),
                    brainBoxItemName = brainBoxItem.Name,
                    attachmentCreated = false,
                    attachmentError = attachResult.ErrorMessage,
                    linkedTo = linkedToName != null ? thoughtId.ToString() : null,
                    linkedToName = linkedToName,
                    linkDirection = linkDirection.ToString().ToLowerInvariant(),
                    removedFromBrainBox = false,
                    message = $"Created thought '{newThought.Name}' but failed to attach item: {attachResult.ErrorMessage}"
                });
            }

            logger.Info(LogMessage.Create($"Successfully created thought '{newThought.Name}' with BrainBox item attached"));
            // AttachmentId may be null and is then emitted as null. For example, thought "Ideas",
            // item "notes", target "Projects" and removal true give the message "Created thought
            // 'Ideas' with 'notes' attached, linked to 'Projects', removed from BrainBox".
            return ToolResult.Success(new
            {
                thoughtId = newThought.Id.ToString(),
                thoughtName = newThought.Name,
                brainBoxItemId = brainBoxItemId.ToString(),
                brainBoxItemName = brainBoxItem.Name,
                attachmentId = attachResult.AttachmentId?.ToString(),
                attachmentCreated = true,
                linkedTo = linkedToName != null ? thoughtId.ToString() : null,
                linkedToName = linkedToName,
                linkDirection = linkDirection.ToString().ToLowerInvariant(),
                removedFromBrainBox = removeFromBrainBox,
                message = $"Created thought '{newThought.Name}' with '{brainBoxItem.Name}' attached" +
                    (linkedToName != null ? $", linked to '{linkedToName}'" : "") +
                    (removeFromBrainBox ? ", removed from BrainBox" : "")
            });
        }
        catch (Exception ex)
        {
            // This catches exceptions raised before or after the thought is created. A thought
            // that was already created stays in place.
            logger.Error(LogMessage.Create($"Exception creating thought from BrainBox item: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
