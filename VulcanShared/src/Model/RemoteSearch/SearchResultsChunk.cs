using System.Collections.Generic;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// A convenience class wrapping the chunk of search results we send from the cloud at a time.
    /// </summary>
    public class SearchResultsChunk
    {

        /// <summary>
        /// Gets or sets the error message, if any.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the error code, if any.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// The chunk of search results.
        /// </summary>
        public List<SearchResultDto> Results { get; set; } = new();
    }
}
