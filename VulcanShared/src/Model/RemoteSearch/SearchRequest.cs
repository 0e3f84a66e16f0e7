using System;
using System.Collections.Generic;
using WelreLio.Core.Model;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// Container for search request information.
    /// </summary>
    public class SearchRequest
    {
        /// <summary>
        /// Gets or sets the optional request id that the search service will use as the search id.
        /// </summary>
        public Guid? SearchId { get; set; }

        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        public Guid? UserId { get; set; }

        /// <summary>
        /// Gets or sets the type of search.
        /// </summary>
        public SearchType SearchType { get; set; }

        /// <summary>
        /// Gets or sets the search mode.
        /// </summary>
        public SearchMode SearchMode { get; set; }

        /// <summary>
        /// Gets or sets the current brain.
        /// </summary>
        public Guid? CurrentBrain { get; set; }

        /// <summary>
        /// Gets or sets the other brains to search.
        /// </summary>
        public List<Guid> OtherBrains { get; set; }

        /// <summary>
        /// Gets or sets the brains to exclude from the search.
        /// </summary>
        public List<Guid> ExcludeBrains { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of results to return, if there are any.
        /// </summary>
        public int MaxResults { get; set; }

        /// <summary>
        /// Gets or sets the optional override for IncludeForgottenThoughtsInSearches setting.
        /// </summary>
        public bool? IncludeForgottenThoughtsSettingOverride { get; set; }

        /// <summary>
        /// Gets or sets the optional override for HidePrivateThoughts setting.
        /// </summary>
        public bool? HidePrivateThoughtsSettingOverride { get; set; }
    }
}
