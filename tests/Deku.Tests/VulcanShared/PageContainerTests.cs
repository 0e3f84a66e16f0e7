using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class PageContainerTests
{
    // A page without a brain (no interaction context), such as the brains list: narrowing the window
    // below desktop width renders the container's compact layout, with its search sheet.
    [Fact]
    public async Task WindowNarrowedOnAPageWithoutABrain_RendersTheCompactLayout()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var session = context.Services.GetRequiredService<VenusSession>();
        session.OnResize(1280, 1000);
        var container = context.Render<PageContainer>();
        Assert.Empty(container.FindComponents<SearchSheet>());

        session.OnResize(400, 800);

        container.WaitForAssertion(() => Assert.NotEmpty(container.FindComponents<SearchSheet>()));
    }
}
