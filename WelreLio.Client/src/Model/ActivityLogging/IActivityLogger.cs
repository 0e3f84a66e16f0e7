namespace WelreLio.Client.Model.ActivityLogging;

/// <summary>
/// This is for arbitrary user-initiated activities that may be useful for analytics.
/// There are also system activities that we might want to capture (I don't know exactly what those yet).
/// </summary>
public interface IActivityLogger {
	// Normal/user activities

	Task ThoughtActivatedAsync(Guid brainId, Guid thtId, Guid userId, Guid clientId);
	Task SearchedAsync(Guid brainId, Guid userId, Guid clientId);
	Task ThoughtEditedAsync(Guid brainId, Guid thtId, Guid userId, Guid clientId);
	Task BrainOpenedAsync(Guid userId, Guid brainId, Guid clientId);
	Task UserLoginAsync(Guid userId, Guid clientId);
	Task ExternalLoginAsync(Guid userId, Guid clientId);
	/// <summary>
	/// AccountCreatedAsync takes no IDs, so these entries carry no user, brain or client.
	/// </summary>
	Task AccountCreatedAsync();

	// System activities that deserve an explicit log entry (not an already-existing captured event, e.g. those in ServerImpl).

	Task SystemEventOccurredAsync(ActivityType activityType);

	// Query

	#region ActivityCounts

	public struct ActivityCounts {
		/// <summary>
		/// Users, Sessions and AnonymousUsers are separate from the per-activity counts below,
		/// which map one-to-one onto the user ActivityType values.
		/// </summary>
		public int Users;
		public int Sessions;
		public int AnonymousUsers;

		public int Activations;
		public int Edits;
		public int Opens;
		public int Logins;
		public int AccountsCreated;
		public int Searches;
		public int ExternalLogins;
	}

	#endregion

	/// <summary>
	/// The <c>activitiesCache</c> allows passing activities so there's no need to do repeated large queries. They
	/// should be activities that all start after the <c>start</c> parameter. Each <c>CountDistinctUsersAsync</c> requires
	/// activities from different start dates, so this doesn't help very much for those.
	/// </summary>
	Task<ActivityCounts> GetCountsSinceAsync(DateTime start, List<Activity>? activitiesCache = null);
	Task<int> CountActivitiesAsync(ActivityType activityType, DateTime start, DateTime end);
	/// <summary>
	/// This overload counts only within the given list, so the result is only complete if the cache
	/// covers the whole start-to-end range.
	/// </summary>
	int CountActivities(List<Activity> activitiesCache, ActivityType activityType, DateTime start, DateTime end);

	/// <summary>
	/// <c>brainId</c> and <c>userId</c> are optional filters.
	/// </summary>
	Task<List<Activity>> GetActivitiesAsync(ActivityType activityType, DateTime start, DateTime end, Guid? brainId, Guid? userId);

	/// <summary>
	/// Each call may use a different start, so the activities cache from GetCountsSinceAsync does
	/// not apply here.
	/// </summary>
	Task<int> CountDistinctUsersAsync(ActivityType activityType, DateTime start, DateTime end);
}
