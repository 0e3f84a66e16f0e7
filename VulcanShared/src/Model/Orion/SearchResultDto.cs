using System;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Search result for the client with its source flattened into a thought or link DTO.
    /// </summary>
    public  class SearchResultDto
    {
        /// <summary>
        /// Gets the source Thought that matches the search result or is the search result. Is null if none exist.
        /// </summary>
        public ThoughtDto? SourceThought { get; set; }

        /// <summary>
        /// Gets the source Link that matches the search result or is the search result. Is null if none exist.
        /// </summary>
        public LinkDto? SourceLink { get; set; }

        /// <summary>
        /// Gets the type of search result.
        /// </summary>
        public SearchResultType SearchResultType { get; set; }

        /// <summary>
        /// Gets whether the search result is from this brain or from another brain.
        /// </summary>
        public bool IsFromOtherBrain { get; set; }

        /// <summary>
        /// Gets the name of the SearchResult.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets the id of the attachment or Guid.Empty if none.
        /// </summary>
        public Guid AttachmentId { get; private set; }

        /// <summary>
        /// Gets the name of welrelio this is from, which can be null in some cases. For example when this is from welrelio currently opened.
        /// </summary>
        public string? BrainName { get; set; }

        /// <summary>
        /// Gets the id of welrelio this is from which can be either Guid.Empty or the Home Thought Id of welrelio in some cases. For example when this is from welrelio currently opened.
        /// </summary>
        public Guid BrainId { get; set; }

        /// <summary>
        /// Gets the type of the entity this search result represents.
        /// </summary>
        public EntityType EntityType { get; private set; }

        /// <summary>
        /// Gets the type of the entity this search result belongs to.
        /// </summary>
        public EntityType SourceType { get; private set; }

        /// <summary>
        /// Converts a search result to Dto.
        /// </summary>
        /// <param name="r"> The search result. </param>
        /// <returns> The DTO version. </returns>
        public static SearchResultDto FromResult(SearchResult r)
        {
            // At most one of SourceThought and SourceLink is set. Both are null when the source is
            // neither a Thought nor a Link. AttachmentId, EntityType and SourceType have private
            // setters and are set only here, and AttachmentId stays Guid.Empty when there is no
            // attachment.
            return new SearchResultDto()
            {
                SourceThought = r.Source is Thought ? ThoughtDto.FromThought((Thought)r.Source) : null,
                SourceLink = r.Source is Link ? LinkDto.FromLink((Link)r.Source) : null,
                SearchResultType = r.SearchResultType,
                IsFromOtherBrain = r.IsFromOtherBrain,
                Name = r.Name,
                AttachmentId = r.AttachmentId,
                BrainName = r.BrainName,
                BrainId = r.BrainId,
                EntityType = r.EntityType,
                SourceType = (EntityType)r.SourceType
            };
        }

    }
}
