/*
 * Records user and system activity as rows in the activity database and answers count and lookup
 * queries over them. Each per-user logging method first refreshes the client's session in the user
 * session cache. Then, unless logging is disabled in configuration, it opens a fresh context from
 * the factory, adds one Activity stamped with the current UTC time and saves it. The reading
 * methods either query the database without change tracking or work over a list of activities
 * already loaded by the caller.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Cloud.Core;

namespace VulcanShared.Model.ActivityLogging;

public class ActivityLogger : IActivityLogger
{
    private readonly IActivityDbContextFactory _activityDbContextFactory;
    /// <summary>
    /// Read once at construction. When true, every write method returns before touching the
    /// database, though sessions are still refreshed.
    /// </summary>
    private readonly bool _disableLogging;
    private readonly IUserSessionCache _userSessionCache;

    public ActivityLogger(IActivityDbContextFactory activityDbContextFactory, VulcanConfiguration vulcanConfiguration, IUserSessionCache userSessionCache)
    {
        _activityDbContextFactory = activityDbContextFactory;
        _disableLogging = vulcanConfiguration.DisableActivityLogging;
        _userSessionCache = userSessionCache;
    }
    
    public async Task ThoughtActivatedAsync(Guid brainId, Guid thtId, Guid userId, Guid clientId)
    {
        // The session refresh runs before the disabled-logging check, so client sessions stay
        // current even when no activity rows are written.
        _userSessionCache.TouchSessionAsync(clientId);

        if (_disableLogging) return;

        // Each call opens its own context and disposes it on return, so no context is shared
        // between concurrent logging calls.
        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.ThoughtActivated,
            BrainId = brainId,
            DateTime = DateTime.UtcNow,
            ObjectId = thtId,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    public async Task SearchedAsync(Guid brainId, Guid userId, Guid clientId)
    {
        _userSessionCache.TouchSessionAsync(clientId);

        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.Searched,
            BrainId = brainId,
            DateTime = DateTime.UtcNow,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    public async Task ThoughtEditedAsync(Guid brainId, Guid thtId, Guid userId, Guid clientId)
    {
        _userSessionCache.TouchSessionAsync(clientId);

        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.ThoughtEdited,
            BrainId = brainId,
            DateTime = DateTime.UtcNow,
            ObjectId = thtId,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    public async Task BrainOpenedAsync(Guid userId, Guid brainId, Guid clientId)
    {
        _userSessionCache.TouchSessionAsync(clientId);

        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.BrainOpened,
            BrainId = brainId,
            DateTime = DateTime.UtcNow,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Login rows record no brain; only the user and client identify them.
    /// </summary>
    public async Task UserLoginAsync(Guid userId, Guid clientId)
    {
        _userSessionCache.TouchSessionAsync(clientId);
        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.UserLogin,
            DateTime = DateTime.UtcNow,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    public async Task ExternalLoginAsync(Guid userId, Guid clientId)
    {
        _userSessionCache.TouchSessionAsync(clientId);
        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.ExternalLogin,
            DateTime = DateTime.UtcNow,
            UserId = userId,
            ClientId = clientId
        });

        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// No user, client or brain is recorded and no session is refreshed, so these rows carry only a
    /// type and a time.
    /// </summary>
    public async Task AccountCreatedAsync()
    {
        if (_disableLogging) return;

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = ActivityType.AccountCreated,
            DateTime = DateTime.UtcNow
        });

        await dbContext.SaveChangesAsync();
    }

    public async Task SystemEventOccurredAsync(ActivityType activityType)
    {
        if (_disableLogging) return;

        // Only activity types whose numeric value exceeds 10000 are accepted; anything at or below
        // it throws. The check is skipped entirely when logging is disabled.
        if ((int)activityType <= 10000)
            throw new Exception($"System activity expected. activityType: {activityType}");

        using var dbContext = _activityDbContextFactory.GetDbContext();

        dbContext.Activities.Add(new Activity
        {
            ActivityType = activityType,
            DateTime = DateTime.UtcNow
        });

        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Gets all activities after the given start time and counts them by ActivityType,
    /// along with the number of distinct users, sessions and anonymous sessions.
    /// </summary>
    /// <param name="start">Start date time (UTC)</param>
    /// <param name="activitiesCache">Optional pre-fetched activities to use instead of querying database</param>
    /// <returns>The count of various activity types.</returns>
    public async Task<IActivityLogger.ActivityCounts> GetCountsSinceAsync(DateTime start, List<Activity>? activitiesCache = null)
    {
        var activityCounts = new IActivityLogger.ActivityCounts();

        List<Activity> activities;
        // With a cache, the same strictly-after-start filter runs in memory and the database is
        // not queried.
        if (activitiesCache != null)
        {
            activities = activitiesCache
                .Where(a => a.DateTime > start)
                .ToList();
        }
        else
        {
            using var dbContext = _activityDbContextFactory.GetDbContext();
            activities = await dbContext.Activities
                .AsNoTracking()
                .Where(a => a.DateTime > start)
                .ToListAsync();
        }

        // Track distinct users and sessions
        var distinctUserIds = new HashSet<Guid>();
        // Sessions are keyed by ClientId and users by UserId, so one user seen from two clients
        // counts as one user and two sessions.
        var distinctSessionIds = new HashSet<Guid>();
        var anonymousClientIds = new HashSet<Guid>();

        foreach (var activity in activities)
        {
            // Track distinct sessions (all non-null ClientIds)
            if (activity.ClientId != null)
            {
                distinctSessionIds.Add(activity.ClientId.Value);

                // Track anonymous users (UserId is Guid.Empty)
                if (activity.UserId.Value == Guid.Empty)
                {
                    anonymousClientIds.Add(activity.ClientId.Value);
                }
                else
                {
                    distinctUserIds.Add(activity.UserId.Value);
                }
            }

            // Count by activity type
            switch (activity.ActivityType)
            {
                case ActivityType.BrainOpened:
                    activityCounts.Opens++;
                    break;
                case ActivityType.ThoughtActivated:
                    activityCounts.Activations++;
                    break;
                case ActivityType.ThoughtEdited:
                    activityCounts.Edits++;
                    break;
                case ActivityType.UserLogin:
                    activityCounts.Logins++;
                    break;
                case ActivityType.AccountCreated:
                    activityCounts.AccountsCreated++;
                    break;
                case ActivityType.Searched:
                    activityCounts.Searches++;
                    break;
                case ActivityType.ExternalLogin:
                    activityCounts.ExternalLogins++;
                    break;
            }
        }

        activityCounts.Users = distinctUserIds.Count;
        activityCounts.Sessions = distinctSessionIds.Count;
        activityCounts.AnonymousUsers = anonymousClientIds.Count;

        return activityCounts;
    }

    /// <summary>
    /// Both bounds are exclusive: an activity stamped exactly at start or end is not counted.
    /// </summary>
    public async Task<int> CountActivitiesAsync(ActivityType activityType, DateTime start, DateTime end)
    {
        using var dbContext = _activityDbContextFactory.GetDbContext();

        return await dbContext.Activities
            .AsNoTracking()
            .Where(a => a.DateTime > start
                        && a.DateTime < end
                        && a.ActivityType == activityType)
            .CountAsync();
    }

    /// <summary>
    /// Applies the same exclusive bounds to a caller-supplied list, giving the database version's
    /// count for the rows in that list without a query.
    /// </summary>
    public int CountActivities(List<Activity> activitiesCache, ActivityType activityType, DateTime start, DateTime end)
    {
        return activitiesCache.Count(a => a.DateTime > start
                                          && a.DateTime < end
                                          && a.ActivityType == activityType);
    }

    /// <summary>
    /// Counts distinct user ids and leaves out rows whose UserId is null or Guid.Empty, so
    /// anonymous activity never adds a user.
    /// </summary>
    public async Task<int> CountDistinctUsersAsync(ActivityType activityType, DateTime start, DateTime end)
    {
        using var dbContext = _activityDbContextFactory.GetDbContext();

        return await dbContext.Activities
            .AsNoTracking()
            .Where(a => a.DateTime > start
                        && a.DateTime < end
                        && a.ActivityType == activityType
                        && a.UserId != null
                        && a.UserId != Guid.Empty)
            .Select(a => a.UserId)
            .Distinct()
            .CountAsync();
    }

    /// <summary>
    /// Retrieves activities from the Activities table, querying one day at a time
    /// across the requested range.
    /// </summary>
    /// <param name="activityType">Bracket activities by activity type (None for all types).</param>
    /// <param name="start">Activities since a certain date.</param>
    /// <param name="end">Activities ending at a certain date.</param>
    /// <param name="brainId">Optional filter by brain.</param>
    /// <param name="userId">Optional filter by user.</param>
    public async Task<List<Activity>> GetActivitiesAsync(ActivityType activityType, 
        DateTime start,
        DateTime end,
        Guid? brainId, 
        Guid? userId)
    {
        var allActivities = new List<Activity>();
        
        // One context serves every per-day query and is disposed after the loop finishes.
        using var dbContext = _activityDbContextFactory.GetDbContext();

        // Query each day in the range
        var currentDate = start;
        // Comparing .Date values makes the loop run once per calendar day touched. If end falls on
        // an earlier day than start, no query runs and the list comes back empty.
        while (currentDate.Date <= end.Date)
        {
            // Clamp the first and last day to the requested bounds
            var queryStart = currentDate.Date == start.Date ? start : currentDate.Date;
            var queryEnd = currentDate.Date == end.Date ? end : currentDate.Date.AddDays(1);

            // Each slice includes its start and excludes its end, so adjacent days never return
            // the same row. Unlike the counting methods, a row stamped exactly at start is
            // included. ActivityType.Undefined and null ids switch their filters off.
            var dayActivities = await dbContext.Activities
                .AsNoTracking()
                .Where(a => a.DateTime >= queryStart
                            && a.DateTime < queryEnd
                            && (activityType == ActivityType.Undefined || a.ActivityType == activityType)
                            && (userId == null || a.UserId == userId)
                            && (brainId == null || a.BrainId == brainId))
                .ToListAsync();

            // Add results to complete data set
            allActivities.AddRange(dayActivities);

            // Moving to the next midnight, rather than adding a day to the raw time, keeps every
            // later slice aligned to whole days.
            currentDate = currentDate.Date.AddDays(1);
        }

        return allActivities;
    }
}
