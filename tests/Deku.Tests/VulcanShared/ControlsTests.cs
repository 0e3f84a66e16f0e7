using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Controls;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// Controls of the brains list and the brain page, drawn with the app's services.
/// </summary>
public class ControlsTests
{
    // On Deku the brains list tells a brain that is only on this device from one that is only in
    // the cloud: the status hint of a new local brain reads Local.
    [Fact]
    public async Task BrainsListRow_StatusHintOfALocalBrain_ReadsLocal()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var clientLogic = (ClientLogic)context.Services.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;
        var localizer = context.Services.GetRequiredService<ILocalizer>();

        // As the brains list draws a row, with the status cell the Deku page supplies.
        var row = context.Render<BrainIconListViewControl>(p => p.Add(r => r.Brain, brain)
            .Add(r => r.BrainStatusCustomRenderFragment, b => builder => builder.AddContent(0, b.Name)));

        Assert.Equal(BrainStatus.Local, brain.BrainStatus);
        Assert.Contains(localizer["BrainPage.Local"], row.FindComponents<global::Venus.Controls.HintDecorator>().Select(h => h.Instance.Text));
        Assert.DoesNotContain(localizer["BrainPage.Remote"], row.FindComponents<global::Venus.Controls.HintDecorator>().Select(h => h.Instance.Text));
    }
}
