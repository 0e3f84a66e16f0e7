using Ixlerio.Model;
using Keza;
using Xunit;

namespace Deku.Tests.Keza;

public class KezaUtilitiesTests
{
    [Fact]
    public void ConvertMarkdownToText_StripsFormattingLinksAndHeadings()
    {
        Assert.Equal("bold and link\nHead", KezaUtilities.ConvertMarkdownToText("**bold** and [link](http://x.com)\n# Head"));
        Assert.Equal("see Thought now", KezaUtilities.ConvertMarkdownToText("see [[Thought]] now", ignoreBrainLinks: true));
    }

    [Fact]
    public void ConvertMarkdownToText_SplitsTableCellsOntoLines()
    {
        Assert.Equal("a\nb\n\nc\nd\n", KezaUtilities.ConvertMarkdownToText("|a|b|\n|c|d|", splitTableCellsUsingNewlines: true));
    }

    [Fact]
    public void TrimMarkdown_CutsAtTheTextPositionAndClosesTheFormatting()
    {
        Assert.Equal("**bold**", KezaUtilities.TrimMarkdown("**bold text** more words", 6));
        Assert.Equal("short", KezaUtilities.TrimMarkdown("short", 50));
    }

    [Fact]
    public void RemoveBoldTags_KeepsEscapedStars()
    {
        Assert.Equal("a \\*", KezaUtilities.RemoveBoldTags("**a** \\*"));
    }

    [Fact]
    public void GetInlineWordDiff_TagsTheChangedWords()
    {
        Assert.Equal("the <del>cat</del><ins>dog</ins> sat",
            DiffHelper.GetInlineWordDiff("the cat sat", "the dog sat", "<ins>", "</ins>", "<del>", "</del>"));
    }

    [Fact]
    public void GetInlineWordDiff_ClosesARunOnTheLastWord()
    {
        Assert.Equal("the <del>cat</del><ins>dog</ins>",
            DiffHelper.GetInlineWordDiff("the cat", "the dog", "<ins>", "</ins>", "<del>", "</del>"));
    }
}
