using Keza;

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
}
