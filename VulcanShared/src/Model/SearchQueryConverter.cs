/*
 * Rewrites a search query typed by the user into the form sent to the search index.
 * ConvertDisplayQueryToInternalQuery finds each filter token, strips its double quotes, and passes
 * the prefix and value to GetSearchFilterTermReplacingNameWithId. That method chooses a rewrite by
 * the parsed prefix. Type and tag names become OR lists of ids, enum names become closed integer
 * ranges, and date and size words become tick or number ranges. The injected providers are called
 * during each conversion, so names are resolved against their current data, and text outside
 * filter tokens is kept unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Search;
using WelreLio.Sys;
using VulcanShared.Controls.Menus;

namespace VulcanShared.Model;

public class SearchQueryConverter
{
    /// <summary>
    /// Only the type tree provider may itself be null. The list providers are always invoked, and a
    /// null result from any provider is treated as an empty list.
    /// </summary>
    private readonly Func<ThoughtTypeTree?>? _getTypesTree;
    private readonly Func<List<Link>?> _getLinkTypesList;
    private readonly Func<List<Thought>?> _getTagsList;
    private readonly ILocalizer _localizer;
    /// <summary>
    /// Supplies the local "now" that sets the default one-day range for Created and Modified
    /// filters.
    /// </summary>
    private readonly Func<DateTime> _getCurrentLocalDate;

    public SearchQueryConverter(Func<ThoughtTypeTree?>? getTypesTree, Func<List<Link>?> getLinkTypesList, Func<List<Thought>?> getTagsList, ILocalizer localizer, Func<DateTime> getCurrentLocalDate)
    {   
        _getTypesTree = getTypesTree;
        _getLinkTypesList = getLinkTypesList;
        _getTagsList = getTagsList;
        _localizer = localizer;
        _getCurrentLocalDate = getCurrentLocalDate;
    }

    /// <summary>
    /// break up query text into tokens matching SearchConstants.FilterRegex expression and
    /// replace each filter term with its internal representation:
    /// - replace display names with item ids in filter value
    /// - replace display values with internal value ranges
    /// </summary>
    /// <param name="displayQueryText"></param>
    /// <returns>result query</returns>
    public string ConvertDisplayQueryToInternalQuery(string displayQueryText)
    {
        if (string.IsNullOrEmpty(displayQueryText)) 
            return "";
        
        // The matches are computed once, on the original text. Replacing from the last match back
        // to the first keeps the Index of every match still to be processed valid, even when
        // replacements change the length.
        var result = displayQueryText;
        var matches = SearchConstants.FilterRegex.Matches(result);
        //start replacing from rightmost filter prefix
        for (int i = matches.Count - 1; i >= 0 ; i--)
        {
            // The prefix is matched again inside the token, and the value is everything after it,
            // so a token with no value yields an empty filterValue.
            var filterPrefixString = SearchConstants.FilterPrefixRegex.Match(matches[i].Value).Value;
            var filterValue = matches[i].Value.Substring(filterPrefixString.Length);
            // All double quotes are removed, not only the outer ones, so a quoted multi-word value
            // compares against plain item names.
            filterValue = filterValue.Replace("\"","");

            var filterTerm = GetSearchFilterTermReplacingNameWithId(filterPrefixString, filterValue);
            // Remove followed by Insert at the same index replaces the token in place. Only text
            // after this index has changed so far.
            result = result.Remove(matches[i].Index, matches[i].Length);
            result = result.Insert(matches[i].Index, filterTerm);
        }
        return result;
    }

    private string GetSearchFilterTermReplacingNameWithId(string filterPrefixString, string filterValue)
    {
        // The default result is the token as typed, minus its quotes. Empty values, unhandled
        // prefixes and names with no match fall through to it.
        var filterTerm = filterPrefixString + filterValue;
        if (string.IsNullOrEmpty(filterValue)) 
            return filterTerm; 

        // Prefixes with no case in the switch below return the default term unchanged.
        var parsedFilterPrefix = SearchFilterPrefixMenu.GetFilterEnumFromString(filterPrefixString);

        switch (parsedFilterPrefix)
        {
            case SearchFilterPrefix.Type:
                // Both the localized "untyped" label and the literal "Untyped" map to the empty
                // Guid under this prefix's first internal field entry.
                var noneFilterValue = _localizer["ThoughtContextMenu.Untyped"];
                if (string.Equals(filterValue, noneFilterValue, StringComparison.InvariantCultureIgnoreCase) || 
                    string.Equals(filterValue, "Untyped", StringComparison.InvariantCultureIgnoreCase))
                    filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] + Guid.Empty;
                else
                {
                    var typesTree = _getTypesTree?.Invoke();
                    // Several types may share a cleaned-up name, so every match is kept. With no
                    // tree, the match list is empty.
                    var matchedTypes = FilterThoughtsByName(typesTree?.GetItems() ?? [], filterValue);
                    var matchedLinkTypes = FilterLinkTypesByName(_getLinkTypesList() ?? [], filterValue);

                    // expand typed thoughts set to all typed thoughts(descendant into type tree) 
                    //so it should include typed thoughts descending from found types too
                    var expandedIdSet = ExpandToTypeAndDescendantIds(typesTree, matchedTypes);
                    // If neither types nor link types matched, filterTerm stays as the display
                    // text.
                    if (expandedIdSet.Count > 0 || matchedLinkTypes.Length > 0)
                    {
                        // Builds prefix + "(a OR b OR ...)". The type loop closes the parenthesis
                        // only when no link types follow, and the link loop opens it only when no
                        // type ids came first. For example, types A and B with link type L give
                        // "(A OR B OR L)", and L alone gives "(L)".
                        var orFilterStringBuilder = new StringBuilder();
                        // Index 0 of the SearchFilterPrefixDictionary entry is the field string
                        // used for the plain value match; other cases below also use indexes 1 to
                        // 4.
                        orFilterStringBuilder.Append(SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0]);
                        for (int i = 0; i < expandedIdSet.Count; i++)
                        {
                            orFilterStringBuilder.Append(i == 0 ? "(" : "");
                            orFilterStringBuilder.Append(i == 0 ? $"{expandedIdSet[i].ToString()}" : $" OR {expandedIdSet[i].ToString()}");
                            orFilterStringBuilder.Append( i == expandedIdSet.Count - 1 && matchedLinkTypes.Length == 0 ? ")" : "");
                        }
                        for (int i = 0; i < matchedLinkTypes.Length; i++)
                        {
                            orFilterStringBuilder.Append(i == 0 && expandedIdSet.Count == 0 ? "(" : "");
                            orFilterStringBuilder.Append(i == 0 && expandedIdSet.Count == 0  ? $"{matchedLinkTypes[i].Id.ToString()}" : $" OR {matchedLinkTypes[i].Id.ToString()}");
                            orFilterStringBuilder.Append( i == matchedLinkTypes.Length - 1 ? ")" : "");
                        }
                        filterTerm = orFilterStringBuilder.ToString();
                    }
                }
                break;

            case SearchFilterPrefix.Tag:
                // Tags follow the same OR pattern as types. A single match gives prefix + "(id)",
                // and no match leaves the display text.
                var tagsList = _getTagsList() ?? [];
                var matchedTags = FilterThoughtsByName(tagsList, filterValue);
                if (matchedTags.Length > 0)
                {
                    // must find any of the matched tags, so make an OR filter from the matchedTags
                    var orFilterStringBuilder = new StringBuilder();
                    orFilterStringBuilder.Append(SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0]);
                    for (int i = 0; i < matchedTags.Length; i++)
                    {
                        orFilterStringBuilder.Append(i == 0 ? "(" : "");
                        orFilterStringBuilder.Append(i == 0 ? $"{matchedTags[i].Id.ToString()}" : $" OR {matchedTags[i].Id.ToString()}");
                        orFilterStringBuilder.Append( i == matchedTags.Length - 1 ? ")" : "");
                    }
                    filterTerm = orFilterStringBuilder.ToString();
                }
                break;

            case SearchFilterPrefix.Access: //pre converted to integer value of ACType enum
                // filterValue is non-empty here, so [0] is safe. Upper-casing the first letter and
                // lower-casing the rest lets any casing of an ACType member name parse. The number
                // is emitted as [n TO n], an exact match written as a range.
                var filterValueFirstChar = char.ToUpper(filterValue[0]);
                if (Enum.TryParse<ACType>(filterValueFirstChar + filterValue.Substring(1).ToLower(), out var version))
                    filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                        $"[{(int)version} TO {(int)version}]"; //ACType is int enum
                break;

            case SearchFilterPrefix.Kind: //pre converted to integer value of thoughtKind enum
                // The value is lowercased and passed through CapitalizeFirstLetter, so it can
                // match the labels below, which have only their first letter upper-case.
                var capitalizedFilterValue = filterValue.ToLowerInvariant().CapitalizeFirstLetter();
                switch (capitalizedFilterValue)
                {   
                    // resolve filter virtual values
                    case "Parentless":
                        // Parentless means the field at index 4 is true and the kind equals
                        // Normal. Orphan below uses index 3 in the same way.
                        filterTerm = $"({SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][4]}true AND " +
                            $"{SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0]}[{(int)ThoughtKind.Normal} TO {(int)ThoughtKind.Normal}])";
                        break;
                    case "Orphan":
                        filterTerm = $"({SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][3]}true AND " +
                            $"{SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0]}[{(int)ThoughtKind.Normal} TO {(int)ThoughtKind.Normal}])";
                        break;
                    case "Untagged":
                        // Untagged is a Normal-kind item whose tag field, taken from the "tag:"
                        // entry, holds the empty Guid.
                        filterTerm = $"({SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0]}[{(int)ThoughtKind.Normal} TO {(int)ThoughtKind.Normal}] " + 
                            $"AND {SearchConstants.SearchFilterPrefixDictionary["tag:"][0]}{Guid.Empty})";
                        break;
                    case "Forgotten":
                        // DateTime.MinValue.Ticks is 0, so the range starts at 1 and excludes
                        // entries stored with a zero value.
                        var indexSearchMinDateTicks = (DateTime.MinValue.AddTicks(1)).Ticks; //skip zero visit date for new or forgotten thoughts
                        filterTerm = $"{SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][2]}[{indexSearchMinDateTicks} TO {DateTime.MaxValue.Ticks}]";
                        break;
                    case "Link":
                        // Link uses the field at index 1 with the Normal kind value, not the kind
                        // field at index 0.
                        filterTerm = $"{SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][1]}[{(int)ThoughtKind.Normal} TO {(int)ThoughtKind.Normal}]";
                        break;
                    default: //thought, normal
                        // "Thought" is an alias for Normal. Any other value is tried as a
                        // ThoughtKind name, and a failed parse leaves the display text.
                        var thoughtKind = capitalizedFilterValue == "Thought" ? "Normal" : capitalizedFilterValue;
                        if (Enum.TryParse<ThoughtKind>(thoughtKind, out var kind))
                            filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] + 
                                $"[{(int)kind} TO {(int)kind}]";                                
                        break;
                }
                break;

            case SearchFilterPrefix.Created:
            case SearchFilterPrefix.Modified:

                // The default range runs from now to now plus one day, and both ends are converted
                // to UTC before their Ticks are used.
                var lowerTicks = _getCurrentLocalDate().ToUniversalTime();
                var upperTicks = (_getCurrentLocalDate().AddDays(1)).ToUniversalTime();
                // A value without a space always gets the default range, whatever its text. With a
                // space, the part before the first space is the start and the part after the last
                // space is the end, so in "A to B" the "to" is ignored. A part that fails to parse
                // keeps its default.
                var dateDelimiterIndex = filterValue.IndexOf(' ');
                if (dateDelimiterIndex != -1)
                {
                    var dateString = filterValue.Remove(dateDelimiterIndex);
                    if (DateTime.TryParse(dateString, out var fromDate))
                        lowerTicks = fromDate.ToUniversalTime();
                    dateString = filterValue.Substring(filterValue.LastIndexOf(' ') + 1);
                    if (DateTime.TryParse(dateString, out var toDate))
                        upperTicks = toDate.AddDays(1).ToUniversalTime();
                }

                filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                        $"[{lowerTicks.Ticks} TO {upperTicks.Ticks}]";
                break;

            case SearchFilterPrefix.AttachmentType:
                switch (filterValue.ToLowerInvariant().CapitalizeFirstLetter())
                {
                    // Internal file excludes entries whose index-1 field is Notes.md. Those
                    // entries are counted under "With notes" instead, together with NotesV9
                    // entries.
                    case "Internal file":
                        filterTerm = "(" + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.InternalFile} TO {(int)AttachmentType.InternalFile}]" +
                            " AND NOT " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][1] + "Notes.md)";
                        break;
                    case "External file":
                        filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.ExternalFile} TO {(int)AttachmentType.ExternalFile}]";
                        break;
                    case "Url":
                        filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.ExternalUrl} TO {(int)AttachmentType.ExternalUrl}]";
                        break;
                    case "With notes":
                        filterTerm = "((" + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.NotesV9} TO {(int)AttachmentType.NotesV9}])" +
                            " OR (" + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.InternalFile} TO {(int)AttachmentType.InternalFile}]" +
                            " AND " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][1] + "Notes.md" + "))";
                        break;
                    case "Paths to trim":
                        // Matches any of the four internal or sub file and directory types, with
                        // the index-2 field at 151 or above. An unmatched attachment type value
                        // keeps the display text.
                        filterTerm = "((" + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.InternalFile} TO {(int)AttachmentType.InternalFile}]" +
                            " OR " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.InternalDirectory} TO {(int)AttachmentType.InternalDirectory}]" +
                            " OR " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.SubFile} TO {(int)AttachmentType.SubFile}]" +
                            " OR " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                            $"[{(int)AttachmentType.SubDirectory} TO {(int)AttachmentType.SubDirectory}])" +
                            " AND " + SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][2] + "[151 TO "+$"{int.MaxValue}])";
                        break;
                }
                break;

            case SearchFilterPrefix.AttachmentSize:
                // split the filterValue display text on ' ', we need to isolate the unit string from the value
                // can deal with any spaces afterwards
                var volumeArray = filterValue.ToLower().Split(' ');
                var volumeLower = 0L;
                var volumeUpper = long.MaxValue;

                switch (volumeArray[0])
                {
                    case "tiny":
                        volumeUpper = 99999; 
                        break;
                    case "small": 
                        volumeLower = 100000; 
                        volumeUpper = 999999;                                
                        break;
                    case "medium": 
                        volumeLower = 1000000; 
                        volumeUpper = 9999999;                                
                        break;
                    case "large": 
                        volumeLower = 10000000; 
                        volumeUpper = 99999999;                                
                        break;
                    case "huge": 
                        volumeLower = 100000000; 
                        break;
                }

                filterTerm = SearchConstants.SearchFilterPrefixDictionary[filterPrefixString][0] +
                        $"[{volumeLower} TO {volumeUpper}]";
                break;
        }

        return filterTerm;
    }

    /// <summary>
    /// if matched types have sub types, expanded the id set to all found subordinate tree items inclusively
    /// </summary>
    /// <param name="matchedTypes"></param>
    /// <param name="typesTree"></param>
    /// <returns></returns>
    private static List<Guid> ExpandToTypeAndDescendantIds(ThoughtTypeTree? typesTree, Thought[] matchedTypes)
    {
        // For each matched type, walks its subtree breadth-first. seenIds keeps ids unique when
        // one matched type lies under another, and the order is each matched type followed by its
        // descendants level by level. A type not found in the tree adds only its own id.
        var result = new List<Guid>();
        var seenIds = new HashSet<Guid>();
        foreach(var type in matchedTypes)
        {
            if (seenIds.Add(type.Id)) result.Add(type.Id);
            //typesTree is never null if matchedTypes is not empty
            //look up the type in the tree to check for subordinates, and descend all levels
            var found = typesTree?.RootNode?.FindDescendent(type.Id);
            if (found != null)
            {
                var queue = new Queue<TreeNode<Thought>>();
                queue.Enqueue(found);
                while(queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    foreach (var child in node.Children)
                    {
                        if (seenIds.Add(child.Item.Id)) result.Add(child.Item.Id);
                        queue.Enqueue(child);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Requires a whole-name match, ignoring case; a partial name does not match.
    /// </summary>
    private static Thought[] FilterThoughtsByName(List<Thought> thoughtsList, string name)
        => thoughtsList.Where(t => string.Equals(t.CleanedUpName, name, StringComparison.InvariantCultureIgnoreCase)).ToArray();

    private static Link[] FilterLinkTypesByName(List<Link> linkTypesList, string name)
        => linkTypesList.Where(t => string.Equals(t.Name, name, StringComparison.InvariantCultureIgnoreCase)).ToArray();
}
