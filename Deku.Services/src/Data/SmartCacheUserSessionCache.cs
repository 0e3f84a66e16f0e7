using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model.Transient;

namespace Deku.Services.Data;

/// <summary>
/// IUserSessionCache kept in a SmartCache (the app's SQLite distributed cache, encrypted). Sessions
/// are stored by id, with one index of all session ids and one per user so the list queries work.
/// </summary>
public class SmartCacheUserSessionCache : IUserSessionCache
{
    private const string SessionCategory = "UserSession";
    private const string SessionIndexCategory = "UserSessionIndex";
    private const string OAuth2StateCategory = "OAuth2State";
    private const string PendingLinkStateCategory = "PendingLinkState";
    private const string AllSessionsKey = "all";

    private readonly ISmartCache _cache;
    private readonly SemaphoreSlim _indexLock = new(1, 1);

    public SmartCacheUserSessionCache(SmartCacheFactory smartCacheFactory)
    {
        _cache = smartCacheFactory.GetSmartCache(enableEncryption: true, maxSize: 1000, maxAge: TimeSpan.FromHours(1));
    }

    public Task<UserSession?> GetSessionAsync(Guid sessionId) => _cache.GetAsync<UserSession>(sessionId.ToString(), SessionCategory);

    public Task<List<UserSession>> GetAllSessionsAsync() => GetSessionsAsync(AllSessionsKey);

    public Task<List<UserSession>> GetSessionsForUserAsync(Guid userId) => GetSessionsAsync(userId.ToString());

    public async Task SetSessionAsync(UserSession userSession, bool isNewSession)
    {
        await _cache.SetAsync(userSession.Id.ToString(), userSession, SessionCategory);
        // Updates may have gained a user id since the first write, so the indexes are checked on both.
        await UpdateIndexAsync(AllSessionsKey, ids => ids.Add(userSession.Id));
        if (userSession.UserId.HasValue)
            await UpdateIndexAsync(userSession.UserId.Value.ToString(), ids => ids.Add(userSession.Id));
    }

    public async Task RemoveSessionAsync(Guid userId, Guid sessionId)
    {
        await _cache.RemoveAsync(sessionId.ToString(), SessionCategory);
        await UpdateIndexAsync(AllSessionsKey, ids => ids.Remove(sessionId));
        await UpdateIndexAsync(userId.ToString(), ids => ids.Remove(sessionId));
    }

    public async Task TouchSessionAsync(Guid sessionId)
    {
        var session = await GetSessionAsync(sessionId);
        if (session == null) return;
        session.LastActivity = DateTime.UtcNow;
        await _cache.SetAsync(sessionId.ToString(), session, SessionCategory);
    }

    public Task SetOAuth2StateAsync(OAuth2State oAuth2State) => _cache.SetAsync(oAuth2State.Id.ToString(), oAuth2State, OAuth2StateCategory);

    public Task<OAuth2State?> GetOAuth2StateAsync(Guid oAuth2StateId) => _cache.GetAsync<OAuth2State>(oAuth2StateId.ToString(), OAuth2StateCategory);

    public Task RemoveOAuth2StateAsync(Guid oAuth2StateId) => _cache.RemoveAsync(oAuth2StateId.ToString(), OAuth2StateCategory);

    public Task SetPendingLinkStateAsync(PendingLinkState pendingLinkState) => _cache.SetAsync(pendingLinkState.Id.ToString(), pendingLinkState, PendingLinkStateCategory);

    public Task<PendingLinkState?> GetPendingLinkStateAsync(Guid pendingLinkStateId) => _cache.GetAsync<PendingLinkState>(pendingLinkStateId.ToString(), PendingLinkStateCategory);

    public Task RemovePendingLinkStateAsync(Guid pendingLinkStateId) => _cache.RemoveAsync(pendingLinkStateId.ToString(), PendingLinkStateCategory);

    public async Task RemoveAllSessionsForUserAsync(Guid userId)
    {
        foreach (var sessionId in await GetIndexAsync(userId.ToString()))
            await RemoveSessionAsync(userId, sessionId);
    }

    public void Dispose() => _cache.Dispose();

    private async Task<List<UserSession>> GetSessionsAsync(string indexKey)
    {
        var sessions = new List<UserSession>();
        foreach (var sessionId in await GetIndexAsync(indexKey))
        {
            var session = await GetSessionAsync(sessionId);
            if (session != null) sessions.Add(session);
        }
        return sessions;
    }

    private async Task<HashSet<Guid>> GetIndexAsync(string indexKey)
        => await _cache.GetAsync<HashSet<Guid>>(indexKey, SessionIndexCategory) ?? new HashSet<Guid>();

    private async Task UpdateIndexAsync(string indexKey, Func<HashSet<Guid>, bool> change)
    {
        await _indexLock.WaitAsync();
        try
        {
            var ids = await GetIndexAsync(indexKey);
            if (change(ids))
                await _cache.SetAsync(indexKey, ids, SessionIndexCategory);
        }
        finally
        {
            _indexLock.Release();
        }
    }
}
