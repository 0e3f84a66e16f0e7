using Keza.Core;
using Xunit;

namespace Deku.Tests.Keza;

public class HtmlConverterTests
{
    [Fact]
    public void ConvertToMarkdown_KeepsAnImageWithAOneDigitWidthClass()
    {
        Assert.Equal("![](a.png#$width=5p$)",
            HtmlConverter.ConvertToMarkdown("<img src=\"a.png\" class=\"width-5\">", true, false, false).Trim());
    }
}
