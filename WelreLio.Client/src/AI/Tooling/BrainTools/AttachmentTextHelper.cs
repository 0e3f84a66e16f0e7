using WelreLio.Core.AI;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Shared helpers for AI tools that need to retrieve the text content of an attachment
/// (e.g. read_attachment, grep_attachment). Pulls from:
///   - the plain text / markdown short-circuit,
///   - the cached "Hidden Attachments" text-extraction companion,
///   - or a live call into the <see cref="ITextExtractor"/> service.
/// </summary>
internal static class AttachmentTextHelper
{
    /// <summary>
    /// The logger name is a fixed string and is not derived from the type.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.AI.Tooling.BrainToolsAttachmentTextHelper");

    /// <summary>Extensions that can be read directly without text extraction.</summary>
    internal static readonly HashSet<string> DirectReadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".org"
    };

    /// <summary>Extensions that require text extraction (PDF, Office, HTML).</summary>
    internal static readonly HashSet<string> ExtractableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".docx", ".pptx", ".xlsx", ".html",
        ".txt", ".log", ".md", ".org"
    };

    /// <summary>
    /// Number of characters kept on each side of a match in ExtractSnippet.
    /// </summary>
    internal const int SNIPPET_CONTEXT_CHARS = 100;

    /// <summary>
    /// Gets the text content of an attachment, using the cached extraction attachment
    /// if available, or falling back to live text extraction. Returns null when no
    /// extractable text content can be obtained (in which case callers should surface
    /// a helpful error to the AI client).
    /// </summary>
    internal static async Task<string?> GetTextContentAsync(
        BrainContext context,
        Core.Model.Attachment attachment,
        string fileExtension,
        IServiceProvider? serviceProvider)
    {
        // Plain text and markdown files — direct read
        if (DirectReadExtensions.Contains(fileExtension))
        {
            // Direct-read files skip the cache and the extractor completely. A read failure
            // returns null and does not fall through.
            return await ReadAttachmentAsTextAsync(context, attachment.Id);
        }

        // Check for cached text extraction attachment in hidden attachments
        var cachedTextAttachment = await context.GetHiddenAttachmentsTextAttachmentAsync(
            attachment.SourceId, attachment.SourceType, attachment.Id);

        if (cachedTextAttachment != null)
        {
            logger.Info(LogMessage.Create($"Using cached extracted text for attachment '{attachment.Name}'"));
            // An empty or failed read of the cached text falls through to live extraction and does
            // not return empty.
            var text = await ReadAttachmentAsTextAsync(context, cachedTextAttachment.Id);
            if (!string.IsNullOrEmpty(text))
                return text;
        }

        // Fall back to live text extraction via the text extractor
        if (!ExtractableExtensions.Contains(fileExtension))
        {
            logger.Info(LogMessage.Create($"File extension '{fileExtension}' is not supported for text extraction"));
            return null;
        }

        return await ExtractTextLiveAsync(context, attachment, serviceProvider);
    }

    /// <summary>
    /// Reads a file attachment as a string using UTF-8 encoding.
    /// </summary>
    internal static async Task<string?> ReadAttachmentAsTextAsync(BrainContext context, Guid attachmentId)
    {
        try
        {
            await using var result = await context.ReadAttachmentFileAsync(attachmentId);
            if (result.BlobExists && result.Stream != null)
            {
                // The bytes are always decoded as UTF-8, apart from any byte order mark that
                // StreamReader detects by default.
                using var reader = new StreamReader(result.Stream, System.Text.Encoding.UTF8);
                return await reader.ReadToEndAsync();
            }
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to read attachment {attachmentId} as text: {ex.Message}"));
        }

        return null;
    }

    /// <summary>
    /// Performs live text extraction of an attachment using the text extractor.
    /// Handles PDF, DOCX, XLSX, PPTX, and HTML files.
    /// </summary>
    private static async Task<string?> ExtractTextLiveAsync(
        BrainContext context,
        Core.Model.Attachment attachment,
        IServiceProvider? serviceProvider)
    {
        if (serviceProvider == null)
        {
            logger.Warn(LogMessage.Create("Cannot perform live text extraction — service provider not set"));
            return null;
        }

        var textExtractor = serviceProvider.GetService(typeof(ITextExtractor)) as ITextExtractor;
        if (textExtractor == null)
        {
            logger.Warn(LogMessage.Create("ITextExtractor not available in DI — text extraction unavailable. Try re-indexing welrelio."));
            return null;
        }

        // The extractor decides by Location, not by the extension passed in, so the two checks can
        // disagree.
        if (!textExtractor.CanExtractText(attachment.Location))
        {
            logger.Info(LogMessage.Create($"TextExtractor reports '{attachment.Location}' is not extractable"));
            return null;
        }

        try
        {
            await using var result = await context.ReadAttachmentFileAsync(attachment.Id);
            if (!result.BlobExists || result.Stream == null)
            {
                logger.Warn(LogMessage.Create($"Attachment file not found in blob store: {attachment.Id}"));
                return null;
            }

            var extractedText = await textExtractor.ExtractTextAsync(
                attachment.Location,
                result.Stream);

            return extractedText;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Live text extraction failed for attachment '{attachment.Name}': {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Validates the attachment type and returns a helpful error message if it cannot be read.
    /// Returns null if the type is readable.
    /// </summary>
    internal static string? ValidateAttachmentType(Core.Model.Attachment attachment)
    {
        // A non-null result is an explanation written for the AI client. Null only means the type
        // is not ruled out, and the extension is checked separately in CanReadContent.
        switch (attachment.Type)
        {
            case Core.Model.AttachmentType.ExternalUrl:
                return "This is a URL attachment, not a file. Use web_search to look up its content, or use the URL directly.";

            case Core.Model.AttachmentType.Icon:
            case Core.Model.AttachmentType.MarkdownImage:
            case Core.Model.AttachmentType.DynamicWallpaperImage:
                return $"This is an image attachment ({attachment.Type}). Text extraction is not supported for images.";

            case Core.Model.AttachmentType.InternalDirectory:
            case Core.Model.AttachmentType.ExternalDirectory:
            case Core.Model.AttachmentType.SubDirectory:
                return "This is a directory attachment. Use list_attachments on the thought to see the files within it.";

            case Core.Model.AttachmentType.HiddenAttachmentsText:
                return "This is an internal system attachment and cannot be read directly.";

            case Core.Model.AttachmentType.VulcanSavedReport:
            case Core.Model.AttachmentType.SavedReport:
                return "This is a saved report attachment. Text extraction is not supported for reports.";

            default:
                return null; // Type is potentially readable
        }
    }

    /// <summary>
    /// Returns true if the given attachment type + extension combination can produce readable text content.
    /// </summary>
    internal static bool CanReadContent(Core.Model.Attachment attachment, string fileExtension)
    {
        var typeError = ValidateAttachmentType(attachment);
        if (typeError != null)
            return false;

        // File-based types that could have content
        var isFileType = attachment.Type == Core.Model.AttachmentType.InternalFile
            || attachment.Type == Core.Model.AttachmentType.ExternalUrl
            || attachment.Type == Core.Model.AttachmentType.SubFile;

        if (isFileType && !string.IsNullOrEmpty(fileExtension) && ExtractableExtensions.Contains(fileExtension))
            return true;

        return false;
    }

    /// <summary>
    /// Extracts the file extension from an attachment location (file path).
    /// Returns empty string if no extension found.
    /// </summary>
    internal static string GetFileExtension(Core.Model.Attachment attachment)
    {
        if (string.IsNullOrEmpty(attachment.Location))
            return "";

        // The result is lower-cased and includes the dot, for example "Report.PDF" gives ".pdf",
        // which matches the set entries.
        return Path.GetExtension(attachment.Location)?.ToLowerInvariant() ?? "";
    }

    /// <summary>
    /// Extracts a text snippet around a match position, with surrounding context.
    /// </summary>
    internal static string ExtractSnippet(string fullText, int matchIndex, int queryLength)
    {
        // The window is clamped to the text. With matchIndex 50, queryLength 5 and length 120, it
        // covers characters 0 to 120. A negative or out-of-range matchIndex can still make
        // Substring throw.
        var snippetStart = Math.Max(0, matchIndex - SNIPPET_CONTEXT_CHARS);
        var snippetEnd = Math.Min(fullText.Length, matchIndex + queryLength + SNIPPET_CONTEXT_CHARS);
        return fullText.Substring(snippetStart, snippetEnd - snippetStart);
    }
}
