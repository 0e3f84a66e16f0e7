/*
 * OAuth2 link state with no zero member; each revocation records which side revoked it.
 */
namespace WelreLio.Cloud.Core
{
    public enum OAuth2AuthorizationState
    {
        Authorized = 1,
        RevokedFromWelreLio = 2,
        RevokedFromProvider = 3,
    }
}
