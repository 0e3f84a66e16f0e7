using System;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace VulcanShared.Model.RemoteSearch
{
    /// <summary>
    /// A DTO for search results.
    /// This is a subset of SearchResult that only includes the essential properties
    /// needed to display search results in the client, to meter out the results
    /// from the cloud in chunks.
    /// </summary>
    public class SearchResultDto
    {
        /// <summary>
        /// Gets or sets the name of the search result.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the result type of the search result.
        /// </summary>
        public SearchResultType ResultType { get; set; }

        /// <summary>
        /// Gets or sets the entity type of the search result.
        /// </summary>
        public EntityType EntityType { get; set; }

        /// <summary>
        /// Gets or sets the access type of the search result.
        /// </summary>
        public AccessType AccessType { get; set; }

        /// <summary>
        /// Gets or sets welrelio id of the search result, can be null for thoughts
        /// from the current brain.
        /// </summary>
        public Guid? BrainId { get; set; }

        /// <summary>
        /// Gets or sets welrelio name of the search result.
        /// </summary>
        public string BrainName { get; set; }

        /// <summary>
        /// Gets or sets the source id of the search result, can be null if the source thought
        /// has not been fetched.
        /// </summary>
        public Guid? SourceId { get; set; }

        /// <summary>
        /// Gets or sets the source entity type of the search result.
        /// </summary>
        public EntityType SourceEntityType { get; set; }

        /// <summary>
        /// Gets or sets the source name of the search result, can be null if the source thought
        /// has not been fetched.
        /// </summary>
        public string? SourceName { get; set; }

        /// <summary>
        /// Gets or sets the attachment id of the search result.
        /// </summary>
        public Guid? AttachmentId { get; set; }

        /// <summary>
        /// Converts a SearchResult to a SearchResultDto.
        /// We pass in welrelio context to get the source brain when the source is itself.
        /// </summary>
        /// <param name="src"> The source SearchResult. </param>
        /// <param name="brainContext"> The optional brain context. </param>
        public static SearchResultDto FromSearchResult(SearchResult src, BrainContext? brainContext = null)
        {
            // A Guid.Empty BrainId or an empty BrainName falls back to welrelio context. Without
            // a context, these fall back to null. An empty AttachmentId becomes null, so the
            // client can test for null instead of Guid.Empty.
            var dto = new SearchResultDto
            {
                Name = src.Name,
                ResultType = src.SearchResultType,
                EntityType = src.EntityType,
                AccessType = src.AccessType,
                BrainId = src.BrainId != Guid.Empty ? src.BrainId : brainContext?.BrainId,
                BrainName = string.IsNullOrEmpty(src.BrainName) ? brainContext?.Brain.Name : src.BrainName,
                SourceId = src.SourceId,
                SourceEntityType = (EntityType)src.SourceType,
                SourceName = src.SourceName,
                AttachmentId = src.AttachmentId != Guid.Empty ? src.AttachmentId : null,
            };

            // SourceId and SourceName are copied as they are and stay null when the source was not
            // fetched.
            return dto;

        }

    }
}
