/*
 * Sends search, indexing and index-status operations to a remote HTTP search API and exposes them
 * through ISearcher. Status queries are plain GETs whose text body is parsed as a bool, a double
 * or JSON. Searches, brain-index checks and index rebuilds take two requests: a POST carrying an
 * id, then a GET of a results stream whose "data:" lines hold JSON chunks. Each search hit names
 * an entity; it is resolved back into a local thought or link by borrowing a BrainContext from the
 * short-use cache and releasing it afterwards. Short-lived caches for the warming-up flag, the
 * server status and per-brain index status cut repeated round trips, and several local
 * index-update methods finish without sending anything.
 */
using System.Collections.Concurrent;

using System.Diagnostics;

using System.Globalization;

using System.IO;

using System.Net;

using System.Net.Http.Headers;

using System.Text;

using System.Text.Json;


using WelreLio.Core.Model;

using WelreLio.Client;

using WelreLio.Core;

using WelreLio.Cloud.Core;

using WelreLio.Search;

using Microsoft.Extensions.Options;

using WelreLio.Search.Lucene;

using WelreLio.Sys.Logging;

using VulcanShared.Model;

using VulcanShared.Model.RemoteSearch;

using WelreLio.Sys;



namespace VulcanShared.Server;



/// <summary>

/// Remote search operations that send requests to a remote search API.

/// </summary>

public class RemoteSearcher : ISearcher

{

    /// <summary>
    /// One static logger serves every instance and is named with the full type path.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Server.RemoteSearcher");



    /// <summary>
    /// Base URL of the search API. The constructor makes sure it ends with "/" so that
    /// GetRequestUrl can append relative paths directly.
    /// </summary>
    private readonly string _searchApiUrl;

    /// <summary>
    /// Supplied by the caller. The constructor changes its Timeout and default Accept headers, so
    /// these settings also apply to any other code holding the same instance.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Lends a BrainContext for a brain and user while a search hit is turned back into a thought,
    /// link or attachment result. Each borrowed context is released afterwards.
    /// </summary>
    private readonly ShortUseBrainContextCache _brainContextCache;

    /// <summary>
    /// Taken from the injected JsonOptions. Used for request bodies and responses everywhere except
    /// the ProblemDetails read, which uses the serializer defaults.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Last body of "index/status". The background fetch in InitializeAsync sets it, and
    /// GetUnexpectedIndexErrorsAsync refreshes it once it is older than 10 seconds. It stays null
    /// until a fetch succeeds.
    /// </summary>
    private IndexServiceStatus? _lastIndexServiceStatus;

    /// <summary>
    /// Last answer from "index/iswarmingup". It is returned unchanged while the throttle below is
    /// in effect.
    /// </summary>
    private bool _isWarmingUp;

    /// <summary>
    /// Not running until the first successful warming-up query, so the first call always goes to
    /// the server. It is restarted after each successful query.
    /// </summary>
    private Stopwatch _warmingUpCheckStopwatch = new();

    /// <summary>
    /// Minimum gap between real warming-up queries. Calls inside this window get the cached flag.
    /// </summary>
    private static readonly TimeSpan MIN_TIME_BETWEEN_WARMING_UP_CHECKS = TimeSpan.FromSeconds(5);



    /// <summary>
    /// Per-brain index status together with the UTC time it was fetched. The concurrent dictionary
    /// lets parallel lookups and overwrites proceed without a lock, and a later fetch simply
    /// replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTime CachedAt, IndexStatus Status)> _brainIndexStatusCache = new();

    /// <summary>
    /// With a one-second lifetime, checks such as IsBrainInIndexAsync followed by
    /// IsBrainIndexUpdatingAsync on the same brain share a single request.
    /// </summary>
    private static readonly TimeSpan BRAIN_INDEX_STATUS_CACHE_TTL = TimeSpan.FromSeconds(1);



    /// <summary>
    /// Every request URL in this class is built from the normalised SearchApiUrl. The injected
    /// client and serializer options are kept for all later calls.
    /// </summary>
    public RemoteSearcher(CloudConfiguration cloudConfiguration, ShortUseBrainContextCache brainContextCache, HttpClient httpClient, IOptions<JsonOptions> jsonOptions)

    {

        _searchApiUrl = cloudConfiguration.SearchApiUrl;

        _brainContextCache = brainContextCache;

        _httpClient = httpClient;

        // Each request on this client is given up to 200 seconds.
        _httpClient.Timeout = TimeSpan.FromSeconds(200);

        // Accepting problem+json lets the server return ProblemDetails error bodies, which
        // CheckResponseSuccessStatusAndLogProblemAsync logs before throwing. The parameter and the
        // field refer to the same client.
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/problem+json"));

        _jsonOptions = jsonOptions.Value.JsonSerializerOptions;

        if (!_searchApiUrl.EndsWith("/"))

        {

            _searchApiUrl += "/";

        }

    }



    /// <summary>
    /// Starts a status fetch without awaiting it and returns a completed task at once, so startup
    /// never waits on the server. The discarded task goes through EnableExceptionLogging with a
    /// label, and searchStatusTracker is not used.
    /// </summary>
    public Task InitializeAsync(SearchStatusTracker searchStatusTracker)

    {

        _ = GetIndexServerStatusAsync().EnableExceptionLogging("RemoteSearcher.InitializeAsync");

        return Task.CompletedTask;

    }

        

    /// <summary>
    /// POSTs with no body. A non-success status is logged, when a problem body is present, and then
    /// thrown. disposeIndexDir is not sent.
    /// </summary>
    public async Task DisposeSearcherAsync(bool disposeIndexDir = true)

    {

        var response = await _httpClient.PostAsync(GetRequestUrl("dispose"), null);

        await CheckResponseSuccessStatusAndLogProblemAsync(response);

    }



    /// <summary>
    /// The response body is JSON, so a quoted path is decoded into a plain string.
    /// </summary>
    public async Task<string> GetIndexDirectoryAsync()

    {

        return await GetDataAsync<string>("index/getdirectory");

    }



    /// <summary>

    /// True if the index is available for search, which is not the same as ready. We can search the index while it's

    /// updating, and we may search the index immediately when the program starts before the index is ready (if it's

    /// already created).

    /// </summary>

    public async Task<bool> IsIndexAvailableAsync()

    {

        // bool.Parse accepts "true" or "false" in any letter case, with surrounding whitespace.
        // Any other body throws FormatException, and a non-success status throws
        // HttpRequestException from GetStringAsync.
        return bool.Parse(await GetStringAsync("index/isavailable"));

    }



    /// <summary>
    /// Same text-to-bool parsing as IsIndexAvailableAsync, against the corruption endpoint.
    /// </summary>
    public async Task<bool> IsIndexCorruptAsync()

    {

        return bool.Parse(await GetStringAsync("index/iscorrupt"));

    }



    /// <summary>
    /// Same text-to-bool parsing, against the out-of-memory endpoint.
    /// </summary>
    public async Task<bool> IsOutOfMemoryAsync()

    {

        return bool.Parse(await GetStringAsync("index/isoutofmemory"));

    }



    /// <summary>

    /// True if the search index is open but it hasn't opened the index reader yet. Lucene.Net creates the reader

    /// at the very end of initialization after some memory-intensive IO operations.

    ///

    /// If a search is attempted before the reader is warmed up, it will freeze the program from my understanding.

    /// Lucene.Net can take a couple minutes to warm up.

    /// </summary>

    public async Task<bool> IsIndexWarmingUpAsync()

    {

        // Throttles the server query. A call at t=0 fetches, a call at t=3s returns the cached
        // flag, and a call at t=6s fetches again. If a fetch throws, the stopwatch is not
        // restarted, so the next call tries the server again.
        if (_warmingUpCheckStopwatch.IsRunning && _warmingUpCheckStopwatch.Elapsed < MIN_TIME_BETWEEN_WARMING_UP_CHECKS)

        {

            return _isWarmingUp;

        }



        // The flag is overwritten only once parsing succeeds, so a failed fetch keeps the previous
        // value.
        _isWarmingUp = bool.Parse(await GetStringAsync("index/iswarmingup"));

        // Restarting here, after the successful parse, starts the five-second window from the
        // latest real answer.
        _warmingUpCheckStopwatch.Restart();

        return _isWarmingUp;

    }



    /// <summary>
    /// The subscription state is read from the server as text and parsed with the same bool rules.
    /// </summary>
    public async Task<bool> IsEventBusSubscriptionHealthy()

    {

        return bool.Parse(await GetStringAsync("index/iseventbussubscriptionhealthy"));

    }



    public async Task<double> GetAverageIndexIntegrityCheckTimeAsync()

    {

        // Parsed with the invariant culture, so a server sending "1.5" reads the same under any
        // client culture.
        return double.Parse(await GetStringAsync("index/avgintegritychecktime"), CultureInfo.InvariantCulture);

    }



    /// <summary>
    /// Used only by InitializeAsync. It populates the status cache without returning it.
    /// </summary>
    private async Task GetIndexServerStatusAsync()

    {

        await UpdateIndexServerStatusAsync();

    }



    private async Task UpdateIndexServerStatusAsync()

    {

        // Replaces the cached status with a fresh deserialized body. A JSON "null" body would set
        // the field to null.
        _lastIndexServiceStatus = JsonSerializer.Deserialize<IndexServiceStatus>(await GetStringAsync("index/status"), _jsonOptions);

    }



    /// <summary>
    /// Shared GET-and-deserialize helper. Errors come from GetStringAsync, and JSON errors surface
    /// as JsonException.
    /// </summary>
    private async Task<T> GetDataAsync<T>(string apiPath)

    {

        return JsonSerializer.Deserialize<T>(await GetStringAsync(apiPath), _jsonOptions);

    }



    /// <summary>
    /// Plain concatenation, so apiPath must not start with "/". Otherwise the URL would contain
    /// "//" after the base.
    /// </summary>
    private string GetRequestUrl(string apiPath)

    {

        return _searchApiUrl + apiPath;

    }



    /// <summary>
    /// Sends a GET and returns the raw body. A non-success status throws HttpRequestException
    /// without logging any problem body, unlike CheckResponseSuccessStatusAndLogProblemAsync.
    /// </summary>
    private async Task<string> GetStringAsync(string apiPath)

    {

        var url = GetRequestUrl(apiPath);

        var response = await _httpClient.GetAsync(url);



        response.EnsureSuccessStatusCode();



        return await response.Content.ReadAsStringAsync();

    }



    /// <summary>
    /// On failure, logs the ProblemDetails Detail, or else its Title, when the body is
    /// problem+json, then throws through EnsureSuccessStatusCode. On success it returns the same
    /// response, so callers can reassign and continue.
    /// </summary>
    private async Task<HttpResponseMessage> CheckResponseSuccessStatusAndLogProblemAsync(HttpResponseMessage httpResponse)

    {

        if (!httpResponse.IsSuccessStatusCode)

        {

            if (httpResponse.Content.Headers.ContentType?.MediaType == "application/problem+json")

            {

                var problemDetails = await JsonSerializer.DeserializeAsync<ProblemDetails>(await httpResponse.Content.ReadAsStreamAsync());

                // Logs an empty message when the problem body has neither Detail nor Title.
                logger.Error(problemDetails.Detail ?? problemDetails.Title ?? "");

            }

        }



        return httpResponse.EnsureSuccessStatusCode();

    }



    /// <summary>
    /// WebUtility.UrlEncode also escapes "/" and "\", so a whole file path stays one URL segment in
    /// RestoreIndexFromBackupAsync.
    /// </summary>
    private string Encode(string urlParameter)

    {

        return WebUtility.UrlEncode(urlParameter);

    }



    /// <summary>
    /// Indexing is requested by brain id over HTTP, so callers need not supply a loaded
    /// BrainContext.
    /// </summary>
    public bool RequireBrainContextWhenIndexing => false;



    public async Task<List<string>> GetUnexpectedIndexErrorsAsync()

    {

        // Serves the cached status for 10 seconds after its own Timestamp. That value is compared
        // with DateTime.UtcNow, so it is treated as UTC.
        if (_lastIndexServiceStatus is not null && DateTime.UtcNow - _lastIndexServiceStatus.Timestamp < TimeSpan.FromSeconds(10))

        {

            return _lastIndexServiceStatus.UnexpectedIndexErrors;

        }



        // Refreshes and returns the new errors. A failed refresh throws to the caller.
        await UpdateIndexServerStatusAsync();

        return _lastIndexServiceStatus.UnexpectedIndexErrors;

    }



    public async Task<string> GetIndexSummaryAsync()

    {

        // Same as GetStringAsync, with a line naming the API URL appended to the server's summary.
        var url = GetRequestUrl("index/summary");

        var response = await _httpClient.GetAsync(url);

        response.EnsureSuccessStatusCode();



        var summary = await response.Content.ReadAsStringAsync();

        return $"{summary}\nIndexing is being done at {_searchApiUrl}";

    }



    /// <summary>

    /// Checks which brains from the list are in the index and returns the list of brains that are not in the index.

    /// </summary>

    public async Task<List<Guid>> GetBrainsNotInIndexAsync(List<Guid> brainIds)

    {

        // Takes two requests. A POST registers the ids under a new RequestId, then a GET reads
        // that request's results as a stream of "data:" lines, each a batch of missing brain ids.
        var brainsNotInIndex = new List<Guid>();

        var brainsIndexCheckInfo = new BrainsIndexCheckInfo

        {

            RequestId = Guid.NewGuid(),

            BrainIds = brainIds

        };



        var content = new StringContent(

            JsonSerializer.Serialize(brainsIndexCheckInfo, _jsonOptions),

            Encoding.UTF8,

            "application/json"

        );



        // The server must keep results under RequestId between this POST and the following GET.
        var response = await _httpClient.PostAsync(GetRequestUrl("brains-index-check"), content);

        response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



        // Uses the default completion option, unlike the search and build-status streams, so the
        // whole body arrives before the loop below reads it.
        response = await _httpClient.GetAsync(GetRequestUrl($"brains-index-check/{brainsIndexCheckInfo.RequestId}/results"));

        response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



        // Read the stream directly from the HTTP response

        var stream = await response.Content.ReadAsStreamAsync();

        using var reader = new StreamReader(stream);



        // Lines not starting with "data:" are skipped, such as blank separators. Substring(5)
        // drops the prefix, and a following space is ignored by the JSON parser, as in "data:
        // [...]".
        while (!reader.EndOfStream)

        {

            string line = await reader.ReadLineAsync();



            if (!string.IsNullOrEmpty(line) && line.StartsWith("data:"))

            {

                // Deserialize the JSON data into a list of brains not in index

                var brainsBatch = JsonSerializer.Deserialize<List<Guid>>(line.Substring(5), _jsonOptions);



                // Add each chunk's brains to the result list

                brainsNotInIndex.AddRange(brainsBatch);

            }

        }



        // Batches are concatenated in arrival order without removing duplicates. An empty stream
        // yields an empty list.
        return brainsNotInIndex;

    }



    /// <summary>

    /// Checks if a brain is present in the search index.

    /// </summary>

    public async Task<bool> IsBrainInIndexAsync(Guid brainId)

    {

        // Shares GetBrainIndexStatusAsync's one-second cache with the other per-brain checks.
        return (await GetBrainIndexStatusAsync(brainId)).IsIndexed;

    }



    /// <summary>

    /// Checks if a brain is currently being indexed.

    /// </summary>

    public async Task<bool> IsBrainIndexUpdatingAsync(Guid brainId)

    {

        // Reads the IsBeingIndexed flag from the same cached status used by IsBrainInIndexAsync.
        return (await GetBrainIndexStatusAsync(brainId)).IsBeingIndexed;

    }



    /// <summary>

    /// Checks if a brain is in the search index and is not currently being indexed.

    /// </summary>

    public async Task<bool> IsBrainInIndexAndNotUpdatingAsync(Guid brainId)

    {

        // Both flags come from one status object, so they describe the same moment.
        var status = await GetBrainIndexStatusAsync(brainId);

        return status.IsIndexed && !status.IsBeingIndexed;

    }



    /// <summary>

    /// Checks if welrelio's current entities have a different serialization version than what is written in the index.

    /// </summary>

    public async Task<bool> IsBrainIndexVersionOutdatedAsync(Guid brainId)

    {

        // Not cached; each call sends its own request.
        return bool.Parse(await GetStringAsync($"index/brains/{brainId}/version-outdated"));

    }



    public async Task<List<Guid>> GetThoughtIdsWithTodosAsync(Guid brainId)

    {

        // The thought ids are deserialized from the JSON body.
        return await GetDataAsync<List<Guid>>($"index/brains/{brainId}/thoughts-with-todos");

    }



    #region Search API calls (public methods)



    public async Task<SearchResultsAndInfo> GetAllInBrainAsync(BrainContext brainContext, CancellationTokenSource? cancellationTokenSource, SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)

    {

        // An empty query with MaxResults set to int.MaxValue asks for every entity in the brain.
        var searchParams = new SearchRequest

        {

            SearchId = Guid.NewGuid(),

            Query = "",

            UserId = brainContext.Brain.AccessContext.UserId,

            SearchType = SearchType.AllInBrain,

            SearchMode = searchMode,

            CurrentBrain = brainContext.BrainId,

            MaxResults = int.MaxValue,

            IncludeForgottenThoughtsSettingOverride = includeForgottenThoughtsSettingOverride,

            HidePrivateThoughtsSettingOverride = hidePrivateThoughtsSettingOverride

        };



        // Passes no display callback, so nothing is shown until all results are in.
        return await CallSearchApiAsync(searchParams, 

            brainContext.Brain.AccessContext.UserId, 

            null, 

            cancellationTokenSource);

    }



    public async Task<SearchResultsAndInfo> PerformSearchInCurrentBrainAsync(string queryString, int maxResults, BrainContext brainContext, Action<List<SearchResult>>? displayAvailableResults, 

        CancellationTokenSource? cancellationTokenSource, SearchMode searchMode = SearchMode.Default, 

        bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)

    {

        // Searches only the brain in the given context, for that brain's user.
        var searchParams = new SearchRequest

        {

            SearchId = Guid.NewGuid(),

            Query = queryString,

            UserId = brainContext.Brain.AccessContext.UserId,

            SearchType = SearchType.CurrentBrain,

            SearchMode = searchMode,

            CurrentBrain = brainContext.BrainId,

            MaxResults = maxResults,

            IncludeForgottenThoughtsSettingOverride = includeForgottenThoughtsSettingOverride,

            HidePrivateThoughtsSettingOverride = hidePrivateThoughtsSettingOverride

        };



        // Partial results reach displayAvailableResults as chunks stream in.
        return await CallSearchApiAsync(searchParams, 

            brainContext.Brain.AccessContext.UserId, 

            displayAvailableResults, 

            cancellationTokenSource);

    }



    public async Task<SearchResultsAndInfo> PerformSearchInOtherBrainsAsync(string queryString, int maxResults, Guid userId, 

        List<Guid> otherBrainIds, Action<List<SearchResult>>? displayAvailableResults, 

        CancellationTokenSource? cancellationTokenSource, 

        SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)

    {

        // With no brains to search, returns an empty result without contacting the server.
        if (otherBrainIds.Count == 0)

        {

            return new SearchResultsAndInfo(new List<SearchResult>(), new List<string>()); 

        }



        // Brains are given explicitly through OtherBrains and CurrentBrain is left unset. Results
        // are marked external during conversion.
        var searchParams = new SearchRequest

        {

            SearchId = Guid.NewGuid(),

            Query = queryString,

            UserId = userId,

            SearchType = SearchType.OtherBrains,

            SearchMode = searchMode,

            OtherBrains = otherBrainIds,

            MaxResults = maxResults,

            IncludeForgottenThoughtsSettingOverride = includeForgottenThoughtsSettingOverride,

            HidePrivateThoughtsSettingOverride = hidePrivateThoughtsSettingOverride

        };



        return await CallSearchApiAsync(searchParams, userId, displayAvailableResults, cancellationTokenSource);

    }



    public async Task<SearchResultsAndInfo> PerformSearchInPublicBrainsAsync(string queryString, 

        int maxResults, Guid userId, List<Guid> excludeBrainIds, Action<List<SearchResult>>? displayAvailableResults, 

        CancellationTokenSource? cancellationTokenSource, 

        SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)

    {

        // Unlike the other-brains search, an empty exclude list does not short-circuit. The
        // request is still sent.
        var searchParams = new SearchRequest

        {

            SearchId = Guid.NewGuid(),

            Query = queryString,

            UserId = userId,

            SearchType = SearchType.PublicBrains,

            SearchMode = searchMode,

            ExcludeBrains = excludeBrainIds,

            MaxResults = maxResults,

            IncludeForgottenThoughtsSettingOverride = includeForgottenThoughtsSettingOverride,

            HidePrivateThoughtsSettingOverride = hidePrivateThoughtsSettingOverride

        };



        return await CallSearchApiAsync(searchParams, userId, displayAvailableResults, cancellationTokenSource);

    }



    public async Task<SearchResultsAndInfo> PerformFullSearchAsync(string queryString, int maxResults, BrainContext brainContext, List<Guid> otherBrainIds, 

        Action<List<SearchResult>>? displayAvailableResults, CancellationTokenSource? cancellationTokenSource, 

        SearchMode searchMode = SearchMode.Default, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)

    {

        // Carries both CurrentBrain and OtherBrains. Its results are not marked external, because
        // conversion flags only the OtherBrains and PublicBrains types.
        var searchParams = new SearchRequest

        {

            SearchId = Guid.NewGuid(),

            Query = queryString,

            UserId = brainContext.Brain.AccessContext.UserId,

            SearchType = SearchType.FullSearch,

            SearchMode = searchMode,

            OtherBrains = otherBrainIds,

            CurrentBrain = brainContext.BrainId,

            MaxResults = maxResults,

            IncludeForgottenThoughtsSettingOverride = includeForgottenThoughtsSettingOverride,

            HidePrivateThoughtsSettingOverride = hidePrivateThoughtsSettingOverride

        };

        return await CallSearchApiAsync(searchParams, brainContext.Brain.AccessContext.UserId, displayAvailableResults, cancellationTokenSource);

    }



    #endregion Search API calls (public methods)



    #region Search API calls (helper methods)





    /// <summary>
    /// POSTs the request, then streams "search/{SearchId}/results" and turns each "data:" chunk of
    /// DTOs into SearchResults. Cancellation before or during streaming returns what has been
    /// gathered so far, and so does a TaskCanceledException, which an HttpClient timeout also
    /// raises. Other exceptions, including those thrown by ConvertSearchResultAsync, propagate. The
    /// returned string list is always empty.
    /// </summary>
    private async Task<SearchResultsAndInfo> CallSearchApiAsync(SearchRequest searchRequest, Guid userId, Action<List<SearchResult>>? displayAvailableResults, 

        CancellationTokenSource? cancellationTokenSource)

    {

        var searchResults = new List<SearchResult>();

        // A source already cancelled sends nothing.
        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)

        {

            return new SearchResultsAndInfo(searchResults, new List<string>()); 

        }  



        var sw = Stopwatch.StartNew();



        try

        {

            // First, we need to send the search params to search api

            var content = new StringContent(JsonSerializer.Serialize(searchRequest, _jsonOptions), 

                            Encoding.UTF8, "application/json");



            // With a null source, "?? default" gives CancellationToken.None, so the request cannot
            // be cancelled.
            var response = await _httpClient.PostAsync(GetRequestUrl("search"), content, cancellationTokenSource?.Token ?? default);

            response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



            // Cancellation during the POST returns before the results stream is opened.
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)

            {

                return new SearchResultsAndInfo(searchResults, new List<string>()); 

            }



            // Now we can get the search results from the response (don't buffer the entire response)

            response = await _httpClient.GetAsync(GetRequestUrl($"search/{searchRequest.SearchId!.Value}/results"), 

                HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource?.Token ?? default);



            // Every caller sets SearchId to Guid.NewGuid(), so the "!.Value" used in the results
            // URL holds. ResponseHeadersRead lets lines be processed as they arrive.
            response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)

            {

                // The results list is still empty at this point, so this is equivalent to
                // returning it.
                return new SearchResultsAndInfo(new List<SearchResult>(), new List<string>());

            }



            logger.Debug($"Request to search brain sent for \"{searchRequest.Query}\"");



            // Read the stream directly from the HTTP response

            var stream = await response.Content.ReadAsStreamAsync(cancellationTokenSource?.Token ?? default);

            using var reader = new StreamReader(stream);



            // Cancellation is checked before each line. The break keeps results already gathered
            // and falls through to the final log.
            while (!reader.EndOfStream)

            {

                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)

                {

                    logger.Debug($"Search cancelled for \"{searchRequest.Query}\"");

                    break;

                }



                string? line = await reader.ReadLineAsync(cancellationTokenSource?.Token ?? default);



                // Only "data:" lines carry results. Each holds one SearchResultsChunk.
                if (!string.IsNullOrEmpty(line) && line.StartsWith("data:"))

                {

                    // Deserialize the JSON data into a list of search results

                    var resultsChunk = JsonSerializer.Deserialize<SearchResultsChunk>(line.Substring(5), _jsonOptions);



                    // Convert each SearchResultDto to a SearchResult

                    foreach (var resultDto in resultsChunk.Results)

                    {

                        // Null DTOs are logged and skipped instead of stopping the stream.
                        if (resultDto != null)

                        {

                            // Marks results as external only for OtherBrains and PublicBrains
                            // searches.
                            var searchResult = await ConvertSearchResultAsync(resultDto, userId, 

                                searchRequest.SearchType == SearchType.OtherBrains || searchRequest.SearchType == SearchType.PublicBrains);



                            // Null when no brain context could be borrowed, the entity is missing,
                            // or the entity type is unexpected. These hits are dropped quietly.
                            if (searchResult != null)

                            {

                                searchResults.Add(searchResult);

                            }

                        }

                        else

                        {

                            logger.Warn($"Received null search result for query \"{searchRequest.Query}\".");

                        }

                    }



                    // The callback gets the whole growing list, not just the new chunk. A first
                    // chunk of 3 hits shows 3, and a second chunk of 2 shows the same list with 5.
                    // Holding the reference also reveals later additions.
                    if (searchResults.Count > 0)

                    {

                        logger.Debug($"Displaying {searchResults.Count} results in {sw.ElapsedMilliseconds} ms.");



                        displayAvailableResults?.Invoke(searchResults);

                    }

                }

            }

        }

        catch (TaskCanceledException)

        {

            // Cancellation triggers this exception

            logger.Debug($"Search cancelled for \"{searchRequest.Query}\"");

        }



        // Reached after a normal end, a loop break or a caught cancellation.
        logger.Debug($"Finished getting search results for \"{searchRequest.Query}\" in {sw.ElapsedMilliseconds} ms.");

        return new SearchResultsAndInfo(searchResults, new List<string>());

    }



    /// <summary>
    /// Each entity branch borrows a context, loads the entity inside try/catch, releases the
    /// context, and then rethrows any captured exception. A context is therefore returned to the
    /// cache even when loading fails. Brain metadata is then copied from the DTO.
    /// </summary>
    private async Task<SearchResult?> ConvertSearchResultAsync(SearchResultDto resultDto, Guid userId, bool isExternalResult)

    {

        SearchResult? searchResult = null;



        switch (resultDto.EntityType)

        {

            case EntityType.Thought:



                // Returns null rather than failing when welrelio context is unavailable, so that
                // result is dropped quietly.
                var thoughtBrainContext = await _brainContextCache.TryGetBrainContextAsync(resultDto.BrainId!.Value, userId);

                // When no context can be borrowed, the hit is dropped without an error.
                if (thoughtBrainContext == null)

                {

                    return null;

                }



                Exception? thoughtEx = null;

                try

                {

                    // SourceId is required for thoughts. A null value throws inside the try, so
                    // the context is still released.
                    var thought = (await thoughtBrainContext.GetThoughtAsync(resultDto.SourceId!.Value)).Thought;

                    if (thought is not null)

                    {

                        searchResult = SearchResult.FromSearchableEntity(thought);

                    }

                }

                catch (Exception ex)

                {

                    thoughtEx = ex;

                }



                // Runs whether or not loading threw, because the exception was captured rather
                // than allowed to escape.
                await _brainContextCache.ReleaseBrainContextAsync(thoughtBrainContext);

                if (thoughtEx is not null)

                {

                    throw thoughtEx;

                }



                break;

            case EntityType.Link:



                // Same borrow, load, release and rethrow sequence as the thought branch.
                var linkBrainContext = await _brainContextCache.TryGetBrainContextAsync(resultDto.BrainId!.Value, userId);

                if (linkBrainContext == null)

                {

                    return null;

                }



                Exception? linkEx = null;

                try

                {

                    var link = (await linkBrainContext.GetLinkAsync(resultDto.SourceId!.Value)).Link;

                    if (link is not null)

                    {

                        searchResult = SearchResult.FromSearchableEntity(link);

                    }

                }

                catch (Exception ex)

                {

                    linkEx = ex;

                }

                // Released before any captured exception is rethrown.
                await _brainContextCache.ReleaseBrainContextAsync(linkBrainContext);

                if (linkEx is not null)

                {

                    throw linkEx;

                }



                break;

            case EntityType.Attachment:



                // Attachment hits come in two forms, notes files and other attachments. Both are
                // shown through the thought that owns them.
                var fileBrainContext = await _brainContextCache.TryGetBrainContextAsync(resultDto.BrainId!.Value, userId);

                if (fileBrainContext == null)

                {

                    return null;

                }



                Exception fileEx = null;

                try

                {

                    // For notes, SourceId and SourceEntityType identify the owning entity, not the
                    // attachment.
                    if (resultDto.ResultType == SearchResultType.Note)

                    {

                        // It's a note, so the source ID is the entity ID of the source of the note

                        var notesAttachment = await fileBrainContext.GetNotesAttachmentAsync(resultDto.SourceId!.Value, resultDto.SourceEntityType);

                        if (notesAttachment != null)

                        {

                            // The notes owner is looked up by SourceId as a thought. If it is not
                            // found, no result is produced.
                            var notesSource = (await fileBrainContext.GetThoughtAsync(notesAttachment.SourceId))?.Thought;

                            if (notesSource != null)

                            {

                                searchResult = SearchResult.FromNotesFile(notesSource, notesAttachment.Id, notesAttachment.SourceType);

                            }

                        }

                    }

                    else

                    {

                        // It's an attachment, so the source ID is the attachment ID

                        var attachment = await fileBrainContext.GetAttachmentAsync(resultDto.AttachmentId!.Value);



                        // A missing attachment or owning thought leaves searchResult null, and the
                        // hit is dropped.
                        if (attachment != null)

                        {

                            // Even if the attachment source is a thought, calendar event, or link,

                            // we need to find welrelio entity for the thought of that entity and display it instead

                            var attachmentSource = (await fileBrainContext.GetThoughtAsync(attachment.SourceId))?.Thought;



                            if (attachmentSource != null)

                            {

                                searchResult = SearchResult.FromAttachmentFile(attachmentSource, attachment.Name, attachment.Id, attachment.SourceType);

                            }

                        }

                    }

                }

                catch (Exception ex)

                {

                    fileEx = ex;

                }



                // Released before any captured exception is rethrown, as in the other branches.
                await _brainContextCache.ReleaseBrainContextAsync(fileBrainContext);

                if (fileEx is not null)

                {

                    throw fileEx;

                }



                break;

            default:

                // Any entity type other than thought, link or attachment is logged and skipped.
                logger.Warn($"Unexpected entity type in search result. EntityType: {resultDto.EntityType}");

                return null;

        }



        if (searchResult is null)

        {

            return null;

        }



        // These DTO values overwrite whatever the factory set. BrainId must be non-null here, as
        // every branch already relied on.
        searchResult.AccessType = resultDto.AccessType;

        searchResult.BrainId = resultDto.BrainId!.Value;

        searchResult.BrainName = resultDto.BrainName;



        // Only external hits carry a source name and the other-brain marker.
        if (isExternalResult)

        {

            searchResult.IsFromOtherBrain = true;

            searchResult.SourceName = resultDto.SourceName;

        }



        return searchResult;

    }



    #endregion Search API calls (helper methods)



    #region Unchanged methods that don't call Search API



    /// <summary>
    /// Runs locally through the static Lucene helper, with no request to the search API.
    /// </summary>
    public string CreateEscapedQuery(string query)

    {

        return LuceneSearcher.CreateEscapedQueryStatic(query);

    }



    /// <summary>
    /// Suggestions are also computed locally by the static Lucene helper.
    /// </summary>
    public List<string> GetSuggestedSearches(string queryText)

    {

        return LuceneSearcher.GetSuggestedSearchesStatic(queryText);

    }



    #endregion Unchanged methods that don't call Search API



    #region New methods (Actual indexing)



    /// <summary>
    /// A non-success status is logged, when a problem body is present, and then thrown.
    /// </summary>
    public async Task StopIndexingBrainAsync(Guid brainId)

    {

        var response = await _httpClient.PostAsync(GetRequestUrl($"index/brains/{brainId}/stop"), null);

        await CheckResponseSuccessStatusAndLogProblemAsync(response);

    }



    public Task<bool> IsAnyBrainIndexingAsync()

    {

        throw new NotImplementedException("IsAnyBrainIndexingAsync is not implemented for RemoteSearcher");

    }



    public Task<List<Guid>> GetBrainsBeingIndexedAsync()

    {

        throw new NotImplementedException("GetBrainsBeingIndexedAsync is not implemented for RemoteSearcher");

    }



    public Task StopAllIndexingAsync()

    {

        throw new NotImplementedException("StopAllIndexingAsync is not implemented for RemoteSearcher");

    }



    /// <summary>
    /// Runs in the background on Task.Run. It POSTs a rebuild request, then streams "build-status"
    /// and routes each update to the matching callback. The returned task finishes only when the
    /// stream ends. Failures are logged, apart from TaskCanceledException, and reported through
    /// onIndexIncomplete instead of being thrown. brainContext is not used.
    /// </summary>
    public async Task IndexBrainAsync(BrainContext brainContext, Guid brainId, Func<Guid, Task>? onIndexStartedAsync, Action<Guid, int, int, int>? onIndexCompleted, 

        Action<Guid, int, int, int, string> progressNotification, Action<Guid, string>? onIndexIncomplete, 

        bool forceIndex = false)

    {

        // To ensure that this does not block the UI thread, we'll run it in the background

        await Task.Run(async () =>

        {

            try

            {

                // The bool is formatted by interpolation, so the path ends in "rebuild/True" or
                // "rebuild/False".
                var response = await _httpClient.PostAsync(GetRequestUrl($"index/brains/{brainId}/rebuild/{forceIndex}"), null);

                response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



                // ResponseHeadersRead lets progress lines be handled as they arrive instead of
                // after the build ends.
                response = await _httpClient.GetAsync(GetRequestUrl($"index/brains/{brainId}/build-status"), HttpCompletionOption.ResponseHeadersRead);

                response = await CheckResponseSuccessStatusAndLogProblemAsync(response);



                // Read the stream directly from the HTTP response

                var stream = await response.Content.ReadAsStreamAsync();

                using var reader = new StreamReader(stream);



                while (!reader.EndOfStream)

                {

                    string? line = await reader.ReadLineAsync();



                    if (!string.IsNullOrEmpty(line) && line.StartsWith("data:"))

                    {

                        var update = JsonSerializer.Deserialize<IndexingUpdate>(line.Substring(5), _jsonOptions);



                        // Update types without a case are ignored. A null update throws, and the
                        // catch below reports it as incomplete.
                        switch (update.IndexingUpdateType)

                        {

                            case IndexingUpdateType.Started:



                                if (onIndexStartedAsync != null)

                                {

                                    // The started callback is awaited, so stream reading pauses
                                    // until it finishes.
                                    await onIndexStartedAsync(brainId);

                                }

                                break;

                            case IndexingUpdateType.Incomplete:



                                onIndexIncomplete?.Invoke(brainId, update.ErrorMessage);

                                break;

                            case IndexingUpdateType.Progress:



                                // Invoked with "?." even though the parameter is non-nullable, so
                                // a null callback is tolerated.
                                progressNotification?.Invoke(brainId,

                                                             update.Thoughts,

                                                             update.Links,

                                                             update.Attachments,

                                                             update.Status);

                                break;

                            case IndexingUpdateType.Completed:



                                // Invoke callback when indexing is complete

                                onIndexCompleted?.Invoke(brainId, update.Thoughts, update.Links, update.Attachments);

                                break;

                        }

                    }

                }

            }

            catch (Exception ex)

            {

                // Don't log cancellations

                if (ex is not TaskCanceledException)

                {

                    logger.Error($"Caught exception: {ex}");

                }



                // Also runs for cancellations, passing the exception message. Exceptions thrown by
                // the callbacks themselves end up here too.
                onIndexIncomplete?.Invoke(brainId, ex.Message);

            }

        });

    }



    /// <summary>
    /// Returns a cached status for up to one second. A call at t=0 fetches, t=0.5s reuses it, and
    /// t=1.2s fetches again. Two concurrent misses both fetch and the later write wins. A failed
    /// fetch leaves the old entry unchanged.
    /// </summary>
    private async Task<IndexStatus> GetBrainIndexStatusAsync(Guid brainId)

    {

        if (_brainIndexStatusCache.TryGetValue(brainId, out var cached) && DateTime.UtcNow - cached.CachedAt < BRAIN_INDEX_STATUS_CACHE_TTL)

        {

            return cached.Status;

        }



        var status = await GetDataAsync<IndexStatus>($"index/brains/{brainId}/status");

        // Stamped after the response arrives, so the one second counts from receipt.
        _brainIndexStatusCache[brainId] = (DateTime.UtcNow, status);

        return status;

    }



    /// <summary>

    /// This is ignored so that Vulcan (plugin) can index the attachment source asynchronously,

    /// knowing that the data will eventually be indexed

    /// </summary>

    public async Task AddOrUpdateAttachmentSourceInIndexAsync(BrainContext brainContext, IAttachmentSource entity, bool indexAttachments, bool indexCalendarEvents, IEnumerable<Guid>? tagIds = null)

    {

        // Vulcan asynchronously adds or updates the attachment source in the index

        // since the data is being indexed remotely

        await Task.CompletedTask; 

    }



    /// <summary>

    /// This is ignored so that Vulcan (plugin) can index the attachment asynchronously,

    /// knowing that the data will eventually be indexed

    /// </summary>

    public async Task AddOrUpdateAttachmentInIndexAsync(BrainContext brainContext, Attachment attachment, IAttachmentSource source)

    {

        // Returns an already-finished task without contacting the search API.
        await Task.CompletedTask;

    }



    /// <summary>

    /// This is ignored so that Vulcan (plugin) can index the event asynchronously,

    /// knowing that the data will eventually be indexed

    /// </summary>

    public async Task AddOrUpdateEventInIndexAsync(BrainContext brainContext, CalendarEvent calendarEvent, IAttachmentSource source)

    {

        // Returns an already-finished task without contacting the search API.
        await Task.CompletedTask;

    }



    /// <summary>
    /// Returns without sending a request, so this call removes nothing from the remote index.
    /// </summary>
    public async Task RemoveEntityFromIndexAndCommitAsync(Guid entityId, Guid brainId, Guid userId)

    {

        await Task.CompletedTask;

    }



    /// <summary>
    /// Returns without sending a request, so this call removes nothing from the remote index.
    /// </summary>
    public async Task RemoveBrainFromIndexAndCommitAsync(Guid brainId, Guid userId)

    {

        await Task.CompletedTask;

    }



    /// <summary>

    /// Note: Whenever updating the index in the future by writing a custom source updater, we must ensure it is up-to-date

    /// before updating since there may be a delay in syncing (async message).

    /// </summary>

    public async Task PerformIndexIntegrityCheckAsync(BrainContext brainContext, List<IAttachmentSource> attachmentSources, List<Attachment> attachments, 

        List<CalendarEvent> events, List<Guid> deletedEntitiesIds, Func<Task>? integrityCheckCompletedAsync, Func<Task>? integrityCheckFailedAsync)

    {

        // Flattens the sources, attachments, events and deleted ids into one list of
        // IndexIntegrityEntityInfo and POSTs it for the brain. Any failure is logged and
        // integrityCheckFailedAsync runs. integrityCheckCompletedAsync then runs in both cases,
        // after the failure callback. An exception from the failure callback itself would skip the
        // completion callback.
        try

        {

            // The bool argument records whether the entity's source is a thought.
            var entityIds = attachmentSources.Select(entity => new IndexIntegrityEntityInfo(entity.Id,

                                                                                             entity.SourceType == Attachment.EntityType.Thought,

                                                                                             isAttachmentSource: true))

                                                .ToList();

            entityIds.AddRange(attachments.Select(attachment => new IndexIntegrityEntityInfo(attachment.Id, 

                                                                                            attachment.SourceType == Attachment.EntityType.Thought,

                                                                                            isAttachment: true))

                                                    .ToList());

            entityIds.AddRange(events.Select(calEvent => new IndexIntegrityEntityInfo(calEvent.Id,

                                                                                      calEvent.SourceType == CalendarEvent.EntityType.Thought,

                                                                                      isCalendarEvent: true))

                                                     .ToList());

            // Deleted entities carry only their id and the deleted flag.
            entityIds.AddRange(deletedEntitiesIds.Select(entityId => new IndexIntegrityEntityInfo(entityId, isDeleted: true)).ToList());



            var brainId = brainContext.BrainId;



            var content = new StringContent(JsonSerializer.Serialize(entityIds, _jsonOptions),

                Encoding.UTF8, "application/json");



            var response = await _httpClient.PostAsync(GetRequestUrl($"index/brains/{brainId}/integrity-check"), content);

            // Checked with EnsureSuccessStatusCode directly, so no problem body is logged, but the
            // catch below still handles the failure.
            response.EnsureSuccessStatusCode();

        }

        catch (Exception ex)

        {

            logger.Error($"Error during index integrity check: \nException: {ex}");

            if (integrityCheckFailedAsync != null)

            {

                await integrityCheckFailedAsync();

            }

        }



        // Completes even if there is an error

        if (integrityCheckCompletedAsync != null)

        {

            await integrityCheckCompletedAsync();

        }

    }



    public async Task<DateTime> GetServerStartTimeAsync()

    {

        try

        {

            var response = await GetStringAsync("index/starttime");

            // The server's start time arrives as a JSON date string.
            return JsonSerializer.Deserialize<DateTime>(response, _jsonOptions);

        }

        catch (HttpRequestException)

        {

            // A network failure or non-success status yields DateTime.MinValue. JSON errors and
            // timeouts still propagate.
            return DateTime.MinValue;

        }

    }



    /// <summary>
    /// True only for a 2xx reply from "index/status". A reachable server that reports an error is
    /// logged at Info, and an exception is logged at Error. Both return false.
    /// </summary>
    public async Task<bool> PerformConnectionHealthCheckAsync()

    {

        try

        {

            var response = await _httpClient.GetAsync(GetRequestUrl("index/status"));



            if (response.IsSuccessStatusCode)

            {

                return true;

            }



            logger.Info($"Connection is alive, but the server returned an error. Status code: {response.StatusCode}");

        }

        catch(Exception ex)

        {

            logger.Error($"Connection check failed: {ex}");

        }



        return false;

    }



    public async Task<bool> PerformHotBackupAsync(string? path = null, bool isUpdatingPrevBackup = false)

    {

        try

        {

            // path is not sent, so the server chooses the backup location. The flag appears in the
            // URL as "True" or "False".
            var response = await _httpClient.GetAsync(GetRequestUrl($"index/backup/{isUpdatingPrevBackup}"));



            if (response.IsSuccessStatusCode)

            {

                return true;

            }



            // A non-success reply returns false instead of throwing.
            logger.Info($"Backup completed but was not successful. Status code: {response.StatusCode}");

        }

        catch (Exception ex)

        {

            logger.Error($"Backup failed. \nException: {ex}");

        }



        return false;

    }



    public async Task<List<string>> GetIndexBackupPathsAsync(bool sortByMostRecent = true)

    {

        var response = await GetStringAsync($"index/backup/list/{sortByMostRecent}");

        var data = JsonSerializer.Deserialize<List<string>>(response, _jsonOptions);



        // A JSON "null" body gives an empty list.
        return data ?? new List<string>();

    }



    public async Task<bool> RestoreIndexFromBackupAsync(string backupPath)

    {

        // The encoded path forms a single URL segment, and the JSON bool body reports whether the
        // restore succeeded. A non-success status throws HttpRequestException.
        var response = await GetStringAsync("index/backup/restore/" + Encode(backupPath));



        return JsonSerializer.Deserialize<bool>(response, _jsonOptions);

    }



    #endregion New methods (Actual indexing)

}
