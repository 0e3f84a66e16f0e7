namespace VulcanShared.Helpers;

/// <summary>
/// Utility methods for Notes export functionality.
/// </summary>
public static class NoteExportUtilities
{
    /// <summary>
    /// Removes a leading H1 heading (<c># Title</c>) when it matches the thought's cleaned title.
    /// Standard exporters render the thought name as the page/document title, so keeping an
    /// identical H1 in the body produces a duplicate.
    /// </summary>
    /// <param name="notes">Markdown preview (may start with <c>[/toc/]</c> and optional whitespace).</param>
    /// <param name="thoughtTitle">Thought name without the <c># </c> markdown prefix.</param>
    public static string RemoveLeadingTitleHeading(string notes, string thoughtTitle)
    {
        if (string.IsNullOrWhiteSpace(notes) || string.IsNullOrWhiteSpace(thoughtTitle))
            return notes;

        // Lines split on '\n' keep any '\r'. Trim hides it from the comparisons, and the rejoin
        // preserves it.
        var lines = notes.Split('\n').ToList();
        if (lines.Count == 0) return notes;

        // Skips blank lines and any number of "[/toc/]" markers, in any case, before the candidate
        // heading.
        var i = 0;
        while (i < lines.Count)
        {
            var t = lines[i].Trim();
            if (string.IsNullOrEmpty(t))
            {
                i++;
                continue;
            }

            if (!string.Equals(t, "[/toc/]", StringComparison.OrdinalIgnoreCase))
                break;

            // Skip a leading TOC marker.
            i++;
        }

        if (i >= lines.Count) return notes;

        var line = lines[i].Trim();
        // Requires exactly "# ", so "## Title" and "#Title" stay.
        if (!line.StartsWith("# ", StringComparison.Ordinal))
            return notes;

        var body = line.Substring(2).Trim();
        var title = thoughtTitle.Trim();
        if (!body.Equals(title, StringComparison.Ordinal))
            return notes;

        lines.RemoveAt(i);
        // One blank line after the removed heading is dropped too.
        if (i < lines.Count && string.IsNullOrWhiteSpace(lines[i]))
            lines.RemoveAt(i);

        return lines.Count == 0 ? string.Empty : string.Join("\n", lines);
    }
}
