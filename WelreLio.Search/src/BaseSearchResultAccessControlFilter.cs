using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Client;

namespace WelreLio.Search
{
    /// <summary>
    /// Base class that implements common filtering logic for search results.
    /// This separates the filtering concerns from the search orchestration concerns.
    /// </summary>
    public abstract class BaseSearchResultAccessControlFilter : ISearchResultAccessControlFilter
    {
        /// <summary>
        /// Filters results from other brains; derived classes decide the hiding rules and return
        /// the adjusted per-brain result counts alongside the kept results.
        /// </summary>
        public abstract Task<(List<ExternalSearchResult> Results, Dictionary<Guid, int> BrainIdsToResultsCount)> 
            PrepareExternalSearchResultsForDisplayAsync(
                Guid userId, 
                List<ExternalSearchResult> resultsInOtherBrains,
                Dictionary<Guid, int> brainIdsToResultsCount,
                int maxResults,
                CancellationTokenSource cancellationTokenSource,
                bool? showForgottenThoughtsSettingOverride = null, 
                bool? hidePrivateThoughtsSettingOverride = null);

        /// <summary>
        /// Filters current-brain results by forgotten and private status, with optional overrides
        /// taking precedence over welrelio's own settings.
        /// </summary>
        public virtual async Task<List<SearchResult>> PrepareCurrentBrainSearchResultsForDisplayAsync(
            BrainContext brainContext,
            List<SearchResult> searchResults,
            CancellationTokenSource cancellationTokenSource,
            bool? includeForgottenThoughtsSettingOverride = null, 
            bool? hidePrivateThoughtsSettingOverride = null)
        {
            // Determine filtering settings - settings override takes precedence
            var skipForgottenThoughts = !(includeForgottenThoughtsSettingOverride ?? brainContext.IncludeForgottenThoughts);
            var skipPrivateThoughts = hidePrivateThoughtsSettingOverride ?? brainContext.ShouldHidePrivateThoughts;

            // If no filtering needed, return original results
            if (!skipForgottenThoughts && !skipPrivateThoughts)
            {
                // The same list instance is returned unfiltered, so callers see no copy when
                // neither filter applies.
                return searchResults;
            }

            var filteredResults = new List<SearchResult>();

            foreach (var result in searchResults)
            {
                // On cancellation the results checked so far are returned as a partial list
                // instead of throwing; a null token source never cancels.
                if (cancellationTokenSource?.IsCancellationRequested == true)
                {
                    break;
                }

                // Each result awaits its own lookups in turn, so output keeps the input order.
                if (await ShouldIncludeSearchResultAsync(result, brainContext, skipForgottenThoughts, skipPrivateThoughts))
                {
                    filteredResults.Add(result);
                }
            }

            return filteredResults;
        }

        /// <summary>
        /// Determines if a thought should be included based on filtering criteria.
        /// </summary>
        protected bool ShouldIncludeThought(Thought thought, bool skipForgottenThoughts, bool skipPrivateThoughts)
        {
            // A missing thought, including one the lookup did not return, always excludes the
            // result or the link that points at it.
            if (thought == null)
            {
                return false;
            }

            // Check forgotten status
            if (skipForgottenThoughts && thought.ForgottenDateTime.HasValue)
            {
                return false;
            }

            // Check private status
            if (skipPrivateThoughts && thought.ACType == (int)ACType.Private)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if a link should be included based on filtering criteria.
        /// </summary>
        protected async Task<bool> ShouldIncludeLinkAsync(Link link, BrainContext brainContext, bool skipForgottenThoughts, bool skipPrivateThoughts)
        {
            if (link == null)
            {
                return false;
            }

            // If no filtering needed, include the link
            if (!skipForgottenThoughts && !skipPrivateThoughts)
            {
                return true;
            }

            // If either connected thought should be skipped, skip the entire link
            var thoughtA = (await brainContext.GetThoughtAsync(link.ThoughtIdA, false)).Thought;
            if (!ShouldIncludeThought(thoughtA, skipForgottenThoughts, skipPrivateThoughts))
            {
                return false;
            }

            // Thought B is only fetched after thought A passes, saving a lookup when A already
            // excludes the link.
            var thoughtB = (await brainContext.GetThoughtAsync(link.ThoughtIdB, false)).Thought;
            if (!ShouldIncludeThought(thoughtB, skipForgottenThoughts, skipPrivateThoughts))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if an attachment source should be included based on filtering criteria.
        /// </summary>
        protected async Task<bool> ShouldIncludeAttachmentSourceAsync(IAttachmentSource? source, BrainContext brainContext, bool skipForgottenThoughts, bool skipPrivateThoughts)
        {
            if (source == null)
            {
                return false;
            }

            switch (source)
            {
                case Thought thought:
                    return ShouldIncludeThought(thought, skipForgottenThoughts, skipPrivateThoughts);
                    
                case Link link:
                    return await ShouldIncludeLinkAsync(link, brainContext, skipForgottenThoughts, skipPrivateThoughts);
                    
                default:
                    // Sources other than Thought or Link carry no forgotten or private state
                    // checked here, so they are kept.
                    return true; // Unknown source type, include by default
            }
        }

        /// <summary>
        /// Determines if a search result should be included based on filtering criteria.
        /// </summary>
        protected async Task<bool> ShouldIncludeSearchResultAsync(SearchResult result, BrainContext brainContext, bool skipForgottenThoughts, bool skipPrivateThoughts)
        {
            switch (result.EntityType)
            {
                case EntityType.Thought:
                    var getThoughtResponse = await brainContext.GetThoughtAsync(result.SourceId, false);
                    return ShouldIncludeThought(getThoughtResponse.Thought, skipForgottenThoughts, skipPrivateThoughts);
                    
                case EntityType.Link:
                    // The link is fetched with true here but with false for attachment sources;
                    // both paths then require each endpoint thought to pass the same checks.
                    var getLinkResponse = await brainContext.GetLinkAsync(result.SourceId, true);
                    return await ShouldIncludeLinkAsync(getLinkResponse.Link, brainContext, skipForgottenThoughts, skipPrivateThoughts);
                    
                case EntityType.Attachment:
                    var attachment = await brainContext.GetAttachmentAsync(result.AttachmentId);
                    // An attachment that cannot be found is dropped rather than shown without its
                    // source being checked.
                    if (attachment == null)
                    {
                        return false;
                    }

                    if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        // Welrelio's inbox thought is looked up even when forgotten, so an
                        // attachment on a forgotten inbox is still fetched and then judged by the
                        // same forgotten and private rules as any other thought.
                        var includeAttachmentForgottenThoughts = attachment.SourceId == UserMetaBrainHelper.GetInboxThoughtId(brainContext.Brain.UserId);
                        var thought = (await brainContext.GetThoughtAsync(attachment.SourceId, includeAttachmentForgottenThoughts)).Thought;
                        return ShouldIncludeThought(thought, skipForgottenThoughts, skipPrivateThoughts);
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        var link = (await brainContext.GetLinkAsync(attachment.SourceId, false)).Link;
                        return await ShouldIncludeLinkAsync(link, brainContext, skipForgottenThoughts, skipPrivateThoughts);
                    }
                    // An attachment whose source is neither a thought nor a link is kept.
                    return true;
                    
                default:
                    // Entity types without a forgotten or private rule here pass through
                    // unfiltered.
                    return true;
            }
        }

        /// <summary>
        /// Determines if an external search result should be included based on filtering criteria.
        /// Similar to ShouldIncludeSearchResultAsync but for external results from other brains.
        /// </summary>
        protected async Task<bool> ShouldIncludeExternalSearchResultAsync(ExternalSearchResult result, BrainContext brainContext, bool skipForgottenThoughts, bool skipPrivateThoughts)
        {
            switch (result.EntityType)
            {
                case EntityType.Thought:
                    var getThoughtResponse = await brainContext.GetThoughtAsync(result.SourceId, false);
                    return ShouldIncludeThought(getThoughtResponse.Thought, skipForgottenThoughts, skipPrivateThoughts);
                    
                case EntityType.Link:
                    var getLinkResponse = await brainContext.GetLinkAsync(result.SourceId, true);
                    return await ShouldIncludeLinkAsync(getLinkResponse.Link, brainContext, skipForgottenThoughts, skipPrivateThoughts);
                    
                case EntityType.Attachment:
                    // For external attachments, we need to get the attachment and check its source
                    var attachment = await brainContext.GetAttachmentAsync(result.AttachmentId);
                    if (attachment == null)
                    {
                        return false;
                    }

                    IAttachmentSource? source = null;
                    if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        source = (await brainContext.GetLinkAsync(attachment.SourceId, false)).Link;
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        source = (await brainContext.GetThoughtAsync(attachment.SourceId, false)).Thought;
                    }
                    
                    // When the attachment's source type is neither Link nor Thought, source stays
                    // null and the result is excluded, whereas the current-brain path includes
                    // such attachments.
                    return await ShouldIncludeAttachmentSourceAsync(source, brainContext, skipForgottenThoughts, skipPrivateThoughts);
                        
                default:
                    return true; // Unknown entity type, include by default
            }
        }

    }
}
