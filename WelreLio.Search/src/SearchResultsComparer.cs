/*
 * Two thin comparers, built from the query text, that pass search results or Lucene documents
 * straight to the comparison inherited from CustomComparer.
 */
using Lucene.Net.Documents;
using WelreLio.Core;

namespace WelreLio.Search;

public class SearchResultsComparer : CustomComparer
{
    public SearchResultsComparer(string query) : base(query)
    {
    }
    
    public int Compare(SearchResult? x, SearchResult? y)
    {
        return base.Compare(x, y);
    }
}

public class DocumentsComparer : CustomComparer
{
    public DocumentsComparer(string query) : base(query)
    {
    }

    public int Compare(Document? x, Document? y)
    {
        return base.Compare(x, y);
    }
}
