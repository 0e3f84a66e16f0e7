using Bunit;
using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Services.ExternalAuth;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Cloud.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// The approved-email list is shared by every login form in the process, so these run apart from
/// the other tests' sign-ins.
/// </summary>
[CollectionDefinition(nameof(AccountSignInTests), DisableParallelization = true)]
public class AccountSignInCollection { }

/// <summary>The login form's sign-in with a social provider, against the cloud server stand-in.</summary>
[Collection(nameof(AccountSignInTests))]
public class AccountSignInTests
{
    // With an approved-email list set, an account not on it that signs in with a social provider is
    // refused as its password sign-in is: no success callback runs and nobody stays signed in.
    [Fact]
    public async Task SocialSignInOfAnAccountNotApproved_IsRefusedAndSignsNobodyIn()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = await TestEnvironment.CreateAppContextAsync(services =>
        {
            services.AddSingleton<IExternalAuthProvider, ProviderStandIn>();
            services.AddSingleton<IExternalAuthExchangeService, ExchangeStandIn>();
        });
        await TestEnvironment.UseServerAsync(context.Services, server);
        context.Services.GetRequiredService<CloudConfiguration>().Auth0EnabledEndpoints = server.Urls.Single();
        await Cloud.CloudServerSignInTests.CreateAccountAsync(context.Services.GetRequiredService<DekuUserManager>());
        var signedIn = new List<Guid>();
        LoginControl.SetApprovedEmails("someone@example.com");
        try
        {
            var form = context.Render<LoginControl>(p => p.Add(x => x.OnSuccess, signedIn.Add));

            form.FindAll("button").Single(b => b.TextContent.Trim() == "Google").Click();

            form.WaitForAssertion(() => Assert.Contains("limited to pre-approved accounts", form.Markup), TimeSpan.FromSeconds(10));
        }
        finally
        {
            LoginControl.SetApprovedEmails("");
        }
        Assert.Empty(signedIn);
        Assert.False(context.Services.GetRequiredService<VulcanClientInfo>().IsLoggedIn);
        Assert.DoesNotContain(context.Services.GetRequiredService<IClientLogic>().Accounts, a => a.IsAuthenticated && a.EmailAddress == "ann@example.com");
    }

    // Stands in for the device's identity provider: the user signs in there at once.
    private class ProviderStandIn : IExternalAuthProvider
    {
        public bool IsAvailable => true;
        public Task<ExternalLoginResult> LoginAsync(SocialProvider provider) =>
            Task.FromResult(new ExternalLoginResult { Success = true, IdToken = "id-token", Provider = provider });
        public void CancelLogin() { }
        public void SetCallbackBaseUrl(string frontEndBaseUrl) { }
    }

    // Stands in for the server's exchange of the provider's token, which the stand-in server lacks:
    // it answers with the server's sign-in of the account the token belongs to (ann's).
    private class ExchangeStandIn(IClientLogic clientLogic, RemoteClientFactory remoteClientFactory,
        IServerLogicConnectorFactory connectorFactory, DekuUserManager userManager) : IExternalAuthExchangeService
    {
        public async Task<ExternalLoginExchangeResult> ExchangeAsync(ExternalLoginResult loginResult)
        {
            var endpoint = await clientLogic.GetEndpointByIdAsync(userManager.EndpointId);
            var connector = connectorFactory.GetConnector(remoteClientFactory.CreateRemoteClient(endpoint, null!), Guid.Empty);
            return ExternalLoginExchangeResult.FromResponse(await connector.AuthenticateAsync("ann", Cloud.CloudServerSignInTests.Password));
        }

        public Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId) => throw new NotSupportedException();
        public Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync() => throw new NotSupportedException();
        public Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId) => throw new NotSupportedException();
    }
}
