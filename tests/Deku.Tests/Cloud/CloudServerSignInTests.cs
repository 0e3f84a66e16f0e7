using System.Net;
using Bunit;
using Deku.Controls;
using Deku.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Controls.Dialogs.Settings;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.CloudServer;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Cloud;

public class CloudServerSignInTests
{
    internal const string Password = "correct horse";

    // The sign-in job: the app's user manager creates an account on the server stand-in, signs in,
    // starts a session and reads the account's (empty) cloud brains list; the app stays unlicensed.
    [Fact]
    public async Task NewAccount_SignsInThroughTheApp_ListsNoCloudBrains_AndStaysUnlicensed()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var userManager = app.GetRequiredService<DekuUserManager>();
        await CreateAccountAsync(userManager);

        var login = await userManager.AuthenticateAsync(UserSession.NewVulcanSession("127.0.0.1", Guid.NewGuid()), "ann", Password, "",
            IPAddress.Loopback, AuthenticationSourceType.AppBrowser);

        Assert.True(login.IsSuccess(), string.Join(", ", login.Errors));
        var clientLogic = app.GetRequiredService<IClientLogic>();
        var account = Assert.Single(clientLogic.Accounts, a => a.UserId == login.UserId);
        Assert.True(account.IsAuthenticated);
        var brains = await (await clientLogic.GetServerLogicConnectorAsync(account.UserId)).GetBrainsListAsync();
        Assert.True(brains.IsSuccess(), string.Join(", ", brains.Errors));
        Assert.Empty(brains.Data);
        Assert.NotNull(clientLogic.Accounts.Single(a => a.UserId == login.UserId).SessionId);
        Assert.Equal(0, app.GetRequiredService<DesktopSettings>().LVer);
        Assert.False(app.GetRequiredService<IAllowProProvider>().GetAllowPro(login.UserId!.Value));
        Assert.False(userManager.AllowProServices);
    }

    [Fact]
    public async Task WrongPassword_IsRefusedWithTheServersReason_AndSignsNobodyIn()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var userManager = app.GetRequiredService<DekuUserManager>();
        await CreateAccountAsync(userManager);
        var endpoint = (await app.GetRequiredService<IClientLogic>().GetEndpointsAsync()).Single(e => e.Value == server.Urls.Single());
        var connector = app.GetRequiredService<IServerLogicConnectorFactory>().GetConnector(
            app.GetRequiredService<RemoteClientFactory>().CreateRemoteClient(endpoint, null!), Guid.Empty);

        var reply = await connector.AuthenticateAsync("ann", "wrong horse");
        var login = await userManager.AuthenticateAsync(UserSession.NewVulcanSession("127.0.0.1", Guid.NewGuid()), "ann", "wrong horse", "",
            IPAddress.Loopback, AuthenticationSourceType.AppBrowser);

        Assert.Equal(ResponseStatus.InvalidCredentials_InvalidAuthenticationToken, reply.Status);
        Assert.Equal(LoginFailureReason.InvalidRequest, reply.FailureReason);
        Assert.Equal(["The username or password is incorrect."], reply.Errors);
        // Not a server error, so the app shows the server's answer and tries no local sign-in.
        Assert.Equal(reply.Errors, login.Errors);
        Assert.DoesNotContain(app.GetRequiredService<IClientLogic>().Accounts, a => a.IsAuthenticated && a.EmailAddress == "ann@example.com");
    }

    // Manage Servers: the user adds the server by its address, and the app then offers it.
    [Fact]
    public async Task ManageServers_AddsTheServerByItsAddress()
    {
        await using var app = await TestEnvironment.StartClientAsync();
        await using var context = new BunitContext();
        context.Services.AddSingleton(app.GetRequiredService<IClientLogic>());
        context.Services.AddSingleton(app.GetRequiredService<IUserManager>());
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()));
        var widget = context.Render<DeviceEndpointsSettingsWidget>();

        widget.FindAll("input")[1].Input("http://127.0.0.1:5119/");
        widget.Find("div.btn").Click();

        var endpoint = Assert.Single(await app.GetRequiredService<IClientLogic>().GetEndpointsAsync(), e => e.Value == "http://127.0.0.1:5119/");
        Assert.Equal(endpoint.Value, endpoint.Name);
        widget.WaitForAssertion(() => Assert.Contains("http://127.0.0.1:5119/", widget.Markup));
    }

    // The licence data the server gives a user with no licence, trial or subscription checks only on
    // the machine it was made for, and only unchanged.
    [Fact]
    public void UnlicensedData_ChecksOnlyOnItsMachineAndUnchanged()
    {
        var platform = BackendPlatformInfo.Create("server", new Version(1, 0), EnvironmentType.DekuClient, OsType.Unknown, new Version(1, 0), "test", "test");
        var utilities = new UserManagementUtils(new CloudConfiguration(), platform, new ServiceCollection().BuildServiceProvider());
        var user = new CommonUser { Id = Guid.NewGuid(), AccountType = AccountType.Free, ServicesExpiry = DateTime.MinValue, TrialExpiryDateTime = DateTime.MinValue };

        utilities.GetLicenseHashAndValidity(user, "machine-a", out var check, out var version, out var validUntil);

        Assert.Equal(0, version);
        Assert.True(new LicenseUtilities("machine-a").IsValid(validUntil, version, AccountType.Free, check));
        Assert.False(new LicenseUtilities("machine-b").IsValid(validUntil, version, AccountType.Free, check));
        Assert.False(new LicenseUtilities("machine-a").IsValid(validUntil, 150, AccountType.Free, check));
        Assert.False(new LicenseUtilities("machine-a").IsValid(validUntil, version, AccountType.Free, ""));
    }

    internal static async Task CreateAccountAsync(DekuUserManager userManager)
    {
        var created = await userManager.CreateAccountAsync("Deku", IPAddress.Loopback, null!, "ann@example.com", Password, "Ann", "Lee", "ann",
            false, false, null, null, null);
        Assert.True(created.IsSuccess(), string.Join(", ", created.Errors));
    }

    /// <summary>The app's shared services, readied as DekuStartup readies them, with the server added and chosen.</summary>
    internal static async Task<ServiceProvider> StartAppAsync(WebApplication server)
    {
        var app = await TestEnvironment.StartClientAsync();
        await TestEnvironment.UseServerAsync(app, server);
        return app;
    }
}
