using System.Text;
using WelreLio.Search;
using WelreLio.Core.Model;
using VulcanShared.Controls.Menus;

namespace VulcanShared.Model;
public class SearchQueryModelManager
{
    private readonly Func<List<Thought>>? _getTypesListFunc;
    private readonly Func<List<Thought>>? _getTagsListFunc;
    
    public event Action? OnModelChanged;
    public Dictionary<string, List<SearchQueryModelInfo>> SearchQueryModel { get; private set; } = new();
    public string CurrentFilterPrefix { get; private set; } = string.Empty;
    public string SimpleQueryText { get; set; } = string.Empty;
    public string AdvancedQueryText { get; set; } = string.Empty;


    public SearchQueryModelManager(Func<List<Thought>>? getTypesListFunc = null, Func<List<Thought>>? getTagsListFunc = null)
    {
        _getTypesListFunc = getTypesListFunc;
        _getTagsListFunc = getTagsListFunc;
    }

    public void SetCurrentFilterPrefix(string filterPrefixString)
    {
        CurrentFilterPrefix = filterPrefixString;
        // Registering a prefix adds an empty list without raising OnModelChanged.
        if (!SearchQueryModel.ContainsKey(filterPrefixString))
        {
            SearchQueryModel[filterPrefixString] = new List<SearchQueryModelInfo>();
        }
    }

    public void RemoveFilterFromModel(string filterPrefix)
    {
        if (SearchQueryModel.ContainsKey(filterPrefix))
        {
            SearchQueryModel.Remove(filterPrefix);
        }

        OnModelChanged?.Invoke();
    }

    public void ClearSearchQueryModel()
    {
        SearchQueryModel.Clear();
        OnModelChanged?.Invoke();
    }

    public void AddFilterToModel(string prefixString, SearchQueryModelInfo modelInfo)
    {
        // If the prefix chosen from the filter selection menu doesn't exist in the model,
        // create a new list and add the model
        if (!SearchQueryModel.ContainsKey(prefixString))
        {
            SearchQueryModel[prefixString] = new List<SearchQueryModelInfo>();
        }

        // Duplicate values are not added, but OnModelChanged still fires.
        if (!SearchQueryModel[prefixString].Contains(modelInfo))
        {
            // For single-value filters, adding a new value replaces the old one instead of
            // appending to it.
            if (SearchQueryModelHelper.IsSingleValueFilter(SearchFilterPrefixMenu.GetFilterEnumFromString(prefixString)))
            {
                SearchQueryModel[prefixString].Clear();
            }
            SearchQueryModel[prefixString].Add(modelInfo);
        }

        OnModelChanged?.Invoke();
    }

    public void RemoveFilterValueFromModel(string prefixString, SearchQueryModelInfo modelInfo)
    {
        if (SearchQueryModel.TryGetValue(prefixString, out var value))
        {
            value.Remove(modelInfo);

            // An empty value list is removed with its prefix, so HasFilters counts only prefixes
            // that still have values.
            if (value.Count == 0)
            {
                SearchQueryModel.Remove(prefixString);
            }
        }

        OnModelChanged?.Invoke();
    }

    public void SetSearchQueryModel(Dictionary<string, List<SearchQueryModelInfo>> model)
    {
        // The caller's dictionary is used as is, not copied, so later changes made through either
        // reference affect both.
        SearchQueryModel = model;

        OnModelChanged?.Invoke();
    }

    public string BuildAdvancedQueryFromSimpleDisplayQuery(string simpleDisplayQueryText)
    {
        var newAdvancedDisplayQuery = new StringBuilder();
        foreach (var key in SearchQueryModel)
        {
            foreach (var value in key.Value)
            {
                // Surround in quotes if filter display text contains space
                var filterSearchValue = value.DisplayText.Contains(' ') ? '\"' + value.DisplayText + '\"' : value.DisplayText;
                var displayPrefix = key.Key + filterSearchValue;
                // A leading space is added unless one is already there. The final Trim removes the
                // first separator, so two values give "p1v1 p2v2".
                newAdvancedDisplayQuery.Append(displayPrefix.StartsWith(' ') ? displayPrefix : ' ' + displayPrefix);
            }
        }

        // append model.ToString to end of simple query string.  
        // If simple query doesn't end with space, add a space 
        return (simpleDisplayQueryText.EndsWith(' ') ? simpleDisplayQueryText : simpleDisplayQueryText + " ") + newAdvancedDisplayQuery.ToString().Trim();
    }

    public Dictionary<string, List<SearchQueryModelInfo>> BuildSearchQueryModelFromAdvancedDisplayQuery(string advancedDisplayQueryText, out string simpleDisplayQuery)
    {
        var model = new Dictionary<string, List<SearchQueryModelInfo>>();
        // The simple query starts as the full input, and the recorded spans are cut out of it
        // afterwards. An empty or null input returns an empty model and leaves the simple query
        // unchanged.
        simpleDisplayQuery = advancedDisplayQueryText;

        if (string.IsNullOrEmpty(advancedDisplayQueryText))
        {
            return model;
        }

        var advancedQueryMatches = SearchConstants.FilterRegex.Matches(advancedDisplayQueryText);

        // Need to track indices and lengths of stuff to remove from the display string in case of match failures, 
        // since you can't remove from the display string as you go through the avanced display query matches
        var removedStringIndicesAndLengths = new List<(int, int)>();

        for (var j = 0; j < advancedQueryMatches.Count; j++)
        {
            var filterValueGroups = advancedQueryMatches[j];

            var filterPrefixMatch = SearchConstants.FilterPrefixRegex.Match(filterValueGroups.Value);
            var filterPrefixString = filterPrefixMatch.Value;

            // The value is whatever follows the prefix in the match. All double quotes are removed
            // from it, so a quoted multi-word value comes back as its bare text.
            var filterValue = filterValueGroups.Value[filterPrefixString.Length..];
            filterValue = filterValue.Replace("\"", "");

            var filterPrefixEnum = SearchFilterPrefixMenu.GetFilterEnumFromString(filterPrefixString);

            // If the query prefix isn't valid, the match won't have an enum value, so just skip it
            if (filterPrefixEnum == SearchFilterPrefix.Undefined)
            {
                // Skipped matches record no removal span, so their text stays in the simple
                // display query.
                continue;
            }

            // Graph filter values (like tags or types) have to resolve to real thoughts in welrelio graph
            Guid graphId = Guid.Empty;
            if (filterPrefixEnum is SearchFilterPrefix.Tag or SearchFilterPrefix.Type)
            {
                var graphThoughtsList = filterPrefixEnum == SearchFilterPrefix.Type ? _getTypesListFunc?.Invoke() : _getTagsListFunc?.Invoke();
                if (graphThoughtsList is not null)
                {
                    // Names are matched ignoring case, and the first hit wins. When no thought
                    // matches, or no list function was supplied, graphId stays Guid.Empty.
                    var thought = graphThoughtsList
                        .Where(t => string.Equals(t.CleanedUpName, filterValue, StringComparison.InvariantCultureIgnoreCase))
                        .ToArray().FirstOrDefault();

                    if (thought is not null)
                    {
                        graphId = thought.Id;
                    }
                }
            }

            // Figure out if the advanced display query match is preceded by a boolean operation.
            //   If those boolean operations preceed the search filter, keep track of them
            //   to remove from the simple display string.

            // If the character before the query prefix string is '+', '!' or '-', 
            // it's a boolean operation, but omit for the simple display text
            var iFilterStartsAt = filterValueGroups.Index - 1;
            // A match at index 0 has nothing before it, so the lookback yields null rather than
            // reading index -1.
            char? insideCharacter = iFilterStartsAt < 0 ? null : advancedDisplayQueryText[iFilterStartsAt];
            if (insideCharacter is '+' or '!' or '-')
            {
                // Save these indices / lengths for removal from the simple query string
                removedStringIndicesAndLengths.Add((iFilterStartsAt, 1));

                // Prepend the search filter with '-' if this is "NOT"
                if (insideCharacter is '!' or '-')
                {
                    // A '!' or '-' and a following NOT both prepend '-', so the prefix can become
                    // "--". That key is then separate from both the plain and the single-dash
                    // forms.
                    filterPrefixString = "-" + filterPrefixString;
                }
            }

            // Look for AND/OR/NOT in front of query filter
            foreach (var boolOp in SearchConstants.BoolOperators)
            {
                var start = Math.Max(0, filterValueGroups.Index - (boolOp.Length + 1));
                // A filter at the very start clamps start to 0, so the slice is shorter than the
                // operator plus a space and cannot match. For "NOT " (length 4) before a match at
                // index 10, the slice is [5..10].
                if (advancedDisplayQueryText[start..filterValueGroups.Index].Equals(boolOp + ' '))
                {
                    // If NOT is in front of the filter, prepend the filter prefix string with '-'
                    if (boolOp == "NOT")
                    {
                        filterPrefixString = "-" + filterPrefixString;
                    }

                    // Save these indices / lengths for removal from the simple query string
                    removedStringIndicesAndLengths.Add((start, boolOp.Length + 1));
                    break;
                }
            }

            var modelInfo = SearchQueryModelHelper.CreateSearchQueryModelInfo(filterPrefixString, graphId, filterValue, filterPrefixEnum);

            // Add value if prefix exists in dictionary, else create a new list for the value
            if (!model.ContainsKey(filterPrefixString))
            {
                // The first value for a prefix is always added, even when it is empty. Later
                // values are added only when they are non-empty, so at most one empty value can
                // exist per prefix.
                model[filterPrefixString] = [modelInfo];
            }
            else if (!string.IsNullOrEmpty(filterValue))
            {
                model[filterPrefixString].Add(modelInfo);
            }

            // Track the portions of the simple query string to remove
            removedStringIndicesAndLengths.Add((filterValueGroups.Index, filterValueGroups.Length));
        }

        // Remove the portions of the simple query string to display text
        for (var i = removedStringIndicesAndLengths.Count - 1; i >= 0; i--)
        {
            // Entries are removed from the last recorded to the first, so each removal only shifts
            // text after it and earlier indices stay valid. This relies on the recorded spans
            // being in ascending order and not overlapping.
            simpleDisplayQuery = simpleDisplayQuery.Remove(removedStringIndicesAndLengths[i].Item1, removedStringIndicesAndLengths[i].Item2);
        }

        return model;
    }

    public void UpdateDisplayQueryTextFromString(string advancedDisplayQueryText, bool isSimpleSearch, out string simpleDisplayQueryText)
    {
        simpleDisplayQueryText = string.Empty;
        if (isSimpleSearch)
        {
            // Only simple search rebuilds the model and notifies listeners. Advanced search stores
            // the text and leaves the model unchanged.
            var model = BuildSearchQueryModelFromAdvancedDisplayQuery(advancedDisplayQueryText, out simpleDisplayQueryText);

            // This will lead to UI updates for the filters etc.
            SearchQueryModel = model;
            SimpleQueryText = simpleDisplayQueryText;
            OnModelChanged?.Invoke();
        }
        else
        {
            AdvancedQueryText = advancedDisplayQueryText;
        }
    }

    public List<SearchQueryModelInfo>? GetFilterValues(string filterPrefix)
    {
        return SearchQueryModel.TryGetValue(filterPrefix, out var value) ? value : null;
    }

    public bool HasFilters => this.SearchQueryModel.Count > 0;

    public void NotifyModelChanged()
    {
        OnModelChanged?.Invoke();
    }
}
