using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace VulcanShared.Services.ExternalAuth;

/// <summary>
/// Outcome of signing in with a social provider on the device: the provider's id token on
/// success, otherwise an error message or the user's cancellation.
/// </summary>
public class ExternalLoginResult
{
    public bool Success { get; set; }

    public string? IdToken { get; set; }

    public SocialProvider Provider { get; set; }

    public string? ErrorMessage { get; set; }

    public bool UserCancelled { get; set; }
}

/// <summary>
/// Outcome of exchanging a provider's id token with the server: the account and session token on
/// success, or the state needed to link the identity to an existing account.
/// </summary>
public record ExternalLoginExchangeResult(
    bool Success,
    FullAccountInfo? AccountInfo,
    bool IsNewUser,
    Guid? AuthenticationTokenId,
    string? ErrorMessage)
{
    public bool LinkingRequired { get; init; }

    public string? Connection { get; init; }

    public Guid? PendingLinkStateId { get; init; }

    public string? PendingLinkEmail { get; init; }

    public static ExternalLoginExchangeResult FromResponse(AuthenticationResponse response) =>
        new(response.IsSuccess(), response.AccountInfo, response.IsNewUser, response.AuthenticationTokenId,
            response.IsSuccess() ? null : response.Errors.FirstOrDefault())
        {
            LinkingRequired = response.LinkingRequired,
            Connection = response.Connection,
            PendingLinkStateId = response.PendingLinkStateId,
            PendingLinkEmail = response.PendingLinkEmail
        };
}
