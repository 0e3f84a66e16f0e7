using Bunit;
using Venus.Controls;
using Xunit;

namespace Deku.Tests.Venus;

public class TextViewerTests
{
    // Text typed into the editor stays when line numbers are turned on and the editor is built anew.
    [Fact]
    public async Task TypedText_StaysWhenLineNumbersAreTurnedOn()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var viewer = context.Render<TextViewer>(p => p.Add(v => v.Content, "first").Add(v => v.IsEditable, true));

        viewer.Find("textarea").Input("first\nsecond");
        viewer.Render(p => p.Add(v => v.ShowLineNumbers, true));

        Assert.Equal("first\nsecond", viewer.Find("textarea").GetAttribute("value"));
    }
}
