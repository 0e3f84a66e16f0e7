using Lucene.Net.Documents;
using WelreLio.Core;

namespace WelreLio.Search;

/// <summary>
/// Orders by how closely a name matches the query: an exact name first, then names starting with
/// the query, then names with a word starting with it, then names containing it, then the rest;
/// within a rank shorter names come first, then alphabetical order (all ignoring case).
/// </summary>
public abstract class CustomComparer : IComparer<SearchResult>, IComparer<Document>
{
    /// <summary>The stored name field of index documents (LuceneSearcher.NameField).</summary>
    private const string DocumentNameField = "name";

    private readonly string _query;

    protected CustomComparer(string query)
    {
        // Quotes and wildcard characters are not part of the names being compared.
        _query = (query ?? "").Trim().Trim('"').TrimEnd('*', '?').Trim();
    }

    public int Compare(SearchResult? x, SearchResult? y) => CompareNames(x?.Name ?? x?.SourceName, y?.Name ?? y?.SourceName);

    public int Compare(Document? x, Document? y) => CompareNames(x?.Get(DocumentNameField), y?.Get(DocumentNameField));

    private int CompareNames(string? x, string? y)
    {
        x ??= "";
        y ??= "";
        int byRank = Rank(x).CompareTo(Rank(y));
        if (byRank != 0)
            return byRank;
        int byLength = x.Length.CompareTo(y.Length);
        return byLength != 0 ? byLength : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    private int Rank(string name)
    {
        if (_query.Length == 0)
            return 4;
        if (string.Equals(name, _query, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (name.StartsWith(_query, StringComparison.OrdinalIgnoreCase))
            return 1;
        if (name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(_query, StringComparison.OrdinalIgnoreCase)))
            return 2;
        return name.Contains(_query, StringComparison.OrdinalIgnoreCase) ? 3 : 4;
    }
}
