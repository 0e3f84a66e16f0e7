using System.Text;
using System.Text.RegularExpressions;
using Venus.Utilities;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Localization ids of the release notes dialog ("Section.Key" as in Localization_en-US.txt).
/// </summary>
internal static class Loc
{
    internal static class ReleaseNotesDialog
    {
        internal const string Title = "ReleaseNotesDialog.Title";
        internal const string SaveAsPdfHint = "ReleaseNotesDialog.SaveAsPdfHint";
        internal const string SaveAsPdfInProgress = "ReleaseNotesDialog.SaveAsPdfInProgress";
    }
}

/// <summary>
/// Renders the release notes markdown. In <see cref="MarkdownMode.Html"/> every top-level
/// heading ("# ", one per version) starts a styled version block (rn-* classes, styled
/// by <see cref="GetCss"/>) whose body sits in a card; <see cref="MarkdownMode.Forum"/> gives the
/// plain converted HTML. Platform names given to colour ("Android", "Mobile", ...) are marked
/// where they lead a line as "Name:".
/// </summary>
public class StyledReleaseNotesRenderer
{
    private static readonly Regex VersionHeading = new(@"^# +(.+?)\s*$", RegexOptions.Multiline);
    private static readonly Regex FontAwesomeIcon = new(@"<i class=""[^""]*?\bfa-(?!solid\b|regular\b|fw\b|spin\b)([a-z0-9-]+)[^""]*""></i>");

    private static readonly Dictionary<string, string> IconSvgPaths = new()
    {
        ["tag"] = "M1 1h6l8 8-6 6-8-8z",
    };

    public string Render(string markdown, MarkdownMode mode, bool addPermalink, List<string>? platformPrefixesToColor = null)
    {
        if (platformPrefixesToColor is { Count: > 0 })
        {
            var names = string.Join("|", platformPrefixesToColor.Select(Regex.Escape));
            markdown = Regex.Replace(markdown, $@"^(\s*(?:[*-] |#+ )?)({names}):", "$1<span class=\"rn-platform\">$2:</span>", RegexOptions.Multiline);
        }

        if (mode == MarkdownMode.Forum)
            return MarkdownUtils.ToHtml(markdown, MarkdownMode.Markdig);

        var html = new StringBuilder();
        var headings = VersionHeading.Matches(markdown);
        // Text before the first version heading is rendered as it is.
        var introEnd = headings.Count > 0 ? headings[0].Index : markdown.Length;
        if (introEnd > 0)
            html.Append(MarkdownUtils.ToHtml(markdown[..introEnd], MarkdownMode.Markdig));

        for (var i = 0; i < headings.Count; i++)
        {
            var version = headings[i].Groups[1].Value;
            var bodyStart = headings[i].Index + headings[i].Length;
            var bodyEnd = i + 1 < headings.Count ? headings[i + 1].Index : markdown.Length;
            var anchor = "v-" + Regex.Replace(version.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

            html.Append($"<div class=\"rn-version-block\" id=\"{anchor}\"><div class=\"rn-version-header\">");
            html.Append($"<h2><i class=\"fa-solid fa-tag\"></i> {System.Net.WebUtility.HtmlEncode(version)}</h2>");
            if (addPermalink)
                html.Append($"<a class=\"rn-permalink\" href=\"#{anchor}\">#</a>");
            html.Append("</div><div class=\"rn-feature-card\">");
            html.Append(MarkdownUtils.ToHtml(markdown[bodyStart..bodyEnd].Trim('\n', '\r'), MarkdownMode.Markdig));
            html.Append("</div></div>");
        }
        return html.ToString();
    }

    /// <summary>
    /// Replaces Font Awesome icon elements with inline SVGs (for renderers without the icon
    /// font); an icon without an SVG here is dropped.
    /// </summary>
    public string ReplaceFontAwesomeWithSvg(string html) => FontAwesomeIcon.Replace(html, match =>
        IconSvgPaths.TryGetValue(match.Groups[1].Value, out var path)
            ? $"<svg class=\"rn-icon\" viewBox=\"0 0 16 16\" width=\"1em\" height=\"1em\"><path d=\"{path}\" fill=\"currentColor\"/></svg>"
            : string.Empty);

    public static string GetCss(bool isDark)
    {
        var (text, muted, card, border, accent) = isDark
            ? ("#e6e8ec", "#9aa3b2", "#141922", "#252c38", "#6fb1ff")
            : ("#1a1f2b", "#5b6475", "#ffffff", "#e3e7ef", "#1f6feb");
        return $@"
.release-notes {{ color: {text}; line-height: 1.6; }}
.release-notes a {{ color: {accent}; }}
.rn-version-block {{ margin-bottom: 2rem; animation: rn-fade-in 0.4s ease-out forwards; opacity: 0; }}
.rn-version-header {{ display: flex; align-items: center; justify-content: space-between; gap: 1rem; margin-bottom: 0.75rem; }}
.rn-version-header h2 {{ font-size: 1.25rem; font-weight: 600; margin: 0; }}
.rn-version-header .fa-tag, .rn-version-header .rn-icon {{ color: {accent}; margin-right: 0.4rem; }}
.rn-permalink {{ color: {muted}; text-decoration: none; }}
.rn-feature-card, .rn-hero-feature, .rn-compact-item {{ background: {card}; border: 1px solid {border}; border-radius: 0.75rem; padding: 1rem 1.25rem; box-shadow: 0 1px 2px rgba(0,0,0,0.06); }}
.rn-feature-card ul {{ margin: 0; padding-left: 1.25rem; }}
.rn-platform {{ color: {accent}; font-weight: 600; }}
@keyframes rn-fade-in {{ from {{ opacity: 0; transform: translateY(4px); }} to {{ opacity: 1; transform: none; }} }}
";
    }
}
