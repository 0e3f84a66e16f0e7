using WelreLio.Core;

namespace WelreLio.Search;

/// <summary>
/// A search input's current results and state, raised to the controls that show them.
/// </summary>
public class DisplaySearchResultsEventArgs : EventArgs
{
    public string DisplayQueryText { get; set; }
    public string SearchQueryText { get; set; }
    public List<SearchResult> SearchResults { get; set; } = new();
    public bool IsSearchingCurrentBrain { get; set; }
    public bool IsSearchingOtherBrains { get; set; }
    public bool IsSearchingPublicBrains { get; set; }
    public bool IsGettingAllInBrain { get; set; }
    public bool IsIndexWarmingUp { get; set; }
    public bool IsBrainIndexUpdating { get; set; }
    public bool HideSearchOutput { get; set; }
    public bool CanLoadMore { get; set; }
    /// <summary>Sources whose results were updated in place.</summary>
    public List<Guid> ModifiedSourceIds { get; set; }
    public bool ItemsRemoved { get; set; }
}
