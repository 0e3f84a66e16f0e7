using Keza;
using Microsoft.AspNetCore.Components;

namespace VulcanShared;

/// <summary>
/// Turns a note's markdown into HTML for display (release notes, licence text, cards). The
/// conversion is Keza's markdown-to-HTML path; images stored under
/// <c>imageDirOfHtmlFile</c> are pointed at <c>urlPrefix</c>.
/// </summary>
public class MarkdownToHtmlConverter
{
    public Task<string> ConvertMarkdownToHtml(
        string markdown,
        string? imageDirOfHtmlFile = null,
        string? urlPrefix = null,
        Dictionary<string, string>? replacers = null,
        Keza.Model.CursorState? cursorState = null)
    {
        return Task.FromResult(KezaUtilities.ConvertMarkdownToHTML(
            markdown ?? string.Empty,
            isForEditing: false,
            cursorState: cursorState,
            replacers: replacers,
            imagePrefixToRemove: imageDirOfHtmlFile,
            imagePrefixToAdd: urlPrefix));
    }

    /// <summary>The HTML of a conversion and the font families its inline styles name.</summary>
    public record HtmlWithFonts(string Html, HashSet<string> CustomFontFamilies);

    static readonly System.Text.RegularExpressions.Regex FontFamilyRx = new(@"font-family\s*:\s*([^;""'<>]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// As <see cref="ConvertMarkdownToHtml"/>, images under <paramref name="imageDirectory"/> (or,
    /// when none, under <paramref name="relativeImagePrefix"/>) pointed at
    /// <paramref name="imageRequestPrefix"/>; also gives the first font family of each inline
    /// font-family style, for the caller's font links. <paramref name="attachmentsPath"/> is not
    /// used by this conversion.
    /// </summary>
    public async Task<HtmlWithFonts> ConvertMarkdownToHtmlWithFonts(string markdown, string? imageDirectory, string? attachmentsPath,
        string? relativeImagePrefix, string? imageRequestPrefix)
    {
        var html = await ConvertMarkdownToHtml(markdown, imageDirectory ?? relativeImagePrefix, imageRequestPrefix);
        var fonts = FontFamilyRx.Matches(html).Select(m => m.Groups[1].Value.Split(',')[0].Trim().Trim('\'', '"')).Where(f => f.Length > 0).ToHashSet();
        return new HtmlWithFonts(html, fonts);
    }

    /// <summary>
    /// The theme's note styles scoped to <paramref name="selector"/>: a font stylesheet link (the
    /// theme's fonts plus <paramref name="fontFamilies"/>) and a style block. A multiplier other
    /// than 1 sets the base font size in rem.
    /// </summary>
    public static MarkupString GetQuillCssHeader(Ixlerio.View.Theme theme, string selector, IEnumerable<string>? fontFamilies,
        double fontSizeMultiplier, double? lineHeightOverride, bool noMarginParagraphs)
    {
        var css = theme.GetCSS(selector, out var fontsUrl, noMarginParagraphs, null, 5, true,
            fontSizeMultiplier == 1d ? null : fontSizeMultiplier, lineHeightOverride);
        foreach (var family in fontFamilies ?? [])
            fontsUrl += "|" + family.Replace(' ', '+') + ":" + Keza.View.KezaViewConstants.NormalLineWeight + ",b,i,bi";
        return new MarkupString($"<link rel='stylesheet' href='{fontsUrl}'>\n<style>\n{css}\n</style>");
    }
}
