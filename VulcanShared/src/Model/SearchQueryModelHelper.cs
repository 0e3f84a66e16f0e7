/*
 * Static helpers for the search query model, a map from prefix string to the filter values chosen
 * for it. They compare two models, list the prefixes that take one value, and build a value entry.
 */
using WelreLio.Core.Model;

namespace VulcanShared.Model;

public static class SearchQueryModelHelper
{
    /// <summary>
    /// True when both models have the same keys and each key's list holds the same set of items,
    /// compared with SearchQueryModelInfo's equality. Order and duplicates are ignored.
    /// </summary>
    public static bool IsSameSearchQueryModel(Dictionary<string, List<SearchQueryModelInfo>> modelA, Dictionary<string, List<SearchQueryModelInfo>> modelB) =>
        modelA.Keys.ToHashSet().SetEquals(modelB.Keys) &&
        modelA.All(kvp => kvp.Value.ToHashSet().SetEquals(modelB[kvp.Key]));

    public static bool IsSingleValueFilter(SearchFilterPrefix prefix)
    {
        return prefix switch
        {
            SearchFilterPrefix.Type => true,
            SearchFilterPrefix.Access => true,
            SearchFilterPrefix.Created => true,
            SearchFilterPrefix.Modified => true,
            SearchFilterPrefix.AttachmentType => true,
            SearchFilterPrefix.AttachmentSize => true,
            _ => false,
        };
    }
            
    /// <summary>
    /// Spaces and double quotes are trimmed from both ends of the display text only.
    /// </summary>
    public static SearchQueryModelInfo CreateSearchQueryModelInfo(string prefixString, Guid valueId, string filterValue, SearchFilterPrefix filterPrefix) => 
        new SearchQueryModelInfo { Id = valueId, DisplayText = filterValue.Trim([' ', '"']), FilterPrefixString = prefixString, FilterPrefix = filterPrefix };
}
