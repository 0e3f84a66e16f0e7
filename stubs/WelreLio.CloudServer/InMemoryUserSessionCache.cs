// Part of the cloud server stand-in (see Program.cs): the sessions, kept in memory. After a restart
// the app's next request meets an unknown session and starts a new one from its stored token.
using System.Collections.Concurrent;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.CloudServer;

public sealed class InMemoryUserSessionCache : IUserSessionCache
{
    private readonly ConcurrentDictionary<Guid, UserSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, OAuth2State> _oAuth2States = new();
    private readonly ConcurrentDictionary<Guid, PendingLinkState> _pendingLinkStates = new();

    public Task<UserSession?> GetSessionAsync(Guid sessionId) => Task.FromResult(_sessions.GetValueOrDefault(sessionId));

    public Task<List<UserSession>> GetAllSessionsAsync() => Task.FromResult(_sessions.Values.ToList());

    public Task<List<UserSession>> GetSessionsForUserAsync(Guid userId) => Task.FromResult(_sessions.Values.Where(s => s.UserId == userId).ToList());

    public Task SetSessionAsync(UserSession userSession, bool isNewSession)
    {
        _sessions[userSession.Id] = userSession;
        return Task.CompletedTask;
    }

    public Task RemoveSessionAsync(Guid userId, Guid sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
        return Task.CompletedTask;
    }

    public Task TouchSessionAsync(Guid sessionId)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
            session.LastActivity = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    public Task SetOAuth2StateAsync(OAuth2State oAuth2State)
    {
        _oAuth2States[oAuth2State.Id] = oAuth2State;
        return Task.CompletedTask;
    }

    public Task<OAuth2State?> GetOAuth2StateAsync(Guid oAuth2StateId) => Task.FromResult(_oAuth2States.GetValueOrDefault(oAuth2StateId));

    public Task RemoveOAuth2StateAsync(Guid oAuth2StateId)
    {
        _oAuth2States.TryRemove(oAuth2StateId, out _);
        return Task.CompletedTask;
    }

    public Task SetPendingLinkStateAsync(PendingLinkState pendingLinkState)
    {
        _pendingLinkStates[pendingLinkState.Id] = pendingLinkState;
        return Task.CompletedTask;
    }

    public Task<PendingLinkState?> GetPendingLinkStateAsync(Guid pendingLinkStateId) => Task.FromResult(_pendingLinkStates.GetValueOrDefault(pendingLinkStateId));

    public Task RemovePendingLinkStateAsync(Guid pendingLinkStateId)
    {
        _pendingLinkStates.TryRemove(pendingLinkStateId, out _);
        return Task.CompletedTask;
    }

    public Task RemoveAllSessionsForUserAsync(Guid userId)
    {
        foreach (var session in _sessions.Values.Where(s => s.UserId == userId))
            _sessions.TryRemove(session.Id, out _);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
