/*
 * Builds one log line describing unsafe attachments, listing at most 50 of them and reporting how
 * many were left out. Each name and location is flattened onto one line and clipped to 500
 * characters.
 */
using WelreLio.Core.Model;
using System.Text;

namespace WelreLio.Core.DataExchange;

public static class UnsafeAttachmentPathLogFormatter
{
    public const int MaxLoggedAttachments = 50;

    private const int MaxFieldLength = 500;

    public static string Format(int invalidAttachmentCount, IEnumerable<Attachment>? loggedAttachments)
    {
        // A count of zero or less returns an empty string even when attachments are passed in.
        if (invalidAttachmentCount <= 0)
        {
            return "";
        }

        // For example, a count of 60 with 60 attachments lists 50 entries and ends with
        // AdditionalEntriesNotShown=10. The count is digit-grouped per the current culture.
        var attachmentsToLog = loggedAttachments?.Take(MaxLoggedAttachments).ToList() ?? [];
        var builder = new StringBuilder();
        builder.Append($"Unsafe attachments: Count={invalidAttachmentCount:#,0}");

        if (attachmentsToLog.Count > 0)
        {
            builder.Append("; Entries=");
            builder.Append(string.Join("; ", attachmentsToLog.Select(FormatAttachment)));
        }

        // This also holds when fewer attachments are supplied than counted: a count of 3 with one
        // attachment reports 2 not shown. Attachments beyond the count are still listed, up to 50.
        if (invalidAttachmentCount > attachmentsToLog.Count)
        {
            builder.Append($"; AdditionalEntriesNotShown={invalidAttachmentCount - attachmentsToLog.Count:#,0}");
        }

        return builder.ToString();
    }

    public static string Format(IReadOnlyCollection<Attachment>? invalidAttachments)
    {
        // A null collection becomes a count of 0, which returns the empty string.
        return Format(invalidAttachments?.Count ?? 0, invalidAttachments ?? Array.Empty<Attachment>());
    }

    private static string FormatAttachment(Attachment attachment)
    {
        return $"[Id={attachment.Id}, SourceId={attachment.SourceId}, Type={attachment.Type}, Name=\"{Sanitize(attachment.Name)}\", Location=\"{Sanitize(attachment.Location)}\"]";
    }

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Line breaks and tabs become spaces and double quotes become single quotes, keeping each
        // value on one line and inside its quoted field.
        var trimmed = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Replace("\"", "'");

        // A 620-character value is logged as its first 500 characters plus "...", 503 in all.
        return trimmed.Length <= MaxFieldLength ? trimmed : trimmed[..MaxFieldLength] + "...";
    }
}
