using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using WelreLio.Client;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class PageContainerTests
{
    // A page without a brain (no interaction context), such as the brains list: narrowing the window
    // below desktop width renders the container's compact layout, with its search sheet.
    [Fact]
    public async Task WindowNarrowedOnAPageWithoutABrain_RendersTheCompactLayout()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.UseServiceProviderFactory(services => services.BuildServiceProvider(validateScopes: false));
        await Tabs.LoadingPageTabTests.RegisterAppServicesAsync(context.Services);
        new global::Deku.Platforms.Android.NativeHandlers().Initialize(context.Services);
        await context.Services.GetRequiredService<WelreLio.Client.Data.IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        context.Services.GetRequiredService<global::VulcanShared.Commands.VulcanCommandManager>().Initialize(typeof(global::Deku.Services.DekuUserManager).Assembly);
        await context.Services.GetRequiredService<IClientLogic>().VerifyEndpointsAsync();
        await context.Services.GetRequiredService<IClientLogic>().RefreshAccountsAsync();
        var session = context.Services.GetRequiredService<VenusSession>();
        session.OnResize(1280, 1000);
        var container = context.Render<PageContainer>();
        Assert.Empty(container.FindComponents<SearchSheet>());

        session.OnResize(400, 800);

        container.WaitForAssertion(() => Assert.NotEmpty(container.FindComponents<SearchSheet>()));
    }
}
