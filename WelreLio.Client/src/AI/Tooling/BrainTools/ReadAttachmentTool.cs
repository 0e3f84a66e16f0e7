/*
 * Serves one paginated slice of an attachment's extracted text to the AI caller. ExecuteAsync
 * parses and range-checks attachmentId, offset and limit, then loads the attachment. It rejects
 * types that AttachmentTextHelper refuses and, when filtering is on, blocks attachments owned by a
 * private thought. Only then does it extract the full text and cut out the requested window. Every
 * outcome comes back as a ToolResult, because the outer catch turns any exception into an error
 * result. The service provider set through SetServiceProvider is passed on only to text
 * extraction.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools
{
    /// <summary>
    /// Reads the text content of an attachment.
    /// This is the tool the AI should use when it needs to read the contents of
    /// a PDF, Word document, Excel file, or other binary attachment.
    /// Supports offset/limit for paginating through large files, and reports
    /// the total length so the AI knows how much content there is.
    /// </summary>
    public class ReadAttachmentTool : IBrainTool, IServiceAwareBrainTool
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsReadAttachmentTool");
        /// <summary>
        /// Stays null until SetServiceProvider is called; ExecuteAsync passes it on unchanged to
        /// AttachmentTextHelper.GetTextContentAsync.
        /// </summary>
        private IServiceProvider _serviceProvider;

        public void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// Number of characters returned when the caller gives no limit; it also appears in the
        /// schema text, so changing it changes what the AI is told.
        /// </summary>
        private const int DEFAULT_LIMIT = 12000;
        /// <summary>
        /// Upper bound for an explicit limit; a request of 50001 is rejected rather than clamped.
        /// </summary>
        private const int MAX_LIMIT = 50000;

        public string Name => "read_attachment";
        public string DisplayName => "Read Attachment";
        public string Description => @"Read the text content of a file attachment (PDF, Word, Excel, text files, etc.). Returns a chunk of extracted text. For large files, use offset and limit to paginate through the content. Use list_attachments or search_attachment_content to get attachment IDs first. Does NOT work for URLs — use web_search for those.";
        public string DisplayDescription => "Read the text content of a file attachment.";
        public bool RequiresConfirmation => false;
        public string InProgressLabel => "Reading attachment...";
        public string CompletedLabel => "Read attachment";
        public string InProgressLabelPlural => "Reading attachments...";
        public string CompletedLabelPlural => "Read attachments";
        public string FailedLabel => "Failed to read attachment";
        public string FailedLabelPlural => "Failed to read attachments";
        public string BlockedLabel => "Access denied: Read attachment";
        public string BlockedLabelPlural => "Access denied: Read attachments";
        public string FaIcon => "fa-file-lines";
        public ToolCategory Category => ToolCategory.Read;

        /// <summary>
        /// Rebuilt on every read of the property, because the body serializes an anonymous object
        /// and re-parses it. Only attachmentId is required; offset and limit fall back to their
        /// defaults in ExecuteAsync.
        /// </summary>
        public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new
            {
                attachmentId = new
                {
                    type = "string",
                    description = "The GUID of the attachment to read (from list_attachments or search_attachment_content results)"
                },
                offset = new
                {
                    type = "integer",
                    description = $"Character offset to start reading from (default: 0)"
                },
                limit = new
                {
                    type = "integer",
                    description = $"Maximum number of characters to return (default: {DEFAULT_LIMIT}, max: {MAX_LIMIT})"
                }
            },
            required = new[] { "attachmentId" }
        }));

        public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
        {
            try
            {
                // Parse attachment ID
                if (!parameters.TryGetProperty("attachmentId", out JsonElement attachmentIdElement))
                    return ToolResult.Error("Missing required parameter: attachmentId");

                // GetString returns null for a JSON null, which Guid.TryParse then rejects. A
                // number or object here makes GetString throw, and the outer catch reports it as
                // an exception message.
                string attachmentIdStr = attachmentIdElement.GetString()!;
                if (!Guid.TryParse(attachmentIdStr, out Guid attachmentId))
                    return ToolResult.Error($"Invalid attachment ID: {attachmentIdStr}");

                // Parse offset and limit
                int offset = 0;
                if (parameters.TryGetProperty("offset", out JsonElement offsetElement))
                {
                    // GetInt32 throws for non-integers such as 1.5 or "10", so those end up in the
                    // catch block rather than in a parameter error.
                    offset = offsetElement.GetInt32();
                    // Only the lower bound is checked here. An offset past the end is not an
                    // error; it produces an empty success response once the text length is known.
                    if (offset < 0) return ToolResult.Error("offset must be >= 0");
                }

                int limit = DEFAULT_LIMIT;
                if (parameters.TryGetProperty("limit", out JsonElement limitElement))
                {
                    limit = limitElement.GetInt32();
                    // Both 0 and values above MAX_LIMIT fail, so limit is within 1..50000 past
                    // this point, which keeps readLength positive below.
                    if (limit < 1 || limit > MAX_LIMIT)
                        return ToolResult.Error($"limit must be between 1 and {MAX_LIMIT}");
                }

                logger.Info(LogMessage.Create($"Reading attachment: {attachmentId}, offset={offset}, limit={limit}"));

                // Get the attachment
                Attachment attachment = await context.GetAttachmentAsync(attachmentId);
                if (attachment == null)
                    return ToolResult.Error($"Attachment not found with ID: {attachmentId}");

                // Validate attachment type
                string typeError = AttachmentTextHelper.ValidateAttachmentType(attachment);
                // A non-null string means the attachment type cannot be read, and that string is
                // returned to the caller as given.
                if (typeError != null)
                    return ToolResult.Error(typeError);

                // Check if attachment belongs to a private thought
                bool shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;
                // The check runs before extraction, so the text of a blocked attachment is never
                // extracted; attachments owned by links or other source types skip it.
                if (shouldFilter && attachment.SourceType == Attachment.EntityType.Thought)
                {
                    var thought = await context.GetThoughtAsync(attachment.SourceId);
                    // If the owning thought cannot be loaded, access is blocked as well, as for a
                    // loaded thought that is private and blocked.
                    if (!thought.IsSuccess() || thought.Thought == null || context.IsPrivateAndBlockedForAi(thought.Thought, shouldFilter))
                    {
                        logger.Info(LogMessage.Create($"Blocked access to attachment for private thought: {attachment.SourceId}"));
                        return ToolResult.Error("Cannot read attachment for private thought");
                    }
                }

                // Get file extension and source name
                string fileExtension = AttachmentTextHelper.GetFileExtension(attachment);
                // For thought-owned attachments this looks up the owning thought a second time; a
                // failed lookup yields "Unknown" and never aborts the read.
                string sourceName = await GetSourceNameAsync(context, attachment);

                // Extract text
                string textContent = await AttachmentTextHelper.GetTextContentAsync(context, attachment, fileExtension, _serviceProvider);

                // Empty extraction is reported as success with totalLength 0 and offset 0,
                // whatever offset was requested, so the caller sees there is nothing to page
                // through.
                if (string.IsNullOrEmpty(textContent))
                {
                    return ToolResult.Success(new
                    {
                        attachmentId = attachmentId.ToString(),
                        name = attachment.Name,
                        sourceId = attachment.SourceId.ToString(),
                        sourceName = sourceName,
                        fileExtension = fileExtension,
                        totalLength = 0,
                        offset = 0,
                        limit = limit,
                        hasMore = false,
                        content = "",
                        message = "No text content could be extracted from this attachment. It may be a scanned document without OCR, or the file format may not contain readable text."
                    });
                }

                int totalLength = textContent.Length;

                // Validate offset
                if (offset >= totalLength)
                {
                    // Reached when the offset is equal to or past the length, e.g. offset 30000 on
                    // text of length 30000; the requested offset is echoed back with hasMore
                    // false.
                    return ToolResult.Success(new
                    {
                        attachmentId = attachmentId.ToString(),
                        name = attachment.Name,
                        sourceId = attachment.SourceId.ToString(),
                        sourceName = sourceName,
                        fileExtension = fileExtension,
                        totalLength = totalLength,
                        offset = offset,
                        limit = limit,
                        hasMore = false,
                        content = "",
                        message = $"Offset {offset} is beyond the end of the content (total length: {totalLength})"
                    });
                }

                // Extract the chunk
                int readLength = Math.Min(limit, totalLength - offset);
                // Here offset < totalLength and readLength >= 1, so Substring stays in range.
                // Example: totalLength 30000, offset 0 and limit 12000 give readLength 12000 and
                // hasMore true; offset 24000 gives readLength min(12000, 6000) = 6000 and hasMore
                // false.
                string chunk = textContent.Substring(offset, readLength);
                bool hasMore = offset + readLength < totalLength;

                logger.Info(LogMessage.Create($"Read attachment '{attachment.Name}': {readLength} chars at offset {offset}, totalLength={totalLength}, hasMore={hasMore}"));

                // The paging message names the next offset as offset + readLength, so the caller
                // can page by feeding it back, e.g. offset=12000 after the first 12000 characters.
                return ToolResult.Success(new
                {
                    attachmentId = attachmentId.ToString(),
                    name = attachment.Name,
                    sourceId = attachment.SourceId.ToString(),
                    sourceName = sourceName,
                    fileExtension = fileExtension,
                    totalLength = totalLength,
                    offset = offset,
                    limit = limit,
                    hasMore = hasMore,
                    content = chunk,
                    message = hasMore
                        ? $"Showing characters {offset}-{offset + readLength} of {totalLength}. Use offset={offset + readLength} to read more."
                        : $"Showing all {totalLength} characters."
                });
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception reading attachment: {ex.Message}"));
                // Any failure, including JSON type mismatches in the parameters, becomes an error
                // result carrying the exception message.
                return ToolResult.Error($"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks a display name for the attachment's owner. A thought-owned attachment gets the
        /// thought's name and a link-owned one gets "Link". Other source types, a failed lookup or
        /// any exception (swallowed by the empty catch) give "Unknown".
        /// </summary>
        private static async Task<string> GetSourceNameAsync(BrainContext context, Attachment attachment)
        {
            try
            {
                if (attachment.SourceType == Attachment.EntityType.Thought)
                {
                    var thought = await context.GetThoughtAsync(attachment.SourceId);
                    if (thought.IsSuccess() && thought.Thought != null)
                        return thought.Thought.Name;
                }
                else if (attachment.SourceType == Attachment.EntityType.Link)
                {
                    return "Link";
                }
            }
            catch { }
            return "Unknown";
        }
    }
}
