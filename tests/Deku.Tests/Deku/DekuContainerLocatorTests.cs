using Deku.Controls;
using Deku.Pages;
using Xunit;

namespace Deku.Tests.Deku;

public class DekuContainerLocatorTests
{
    // Closing the current tab and then the tab that took its place leaves a tab that is still open
    // current, never one of the closed ones.
    [Fact]
    public void ClosingTheCurrentTabTwice_LeavesAnOpenTabCurrent()
    {
        var locator = new DekuContainerLocator();
        var first = new DekuContainer();
        var second = new DekuContainer();
        var third = new DekuContainer();
        locator.Add(first, Guid.NewGuid(), true);
        locator.Add(second, Guid.NewGuid(), true);
        locator.Add(third, Guid.NewGuid(), true);

        locator.Remove(third);
        Assert.Same(second, locator.Current);
        locator.Remove(second);
        Assert.Same(first, locator.Current);
    }
}
