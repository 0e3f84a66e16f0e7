using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Response;

namespace Deku.Services;

/// <summary>
/// Outcome of one sign-in in DekuUserManager: the status and the login response handed back to
/// the caller (a success response, or an error response carrying the message).
/// </summary>
public sealed class AuthenticationResult
{
    public AuthenticationResult(AuthenticationResultStatus status, LoginResponse? response)
    {
        Status = status;
        Response = response;
    }

    public AuthenticationResultStatus Status { get; }

    public LoginResponse? Response { get; }
}
