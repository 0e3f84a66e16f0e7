using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;

namespace VulcanShared.Controls.Menus;

/// <summary>
/// The filter keywords and labels of SearchFilterPrefixMenu, kept apart from the menu component so
/// the search query code can use them on their own.
/// </summary>
public partial class SearchFilterPrefixMenu
{
    public static string GetFilterLabel(ILocalizer localizer, SearchFilterPrefix filterPrefix)
    {
        return filterPrefix switch
        {
            SearchFilterPrefix.Type => localizer["SearchFilterPrefixMenu.Type"],
            SearchFilterPrefix.Tag => localizer["SearchFilterPrefixMenu.Tag"],
            SearchFilterPrefix.Kind => localizer["SearchFilterPrefixMenu.Kind"],
            SearchFilterPrefix.Access => localizer["SearchFilterPrefixMenu.Access"],
            SearchFilterPrefix.Created => localizer["SearchFilterPrefixMenu.Created"],
            SearchFilterPrefix.Modified => localizer["SearchFilterPrefixMenu.Modified"],
            SearchFilterPrefix.AttachmentType => localizer["SearchFilterPrefixMenu.AttachmentType"],
            SearchFilterPrefix.AttachmentSize => localizer["SearchFilterPrefixMenu.AttachmentSize"],
            SearchFilterPrefix.DuplicateThoughtNames => localizer["SearchFilterPrefixMenu.DuplicateThoughtNames"],
            SearchFilterPrefix.PathsToTrim => localizer["SearchFilterPrefixMenu.PathsToTrim"],
            _ => ""
        };
    }

    /// <summary>
    /// These keywords are inserted into the search box and must match the strings
    /// GetFilterEnumFromString accepts.
    /// </summary>
    public static string GetFilterStringFromEnum(SearchFilterPrefix filterPrefix)
    {
        return filterPrefix switch
        {
            SearchFilterPrefix.Type => "type:",
            SearchFilterPrefix.Tag => "tag:",
            SearchFilterPrefix.Kind => "kind:",
            SearchFilterPrefix.Access => "access:",
            SearchFilterPrefix.Created => "created:",
            SearchFilterPrefix.Modified => "modified:",
            SearchFilterPrefix.AttachmentType => "attachmenttype:",
            SearchFilterPrefix.AttachmentSize => "attachmentsize:",
            SearchFilterPrefix.DuplicateThoughtNames => "duplicatethoughtnames:",
            SearchFilterPrefix.PathsToTrim => "pathstotrim:",
            _ => ""
        };
    }

    /// <summary>
    /// Reverses GetFilterStringFromEnum. Leading Lucene special characters are stripped first, so
    /// "-tag:" maps to Tag. Matching is case sensitive and needs the trailing colon; anything else,
    /// including null or blank input, gives Undefined.
    /// </summary>
    public static SearchFilterPrefix GetFilterEnumFromString(string filterString)
    {
        if (string.IsNullOrWhiteSpace(filterString)) return SearchFilterPrefix.Undefined;

        filterString = filterString.TrimStart(SearchConstants.LuceneSpecialChars.ToArray());

        return filterString switch
        {
            "type:" => SearchFilterPrefix.Type,
            "tag:" => SearchFilterPrefix.Tag,
            "kind:" => SearchFilterPrefix.Kind,
            "access:" => SearchFilterPrefix.Access,
            "created:" => SearchFilterPrefix.Created,
            "modified:" => SearchFilterPrefix.Modified,
            "attachmenttype:" => SearchFilterPrefix.AttachmentType,
            "attachmentsize:" => SearchFilterPrefix.AttachmentSize,
            "duplicatethoughtnames:" => SearchFilterPrefix.DuplicateThoughtNames,
            "pathstotrim:" => SearchFilterPrefix.PathsToTrim,
            _ => SearchFilterPrefix.Undefined
        };
    }
    /// <summary>
    /// Builds a negated filter, for example Tag gives "-tag:". For Undefined the result is just "-".
    /// </summary>
    public static string GetExclusionFilterStringFromEnum(SearchFilterPrefix prefix) => "-" + GetFilterStringFromEnum(prefix);
}
