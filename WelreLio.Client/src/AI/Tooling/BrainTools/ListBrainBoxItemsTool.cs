/*
 * Lists the current user's BrainBox items for the model, capped at a caller-chosen limit, and
 * reports whether more remain. The tool receives an IServiceProvider through SetServiceProvider
 * and resolves IBrainBoxProvider from it on each ExecuteAsync call, so that setter must run first
 * or every call returns an error. Results carry a hasMore flag that GetSummaryHtml turns into an
 * "N+" count when it renders stored results as icon-and-name rows.
 */
using System.Text.Json;
using System.Text;
using System.Net;
using WelreLio.Core.Model;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool that lists items in the user's BrainBox (inbox).
/// BrainBox grows when users save URLs, files, or content that ends up there.
/// Reports whether more items remain beyond the requested limit.
/// </summary>
public class ListBrainBoxItemsTool : IBrainTool, IServiceAwareBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsListBrainBoxItemsTool");
    /// <summary>
    /// Null until SetServiceProvider is called; ExecuteAsync checks it on every call.
    /// </summary>
    private IServiceProvider? _serviceProvider;
    public string Name => "list_brainbox_items";
    public string DisplayName => "List BrainBox Items";
    public string Description => "List items in the user's BrainBox (inbox). The BrainBox contains URLs, files, and content saved for later organization. After listing, you MUST search welrelio and/or call get_related_thoughts to find relevant existing thoughts before deciding where each item belongs. Never dump items onto a single thought - each deserves proper categorization.";
    public string DisplayDescription => "List items in BrainBox.";
    public bool RequiresConfirmation => false;
    public string InProgressLabel => "Listing BrainBox items...";
    public string CompletedLabel => "Listed BrainBox items";
    public string InProgressLabelPlural => "Listing BrainBox items...";
    public string CompletedLabelPlural => "Listed BrainBox items";
    public string FailedLabel => "Failed to list BrainBox items";
    public string FailedLabelPlural => "Failed to list BrainBox items";
    public string BlockedLabel => "Access denied: List BrainBox items";
    public string BlockedLabelPlural => "Access denied: List BrainBox items";
    public string FaIcon => "fa-inbox";
    public bool SupportsSummaries => true;
    public ToolCategory Category => ToolCategory.Read;

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public string GetSummaryHtml(List<object> resultDataList)
    {
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No BrainBox items found</div>";

        var html = new StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");

        var itemCount = 0;
        var hasMore = false;

        foreach (var item in resultDataList)
        {
            if (item is JsonElement jsonEl)
            {
                if (jsonEl.ValueKind == JsonValueKind.Object)
                {
                    // When several results are passed, each one holding hasMore overwrites the
                    // flag, so the last such result decides whether the total gets a "+".
                    if (jsonEl.TryGetProperty("hasMore", out var hasMoreEl))
                        hasMore = hasMoreEl.GetBoolean();

                    if (jsonEl.TryGetProperty("items", out var itemsArray) &&
                        itemsArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var dataItem in itemsArray.EnumerateArray())
                        {
                            RenderItem(html, dataItem);
                            // Counts every array element across all results, including ones
                            // RenderItem skips for having no name.
                            itemCount++;
                        }
                    }
                }
            }
        }

        if (itemCount > 0)
        {
            // E.g. 30 entries from a result with hasMore true show "30+ item(s) in BrainBox"; with
            // hasMore false they show "30 item(s) in BrainBox".
            var countStr = hasMore ? $"{itemCount}+" : $"{itemCount}";
            html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>{countStr} item(s) in BrainBox</div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    private void RenderItem(StringBuilder html, JsonElement item)
    {
        var name = item.TryGetProperty("name", out var n) ? n.GetString() : "";
        // The keys read here, name and type, match the ones ExecuteAsync writes for each item;
        // location is read but not rendered.
        var type = item.TryGetProperty("type", out var t) ? t.GetString() : "";
        var location = item.TryGetProperty("location", out var l) ? l.GetString() : "";

        if (!string.IsNullOrEmpty(name))
        {
            html.Append("<div class='flex items-center gap-2'>");

            var icon = GetIconForType(type);
            html.Append($"<i class='fa-solid fa-fw {icon} text-[0.65rem] text-vapp-text-dim'></i>");
            // Encoding keeps markup characters in an item name as visible text.
            html.Append($"<span class='font-medium text-vapp-text-primary'>{WebUtility.HtmlEncode(name)}</span>");

            html.Append("</div>");
        }
    }

    private string GetIconForType(string? type)
    {
        // Types arrive as enum names from item.Type.ToString(), so the lowercase match maps e.g.
        // "ExternalUrl" to fa-link; internal and external variants share an icon, and anything
        // else, including null, gets the paperclip.
        return type?.ToLowerInvariant() switch
        {
            "externalurl" => "fa-link",
            "internalfile" => "fa-file",
            "externalfile" => "fa-file",
            "internaldirectory" => "fa-folder",
            "externaldirectory" => "fa-folder",
            _ => "fa-paperclip"
        };
    }

    /// <summary>
    /// No property is required; limit is optional and ExecuteAsync clamps it.
    /// </summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            limit = new { type = "integer", description = "Maximum number of items to return (default: 30, max: 50)." }
        },
        required = new string[] { }
    }));

    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        try
        {
            var limit = 30;
            if (parameters.TryGetProperty("limit", out var limitEl))
            {
                // Clamps to 1..50: e.g. 0 or -5 becomes 1, 80 becomes 50 and 10 stays 10. GetInt32
                // throws for values such as 2.5 or "10", which the catch reports as an error.
                limit = Math.Min(Math.Max(1, limitEl.GetInt32()), 50);
            }

            logger.Info(LogMessage.Create($"Listing BrainBox items for user {context.Brain.UserId}, limit={limit}"));

            if (_serviceProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - service provider not set");
            }

            // The provider is resolved per call, and a missing registration gives an error result
            // rather than an exception.
            var brainBoxProvider = _serviceProvider.GetService(typeof(IBrainBoxProvider)) as IBrainBoxProvider;
            if (brainBoxProvider == null)
            {
                return ToolResult.Error("BrainBox provider not available - not registered in DI");
            }

            // Fetch one extra to detect if there are more items
            var allItems = await brainBoxProvider.GetBrainBoxItemsAsync(context.Brain.UserId, limit: limit + 1);
            // With limit 30, a provider that returns 31 items sets hasMore and the extra item is
            // dropped below, while 30 or fewer means no more; the check depends on the provider
            // returning up to limit + 1 items when that many exist.
            var hasMore = allItems != null && allItems.Count > limit;

            // An empty or null list is a success with hasMore false and an empty items array.
            if (allItems == null || allItems.Count == 0)
            {
                logger.Info(LogMessage.Create("No items in BrainBox"));
                return ToolResult.Success(new
                {
                    count = 0,
                    hasMore = false,
                    items = new object[] { },
                    message = "BrainBox is empty - no items to organize"
                });
            }

            // Take trims the probe item, so the model never receives more than limit items.
            var itemsToReturn = allItems.Take(limit).ToList();
            var itemsList = itemsToReturn.Select(item => new
            {
                id = item.Id.ToString(),
                name = item.Name,
                type = item.Type.ToString(),
                location = item.Location,
                creationDateTime = item.CreationDateTime.ToString("o")
            }).ToList();

            logger.Info(LogMessage.Create($"Found {itemsList.Count} BrainBox item(s), hasMore={hasMore}"));

            return ToolResult.Success(new
            {
                count = itemsList.Count,
                hasMore = hasMore,
                items = itemsList,
                message = hasMore
                    ? $"Showing {itemsList.Count} of more items in BrainBox. Process these first, then call again for more."
                    : $"Found {itemsList.Count} item(s) in BrainBox waiting to be organized"
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception listing BrainBox items: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }
}
