using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Controls.Toolbars;
using VulcanShared.Model;
using VulcanShared.Pages;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class BrainBoxPageTests
{
    // Another user signs in while the brain box is shown: the page shows that user's box.
    [Fact]
    public async Task AccountChangedWhileShown_ShowsTheNewUsersBox()
    {
        // As MauiProgram: the widget provider.
        await using var context = await TestEnvironment.CreateAppContextAsync(services =>
            services.AddSingleton<global::VulcanShared.Services.IDekuWidgetProvider, global::Deku.Services.DekuWidgetProvider>());
        var clientLogic = context.Services.GetRequiredService<IClientLogic>();
        var clientInfo = context.Services.GetRequiredService<VulcanClientInfo>();
        async Task SignInAsync(FullAccountInfo account)
        {
            await clientLogic.ProcessAuthenticationResponseAsync(new AuthenticationResponse { AccountInfo = account }, (await clientLogic.GetEndpointsAsync())[0].Id, "");
            clientInfo.CreateAccountFromFullInfo(account);
        }
        await SignInAsync(new FullAccountInfo { UserId = Guid.NewGuid(), EmailAddress = "ann@example.org", Username = "ann", FirstName = "Ann", LastName = "Lee" });
        var page = context.Render<BrainBoxPage>();
        page.WaitForAssertion(() => Assert.NotNull(page.FindComponent<BrainBoxToolbar>().Instance.BrainContext), TimeSpan.FromSeconds(20));

        var mara = new FullAccountInfo { UserId = Guid.NewGuid(), EmailAddress = "mara@example.org", Username = "mara", FirstName = "Mara", LastName = "Quill" };
        await SignInAsync(mara);

        page.WaitForAssertion(() => Assert.Equal(UserMetaBrainHelper.GetBrainId(mara.UserId),
            page.FindComponent<BrainBoxToolbar>().Instance.BrainContext.BrainId), TimeSpan.FromSeconds(20));
    }
}
