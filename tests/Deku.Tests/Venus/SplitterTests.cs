using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Venus.Controls;
using WelreLio.Core;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Venus;

public class SplitterTests
{
    // A window narrower than both panes' minimum sizes together (the brain view asks for 640 and
    // 530 px) leaves the splitter where it is.
    [Fact]
    public async Task ContainerNarrowerThanBothMinimums_KeepsThePosition()
    {
        await Core.LocalizationTests.Initialized;
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        global::Venus.Startup.ConfigureServices(new ConfigurationBuilder().Build(), context.Services);
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()));
        context.Services.AddScoped<global::Venus.Services.FocusManager>();
        var splitter = context.Render<Splitter>(p => p
            .Add(s => s.Orientation, Splitter.SplitterOrientation.Horizontal)
            .Add(s => s.MinFirstSizePx, 640)
            .Add(s => s.MinSecondSizePx, 530));

        await splitter.InvokeAsync(() => splitter.Instance.OnContainerResized(1000));

        Assert.Equal(50, splitter.Instance.Position);
    }
}
