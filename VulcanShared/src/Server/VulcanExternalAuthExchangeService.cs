using WelreLio.Cloud.Core;
using WelreLio.Core.Response;
using WelreLio.Core.Model.Transient;
using VulcanShared.Services.ExternalAuth;
using VulcanShared.Model;

namespace VulcanShared.Server;

/// <summary>
/// Server-side implementation of IExternalAuthExchangeService for Vulcan.
/// Wraps ExternalAuthExchangeHandler from WelreLioCore for token exchange and identity management.
/// </summary>
public class VulcanExternalAuthExchangeService : IExternalAuthExchangeService
{
    private readonly ExternalAuthExchangeHandler _exchangeHandler;
    private readonly VulcanClientInfo _clientInfo;

    public VulcanExternalAuthExchangeService(
        ExternalAuthExchangeHandler exchangeHandler,
        VulcanClientInfo clientInfo)
    {
        _exchangeHandler = exchangeHandler;
        _clientInfo = clientInfo;
    }

    /// <summary>
    /// Not used on the server side - web uses BffAuthController for token exchange.
    /// </summary>
    public Task<ExternalLoginExchangeResult> ExchangeAsync(ExternalLoginResult loginResult)
    {
        // Callers on the server must not route exchange through this service; it always throws.
        throw new NotSupportedException("Vulcan web uses BffAuthController for token exchange.");
    }

    /// <summary>
    /// Not used on the server side - web uses BffAuthController for account linking.
    /// </summary>
    public Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId)
    {
        throw new NotSupportedException("Vulcan web uses BffAuthController for account linking.");
    }

    public async Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync()
    {
        // Identities are always looked up for the user in the injected client info, never for a
        // caller-supplied user.
        return await _exchangeHandler.GetExternalIdentitiesAsync(_clientInfo.UserId);
    }

    public async Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId)
    {
        // The current user's id is passed with the identity id, so the removal is scoped to that
        // user rather than taking the identity id alone.
        return await _exchangeHandler.DeleteExternalIdentityAsync(identityId, _clientInfo.UserId);
    }
}
