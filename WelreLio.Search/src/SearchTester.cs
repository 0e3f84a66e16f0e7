using System.Diagnostics;
using WelreLio.Client;

namespace WelreLio.Search;

/// <summary>
/// Runs a query against the current brain through ISearcher and reports the hits and time taken,
/// for checking the search index by hand.
/// </summary>
public class SearchTester
{
    private readonly ISearcher _searcher;

    public SearchTester(ISearcher searcher)
    {
        _searcher = searcher;
    }

    public async Task<string> RunAsync(BrainContext brainContext, string query, int maxResults = 50)
    {
        var stopwatch = Stopwatch.StartNew();
        var results = await _searcher.PerformSearchInCurrentBrainAsync(query, maxResults, brainContext, null, new CancellationTokenSource());
        return $"\"{query}\": {results.SearchResults.Count} results in {stopwatch.ElapsedMilliseconds} ms\n" +
               string.Join("\n", results.SearchResults.Select(r => r.DisplayString));
    }
}
