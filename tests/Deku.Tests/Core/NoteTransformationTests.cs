using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Core;

public class NoteTransformationTests
{
    /// <summary>A note whose brain link was cut off before its closing parenthesis, as a brain copy renews its ids.</summary>
    [Fact]
    public void NoteWithAnUnclosedBrainLink_KeepsItsText()
    {
        var oldBrainId = Guid.NewGuid();
        var newBrainId = Guid.NewGuid();
        var notes = "Prune in late winter, see [Apple trees](brain://Zq9";

        var renewed = NoteTransformationLogic.AssignRelativeBrainLinksNewGuid(notes, new GuidTransformer(oldBrainId, newBrainId), oldBrainId, newBrainId, NoteType.MarkdownText);

        Assert.Equal(notes, renewed);
    }

    /// <summary>A note stylesheet written by hand, with a named colour, rgb() and a size in em.</summary>
    [Fact]
    public void NoteStylesheetInAnotherNotation_KeepsTheDefaultsAndIsFlagged()
    {
        var css = Css.Decode("body {\n    background-color: lavender;\n    color: rgb(10, 20, 30);\n    font-family: \"Serif\";\n    font-size: 1.5em;\n }");

        Assert.True(css.ContainsUnexpectedCss);
        Assert.Equal(Css.DEFAULT_BACKGROUND_COLOR, css.BackgroundColor);
        Assert.Equal(Css.DEFAULT_FOREGROUND_COLOR, css.ForegroundColor);
        Assert.Equal(Css.DEFAULT_FONT_SIZE, css.FontSize);
        Assert.Equal("Serif", css.FontName);
    }
}
