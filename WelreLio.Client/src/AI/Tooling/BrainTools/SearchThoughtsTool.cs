using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for searching thoughts by name.
/// The AI calls this to find thoughts that match a search query.
/// </summary>
public class SearchThoughtsTool : IBrainTool
{
   /// <summary>
   /// This logger name is used as it stands for this tool's log output.
   /// </summary>
   private static readonly ILogger logger = LogManager.GetLogger(
      "WelreLio.Client.AI.Tooling.BrainToolsSearchThoughtsTool");

   /// <summary>
   /// Unique name identifying this tool to the AI
   /// </summary>
   public string Name => "search_thoughts";

   /// <summary>
   /// Human-readable name for UI display
   /// </summary>
   public string DisplayName => "Search Thoughts";

   /// <summary>
   /// Description of what this tool does (sent to AI)
   /// </summary>
   public string Description => "Search for thoughts by name.";

   /// <summary>
   /// Whether this tool requires user confirmation before execution
   /// </summary>
   public bool RequiresConfirmation => false;

   /// <summary>
   /// Progress label shown while running (before brain is loaded)
   /// </summary>
   public string InProgressLabel => "Searching thoughts...";

   /// <summary>
   /// Completed label shown after successful execution (before brain is loaded)
   /// </summary>
   public string CompletedLabel => "Searched thoughts";

   /// <summary>
   /// Progress label for plural/multiple calls state
   /// </summary>
   public string InProgressLabelPlural => "Searching thoughts...";

   /// <summary>
   /// Completed label for plural/multiple calls state
   /// </summary>
   public string CompletedLabelPlural => "Searched thoughts";

   /// <summary>
   /// Failed label shown when tool call fails
   /// </summary>
   public string FailedLabel => "Failed to search thoughts";

   /// <summary>
   /// Failed label for plural/multiple calls state
   /// </summary>
   public string FailedLabelPlural => "Failed to search thoughts";

   /// <summary>
   /// Blocked label shown when tool is blocked by preferences (singular)
   /// </summary>
   public string BlockedLabel => "Access denied: Search thoughts";

   /// <summary>
   /// Blocked label shown when tool is blocked by preferences (plural)
   /// </summary>
   public string BlockedLabelPlural => "Access denied: Search thoughts";

   /// <summary>
   /// Completed label format with count placeholder (before brain is loaded)
   /// {0} is replaced with the number of calls
   /// </summary>
   public string CompletedLabelWithCountFormat => "Performed {0} searches";

   /// <summary>
   /// In-progress label format with count placeholder (before brain is loaded)
   /// {0} is replaced with the number of calls
   /// </summary>
   public string InProgressLabelWithCountFormat => "Performing {0} searches...";

   /// <summary>
   /// Font Awesome icon name for visual representation
   /// </summary>
   public string FaIcon => "fa-search";

   /// <summary>
   /// Whether this tool supports summary mode.
   /// </summary>
   public bool SupportsSummaries => true;

   /// <summary>
   /// Gets display HTML for collapsed entity state
   /// </summary>
   public string GetSummaryHtml(List<object> resultDataList)
   {
      if (resultDataList == null || !resultDataList.Any())
         return "<div class='text-vapp-text-dim'>No results found</div>";

      var html = new System.Text.StringBuilder();
      html.Append("<div class='flex flex-col gap-4'>");

      int totalCount = 0;
      // This is true if any query in the list reported more results. It adds a "+" to the shared
      // total, for example "10+ results".
      bool hasMore = false;

      foreach (var resultObj in resultDataList)
      {
         if (resultObj is JsonElement resultData &&
             resultData.ValueKind == JsonValueKind.Object)
         {
            // This is a per-query count, used only to decide whether this query's section shows
            // "No results".
            int resultCount = 0;

            // Query section header
            html.Append("<div class='flex flex-col gap-2'>");

            if (resultData.TryGetProperty("query", out var queryElement))
            {
               var query = queryElement.GetString();
               html.Append($"<div class='text-vapp-text-primary font-medium'>Results for query: \"{System.Net.WebUtility.HtmlEncode(query!)}\"</div>");
            }

            // Results are always a flat array of thoughts
            if (resultData.TryGetProperty("results", out var resultsElement))
            {
               // An array is the normal shape. An object is also accepted and rendered as one
               // thought. Other value kinds render nothing and fall through to the empty state.
               if (resultsElement.ValueKind == JsonValueKind.Array)
               {
                  foreach (var result in resultsElement.EnumerateArray())
                  {
                     RenderThoughtResult(html, result);
                     totalCount++;
                     resultCount++;
                  }
               }
               else if (resultsElement.ValueKind == JsonValueKind.Object)
               {
                  // Single result returned as object instead of array
                  RenderThoughtResult(html, resultsElement);
                  totalCount++;
                  resultCount++;
               }
            }

            // Show empty state if no results in this query
            if (resultCount == 0)
            {
               html.Append("<div class='text-vapp-text-dim'>No results</div>");
            }

            // GetBoolean throws if hasMore is present but not a boolean, so producers must keep it
            // a JSON boolean.
            if (resultData.TryGetProperty("hasMore", out var hasMoreElement) &&
                hasMoreElement.GetBoolean())
            {
               hasMore = true;
            }

            // Close query section
            html.Append("</div>");
         }
      }

      if (totalCount > 0)
      {
         // The word is pluralized only above 1, so a single result reads "1 result", or "1+
         // result" when more exist.
         html.Append($"<div class='text-vapp-text-dim text-[0.65rem] mt-1'>{totalCount}{(hasMore ? "+" : "")} result{(totalCount > 1 ? "s" : "")}</div>");
      }
      else
      {
         html.Append("<div class='text-vapp-text-dim text-[0.65rem] mt-1'>No results found</div>");
      }

      html.Append("</div>");
      return html.ToString();
   }

   /// <summary>
   /// Gets confirmation details HTML asynchronously for the detailed tool call panel UI
   /// </summary>
   public async Task<string?> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
   {
      var html = new System.Text.StringBuilder();
      html.Append("<div class='space-y-1 text-xs'>");

      if (parameters.TryGetProperty("query", out var queryElement))
      {
         html.Append($"<div><span class='text-vapp-text-dim'>Search for:</span> ");
         html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(queryElement.GetString()!)}</span></div>");
      }

      if (parameters.TryGetProperty("maxResults", out var maxResultsElement))
      {
         html.Append($"<div><span class='text-vapp-text-dim'>Max results:</span> ");
         html.Append($"<span class='font-medium text-vapp-text-primary'>{maxResultsElement.GetInt32()}</span></div>");
      }

      html.Append("</div>");
      return html.ToString();
   }

   /// <summary>
   /// Renders a single thought result
   /// </summary>
   private void RenderThoughtResult(System.Text.StringBuilder html, JsonElement result)
   {
      // A result without a name is skipped entirely by the check below. It is still counted by the
      // caller.
      var name = result.TryGetProperty("name", out var n) ? n.GetString() : "";
      var kind = result.TryGetProperty("kind", out var k) ? k.GetString() : "";
      var hasNotes = result.TryGetProperty("hasNotes", out var hn) && hn.GetBoolean();

      if (!string.IsNullOrEmpty(name))
      {
         html.Append("<div class='flex items-center gap-2'>");
         html.Append("<i class='fa-solid fa-fw fa-lightbulb text-[0.65rem] text-vapp-text-dim'></i>");
         html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(name)}</span>");
         // The kind badge is hidden for "Normal" so that only unusual kinds stand out.
         if (!string.IsNullOrEmpty(kind) && kind != "Normal")
         {
            html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded bg-vapp-accent-primary/20 text-vapp-accent-primary'>{System.Net.WebUtility.HtmlEncode(kind)}</span>");
         }
         if (hasNotes)
         {
            html.Append("<i class='fa-solid fa-fw fa-note-sticky text-[0.6rem] text-vapp-accent-primary' title='Has notes'></i>");
         }
         html.Append("</div>");
      }
   }

   /// <summary>
   /// Category for permission management grouping
   /// </summary>
   public ToolCategory Category => ToolCategory.Read;

   /// <summary>
   /// JSON schema defining the parameters this tool accepts
   /// Only query and maxResults are supported
   /// </summary>
   public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
   {
      type = "object",
      properties = new
      {
         query = new
         {
            type = "string",
            description = "The search query (thought name or phrase)"
         },
         maxResults = new
         {
            type = "integer",
            description = "Maximum number of results to return (default: 10)"
         }
      },
      required = new[] { "query" }
   }));

   /// <summary>
   /// Executes the tool with the provided parameters.
   /// Only query and maxResults are supported.
   /// </summary>
   public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
   {
      try
      {
         // Parse and validate query parameter
         if (!parameters.TryGetProperty("query", out var queryElement))
         {
            return ToolResult.Error("Missing required parameter: query");
         }

         string? query = queryElement.GetString();
         if (string.IsNullOrWhiteSpace(query))
         {
            return ToolResult.Error("Query cannot be empty");
         }

         int maxResults = 10;

         // Parse optional maxResults parameter if provided
         if (parameters.TryGetProperty("maxResults", out var maxResultsElement))
         {
            // Unlike the icon tool, out-of-range values are rejected here, not clamped. A
            // non-integer value throws and is reported by the catch below.
            maxResults = maxResultsElement.GetInt32();
            if (maxResults < 1 || maxResults > 100)
            {
               return ToolResult.Error("maxResults must be between 1 and 100");
            }
         }

         // The privacy setting is read on each call, so a change takes effect on the next search.
         logger.Info(LogMessage.Create($"Searching thoughts: query='{query}', maxResults={maxResults}"));

         // Get the filter setting
         bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

         // Perform the search using the context method
         // Pass maxResults + 1 to detect if there are more results
         var thoughts = await context.SearchForThoughtsAsync(query, shouldFilter, maxResults + 1);

         // Check if there are more results
         bool hasMore = thoughts != null && thoughts.Count > maxResults;
         // One extra item is requested as a probe. For example, with maxResults 10 the call asks
         // for 11; if 11 come back, hasMore is true and the list is cut to 10. If this trim is
         // removed, the caller receives one item more than it asked for.
         if (hasMore)
         {
            thoughts = thoughts!.Take(maxResults).ToList();
         }

         // Format results - always a flat list of thoughts
         var formattedResults = thoughts == null
            ? new List<object>()
            : thoughts.Select(t => new
            {
               thoughtId = t.Id.ToString(),
               name = t.Name,
               label = t.Label,
               kind = t.Kind.ToString(),
               hasNotes = t.ThoughtIconInfo.HasNotes
            })
            .Cast<object>()
            .ToList();

         int resultCount = formattedResults.Count;

         logger.Info(LogMessage.Create($"Found {resultCount} thought(s) matching query '{query}'"));

         return ToolResult.Success(new
         {
            query = query,
            count = resultCount,
            hasMore = hasMore,
            results = formattedResults,
            message = hasMore
               ? $"Found {resultCount} thought(s) matching '{query}' (more results available)"
               : $"Found {resultCount} thought(s) matching '{query}'"
         });
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"Exception searching thoughts: {ex.Message}"));
         return ToolResult.Error($"Exception: {ex.Message}");
      }
   }
}
