using System.Security.Cryptography;
using System.Text;

namespace Deku.Services;

/// <summary>
/// Values for the Auth0 Authorization Code + PKCE flow (RFC 7636): the code verifier, its S256
/// challenge and the random state.
/// </summary>
public static class Auth0PkceHelper
{
    public static string GenerateCodeVerifier() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    public static string GenerateCodeChallenge(string codeVerifier) => Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

    /// <summary>
    /// Random string of the given length from the URL-safe characters.
    /// </summary>
    public static string GenerateRandomString(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~", length);

    private static string Base64UrlEncode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
