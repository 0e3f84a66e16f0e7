using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// The locators that tell commands which tab's page is current, as tabs are opened, switched and closed.
/// </summary>
public class PageLocatorTests
{
    [Fact]
    public void ClosingTheCurrentTabTwice_LeavesAnOpenContainerCurrent()
    {
        var locator = new PageContainerLocator();
        PageContainer first = new(), second = new(), third = new();
        locator.Add(first, Guid.NewGuid(), true);
        locator.Add(second, Guid.NewGuid(), true);
        locator.Add(third, Guid.NewGuid(), true);

        locator.Remove(third);
        Assert.Same(second, locator.Current);
        locator.Remove(second);

        Assert.Same(first, locator.Current);
    }

    [Fact]
    public void SwitchingToATab_ThenClosingItAndTheTabSwitchedFrom_LeavesAnOpenPageCurrent()
    {
        var locator = new BrainPageLocator();
        BrainPage first = new(), second = new(), other = new();
        locator.Add(first, Guid.NewGuid(), true);
        locator.Add(second, Guid.NewGuid(), false);
        locator.Add(other, Guid.NewGuid(), false);
        locator.SetCurrent(second);

        locator.Remove(second);
        Assert.Same(first, locator.Current);
        locator.Remove(first);

        Assert.Same(other, locator.Current);
    }
}
