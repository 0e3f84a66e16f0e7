using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for searching stock icons by keywords.
/// The AI calls this to find icons matching descriptive keyword phrases.
/// Returns matching icons with their paths for use with set_stock_icon or when creating thoughts.
/// </summary>
public class SearchStockIconsTool : IBrainTool, IServiceAwareBrainTool
{
   private static readonly ILogger logger = LogManager.GetLogger(
      "WelreLio.Client.AI.Tooling.BrainTools.SearchStockIconsTool");

   private IServiceProvider? _serviceProvider;

   /// <summary>
   /// Unique name identifying this tool to the AI
   /// </summary>
   public string Name => "search_stock_icons";

   /// <summary>
   /// Human-readable name for UI display
   /// </summary>
   public string DisplayName => "Search Stock Icons";

   /// <summary>
   /// Description of what this tool does (sent to AI)
   /// </summary>
   public string Description => "Search for stock icons by keywords. Returns matching icons with paths " +
                                "that can be used with set_stock_icon or when creating thoughts. " +
                                "Icons are organized by category (e.g., 'Animals/dog', 'Business & Finance/briefcase-24'). " +
                                "Use descriptive keywords related to the concept you want to represent.";

   /// <summary>
   /// Short display description for the UI
   /// </summary>
   public string DisplayDescription => "Search stock icons by keywords.";

   /// <summary>
   /// Whether this tool requires user confirmation before execution
   /// </summary>
   public bool RequiresConfirmation => false;

   /// <summary>
   /// Progress label shown while running (before brain is loaded)
   /// </summary>
   public string InProgressLabel => "Searching icons...";

   /// <summary>
   /// Completed label shown after successful execution (before brain is loaded)
   /// </summary>
   public string CompletedLabel => "Searched icons";

   /// <summary>
   /// Progress label for plural/multiple calls state
   /// </summary>
   public string InProgressLabelPlural => "Searching icons...";

   /// <summary>
   /// Completed label for plural/multiple calls state
   /// </summary>
   public string CompletedLabelPlural => "Searched icons";

   /// <summary>
   /// Failed label shown when tool call fails
   /// </summary>
   public string FailedLabel => "Failed to search icons";

   /// <summary>
   /// Failed label for plural/multiple calls state
   /// </summary>
   public string FailedLabelPlural => "Failed to search icons";

   /// <summary>
   /// Blocked label shown when tool is blocked by preferences (singular)
   /// </summary>
   public string BlockedLabel => "Access denied: Search icons";

   /// <summary>
   /// Blocked label shown when tool is blocked by preferences (plural)
   /// </summary>
   public string BlockedLabelPlural => "Access denied: Search icons";

   /// <summary>
   /// Font Awesome icon name for visual representation
   /// </summary>
   public string FaIcon => "fa-icons";

   /// <summary>
   /// Category for permission management grouping
   /// </summary>
   public ToolCategory Category => ToolCategory.Read;

   /// <summary>
   /// Whether this tool supports summary mode.
   /// </summary>
   public bool SupportsSummaries => true;

   /// <summary>
   /// Sets the service provider for dependency injection.
   /// </summary>
   public void SetServiceProvider(IServiceProvider serviceProvider)
   {
      // Stored for the lazy icon-library setup in ExecuteAsync. Without it, the tool only works if
      // something else has already initialized the search service.
      _serviceProvider = serviceProvider;
   }

   /// <summary>
   /// Gets display HTML for collapsed entity state
   /// </summary>
   public string GetSummaryHtml(List<object> resultDataList)
   {
      // Null and empty lists both give the same placeholder, so callers need not tell them apart.
      if (resultDataList == null || !resultDataList.Any())
         return "<div class='text-vapp-text-dim'>No icons found</div>";

      var html = new System.Text.StringBuilder();
      html.Append("<div class='flex flex-col gap-2'>");

      // This is a running total across every result object in the list, not per query. It feeds
      // the single footer line at the end.
      int totalCount = 0;
      foreach (var resultObj in resultDataList)
      {
         // Entries that are not JSON objects are skipped silently, so one malformed entry does not
         // blank the whole summary.
         if (resultObj is JsonElement resultData &&
             resultData.ValueKind == JsonValueKind.Object)
         {
            if (resultData.TryGetProperty("query", out var queryElement))
            {
               html.Append($"<div class='text-vapp-text-primary font-medium'>Search: \"{System.Net.WebUtility.HtmlEncode(queryElement.GetString())}\"</div>");
            }

            if (resultData.TryGetProperty("results", out var resultsElement) &&
                resultsElement.ValueKind == JsonValueKind.Array)
            {
               // Group results by category for compact display
               var grouped = new Dictionary<string, List<(string path, string matchQuality)>>();
               foreach (var item in resultsElement.EnumerateArray())
               {
                  // An item with no category is filed under "Other" instead of being dropped. An
                  // item with no name or quality still renders, as an empty chip.
                  var category = item.TryGetProperty("category", out var cat)
                     ? cat.GetString()!
                     : "Other";
                  var path = item.TryGetProperty("name", out var n)
                     ? n.GetString()!
                     : "";
                  var quality = item.TryGetProperty("matchQuality", out var mq)
                     ? mq.GetString()!
                     : "";

                  // Each icon keeps its order within its category; only the categories themselves
                  // are sorted, alphabetically by key, below.
                  if (!grouped.ContainsKey(category))
                     grouped[category] = new List<(string, string)>();
                  grouped[category].Add((path, quality));
                  totalCount++;
               }

               // Render grouped results
               foreach (var group in grouped.OrderBy(g => g.Key))
               {
                  // The category, query and icon names come from tool output. They are
                  // HTML-encoded before going into the markup.
                  html.Append($"<div class='text-vapp-text-secondary text-[0.7rem]'>{System.Net.WebUtility.HtmlEncode(group.Key)}:</div>");
                  html.Append("<div class='flex flex-wrap gap-1 pl-2'>");
                  foreach (var (path, quality) in group.Value)
                  {
                     // Only the quality value "exact" gets the accent background. Any other value,
                     // or a missing one, gets the plain surface style.
                     var qualityClass = quality == "exact" ? "bg-vapp-accent-primary/30" : "bg-vapp-surface-1/30";
                     html.Append($"<span class='text-[0.65rem] px-1.5 py-0.5 rounded {qualityClass} text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(path)}</span>");
                  }
                  html.Append("</div>");
               }
            }
         }
      }

      // The footer is omitted when nothing was counted. The outer container is still closed below,
      // so the markup stays balanced.
      if (totalCount > 0)
      {
         html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>{totalCount} icon(s) found</div>");
      }

      html.Append("</div>");
      return html.ToString();
   }

   /// <summary>
   /// JSON schema defining the parameters this tool accepts
   /// </summary>
   public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
   {
      type = "object",
      properties = new
      {
         keywords = new
         {
            type = "string",
            description = "Search keywords (e.g., 'dog', 'business meeting', 'technology computer')"
         },
         maxResults = new
         {
            type = "integer",
            description = "Maximum number of results to return (default: 15, max: 30)"
         }
      },
      required = new[] { "keywords" }
   }));

   /// <summary>
   /// Executes the tool with the provided parameters.
   /// </summary>
   public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
   {
      // Any exception, including a GetInt32 failure on a non-integer maxResults, is turned into an
      // error result instead of escaping to the caller.
      try
      {
         // Parse and validate keywords parameter
         if (!parameters.TryGetProperty("keywords", out var keywordsElement))
         {
            return ToolResult.Error("Missing required parameter: keywords");
         }

         string? keywords = keywordsElement.GetString();
         if (string.IsNullOrWhiteSpace(keywords))
         {
            return ToolResult.Error("Keywords cannot be empty");
         }

         // Parse optional maxResults
         int maxResults = 15;
         if (parameters.TryGetProperty("maxResults", out var maxResultsElement))
         {
            // Out-of-range values are clamped rather than rejected. For example, 0 becomes 1, 50
            // becomes 30, and 20 stays 20.
            maxResults = Math.Min(Math.Max(1, maxResultsElement.GetInt32()), 30);
         }

         logger.Info(LogMessage.Create($"Searching stock icons: keywords='{keywords}', maxResults={maxResults}"));

         // Ensure the static search service has icons loaded.
         // The UI status panel may have already initialized it, but the AI tool
         // must also be able to work standalone.
         if (!StockIconSearchService.IsInitialized)
         {
            // The path resolver is optional. If there is no provider or no resolver,
            // initialization is skipped and the check below reports the service as unavailable.
            var pathResolver = _serviceProvider?.GetService(typeof(ApplicationFilePathResolver))
               as ApplicationFilePathResolver;
            if (pathResolver != null)
            {
               await StockIconSearchService.InitializeAsync(pathResolver.ResolveStockIconsDir());
            }

            // This is checked again because InitializeAsync may run and still leave the service
            // uninitialized, for example when the icon directory is absent.
            if (!StockIconSearchService.IsInitialized)
            {
               return ToolResult.Error("Stock icon search service is not available. The icon library may not be installed.");
            }
         }

         // Search using the static search service
         var searchResults = StockIconSearchService.Search(keywords, maxResults);

         // An empty search is a success with count 0 and a hint, not an error, so the AI can retry
         // with other keywords.
         if (searchResults == null || searchResults.Count == 0)
         {
            logger.Info(LogMessage.Create($"No icons found for keywords '{keywords}'"));
            return ToolResult.Success(new
            {
               query = keywords,
               count = 0,
               results = Array.Empty<object>(),
               message = $"No icons found matching '{keywords}'. Try different or simpler keywords."
            });
         }

         // Format results
         var results = searchResults.Select(r => new
            {
               path = r.Path,
               category = r.Category,
               name = r.Name,
               matchQuality = r.MatchQuality
            })
            .ToList();

         logger.Info(LogMessage.Create($"Found {results.Count} icon(s) matching '{keywords}'"));

         return ToolResult.Success(new
         {
            query = keywords,
            count = results.Count,
            results = results,
            message = $"Found {results.Count} icon(s) matching '{keywords}'. Use the 'path' value with set_stock_icon or when creating thoughts."
         });
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"Exception searching stock icons: {ex.Message}"));
         return ToolResult.Error($"Exception: {ex.Message}");
      }
   }
}
