/*
 * Async store for user sessions and short-lived sign-in state. It holds sessions keyed by id and
 * listable per user, plus separate get/set/remove groups for OAuth2 state and pending-link state.
 * Lookups return null when nothing is found.
 */
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Implementers must release their resources in Dispose, because the interface derives from
    /// IDisposable.
    /// </summary>
    public interface IUserSessionCache : IDisposable
    {
        Task<UserSession?> GetSessionAsync(Guid sessionId);
        Task<List<UserSession>> GetAllSessionsAsync();
        Task<List<UserSession>> GetSessionsForUserAsync(Guid userId);
        /// <summary>
        /// The isNewSession flag lets the implementation tell a first write apart from an update.
        /// </summary>
        Task SetSessionAsync(UserSession userSession, bool isNewSession);
        Task RemoveSessionAsync(Guid userId, Guid sessionId);
        Task TouchSessionAsync(Guid sessionId);
        Task SetOAuth2StateAsync(OAuth2State oAuth2State);
        Task<OAuth2State?> GetOAuth2StateAsync(Guid oAuth2StateId);
        Task RemoveOAuth2StateAsync(Guid oAuth2StateId);
        Task SetPendingLinkStateAsync(PendingLinkState pendingLinkState);
        Task<PendingLinkState?> GetPendingLinkStateAsync(Guid pendingLinkStateId);
        Task RemovePendingLinkStateAsync(Guid pendingLinkStateId);
        Task RemoveAllSessionsForUserAsync(Guid userId);
    }
}
