using Keza.Model;
using Xunit;

namespace Deku.Tests.Keza;

public class TableAttributesTests
{
    [Fact]
    public void ApplyToAttributesTag_KeepsALowerColumnWidthSetAfterAHigherOne()
    {
        var attributes = new TableAttributes();
        attributes.SetColumnWidth(3, 100);
        attributes.SetColumnWidth(1, 50);
        var tag = new AttributesTag();
        attributes.ApplyToAttributesTag(tag, true);
        Assert.Equal("-1,50,-1,100", tag.GetPropertyValue("table", "column-widths"));
    }
}
