/*
 * Runs an authorization-code sign-in with PKCE against the configured Auth0 domain. LoginAsync
 * builds the authorize URL, has the derived class open a browser, and waits up to five minutes on
 * a TaskCompletionSource. The static HandleAuthCallback, fed by the OS redirect, resolves that
 * source by its state value through a dictionary shared by all instances. LoginAsync then checks
 * the callback URL for an error, a code and the matching state, and trades the code plus verifier
 * for an id token at the token endpoint. CancelLogin ends the current wait early, and LoginAsync's
 * finally block drops both registrations on every exit.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using WelreLio.Cloud.Core;
using WelreLio.Sys.Logging;
using VulcanShared.Services.ExternalAuth;

namespace Deku.Services;

/// <summary>
/// Abstract base for external authentication providers (Google, Microsoft, etc.) using Auth0 Authorization Code + PKCE flow. Each platform provides its own browser-opening implementation.
/// </summary>
public abstract class ExternalAuthProviderBase : IExternalAuthProvider
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.ExternalAuthProviderBase");
    /// <summary>
    /// Keyed by the random state sent in each authorize URL; it is static so that the static
    /// HandleAuthCallback can find the waiting login.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingLogins = new();
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);

    private readonly CloudConfiguration _cloudConfiguration;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Used by RedirectUri whenever no callback base URL has been set.
    /// </summary>
    private const string FallbackRedirectUri = "brain://auth0/callback";

    /// <summary>
    /// Base URL for the callback (e.g. "https://localhost:5001"). When set, the redirect URI becomes "{base}/auth/callback" instead of welrelio:// scheme.
    /// </summary>
    private string _callbackBaseUrl;
    /// <summary>
    /// Only the most recent login started on this instance is tracked, so a second LoginAsync
    /// overwrites it and CancelLogin reaches only that newer one.
    /// </summary>
    private volatile TaskCompletionSource<string> _pendingLoginTcs;

    protected ExternalAuthProviderBase(CloudConfiguration cloudConfiguration, IHttpClientFactory httpClientFactory)
    {
        _cloudConfiguration = cloudConfiguration;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Derived classes open the system browser to the given URL.
    /// </summary>
    protected abstract Task OpenBrowserAsync(string url);

    /// <summary>
    /// Both the domain and the native client id are needed to build the authorize and token URLs;
    /// if either is empty, LoginAsync returns an error at once.
    /// </summary>
    public bool IsAvailable =>
        !String.IsNullOrEmpty(_cloudConfiguration.Auth0Domain) &&
        !String.IsNullOrEmpty(_cloudConfiguration.Auth0NativeClientId);

    /// <summary>
    /// Sets a localhost callback base URL (e.g. "https://localhost:5001"). When not set, welrelio:// scheme is used.
    /// </summary>
    public void SetCallbackBaseUrl(string frontEndBaseUrl)
    {
        _callbackBaseUrl = frontEndBaseUrl;
    }

    private string RedirectUri => String.IsNullOrEmpty(_callbackBaseUrl)
        ? FallbackRedirectUri
        : _callbackBaseUrl.TrimEnd('/') + "/auth/callback";

    public async Task<ExternalLoginResult> LoginAsync(SocialProvider provider)
    {
        if (!IsAvailable)
        {
            return new ExternalLoginResult { ErrorMessage = "External auth is not configured." };
        }

        // PKCE: generate code verifier and challenge
        var codeVerifier = Auth0PkceHelper.GenerateCodeVerifier();
        var codeChallenge = Auth0PkceHelper.GenerateCodeChallenge(codeVerifier);
        // The state becomes the dictionary key, and it is compared against the state returned in
        // the callback.
        var state = Auth0PkceHelper.GenerateRandomString(32);

        var connection = ExternalAuthDisplayHelper.GetAuth0Connection(provider);

        var authorizeUrl = BuildAuthorizeUrl(connection, codeChallenge, state);

        // RunContinuationsAsynchronously keeps TrySetResult in HandleAuthCallback from running the
        // rest of LoginAsync inline on the callback caller's thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingLoginTcs = tcs;
        // The login is registered before the browser opens, so even a very fast callback finds its
        // entry.
        _pendingLogins[state] = tcs;

        try
        {
            logger.Info(LogMessage.Create($"Opening system browser for {provider} login"));
            await OpenBrowserAsync(authorizeUrl);

            var timeoutTask = Task.Delay(LoginTimeout);
            // WhenAny does not throw for a cancelled task, so a cancellation is checked for
            // separately below.
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                logger.Warn(LogMessage.Create("Auth callback timed out"));
                // A timeout is reported both with a message and as a user cancellation.
                return new ExternalLoginResult { ErrorMessage = "Login timed out. Please try again.", UserCancelled = true };
            }

            // This is reached when CancelLogin has called TrySetCanceled on this source.
            if (tcs.Task.IsCanceled)
            {
                return new ExternalLoginResult { UserCancelled = true };
            }

            var callbackUrl = await tcs.Task;

            // Parse the authorization code from the callback URL
            var uri = new Uri(callbackUrl.StartsWith("brain://", StringComparison.OrdinalIgnoreCase)
                ? callbackUrl.Replace("brain://", "https://placeholder/")
                : callbackUrl);

            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var error = queryParams["error"];

            if (!String.IsNullOrEmpty(error))
            {
                var errorDescription = queryParams["error_description"] ?? error;
                logger.Warn(LogMessage.Create($"Auth0 returned error: {error} - {errorDescription}"));

                // A denial at the consent screen is treated as a cancellation, not an error.
                if (error == "access_denied")
                {
                    return new ExternalLoginResult { UserCancelled = true };
                }

                return new ExternalLoginResult { ErrorMessage = errorDescription };
            }

            var code = queryParams["code"];
            var returnedState = queryParams["state"];

            if (String.IsNullOrEmpty(code))
            {
                return new ExternalLoginResult { ErrorMessage = "No authorization code received." };
            }

            // Verify state matches
            if (returnedState != state)
            {
                logger.Error(LogMessage.Create("Auth state mismatch — possible CSRF attack"));
                return new ExternalLoginResult { ErrorMessage = "Security validation failed. Please try again." };
            }

            // Exchange code for tokens using PKCE (no client secret needed)
            var idToken = await ExchangeCodeForTokenAsync(code, codeVerifier);

            if (String.IsNullOrEmpty(idToken))
            {
                return new ExternalLoginResult { ErrorMessage = "Failed to exchange authorization code." };
            }

            logger.Info(LogMessage.Create($"{provider} login succeeded"));

            return new ExternalLoginResult
            {
                Success = true,
                IdToken = idToken,
                Provider = provider
            };
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"External auth error: {ex.Message}"));
            return new ExternalLoginResult { ErrorMessage = "An error occurred during login." };
        }
        finally
        {
            _pendingLoginTcs = null;
            // Has no effect if HandleAuthCallback already removed the entry; otherwise it clears
            // entries left by a timeout, cancellation or error.
            _pendingLogins.TryRemove(state, out _);
        }
    }

    public void CancelLogin()
    {
        // Cancel our own pending login to unblock LoginAsync.
        _pendingLoginTcs?.TrySetCanceled();
    }

    /// <summary>
    /// Called from the platform-specific redirect handler (Program.cs) when the OS delivers an auth callback URL. Resolves the pending TaskCompletionSource so LoginAsync can continue.
    /// </summary>
    public static void HandleAuthCallback(string url)
    {
        try
        {
            // Try to extract the state parameter
            var uri = new Uri(url.StartsWith("brain://", StringComparison.OrdinalIgnoreCase)
                ? url.Replace("brain://", "https://placeholder/")
                : url);

            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var state = queryParams["state"];

            if (!String.IsNullOrEmpty(state) && _pendingLogins.TryRemove(state, out var tcs))
            {
                tcs.TrySetResult(url);
            }
        }
        catch
        {
            // If the URL cannot be parsed, resolve any pending login
            foreach (var kvp in _pendingLogins)
            {
                // Hands the raw URL to the first entry it manages to remove, and only that one.
                // LoginAsync then parses the URL again with the same rewrite and so ends in its
                // own catch.
                if (_pendingLogins.TryRemove(kvp.Key, out var pendingTcs))
                {
                    pendingTcs.TrySetResult(url);
                    break;
                }
            }
        }
    }

    #region Private

    private string BuildAuthorizeUrl(string connection, string codeChallenge, string state)
    {
        var domain = _cloudConfiguration.Auth0Domain;
        var clientId = _cloudConfiguration.Auth0NativeClientId;

        // ParseQueryString on an empty string gives a collection whose ToString URL-encodes each
        // key and value, which the return line relies on.
        var query = HttpUtility.ParseQueryString(String.Empty);
        query["response_type"] = "code";
        query["client_id"] = clientId;
        query["redirect_uri"] = RedirectUri;
        query["scope"] = "openid email profile";
        query["state"] = state;
        query["code_challenge"] = codeChallenge;
        query["code_challenge_method"] = "S256";
        query["prompt"] = "select_account";

        // With an empty connection the parameter is left out of the query entirely.
        if (!String.IsNullOrEmpty(connection))
        {
            query["connection"] = connection;
        }

        return $"https://{domain}/authorize?{query}";
    }

    /// <summary>
    /// Returns null on any failure (a non-success status, a missing id_token or an exception), and
    /// LoginAsync turns null into an error message.
    /// </summary>
    private async Task<string> ExchangeCodeForTokenAsync(string code, string codeVerifier)
    {
        var domain = _cloudConfiguration.Auth0Domain;
        var clientId = _cloudConfiguration.Auth0NativeClientId;

        var tokenUrl = $"https://{domain}/oauth/token";

        var formUrlEncodedContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = clientId,
            ["code"] = code,
            ["code_verifier"] = codeVerifier,
            ["redirect_uri"] = RedirectUri
        });

        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.PostAsync(tokenUrl, formUrlEncodedContent);

            // The response body is logged so that the token endpoint's error details are kept.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                logger.Error(LogMessage.Create($"Token exchange failed ({response.StatusCode}): {errorBody}"));
                return null;
            }

            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            // Only id_token is read from the response; any other token fields are ignored.
            if (doc.RootElement.TryGetProperty("id_token", out var idTokenElement))
            {
                return idTokenElement.GetString();
            }

            logger.Error(LogMessage.Create("Token response did not contain id_token"));
            return null;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Token exchange error: {ex.Message}"));
            return null;
        }
    }

    #endregion
}
