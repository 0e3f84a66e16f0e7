using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace WelreLio.Search.Lucene;

/// <summary>
/// The ISearcher searches: runs the query stages of SearchDefaultAsync (or one stage for a narrow
/// search mode) and turns the hit documents into search results.
/// </summary>
public partial class LuceneSearcher
{
    private const int MAX_RESULTS_ALL_IN_BRAIN = 10000;

    public async Task<SearchResultsAndInfo> GetAllInBrainAsync(BrainContext brainContext, CancellationTokenSource cancellationTokenSource,
        SearchMode searchMode, bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        var searchInfo = new List<string>();
        var documents = GetAllDocumentsInBrain(brainContext.BrainId, MAX_RESULTS_ALL_IN_BRAIN, searchInfo, cancellationTokenSource);
        var results = await ToSearchResultsAsync(brainContext, documents, new HashSet<(SearchResultType, Guid, Guid)>());
        results = await _searchResultAccessControlFilter.PrepareCurrentBrainSearchResultsForDisplayAsync(brainContext, results,
            cancellationTokenSource, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
        return new SearchResultsAndInfo(results, searchInfo);
    }

    public async Task<SearchResultsAndInfo> PerformSearchInCurrentBrainAsync(string queryString, int maxResults,
        BrainContext brainContext, Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
        SearchMode searchMode, bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        var searchInfo = new List<string>();
        var seen = new HashSet<(SearchResultType, Guid, Guid)>();
        Func<List<Document>, Task> display = displayAvailableResults == null ? null : async batch =>
        {
            var batchResults = await _searchResultAccessControlFilter.PrepareCurrentBrainSearchResultsForDisplayAsync(brainContext,
                await ToSearchResultsAsync(brainContext, batch, new HashSet<(SearchResultType, Guid, Guid)>()),
                cancellationTokenSource, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
            displayAvailableResults(batchResults);
        };

        var documents = await SearchAsync(queryString, maxResults, brainContext.BrainId, null, null, searchInfo, false, searchMode, cancellationTokenSource, display);
        var results = await ToSearchResultsAsync(brainContext, documents, seen);
        results = await _searchResultAccessControlFilter.PrepareCurrentBrainSearchResultsForDisplayAsync(brainContext, results,
            cancellationTokenSource, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
        return new SearchResultsAndInfo(results, searchInfo);
    }

    public Task<SearchResultsAndInfo> PerformSearchInOtherBrainsAsync(string queryString, int maxResults, Guid userId, List<Guid> otherBrainIds,
        Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
        SearchMode searchMode, bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        if (_coreConfiguration.DisableAllCrossBrainSearch || _coreConfiguration.DisableUserCrossBrainSearch || otherBrainIds == null || otherBrainIds.Count == 0)
            return Task.FromResult(new SearchResultsAndInfo([], []));
        return SearchExternalAsync(queryString, maxResults, userId, null, otherBrainIds, false, displayAvailableResults,
            cancellationTokenSource, searchMode, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
    }

    public Task<SearchResultsAndInfo> PerformSearchInPublicBrainsAsync(string queryString, int maxResults, Guid userId, List<Guid> excludeBrainIds,
        Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
        SearchMode searchMode, bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        if (_coreConfiguration.DisableAllCrossBrainSearch || _coreConfiguration.DisablePublicCrossBrainSearch)
            return Task.FromResult(new SearchResultsAndInfo([], []));
        return SearchExternalAsync(queryString, maxResults, userId, excludeBrainIds, null, true, displayAvailableResults,
            cancellationTokenSource, searchMode, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
    }

    /// <summary>The current brain's results first, then those of the other brains, within one results budget.</summary>
    public async Task<SearchResultsAndInfo> PerformFullSearchAsync(string queryString, int maxResults,
        BrainContext brainContext, List<Guid> otherBrainIds, Action<List<SearchResult>> displayAvailableResults, CancellationTokenSource cancellationTokenSource,
        SearchMode searchMode, bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        var current = await PerformSearchInCurrentBrainAsync(queryString, maxResults, brainContext, displayAvailableResults,
            cancellationTokenSource, searchMode, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
        int remaining = maxResults - current.SearchResults.Count;
        if (remaining <= 0 || cancellationTokenSource?.IsCancellationRequested == true)
            return current;
        var others = await PerformSearchInOtherBrainsAsync(queryString, remaining, brainContext.Brain.UserId,
            otherBrainIds?.Where(id => id != brainContext.BrainId).ToList(), displayAvailableResults, cancellationTokenSource,
            searchMode, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
        return new SearchResultsAndInfo([.. current.SearchResults, .. others.SearchResults], [.. current.SearchInfo, .. others.SearchInfo]);
    }

    private async Task<SearchResultsAndInfo> SearchExternalAsync(string queryString, int maxResults, Guid userId, List<Guid> excludeBrainIds,
        List<Guid> limitToBrainIds, bool isPublicBrainSearch, Action<List<SearchResult>> displayAvailableResults,
        CancellationTokenSource cancellationTokenSource, SearchMode searchMode, bool? showForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        var searchInfo = new List<string>();
        var documents = await SearchAsync(queryString, maxResults, null, excludeBrainIds, limitToBrainIds, searchInfo, isPublicBrainSearch, searchMode, cancellationTokenSource, null);

        var externalResults = new List<ExternalSearchResult>();
        var brainIdsToResultsCount = new Dictionary<Guid, int>();
        foreach (var document in documents)
        {
            var external = ToExternalSearchResult(document);
            if (external == null)
                continue;
            externalResults.Add(external);
            brainIdsToResultsCount[external.BrainId] = brainIdsToResultsCount.GetValueOrDefault(external.BrainId) + 1;
        }

        var prepared = await _searchResultAccessControlFilter.PrepareExternalSearchResultsForDisplayAsync(userId, externalResults,
            brainIdsToResultsCount, maxResults, cancellationTokenSource, showForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
        var results = prepared.Results.Select(SearchResult.FromOtherBrain).ToList();
        displayAvailableResults?.Invoke(results);
        return new SearchResultsAndInfo(results, searchInfo);
    }

    /// <summary>
    /// The default mode runs the three stages of SearchDefaultAsync; the narrow modes run the one
    /// matching stage. An empty query lists the brain's documents.
    /// </summary>
    private async Task<List<Document>> SearchAsync(string queryString, int maxResults, Guid? brainId, List<Guid> excludeBrainIds,
        List<Guid> limitToBrainIds, List<string> searchInfo, bool isPublicBrainSearch, SearchMode searchMode,
        CancellationTokenSource cancellationTokenSource, Func<List<Document>, Task> displayAvailableResultsAsync)
    {
        if (string.IsNullOrWhiteSpace(queryString) && brainId.HasValue)
            return GetAllDocumentsInBrain(brainId.Value, maxResults, searchInfo, cancellationTokenSource);

        bool isWildcardSearch = queryString.Contains('*') || queryString.Contains('?');
        SearchInternalMode? singleStage = searchMode switch
        {
            SearchMode.ThoughtName => SearchInternalMode.Name,
            SearchMode.ThoughtNameAndLabel => SearchInternalMode.NameAndLabel,
            SearchMode.AttachmentContent => SearchInternalMode.Content,
            _ => null
        };
        if (singleStage == null)
        {
            var (documents, _, _, _) = await SearchDefaultAsync(queryString, maxResults, null, null, null, brainId, excludeBrainIds,
                limitToBrainIds, searchInfo, isPublicBrainSearch, isWildcardSearch, cancellationTokenSource, displayAvailableResultsAsync);
            return documents;
        }

        ScoreDoc after = null;
        var hits = SearchInternal(queryString, maxResults, ref after, brainId, excludeBrainIds, limitToBrainIds, searchInfo,
            singleStage.Value, isPublicBrainSearch, cancellationTokenSource);
        if (isWildcardSearch)
            hits.Sort(new DocumentsComparer(queryString));
        if (displayAvailableResultsAsync != null && hits.Count > 0)
            await displayAvailableResultsAsync(hits);
        return hits;
    }

    /// <summary>
    /// The id of the entity a thought or link document stands for: its source id field when it
    /// has one, else its id field.
    /// </summary>
    private static Guid? GetEntityId(Document document)
    {
        if (Guid.TryParse(document.Get(SourceIdField), out var sourceId))
            return sourceId;
        return Guid.TryParse(document.Get(IdField), out var id) ? id : null;
    }

    /// <summary>
    /// Loads the thought, link, event or attachment source of each hit from the brain; hits whose
    /// entity no longer exists, and repeats, are left out.
    /// </summary>
    private static async Task<List<SearchResult>> ToSearchResultsAsync(BrainContext brainContext, List<Document> documents, HashSet<(SearchResultType, Guid, Guid)> seen)
    {
        var results = new List<SearchResult>();
        foreach (var document in documents)
        {
            if (!int.TryParse(document.Get(EntityTypeField), out var entityType))
                continue;

            SearchResult result = null;
            switch (entityType)
            {
                case FieldEntityType.Thought when GetEntityId(document) is Guid thoughtId:
                    var thought = (await brainContext.GetThoughtAsync(thoughtId))?.Thought;
                    if (thought != null)
                        result = SearchResult.FromSearchableEntity(thought);
                    break;
                case FieldEntityType.Link when GetEntityId(document) is Guid linkId:
                    var link = (await brainContext.GetLinkAsync(linkId))?.Link;
                    if (link != null)
                        result = SearchResult.FromSearchableEntity(link);
                    break;
                case FieldEntityType.Event when Guid.TryParse(document.Get(IdField), out var eventId):
                    var calendarEvent = (await brainContext.GetCalendarEventAsync(eventId))?.CalendarEvent;
                    if (calendarEvent != null)
                        result = SearchResult.FromSearchableEntity(calendarEvent);
                    break;
                case FieldEntityType.Attachment when Guid.TryParse(document.Get(IdField), out var attachmentId) &&
                                                     Guid.TryParse(document.Get(SourceIdField), out var sourceId):
                    var sourceType = (Attachment.EntityType)int.Parse(document.Get(SourceTypeField) ?? "0");
                    ISearchableEntity source = sourceType == Attachment.EntityType.Link
                        ? (await brainContext.GetLinkAsync(sourceId))?.Link
                        : (await brainContext.GetThoughtAsync(sourceId))?.Thought;
                    if (source == null)
                        break;
                    var name = document.Get(NameField);
                    result = string.IsNullOrEmpty(name)
                        ? SearchResult.FromNotesFile(source, attachmentId, sourceType)
                        : SearchResult.FromAttachmentFile(source, name, attachmentId, sourceType);
                    break;
            }

            if (result != null && seen.Add((result.SearchResultType, result.SourceId, result.AttachmentId)))
            {
                result.BrainId = brainContext.BrainId;
                results.Add(result);
            }
        }
        return results;
    }

    private static ExternalSearchResult ToExternalSearchResult(Document document)
    {
        if (!int.TryParse(document.Get(EntityTypeField), out var entityType) || !Guid.TryParse(document.Get(BrainIdField), out var brainId))
            return null;
        var external = new ExternalSearchResult { BrainId = brainId, BrainName = "", EntityType = (EntityType)entityType };
        switch (entityType)
        {
            case FieldEntityType.Thought or FieldEntityType.Link when GetEntityId(document) is Guid id:
                external.SourceId = id;
                external.SourceName = document.Get(NameField);
                external.SourceType = entityType == FieldEntityType.Link ? Attachment.EntityType.Link : Attachment.EntityType.Thought;
                external.SearchResultType = SearchResultType.Name;
                return external;
            case FieldEntityType.Event when Guid.TryParse(document.Get(IdField), out var eventId):
                external.SourceId = eventId;
                external.SourceName = document.Get(NameField);
                external.SearchResultType = SearchResultType.CalendarEvent;
                return external;
            case FieldEntityType.Attachment when Guid.TryParse(document.Get(IdField), out var attachmentId) &&
                                                 Guid.TryParse(document.Get(SourceIdField), out var sourceId):
                external.AttachmentId = attachmentId;
                external.SourceId = sourceId;
                external.SourceName = document.Get(SourceNameField);
                external.AttachmentName = document.Get(NameField);
                external.SourceType = (Attachment.EntityType)int.Parse(document.Get(SourceTypeField) ?? "0");
                external.SearchResultType = string.IsNullOrEmpty(external.AttachmentName) ? SearchResultType.Note : SearchResultType.Attachment;
                return external;
        }
        return null;
    }

    public async Task<List<Guid>> GetThoughtIdsWithTodosAsync(Guid brainId)
    {
        if (!IsIndexAvailable)
            return [];
        var query = new BooleanQuery
        {
            { new TermQuery(new Term(BrainIdField, brainId.ToString())), Occur.MUST },
            { new TermQuery(new Term(HasTodoField, "true")), Occur.MUST },
            { NumericRangeQuery.NewInt32Range(SourceTypeField, (int)Attachment.EntityType.Thought, (int)Attachment.EntityType.Thought, true, true), Occur.MUST }
        };
        _searcherManager.MaybeRefresh();
        var searcher = _searcherManager.Acquire();
        try
        {
            var hits = searcher.Search(query, MAX_RESULTS_ALL_IN_BRAIN).ScoreDocs;
            return await Task.FromResult(hits
                .Select(hit => Guid.TryParse(searcher.Doc(hit.Doc).Get(SourceIdField), out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty).Distinct().ToList());
        }
        finally
        {
            _searcherManager.Release(searcher);
        }
    }

    public List<string> GetSuggestedSearches(string queryText) => GetSuggestedSearchesStatic(queryText);

    /// <summary>
    /// Completes the last word of the query to each filter prefix it starts, for example "budget
    /// ta" gives "budget tag:".
    /// </summary>
    public static List<string> GetSuggestedSearchesStatic(string queryText)
    {
        queryText ??= "";
        int start = queryText.LastIndexOf(' ') + 1;
        string lastWord = queryText.Substring(start);
        if (lastWord.Length == 0 || lastWord.Contains(':'))
            return [];
        return SearchConstants.SearchFilterPrefixDictionary.Keys
            .Where(prefix => prefix.StartsWith(lastWord, StringComparison.OrdinalIgnoreCase))
            .Select(prefix => queryText.Substring(0, start) + prefix)
            .ToList();
    }
}
