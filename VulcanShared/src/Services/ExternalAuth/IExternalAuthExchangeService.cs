using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace VulcanShared.Services.ExternalAuth;

/// <summary>
/// Cross-platform token exchange + account-CRUD service. Sits on top of
/// IExternalAuthProvider (which only opens the browser + parses the redirect).
/// </summary>
public interface IExternalAuthExchangeService
{
    /// <summary>
    /// Exchange the provider's authorization code for a Brain token pair.
    /// Called as soon as IExternalAuthProvider.LoginAsync returns a
    /// non-error ExternalLoginResult.
    /// </summary>
    Task<ExternalLoginExchangeResult> ExchangeAsync(
        ExternalLoginResult loginResult);

    /// <summary>
    /// Complete a PendingLinkTokenUsed exchange with the pending-link state id.
    /// </summary>
    Task<BasicResponse> LinkExternalIdentityAsync(
        Guid pendingLinkStateId);

    /// <summary>
    /// List the current user's linked external identities (Settings → Sign-in methods).
    /// </summary>
    Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync();

    /// <summary>
    /// Unlink one external identity.
    /// </summary>
    Task<BasicResponse> DeleteExternalIdentityAsync(
        Guid identityId);
}
