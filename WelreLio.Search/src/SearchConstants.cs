/*
 * Holds shared values for search indexing and query parsing: the index version, status keys and
 * messages, filter prefixes, and regexes for boolean operators, filters, dates and GUIDs. It also
 * holds the characters Lucene treats as special and a map from user filter prefixes to field
 * prefixes. Helpers use Humanizer and the framework's culture data to turn numbers, ordinals,
 * months, days, hours and weekdays into English words. Each regex property builds and compiles a
 * new Regex on every access.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Humanizer;

namespace WelreLio.Search;

public static class SearchConstants
{
    public const int INDEX_VERSION = 19;
    public const string SEARCH_INDEX_WRITER_ID_FILENAME = "SearchIndexWriterId.txt";
    public const string BRAIN_ALREADY_BEING_INDEXED_ERROR = "Not indexing brain, because it is already being indexed.";
    public const string BRAIN_FLAGGED_INDEX_ERROR = "Not indexing brain, because it is flagged as a problem brain.";
    public const string BRAIN_INDEX_CANCELLED = "Brain Indexing cancelled.";
    public const string INDEX_STATUS_THOUGHTS = "IndexStatusThoughts";
    public const string INDEX_STATUS_LINKS = "IndexStatusLinks";
    public const string INDEX_STATUS_EVENTS = "IndexStatusEvents";
    public const string INDEX_STATUS_SCANNING_ATTACHMENTS = "IndexStatusScanningAttachments";
    public const string INDEX_STATUS_PROCESSING_ATTACHMENTS = "IndexStatusProcessingAttachments";

    /// <summary>
    /// Matches AND, OR or NOT as a whole word followed by whitespace. The match is case-sensitive,
    /// so "and" is not matched, and an operator at the very end of the text is not matched either.
    /// </summary>
    private const string BOOL_OPERATOR_PATTERN = @"(?:\s|\b)(?:AND|OR|NOT)\s";
    public static Regex BoolOperatorsRegex => new Regex(BOOL_OPERATOR_PATTERN, RegexOptions.Compiled);

    public const string BOOL_OPERATOR_AND = "AND";
    public const string BOOL_OPERATOR_AND_SYMBOL = "&&";
    public const string BOOL_OPERATOR_OR = "OR";
    public const string BOOL_OPERATOR_OR_SYMBOL = "||";
    public const string BOOL_OPERATOR_NOT = "NOT";

    /// <summary>
    /// Includes the symbols &amp;&amp; and ||, which BoolOperatorsRegex does not match.
    /// </summary>
    public static readonly HashSet<string> BoolOperators = new HashSet<string>
    {
        BOOL_OPERATOR_AND, BOOL_OPERATOR_AND_SYMBOL, BOOL_OPERATOR_OR, BOOL_OPERATOR_OR_SYMBOL, BOOL_OPERATOR_NOT
    };
    
    private const string FILTER_PREFIX_REGEX_PATTERN = "\\w+:";
    public static Regex FilterPrefixRegex => new Regex(FILTER_PREFIX_REGEX_PATTERN, RegexOptions.Compiled);
    public const string FILTER_PREFIX_TYPE = "type:";
    public const string FILTER_PREFIX_TAG = "tag:";
    public const string FILTER_PREFIX_KIND = "kind:";
    public const string FILTER_PREFIX_ACCESS = "access:";
    public const string FILTER_PREFIX_CREATED = "created:";
    public const string FILTER_PREFIX_MODIFIED = "modified:";
    public const string FILTER_PREFIX_ATTACHMENT_TYPE = "attachmenttype:";
    public const string FILTER_PREFIX_ATTACHMENT_SIZE = "attachmentsize:";
    public const string FILTER_PREFIX_DUPLICATE_THOUGHT_NAMES = "duplicatethoughtnames:";
    public const string FILTER_PREFIX_PATHS_TO_TRIM = "pathstotrim:";
    /// <summary>
    /// Matches a prefix and its value. The value may be a double-quoted string, a group in
    /// parentheses, brackets or braces, a run of non-space characters, or nothing. For example,
    /// tag:"my tag" matches in full and a bare tag: matches with an empty value.
    /// </summary>
    private const string FILTER_REGEX_PATTERN = "\\w+:(?:\"[^\"]+\"|\\([^)]+\\)|\\[[^]]+\\]|\\{[^}]+\\}|\\S+|)";
    public static Regex FilterRegex => new Regex(FILTER_REGEX_PATTERN, RegexOptions.Compiled);

    /// <summary>
    /// Maps each prefix a user types to the indexed field prefixes it covers; kind: expands to five
    /// of them. The prefixes duplicatethoughtnames: and pathstotrim: have no entry.
    /// </summary>
    public static readonly Dictionary<string, string[]> SearchFilterPrefixDictionary = new Dictionary<string, string[]>
    {
        { FILTER_PREFIX_TYPE, new[] { "typeid:" } },
        { FILTER_PREFIX_TAG, new[] { "tagids:" } },
        { FILTER_PREFIX_KIND, new[] { "thoughtkind:", "linkkind:", "forgottendate:", "isorphan:", "isparentless:" } },
        { FILTER_PREFIX_ACCESS, new[] { "actype:"} },
        { FILTER_PREFIX_CREATED, new[] { "creationdate:" } },
        { FILTER_PREFIX_MODIFIED, new[] { "modificationdate:" } },
        { FILTER_PREFIX_ATTACHMENT_TYPE, new[] { "type:", "location:", "locationlength:" } },
        { FILTER_PREFIX_ATTACHMENT_SIZE, new[] { "datalength:" } }
    };
    
    /// <summary>
    /// Matches one or two digits, one or two digits and four digits separated by slashes; it does
    /// not tell day-first from month-first order.
    /// </summary>
    private const string DATE_REGEX_PATTERN = @"\b\d{1,2}\/\d{1,2}\/\d{4}\b";
    public static Regex DateRegex => new Regex(DATE_REGEX_PATTERN, RegexOptions.Compiled);

    private const string GUID_REGEX_PATTERN = "[a-fA-F\\d]{8}-(?:[a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}";
    public static Regex GuidRegex => new Regex(GUID_REGEX_PATTERN, RegexOptions.Compiled);

    public static readonly HashSet<char> LuceneSpecialChars = new HashSet<char>
    {
        '+', '-', '&', '|', '!', '(', ')', '{', '}', '[', ']', '^', '~', '*', '?', ':', '"', '\\', '/', '=', '<', '>'
    };

    // Words indexed with dates, so that a query in words ("yesterday", "march", "first") finds them.
    public const string Today = "today";
    public const string Yesterday = "yesterday";
    public const string Tomorrow = "tomorrow";

    /// <summary>A number in English words, for example 2024 gives "two thousand and twenty-four".</summary>
    public static string NumberToText(int number) => number.ToWords(new CultureInfo("en"));

    /// <summary>An ordinal such as "21st" in English words ("twenty-first"); other text is returned as it is.</summary>
    public static string NumberToText(string ordinal)
    {
        // Reads only the leading digits, so "21st" gives "twenty-first". With no leading digits,
        // or with too many to fit an int, TryParse fails and the text comes back unchanged.
        var digits = new string(ordinal.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var number) ? number.ToOrdinalWords(new CultureInfo("en")) : ordinal;
    }

    /// <summary>The number with its ordinal suffix, for example 22 gives "22nd".</summary>
    public static string Ordinal(int number) => number + GetOrdinalSuffix(number);

    public static string GetOrdinalSuffix(int number)
    {
        // Works on the last two digits, so 11, 112 and 213 take "th" while 21, 102 and 23 take
        // "st", "nd" and "rd". Negative numbers leave negative remainders and always take "th".
        if (number % 100 is 11 or 12 or 13)
            return "th";
        return (number % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }

    /// <summary>
    /// GetMonthName accepts 1 to 13 and throws otherwise; 1 gives "january".
    /// </summary>
    public static string MonthToText(int month) => CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month).ToLowerInvariant();

    /// <summary>The day of the month as an ordinal word, for example 3 gives "third".</summary>
    public static string DayToText(int day) => day.ToOrdinalWords(new CultureInfo("en"));

    /// <summary>
    /// Hours below 5 and from 21 up are "night", so 16 is "afternoon" and 17 is "evening".
    /// </summary>
    public static string GetTimeOfDayText(int hour) => hour switch
    {
        < 5 => "night",
        < 12 => "morning",
        < 17 => "afternoon",
        < 21 => "evening",
        _ => "night"
    };

    /// <summary>The weekday's name, with "last" or "next" when the date is within a week of now.</summary>
    public static string GetDayOfWeekText(DateTime now, DateTime time)
    {
        var day = time.DayOfWeek.ToString().ToLowerInvariant();
        var days = (time.Date - now.Date).TotalDays;
        // Compares calendar dates only. A date 1 to 6 days before now gets "last", 1 to 6 days
        // after gets "next", and the same day or a week or more away gets just the weekday name.
        return days is < 0 and > -7 ? "last " + day : days is > 0 and < 7 ? "next " + day : day;
    }
}
