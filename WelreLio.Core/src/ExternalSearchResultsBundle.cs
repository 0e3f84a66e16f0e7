using System;
using System.Collections.Generic;

namespace WelreLio.Core
{
    public class ExternalSearchResultsBundle
    {
        public static int MAX_RESULTS_PER_BRAIN = 100;

        public List<SearchResult> SearchResults { get; set; }
        public Dictionary<Guid, int> BrainIdsToResultsCountDictionary { get; set; }

        public ExternalSearchResultsBundle() {}
    }
}
