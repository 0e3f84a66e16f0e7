using System.Linq;
using System.Web;
using Markdig;

namespace Venus.Utilities;

public static class MarkdownUtils
{
    /// <summary>
    /// Built on first Markdig call and reused afterwards.
    /// </summary>
    private static MarkdownPipeline? _markdigPipeline;

    public static string ToHtml(string markdown, MarkdownMode markdownMode = MarkdownMode.Markdig)
    {
        // Null or empty input returns an empty string in every mode.
        if (string.IsNullOrEmpty(markdown))
            return string.Empty;

        switch (markdownMode)
        {
            case MarkdownMode.Markdig:
                return ToHtmlUsingMarkdig(markdown);
            
            case MarkdownMode.Basic:
                return ToHtmlAsText(markdown);
            
            case MarkdownMode.Embedded:
            // Enum values with no case of their own fall through to the embedded converter.
            default:
                return ToHtmlUsingEmbeddedConverter(markdown);
        }
    }

    private static string ToHtmlAsText(string markdown)
    {
        // A "\r" from CRLF input stays at the end of each line. Blank lines yield "<p></p>".
        // Example: "a\n<b>" gives "<p>a</p><p>&lt;b&gt;</p>".
        var inputTextLines = markdown.Split('\n');
        return string.Join("", inputTextLines.Select(line => $"<p>{HttpUtility.HtmlEncode(line)}</p>"));
    }

    private static string ToHtmlUsingMarkdig(string markdown)
    {
        _markdigPipeline ??= new MarkdownPipelineBuilder()
            .UseSoftlineBreakAsHardlineBreak()  // <-- This makes single "\n" into <br/>
            .UsePipeTables()
            .UseTaskLists()      // Support for task lists (- [ ] and - [x])
            .UseAutoLinks()      // automatically convert bare URLs
            .Build();
        
        return Markdig.Markdown.ToHtml(markdown, _markdigPipeline);
    }
    
    private static string ToHtmlUsingEmbeddedConverter(string markdown)
    {
        // A new converter is created on each call.
        var converter = new MarkdownConverter();
        return converter.ToHtmlBody(markdown);
    }
}
