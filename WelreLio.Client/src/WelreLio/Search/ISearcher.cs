using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace WelreLio.Search;

/// <summary>
/// <para>
/// A page is a chunk of text.  If a TBO's data reaches the capacity of one page, more pages are required.
/// Also, each TBO's name is contained in a page, so that if it can't fit in the primary data, it all goes in its own page.
/// </para>
/// <para>
/// The brainId is stored as an index document for each thought and each attachment source. When we search for thoughts, we
/// actually end up searching for that brainId index document (and then resolving thoughts and attachment sources as the
/// children of those brainId docs). This speeds up searches in a single brain because only one doc (not thousands) process each doc
/// in say 500 other brains. It also speeds up "all brains sorted by most recent".
/// </para>
/// <para>
/// FileSearcher: We manually construct descriptive paths for each TBO. These paths aren't really valid.
/// The last "file/folder" always refers to a TBO.  So "Folder/file.txt" is actually just the path to "file.txt",
/// and "Folder" is the non-existent path to another TBO.
/// Why do it this way?  All four search modes possible are:
/// 1) Single - Searching  - Never have to deal with "Where" because there's only one TB.
/// 2) Multi  - Searching  - What you see is what you get.
/// 3) Single - Selections - Never have to deal with "To" because there's only one TB.
/// 4) Multi  - Selections - What you see is what you get.
/// </para>
/// <para>
/// Why do we use descriptive paths as the "file" name?  Other data we could use in its place:
/// The thought's Guid would not make sense to users. Also, neither one alone is guaranteed to be unique
/// across all BrainIndexes, which is the real source of true uniqueness.
/// </para>
/// <para>
/// Simply using paths is not enough to make them unique either,
/// so we piggyback the Guid of the index document (ie, WelreLioId.toString()),
/// one level deep like this: '2c4a2a0f-afbf-4c2e-b7c8-b01ca8e51a89/Apples/Eat.txt'
/// </para>
/// </summary>
public interface ISearcher {
	/// <summary>
	/// An index located locally (like for the BrainTray desktop app) will return true.
	/// </summary>
	public bool RequireBrainContextWhenIndexing { get; }

	/// <summary>
	/// Initialize before any other call, since the status tracker is supplied only here.
	/// </summary>
	Task InitializeAsync(SearchStatusTracker searchStatusTracker);
	/// <summary>
	/// By default the index directory is disposed along with the searcher; pass false to keep the
	/// files on disk.
	/// </summary>
	Task DisposeSearcherAsync(bool disposeIndexDir = true);

	Task<string?> GetIndexDirectoryAsync();
	Task<bool> IsIndexAvailableAsync();
	Task<bool> IsIndexCorruptAsync();
	Task<bool> IsIndexWarmingUpAsync();
	/// <summary>
	/// Unlike the other checks, this has no Async suffix but still returns a Task and must be
	/// awaited.
	/// </summary>
	Task<bool> IsEventBusSubscriptionHealthy();
	Task<bool> IsOutOfMemoryAsync();
	Task<double> GetAverageIndexIntegrityCheckTimeAsync();

	/// <summary>
	/// This combines IsBrainInIndexAsync and IsBrainIndexUpdatingAsync, so it is false while an
	/// index update for welrelio is running.
	/// </summary>
	Task<bool> IsBrainInIndexAndNotUpdatingAsync(Guid brainId);

	/// <summary>
	/// Allows a "quick" check to see if search index needs to be updated.
	/// </summary>
	Task<bool> IsBrainInIndexAsync(Guid brainId);

	Task<List<Guid>> GetThoughtIdsWithTodosAsync(Guid brainId);
	/// <summary>
	/// Returns the subset of brainIds that are missing, so an empty result means every brain given
	/// is indexed.
	/// </summary>
	Task<List<Guid>> GetBrainsNotInIndexAsync(List<Guid> brainIds);

	Task<bool> IsBrainIndexUpdatingAsync(Guid brainId);
	Task<bool> IsBrainIndexVersionOutdatedAsync(Guid brainId);

	/// <param name="searchMode">PER_THOUGHT will sort by least recently created thoughts first, PER_GROUP will sort by the thoughts we're likely
	/// to see in the UI</param>
	Task<SearchResultsAndInfo> GetAllInBrainAsync(BrainContext brainContext, CancellationTokenSource cancellationTokenSource,
		SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);

	/// <summary>
	/// displayAvailableResults can receive partial results before the task completes, and
	/// cancelling through the token source stops the search early.
	/// </summary>
	Task<SearchResultsAndInfo> PerformSearchInCurrentBrainAsync(string queryString, int maxResults,
		BrainContext brainContext, Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
		SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);

	Task<SearchResultsAndInfo> PerformSearchInOtherBrainsAsync(string queryString, int maxResults, Guid userId, List<Guid> otherBrainIds,
		Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
		SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);

	Task<SearchResultsAndInfo> PerformSearchInPublicBrainsAsync(string queryString, int maxResults, Guid userId, List<Guid> excludeBrainIds,
		Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
		SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);

	Task<SearchResultsAndInfo> PerformFullSearchAsync(string queryString, int maxResults,
		BrainContext brainContext, List<Guid> otherBrainIds, Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
		SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);

	/// <summary>
	/// indexAttachments and indexCalendarEvents choose whether the source's children are indexed
	/// too. A null tagIds means no tags are passed.
	/// </summary>
	Task AddOrUpdateAttachmentSourceInIndexAsync(BrainContext brainContext, IAttachmentSource entity, bool indexAttachments, bool indexCalendarEvents, IEnumerable<Guid>? tagIds = null);
	Task AddOrUpdateAttachmentInIndexAsync(BrainContext brainContext, Core.Model.Attachment attachment, IAttachmentSource source);
	Task AddOrUpdateEventInIndexAsync(BrainContext brainContext, CalendarEvent calendarEvent, IAttachmentSource source);

	/// <summary>Removes a thought, attachment, or calendar event from the search index.</summary>
	Task RemoveEntityFromIndexAndCommitAsync(Guid entityId, Guid brainId, Guid userId);

	// Indexing

	Task StopIndexingBrainAsync(Guid brainId);
	Task<bool> IsAnyBrainIndexingAsync();
	Task<List<Guid>> GetBrainsBeingIndexedAsync();
	Task StopAllIndexingAsync();
	/// <summary>
	/// onIndexCompleted and progressNotification get welrelio ID plus three counts.
	/// onIndexIncomplete gets welrelio ID and a message. forceIndex defaults to false, which leaves
	/// skipping up to the implementation.
	/// </summary>
	Task IndexBrainAsync(BrainContext brainContext, Guid brainId,
		Func<Guid, Task> onIndexStartedAsync,
		Action<Guid, int, int, int> onIndexCompleted, Action<Guid, int, int, int, string> progressNotification, Action<Guid, string> onIndexIncomplete, bool forceIndex = false);

	Task RemoveBrainFromIndexAndCommitAsync(Guid brainId, Guid userId);
	Task<List<string>> GetUnexpectedIndexErrorsAsync();
	Task<string> GetIndexSummaryAsync();

	/// <summary>
	/// User text should go through CreateEscapedQuery before being used as a query string, so
	/// characters with query meaning are treated literally.
	/// </summary>
	string CreateEscapedQuery(string query);

	List<string> GetSuggestedSearches(string queryText);

	/// <summary>
	/// Scans the index and indexes any missing thoughts/attachments/events and racks up deletes to the index that never happened.
	/// </summary>
	Task PerformIndexIntegrityCheckAsync(BrainContext brainContext,
		List<IAttachmentSource> attachmentSources, List<Core.Model.Attachment> attachments, List<CalendarEvent> events,
		List<Guid> deletedEntitiesIds, Func<Task> integrityCheckCompletedAsync, Func<Task> integrityCheckFailedAsync);

	Task<bool> PerformConnectionHealthCheckAsync();
	/// <summary>
	/// With no path, the backup location is left to the implementation. isUpdatingPrevBackup
	/// selects updating an earlier backup instead of making a new one.
	/// </summary>
	Task<bool> PerformHotBackupAsync(string? path = null, bool isUpdatingPrevBackup = false);
	Task<List<string>> GetIndexBackupPathsAsync(bool sortByMostRecent = true);
	/// <summary>
	/// Returns false if the restore did not succeed. Paths come from GetIndexBackupPathsAsync,
	/// newest first by default.
	/// </summary>
	Task<bool> RestoreIndexFromBackupAsync(string backupPath);
	Task<DateTime> GetServerStartTimeAsync();
}
