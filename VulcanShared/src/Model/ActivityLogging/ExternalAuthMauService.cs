using WelreLio.Cloud.Core;
using WelreLio.Client.Model.ActivityLogging;

namespace VulcanShared.Model.ActivityLogging;

/// <summary>
/// Tracks third-party auth provider MAU (Monthly Active Users) usage via
/// the activity log and reports against configured budget limits.
/// </summary>
public class ExternalAuthMauService : IExternalAuthMauService
{
    /// <summary>
    /// Counts distinct users with ExternalLogin activity this month and compares the total with the
    /// configured limit.
    /// </summary>
    private readonly IActivityLogger _activityLogger;
    private readonly CloudConfiguration _cloudConfiguration;

    // Simple short-lived cache to avoid hitting DB on every login
    private int _cachedMauCount;
    private DateTime _cacheExpiry = DateTime.MinValue;
    private readonly object _cacheLock = new();

    public ExternalAuthMauService(IActivityLogger activityLogger, CloudConfiguration cloudConfiguration)
    {
        _activityLogger = activityLogger;
        _cloudConfiguration = cloudConfiguration;
    }

    public int Limit => _cloudConfiguration.ExternalAuthMauLimit;

    /// <summary>
    /// Returns the number of distinct external auth logins since the start of
    /// the current calendar month (UTC). Results are cached for 60 seconds.
    /// </summary>
    public async Task<int> GetCurrentMauAsync()
    {
        // The check and the refresh take the lock separately, so concurrent callers after expiry
        // may each query the database; the last write wins.
        lock (_cacheLock)
        {
            if (DateTime.UtcNow < _cacheExpiry)
                return _cachedMauCount;
        }

        var now = DateTime.UtcNow;
        // The month starts at midnight UTC on the first day; a login stamped exactly at that
        // instant is excluded by the exclusive lower bound.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        var count = await _activityLogger.CountDistinctUsersAsync(
            ActivityType.ExternalLogin, monthStart, now);

        lock (_cacheLock)
        {
            _cachedMauCount = count;
            _cacheExpiry = DateTime.UtcNow.AddSeconds(60);
        }

        return count;
    }

    /// <summary>
    /// Returns true when external auth usage has reached the configured budget.
    /// Always returns false when no limit is configured.
    /// </summary>
    public async Task<bool> IsOverBudgetAsync()
    {
        var limit = Limit;
        if (limit <= 0) return false;
        // The budget trips at 99% of the limit, truncated; for example a limit of 1000 trips at
        // 990 and a limit of 50 trips at 49.
        return await GetCurrentMauAsync() >= (int)(limit * 0.99);
    }
}
