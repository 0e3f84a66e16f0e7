using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for finding specific occurrences of a search term within an attachment's text content.
/// The AI calls this to locate exact positions where a term appears in a file, enabling
/// targeted reading of specific sections. Returns paginated results with character offsets
/// and text snippets that the AI can use with ReadAttachmentTool.
/// </summary>
public class SearchWithinAttachmentTool : IBrainTool, IServiceAwareBrainTool
{
   /// <summary>
   /// This logger name is used as it stands for this tool's log output.
   /// </summary>
   private static readonly ILogger logger = LogManager.GetLogger(
      "WelreLio.Client.AI.Tooling.BrainToolsSearchWithinAttachmentTool");

   /// <summary>
   /// These same constants are written into the schema description, so the limits the AI sees match
   /// the limits enforced below.
   /// </summary>
   private const int DEFAULT_MAX_MATCHES = 20;
   private const int MAX_MAX_MATCHES = 100;

   private IServiceProvider? _serviceProvider;

   public void SetServiceProvider(IServiceProvider serviceProvider)
   {
      _serviceProvider = serviceProvider;
   }

   /// <summary>Unique name identifying this tool to the AI</summary>
   public string Name => "search_within_attachment";

   /// <summary>Human-readable name for UI display</summary>
   public string DisplayName => "Search Within Attachment";

   /// <summary>Description of what this tool does (sent to AI)</summary>
   public string Description =>
      "Find all occurrences of a search term within a specific attachment's text content. " +
      "Returns a paginated list of matches with character offsets and text snippets. " +
      "Use the characterOffset values with read_attachment to jump directly to each match location. " +
      "Use search_attachment_content first to find which attachment to search within.";

   /// <summary>Short display description for the UI</summary>
   public string DisplayDescription => "Find all occurrences of a term within a specific attachment.";

   /// <summary>Whether this tool requires user confirmation before execution</summary>
   public bool RequiresConfirmation => false;

   /// <summary>Progress label shown while running (before brain is loaded)</summary>
   public string InProgressLabel => "Searching within attachment...";

   /// <summary>Completed label shown after successful execution (before brain is loaded)</summary>
   public string CompletedLabel => "Searched within attachment";

   /// <summary>Progress label for plural/multiple calls state</summary>
   public string InProgressLabelPlural => "Searching within attachments...";

   /// <summary>Completed label for plural/multiple calls state</summary>
   public string CompletedLabelPlural => "Searched within attachments";

   /// <summary>Failed label shown when tool call fails</summary>
   public string FailedLabel => "Failed to search within attachment";

   /// <summary>Failed label for plural/multiple calls state</summary>
   public string FailedLabelPlural => "Failed to search within attachments";

   /// <summary>Blocked label shown when tool is blocked by preferences (singular)</summary>
   public string BlockedLabel => "Access denied: Search within attachment";

   /// <summary>Blocked label shown when tool is blocked by preferences (plural)</summary>
   public string BlockedLabelPlural => "Access denied: Search within attachments";

   /// <summary>Font Awesome icon name for visual representation</summary>
   public string FaIcon => "fa-magnifying-glass-location";

   /// <summary>Category for permission management grouping</summary>
   public ToolCategory Category => ToolCategory.Read;

   /// <summary>JSON schema defining the parameters this tool accepts</summary>
   public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
   {
      type = "object",
      properties = new
      {
         attachmentId = new
         {
            type = "string",
            description = "The GUID of the attachment to search within (from list_attachments or search_attachment_content results)"
         },
         query = new
         {
            type = "string",
            description = "The text to search for within the attachment (case-insensitive)"
         },
         maxMatches = new
         {
            type = "integer",
            description = $"Maximum number of matches to return (default: {DEFAULT_MAX_MATCHES}, max: {MAX_MAX_MATCHES})"
         },
         offset = new
         {
            type = "integer",
            description = "Number of matches to skip for pagination (default: 0)"
         }
      },
      required = new[] { "attachmentId", "query" }
   }));

   /// <summary>
   /// Executes the tool with the provided parameters.
   /// Loads the attachment text, finds all case-insensitive occurrences of the search term,
   /// and returns paginated results with character offsets and text snippets.
   /// </summary>
   public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
   {
      try
      {
         // Parse and validate attachmentId
         if (!parameters.TryGetProperty("attachmentId", out var attachmentIdElement))
         {
            return ToolResult.Error("Missing required parameter: attachmentId");
         }

         string? attachmentIdStr = attachmentIdElement.GetString();
         // Guid.TryParse fails on null as well, so a non-string attachmentId also reaches this
         // error.
         if (!Guid.TryParse(attachmentIdStr, out var attachmentId))
         {
            return ToolResult.Error($"Invalid attachment ID: {attachmentIdStr}");
         }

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

         // Parse optional maxMatches
         int maxMatches = DEFAULT_MAX_MATCHES;
         if (parameters.TryGetProperty("maxMatches", out var maxMatchesElement))
         {
            maxMatches = maxMatchesElement.GetInt32();
            // Rejected rather than clamped. A non-integer value throws inside GetInt32 and is
            // reported by the catch.
            if (maxMatches < 1 || maxMatches > MAX_MAX_MATCHES)
            {
               return ToolResult.Error($"maxMatches must be between 1 and {MAX_MAX_MATCHES}");
            }
         }

         // Parse optional offset
         int matchOffset = 0;
         if (parameters.TryGetProperty("offset", out var offsetElement))
         {
            matchOffset = offsetElement.GetInt32();
            // An offset past the last match is allowed. It yields an empty page with hasMore
            // false, not an error.
            if (matchOffset < 0)
            {
               return ToolResult.Error("offset must be >= 0");
            }
         }

         logger.Info(LogMessage.Create(
            $"Searching within attachment {attachmentId}: query='{query}', maxMatches={maxMatches}, offset={matchOffset}"));

         // Retrieve the attachment metadata
         var attachment = await context.GetAttachmentAsync(attachmentId);
         // The attachment must exist and pass the type check before any text is loaded, so
         // unsupported files never reach extraction.
         if (attachment == null)
         {
            return ToolResult.Error($"Attachment not found with ID: {attachmentId}");
         }

         // Validate attachment is text-extractable
         if (AttachmentTextHelper.ValidateAttachmentType(attachment) is string typeError)
         {
            return ToolResult.Error(typeError);
         }

         // Check if attachment belongs to a private thought
         bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
         // The privacy lookup only applies when filtering is on and the attachment is owned by a
         // thought. Other source types are searched without this check.
         if (shouldFilter &&
             attachment.SourceType == Core.Model.Attachment.EntityType.Thought)
         {
            var thoughtResponse = await context.GetThoughtAsync(attachment.SourceId);
            if (!thoughtResponse.IsSuccess() ||
                thoughtResponse.Thought == null ||
                context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
            {
               logger.Info(LogMessage.Create(
                  $"Blocked access to attachment for private thought: {attachment.SourceId}"));
               return ToolResult.Error("Cannot search within attachment for private thought");
            }
         }

         // Use the original (non-transformed) file extension for text extraction
         string extension = AttachmentTextHelper.GetFileExtension(attachment);

         // Extract text content using the shared cache-aware method
         string? fullText = await AttachmentTextHelper.GetTextContentAsync(
            context, attachment, extension, _serviceProvider);

         // Empty or failed extraction reports totalTextLength 0 and a success result, so the AI
         // can tell "no text" apart from "no matches".
         if (string.IsNullOrEmpty(fullText))
         {
            return ToolResult.Success(new
            {
               attachmentId = attachmentId.ToString(),
               attachmentName = attachment.Name,
               query = query,
               totalMatches = 0,
               totalTextLength = 0,
               matchCount = 0,
               offset = matchOffset,
               hasMore = false,
               matches = Array.Empty<object>(),
               message = "No text content could be extracted from this attachment."
            });
         }

         // Find all case-insensitive match positions
         var allMatchPositions = new List<int>();
         // The text is scanned forward, collecting every start index in ascending order. That
         // order is what the offset-based paging relies on.
         int searchStart = 0;

         while (searchStart < fullText.Length)
         {
            int matchIndex = fullText.IndexOf(query, searchStart, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0)
            {
               break;
            }

            allMatchPositions.Add(matchIndex);
            // Moving only one character past each hit finds overlapping matches. For example, "aa"
            // in "aaaa" is found at 0, 1 and 2. Jumping by the query length would find only 0 and
            // 2.
            searchStart = matchIndex + 1; // Advance by 1 to find overlapping matches
         }

         // All matches are counted before paging, so totalMatches is the same on every page.
         int totalMatches = allMatchPositions.Count;

         // Handle no matches case
         if (totalMatches == 0)
         {
            return ToolResult.Success(new
            {
               attachmentId = attachmentId.ToString(),
               attachmentName = attachment.Name,
               query = query,
               totalMatches = 0,
               totalTextLength = fullText.Length,
               matchCount = 0,
               offset = matchOffset,
               hasMore = false,
               matches = Array.Empty<object>(),
               message = $"No occurrences of '{query}' found in this attachment."
            });
         }

         // Apply pagination: skip the first `offset` matches, then take `maxMatches`
         var paginatedMatchPositions = allMatchPositions
            .Skip(matchOffset)
            .Take(maxMatches)
            .ToList();

         // Example: offset 20 and maxMatches 20 with 45 matches gives 40 < 45, so hasMore is true
         // and the next offset is 40. With 40 matches it is false.
         bool hasMore = (matchOffset + maxMatches) < totalMatches;

         // Build match result objects with snippets
         var matches = paginatedMatchPositions
            .Select(matchIndex => new
            {
               characterOffset = matchIndex,
               snippet = AttachmentTextHelper.ExtractSnippet(fullText, matchIndex, query.Length)
            })
            .ToList();

         // The offsets returned are indexes into the extracted text, which is the text
         // read_attachment is expected to page through.
         logger.Info(LogMessage.Create(
            $"Found {totalMatches} total matches for '{query}' in attachment '{attachment.Name}', " +
            $"returning {matches.Count} (offset={matchOffset})"));

         return ToolResult.Success(new
         {
            attachmentId = attachmentId.ToString(),
            attachmentName = attachment.Name,
            query = query,
            totalMatches = totalMatches,
            totalTextLength = fullText.Length,
            matchCount = matches.Count,
            offset = matchOffset,
            hasMore = hasMore,
            matches = matches,
            message = hasMore
               ? $"Found {totalMatches} match(es). Showing {matches.Count} starting at match #{matchOffset}. " +
                 $"Use offset={matchOffset + maxMatches} for more."
               : $"Found {totalMatches} match(es). Showing {matches.Count} starting at match #{matchOffset}."
         });
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"Exception searching within attachment: {ex.Message}"));
         return ToolResult.Error($"Exception: {ex.Message}");
      }
   }
}
