using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Venus.Controls;
using WelreLio.Core;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Venus;

public class TextViewerTests
{
    // Text typed into the editor stays when line numbers are turned on and the editor is built anew.
    [Fact]
    public async Task TypedText_StaysWhenLineNumbersAreTurnedOn()
    {
        await Core.LocalizationTests.Initialized;
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        global::Venus.Startup.ConfigureServices(new ConfigurationBuilder().Build(), context.Services);
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()));
        var viewer = context.Render<TextViewer>(p => p.Add(v => v.Content, "first").Add(v => v.IsEditable, true));

        viewer.Find("textarea").Input("first\nsecond");
        viewer.Render(p => p.Add(v => v.ShowLineNumbers, true));

        Assert.Equal("first\nsecond", viewer.Find("textarea").GetAttribute("value"));
    }
}
