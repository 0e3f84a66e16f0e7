/*
 * Implements an AI tool that writes markdown notes onto a thought or link, picking one of three
 * modes from the JSON parameters: a non-empty oldContent means find-and-replace and takes
 * precedence over append, append=true adds to the end, and anything else overwrites. ExecuteAsync
 * looks up the GUID first as a thought and then as a link, builds the final text, and saves it as
 * NoteType.MarkdownText. Because RequiresConfirmation is true, GetConfirmationDetailsHtmlAsync
 * renders a preview of the same parameters before the change. GetSummaryHtml later renders the
 * anonymous result objects ExecuteAsync returns, keyed on their lowercase operation strings.
 */
using System.Text.Json;
using WelreLio.Core.AI.Models;
using WelreLio.Core.Model;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Tool for writing/updating notes on thoughts and links with support for find-and-replace.
/// LLMs are highly encouraged to use markdown formatting in note content.
/// </summary>
public class WriteNotesTool : IBrainTool
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(WriteNotesTool));

    /// <summary>Tool name used in API calls</summary>
    public string Name => "write_notes";

    /// <summary>User-facing display name</summary>
    public string DisplayName => "Write Notes";

    /// <inheritdoc />
    public string Description => """

        Write or update notes for a thought or link.

        Supports three modes:
        1. Replace: Overwrites entire note with new content (default)
        2. Append: Adds content to end of existing notes (set append=true)
        3. Find-and-replace: Replace specific text within notes (provide oldContent)

        For find-and-replace: Provide oldContent (text to find) and content (replacement text). The oldContent must match exactly and be unique in the notes.

        You are highly encouraged to use extensive markdown formatting in your notes - headings, bullet lists, checkboxes, bold/italic text, links, code blocks, inline code, etc.
        ---------------------------------------------------
        Rules for WelreLio's custom markdown formatting:
        - Bullet lists: Use * at column 0 (NOT - which creates checkboxes). IMPORTANT: You MUST use tab characters for indented sub-items, NOT spaces.
        - Unchecked checkbox: Use - at line start
        - Checked checkbox: Use + at line start
        - Strikethrough: Use -{text}- (NOT ~~text~~)
        - Underline: Use _{text}_
        - Superscript: ^text^, Subscript: ~text~
        - Alignment: :-- (left), :-: (center), --: (right) at line start
        Standard markdown works for: **bold**, *italic*, `code`, links, headers, blockquotes, code blocks, etc.
        """;

    /// <inheritdoc />
    public string DisplayDescription => "Write or updates notes for a thought or link.";

    /// <inheritdoc />
    public bool RequiresConfirmation => true; // Always requires user confirmation - modifies user data

    /// <inheritdoc />
    public string InProgressLabel => "Writing notes...";

    /// <inheritdoc />
    public string CompletedLabel => "Wrote notes";

    /// <inheritdoc />
    public string InProgressLabelPlural => "Writing notes...";

    /// <inheritdoc />
    public string CompletedLabelPlural => "Wrote notes";

    /// <inheritdoc />
    public string FailedLabel => "Failed to write notes";

    /// <inheritdoc />
    public string FailedLabelPlural => "Failed to write notes";

    /// <inheritdoc />
    public string BlockedLabel => "Access denied: Write notes";

    /// <inheritdoc />
    public string BlockedLabelPlural => "Access denied: Write notes";

    /// <inheritdoc />
    public string CompletedLabelWithCountFormat => "Wrote {0} notes";

    /// <inheritdoc />
    public string InProgressLabelWithCountFormat => "Writing {0} notes...";

    /// <inheritdoc />
    public string FaIcon => "fa-pen";

    /// <inheritdoc />
    public bool SupportsSummaries => true;

    /// <inheritdoc />
    public string GetSummaryHtml(List<object> resultDataList)
    {
        // A null or empty list returns a single placeholder div, so callers always get some HTML
        // back.
        if (resultDataList == null || !resultDataList.Any())
            return "<div class='text-vapp-text-dim'>No details available</div>";

        var html = new System.Text.StringBuilder();
        html.Append("<div class='flex flex-col gap-1'>");

        foreach (var item in resultDataList)
        {
            // Results are expected to come back as JsonElement objects carrying the property names
            // ExecuteAsync returns; any other item type or value kind is skipped silently and
            // produces no row.
            if (item is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                var entityName = element.TryGetProperty("entityName", out var nameEl) ? nameEl.GetString() : "Unknown";
                var operation = element.TryGetProperty("operation", out var opEl) ? opEl.GetString() : "wrote";
                // GetInt32 is used, so contentLength has to be a JSON number that fits in an int.
                // A missing property falls back to 0.
                var contentLength = element.TryGetProperty("contentLength", out var lengthEl) ? lengthEl.GetInt32() : 0;

                html.Append("<div class='flex items-center gap-2'>");
                html.Append("<i class='fa-solid fa-fw fa-pen text-[0.65rem] text-vapp-accent-primary'></i>");
                // The entity name is HTML-encoded because it can be a user-chosen thought name
                // placed inside markup.
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(entityName)}</span>");

                // These keys are the lowercased forms of the operation strings in ExecuteAsync
                // ("Appended to" becomes "appended to"). "wrote" and any unknown value fall
                // through to the default Wrote badge.
                var (colorClass, badgeText) = operation switch
                {
                    "appended to" => ("bg-vapp-surface-selected text-vapp-accent-primary", "Appended"),
                    "replaced text in" => ("bg-vapp-surface-3 text-vapp-accent-secondary", "Replaced"),
                    _ => ("bg-vapp-surface-3 text-vapp-accent-success", "Wrote")
                };

                html.Append($"<span class='text-[0.6rem] px-1.5 py-0.5 rounded {colorClass}'>{badgeText}</span>");
                // N0 formats with the current culture's group separator and no decimals, so 1234
                // shows as "1,234" under an English culture.
                html.Append($"<span class='text-vapp-text-dim text-[0.65rem]'>{contentLength:N0} characters</span>");
                html.Append("</div>");
            }
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <inheritdoc />
    public async Task<string> GetConfirmationDetailsHtmlAsync(JsonElement parameters, BrainContext context)
    {
        var html = new System.Text.StringBuilder();
        html.Append("<div class='space-y-1 text-xs'>");

        // The thought name is shown only when thoughtId parses as a GUID. An unparseable id adds
        // no Thought row, and the failure is left to ExecuteAsync to report.
        if (parameters.TryGetProperty("thoughtId", out var thoughtIdEl))
        {
            var thoughtId = thoughtIdEl.GetString();
            if (!string.IsNullOrEmpty(thoughtId) && Guid.TryParse(thoughtId, out var guid))
            {
                var response = await context.GetThoughtAsync(guid, false);
                // If the lookup gives no thought, the label falls back to the first up to 8
                // characters of the id, e.g. "Unknown (3f2a9c1d...)".
                var name = response?.Thought?.Name ?? $"Unknown ({thoughtId.Substring(0, Math.Min(8, thoughtId.Length))}...)";
                html.Append($"<div><span class='text-vapp-text-dim'>Thought:</span> ");
                html.Append($"<span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(name)}</span></div>");
            }
        }

        string? oldContent = null;
        if (parameters.TryGetProperty("oldContent", out var oldContentEl))
        {
            oldContent = oldContentEl.GetString();
        }

        string mode;
        // This decides the mode the same way ExecuteAsync does: any non-empty oldContent wins and
        // append is never read.
        if (!string.IsNullOrEmpty(oldContent))
        {
            mode = "Find and replace text";
        }
        else
        {
            var isAppend = false;
            if (parameters.TryGetProperty("append", out var appendEl))
            {
                isAppend = appendEl.GetBoolean();
            }
            mode = isAppend ? "Append to notes" : "Replace notes";
        }
        html.Append($"<div><span class='text-vapp-text-dim'>Mode:</span> <span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(mode)}</span></div>");

        // Show 'Find' content (the text being replaced) when in find-and-replace mode
        if (!string.IsNullOrEmpty(oldContent))
        {
            // Previews are cut to 80 characters plus "...", so a 100-character string shows its
            // first 80 characters followed by the ellipsis.
            var truncatedOldContent = oldContent.Length > 80
                ? oldContent.Substring(0, 80) + "..."
                : oldContent;
            // "\r\n" is replaced before the single characters so a Windows line break becomes one
            // space rather than two, which keeps the preview on one line.
            truncatedOldContent = truncatedOldContent.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            html.Append($"<div><span class='text-vapp-text-dim'>Find:</span> <span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(truncatedOldContent)}</span></div>");
        }

        if (parameters.TryGetProperty("content", out var contentEl))
        {
            var content = contentEl.GetString() ?? "";
            var truncatedContent = content.Length > 80
                ? content.Substring(0, 80) + "..."
                : content;
            truncatedContent = truncatedContent.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // The same content value is labelled as replacement text in find-and-replace mode and
            // as a preview of the whole note otherwise.
            var label = !string.IsNullOrEmpty(oldContent) ? "Replace with:" : "Preview:";
            html.Append($"<div><span class='text-vapp-text-dim'>{label}</span> <span class='font-medium text-vapp-text-primary'>{System.Net.WebUtility.HtmlEncode(truncatedContent)}</span></div>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>Tool category for grouping in UI</summary>
    public ToolCategory Category => ToolCategory.Write;

    /// <summary>JSON schema defining input parameters</summary>
    public JsonDocument InputSchema => JsonDocument.Parse(JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            thoughtId = new { type = "string", description = "The GUID of the thought or link to write notes to" },
            content = new { type = "string", description = "The note content to write (or replacement text when using oldContent). Use WelreLio markdown: * for bullets (- creates checkboxes), -{text}- for strikethrough, _{text}_ for underline" },
            oldContent = new { type = "string", description = "Text to find and replace. When provided, finds this exact text in existing notes and replaces it with content. Must match exactly and be unique." },
            append = new { type = "boolean", description = "Append to existing notes instead of replacing (default: false). Ignored when oldContent is provided." }
        },
        required = new[] { "thoughtId", "content" }
    }));

    /// <summary>Execute the tool to write/update notes on a thought or link</summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement parameters, BrainContext context)
    {
        // Every failure, including exceptions from GetString or GetBoolean on a value of the wrong
        // JSON type, ends up as a ToolResult.Error rather than an exception.
        try
        {
            // Parse parameters
            if (!parameters.TryGetProperty("thoughtId", out var thoughtIdEl))
                return ToolResult.Error("Missing required parameter: thoughtId");

            var thoughtIdStr = thoughtIdEl.GetString();
            // Guid.TryParse also rejects a null string, so a JSON null thoughtId lands here and
            // reports an invalid ID.
            if (!Guid.TryParse(thoughtIdStr, out var thoughtId))
                return ToolResult.Error($"Invalid thought ID: {thoughtIdStr}");

            if (!parameters.TryGetProperty("content", out var contentEl))
                return ToolResult.Error("Missing required parameter: content");

            // An empty string is allowed here. In replace mode it clears the note, and in
            // find-and-replace mode it deletes the matched text.
            var content = contentEl.GetString();
            if (content == null)
                return ToolResult.Error("Content cannot be null");

            var append = false;
            if (parameters.TryGetProperty("append", out var appendEl))
                append = appendEl.GetBoolean();

            string? oldContent = null;
            if (parameters.TryGetProperty("oldContent", out var oldContentEl))
                oldContent = oldContentEl.GetString();

            logger.Info(LogMessage.Create($"Writing notes for thought: {thoughtId}, append={append}, oldContent={!string.IsNullOrEmpty(oldContent)}, length={content.Length}"));

            // This flag is read once and passed into the private-thought check below.
            var shouldFilter = AiToolSettings.ShouldFilterPrivateThoughts;

            // First try to get thought with links
            ThoughtResponse thoughtResponse = await context.GetThoughtAsync(thoughtId, false);
            string entityName = "Unknown";
            EntityType entityType = EntityType.Thought;

            // Thought lookup comes first. Only when it fails or returns no thought is the same
            // GUID retried as a link.
            if (thoughtResponse.IsSuccess() && thoughtResponse.Thought != null)
            {
                // Check if thought is private and blocked
                if (context.IsPrivateAndBlockedForAi(thoughtResponse.Thought, shouldFilter))
                {
                    logger.Info(LogMessage.Create($"Blocked writing notes to private thought: {thoughtId}"));
                    // Returning here stops the write before any note is read or saved.
                    return ToolResult.Error("Cannot write notes to private thought");
                }
                entityName = thoughtResponse.Thought.Name;
                entityType = EntityType.Thought;
            }
            else
            {
                // Try as a link
                LinkResponse linkResponse = await context.GetLinkAsync(thoughtId, true);
                if (linkResponse.IsSuccess() && linkResponse.Link != null)
                {
                    // Links get the fixed name "Link" and the Link entity type, so SaveNotesAsync
                    // targets the link's notes instead of a thought's.
                    entityName = "Link";
                    entityType = EntityType.Link;
                }
                else
                {
                    return ToolResult.Error($"Thought or link not found with ID: {thoughtId}");
                }
            }

            // Determine final content
            string finalContent;
            string operation;

            if (!string.IsNullOrEmpty(oldContent))
            {
                // Find-and-replace mode: get current notes and replace
                var existingNotes = await context.GetNoteInMarkdownFormatAsync(thoughtId);
                // Find-and-replace needs existing text. An empty or null note is an error, not a
                // silent write of the content.
                if (string.IsNullOrEmpty(existingNotes))
                {
                    return ToolResult.Error("No existing notes to edit");
                }

                // Normalize both strings for comparison
                var normalizedOld = NormalizeForComparison(oldContent);
                // Both sides go through the same filter, so stray control characters in the stored
                // note or in oldContent do not stop an exact ordinal match.
                var normalizedExisting = NormalizeForComparison(existingNotes);

                // Check for exact match
                var index = normalizedExisting.IndexOf(normalizedOld, StringComparison.Ordinal);
                // The match is ordinal and case-sensitive, with no trimming and no whitespace
                // folding.
                if (index == -1)
                {
                    return ToolResult.Error("Could not find the specified text to replace in the notes");
                }

                // Check for multiple occurrences
                if (normalizedExisting.IndexOf(normalizedOld, index + 1, StringComparison.Ordinal) != -1)
                {
                    // The second search starts one character after the first hit, so overlapping
                    // repeats count as duplicates. For example, "aa" in "aaa" is found at 0 and
                    // again at 1, which gives this error.
                    return ToolResult.Error("The specified text appears multiple times in the notes. Please provide more context to make the match unique.");
                }

                // Perform replacement using normalized strings
                finalContent = normalizedExisting.Replace(normalizedOld, content);
                // The result is built from the normalized notes, so control characters other than
                // tab, CR and LF anywhere in the stored note are not carried into the saved text.
                // Replace cannot hit a second place because uniqueness was checked above.
                operation = "Replaced text in";
            }
            else if (append)
            {
                // Append mode: get existing notes and append
                var existingNotes = await context.GetNoteInMarkdownFormatAsync(thoughtId);
                // Whitespace-only notes count as empty here, unlike the IsNullOrEmpty check in
                // find-and-replace, so they are dropped instead of getting a blank-line separator.
                if (!string.IsNullOrWhiteSpace(existingNotes))
                {
                    // A blank line separates old and new text, e.g. existing "A" and content "B"
                    // give "A\n\nB".
                    finalContent = existingNotes + "\n\n" + content;
                }
                else
                {
                    finalContent = content;
                }
                operation = "Appended to";
            }
            else
            {
                // Replace mode: just use the provided content
                finalContent = content;
                operation = "Wrote";
            }

            // Save notes - use markdown format for WelreLio markdown rendering
            await context.SaveNotesAsync(thoughtId, entityType, finalContent, false, NoteType.MarkdownText);

            // The logged and returned length is that of the full saved note, not of the content
            // parameter alone.
            logger.Info(LogMessage.Create($"{operation} notes for '{entityName}' ({finalContent.Length} characters)"));

            // Operation is lowercased so its value matches the switch keys in GetSummaryHtml.
            return ToolResult.Success(new
            {
                thoughtId = thoughtId.ToString(),
                entityName = entityName,
                entityType = entityType.ToString(),
                operation = operation.ToLowerInvariant(),
                contentLength = finalContent.Length,
                message = $"{operation} notes for '{entityName}' ({finalContent.Length} characters)"
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Exception writing notes: {ex.Message}"));
            return ToolResult.Error($"Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Normalizes text for comparison by removing control characters,
    /// keeping line breaks and tabs.
    /// </summary>
    private static string NormalizeForComparison(string text)
    {
        // Null or empty input is returned unchanged, which is why callers can pass already-checked
        // strings without guarding.
        if (string.IsNullOrEmpty(text))
            return text;

        var result = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Keep printable characters, newlines and tabs
            if (c >= ' ' || c == '\n' || c == '\r' || c == '\t')
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }
}
