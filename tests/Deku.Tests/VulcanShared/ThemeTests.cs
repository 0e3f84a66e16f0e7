using VulcanShared.Pages.BrainView;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class ThemeTests
{
    // Theme files named by hand: a hash part that is not hex, or longer than 32 bits, still lets the
    // themes go into a set, where the same file counts once.
    [Fact]
    public void ThemesWhoseFileNameHasNoHexHash_GoIntoASet()
    {
        var themes = new HashSet<Theme>
        {
            new("Night", "/themes/Night-==-dark.zip"), new("Wide", "/themes/Wide-==-123456789ab.zip"), new("Night", "/themes/Night-==-dark.zip"),
        };

        Assert.Equal(2, themes.Count);
    }
}
