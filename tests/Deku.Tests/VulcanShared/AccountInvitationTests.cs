using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Pages.Account;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// The web server's sign-up page (Vulcan), opened from a brain invitation's link, against the cloud
/// server stand-in's accounts and invitations.
/// </summary>
public class AccountInvitationTests
{
    private const string Password = "Garden-2026!";

    // Someone who opens the sign-up page with only an invited address in the query (no invitation
    // code) gets no access to the invited brain, and the invitation stays for its address.
    [Fact]
    public async Task SignUpWithAnInvitedAddressButNoCode_GetsNoAccessAndKeepsTheInvitation()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        var brainId = Guid.NewGuid();
        await InviteAsync(server, brainId, "bob@example.com");
        await using var context = await CreateWebContextAsync(server);

        await SignUpAsync(context, "/create-account?emailAddress=bob@example.com", null);

        var bob = server.Services.GetRequiredService<IUserManager>().GetUserByEmailAddress("bob@example.com");
        Assert.NotNull(bob);
        await using var conn = server.Services.GetRequiredService<IServerDataConnectionManager>().GetConnection();
        Assert.Null(await conn.GetBrainAccessEntryAsync(brainId, bob.Id));
        Assert.Single(await conn.GetInvitationsByEmailAddressAsync("bob@example.com"));
    }

    // The invitation link's address typed over with another one before Create: the new account gets
    // no access to the invited brain, and the invitation stays for its address, whose own sign-up
    // from the link then gets the access.
    [Fact]
    public async Task InvitedAddressTypedOverBeforeCreate_GetsNoAccess_AndTheInvitationStaysForItsAddress()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        var brainId = Guid.NewGuid();
        var code = await InviteAsync(server, brainId, "bob@example.com");
        var link = $"/create-account?invitationCode={code}&emailAddress=bob@example.com&brainId={brainId}";
        await using (var context = await CreateWebContextAsync(server))
            await SignUpAsync(context, link, "carol@example.com");
        await using (var context = await CreateWebContextAsync(server))
            await SignUpAsync(context, link, null);

        var userManager = server.Services.GetRequiredService<IUserManager>();
        await using var conn = server.Services.GetRequiredService<IServerDataConnectionManager>().GetConnection();
        Assert.Null(await conn.GetBrainAccessEntryAsync(brainId, userManager.GetUserByEmailAddress("carol@example.com").Id));
        Assert.Equal(AccessType.Writer, (await conn.GetBrainAccessEntryAsync(brainId, userManager.GetUserByEmailAddress("bob@example.com").Id))?.AccessType);
        Assert.Empty(await conn.GetInvitationsByEmailAddressAsync("bob@example.com"));
    }

    /// <summary>An invitation of the address to the brain, stored as the access settings' save stores it; returns its code.</summary>
    private static async Task<Guid> InviteAsync(WebApplication server, Guid brainId, string emailAddress)
    {
        var accessor = BrainAccessor.ForInvitation(brainId, emailAddress);
        await using var conn = server.Services.GetRequiredService<IServerDataConnectionManager>().GetConnection();
        await conn.InsertAsync(new Invitation { Id = accessor.AccessorId, BrainId = brainId, EmailAddress = accessor.EmailAddress, CreationDateTime = DateTime.UtcNow });
        await conn.SaveChangesAsync();
        return accessor.AccessorId;
    }

    /// <summary>
    /// The app's services on the web server's platform (an enterprise server, so no CAPTCHA), with
    /// the stand-in's user manager, server data and team licence, and the stand-in chosen.
    /// </summary>
    private static async Task<BunitContext> CreateWebContextAsync(WebApplication server)
    {
        var context = await TestEnvironment.CreateAppContextAsync(services =>
        {
            services.AddSingleton(BackendPlatformInfo.Create("test-machine", new Version(1, 0), EnvironmentType.VulcanClient, OsType.Unknown, new Version(1, 0), "test", "test"));
            services.AddSingleton(new CloudConfiguration { IsEnterpriseServer = true });
            services.AddSingleton(server.Services.GetRequiredService<IUserManager>());
            services.AddSingleton(server.Services.GetRequiredService<IServerDataConnectionManager>());
            services.AddSingleton(server.Services.GetRequiredService<TeamBrainLicense>());
        });
        await TestEnvironment.UseServerAsync(context.Services, server);
        return context;
    }

    /// <summary>Opens the sign-up page at the address, fills the form (the email typed over when one is given) and creates the account.</summary>
    private static async Task SignUpAsync(BunitContext context, string address, string? emailAddress)
    {
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo(address);
        var page = context.Render<CreateAccountPage>();
        page.WaitForAssertion(() => page.Find("#firstname"), TimeSpan.FromSeconds(10));
        page.Find("#firstname").Change("Pat");
        page.Find("#lastname").Change("Lee");
        if (emailAddress != null)
            page.Find("#email-address").Change(emailAddress);
        page.Find("#username").Change((emailAddress ?? "bob@example.com").Split('@')[0]);
        page.Find("#password").Change(Password);
        page.Find("#confirm-password").Change(Password);
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.EndsWith("/brains", navigation.Uri), TimeSpan.FromSeconds(10));
    }
}
