using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// This interface defines an OAuth2Helper that is associated with a specific OAuth2 provider
    /// You can initialize the OAuth2HelperFactory with an instance of an OAuth2Helper that implements this interface
    /// </summary>
    public interface IOAuth2Helper
    {
        /// <summary>
        /// Define a property to specify what provide the OAuth2Helper provides for
        /// </summary>
        OAuth2ProviderType OAuth2ProviderType { get; }

        /// <summary>
        /// Generates an authorization request URL for a user
        /// </summary>
        /// <param name="userId"> The ID of the user.</param>
        /// <returns> The authorization request URL.</returns>
        Task<string> GetAuthorizationRequestUrlAsync(Guid userId);

        /// <summary>
        /// Processes the OAuth2 callback when a user is authenticated
        /// </summary>
        /// <param name="stateObject">The state object representing the processor state of the transaction</param>
        /// <param name="code">the authorization code.</param>
        /// <param name="error">an optional error message</param>
        Task ProcessOAuth2CallbackAsync(OAuth2State stateObject, string? code, string? error);

        /// <summary>
        /// Retrieves the provider-side data associated with an authorization
        /// </summary>
        /// <param name="auth"> The OAuth2 authorization containing the access and refresh tokens.</param>
        /// <returns> The user information.</returns>
        Task<string> GetUserInfoAsync(OAuth2Authorization auth);

        /// <summary>
        /// Revokes the access tokens associated with an OAuth2 authorization.
        /// </summary>
        /// <param name="auth">The OAuth2 authorization.</param>
        Task RevokeAccessAsync(OAuth2Authorization auth);

        /// <summary>
        /// Verifies the access tokens associated with an OAuth2 authorization.
        /// </summary>
        /// <param name="auth">The OAuth2 authorization.</param>
        Task<bool> VerifyAccessAsync(OAuth2Authorization auth);
    }
}
