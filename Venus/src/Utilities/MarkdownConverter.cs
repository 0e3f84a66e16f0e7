using Markdig;

namespace Venus.Utilities;

/// <summary>
/// The embedded Markdown converter: Markdig with its advanced extensions (tables, task lists,
/// footnotes, auto links, ...), giving the HTML for a page body.
/// </summary>
public class MarkdownConverter
{
    private static readonly MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    public string ToHtmlBody(string markdown) => Markdown.ToHtml(markdown ?? string.Empty, pipeline);
}
