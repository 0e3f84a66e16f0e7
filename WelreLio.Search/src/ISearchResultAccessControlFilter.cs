/*
 * Declares two asynchronous steps that turn raw search results into display lists. One handles a
 * user's results from other brains, capped by maxResults, and also returns a per-brain count map.
 * The other handles the current brain's results. Both take optional setting overrides.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace WelreLio.Search
{
    public interface ISearchResultAccessControlFilter
    {
        Task<(List<ExternalSearchResult> Results, Dictionary<Guid, int> BrainIdsToResultsCount)> PrepareExternalSearchResultsForDisplayAsync(Guid userId, List<ExternalSearchResult> resultsInOtherBrains, Dictionary<Guid, int> brainIdsToResultsCount, int maxResults, CancellationTokenSource? cancellationTokenSource, bool? showForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);
        Task<List<SearchResult>> PrepareCurrentBrainSearchResultsForDisplayAsync(BrainContext brainContext, List<SearchResult> searchResults, CancellationTokenSource? cancellationTokenSource, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null);
    }
}
