using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;

namespace VulcanShared.Services.ExternalAuth;

/// <summary>
/// Platform-specific external OAuth browser launcher.
/// </summary>
public interface IExternalAuthProvider
{
    /// <summary>Whether this platform can launch an OAuth flow right now.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Kick off the OAuth flow for the given provider. Returns when the flow
    /// completes (success, error, or cancellation).
    /// </summary>
    Task<ExternalLoginResult> LoginAsync(SocialProvider provider);

    /// <summary>Cancel an in-flight OAuth flow.</summary>
    void CancelLogin();

    /// <summary>
    /// Push the FE base URL to the provider so the next LoginAsync can build
    /// the full <c>frontEndBaseUrl/ExternalCallback</c> redirect.
    /// </summary>
    void SetCallbackBaseUrl(string frontEndBaseUrl);
}
