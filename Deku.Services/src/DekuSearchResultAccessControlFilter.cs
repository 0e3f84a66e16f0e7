/*
 * Reduces search results from other brains to the ones a user may open, and caps both the total
 * count and the count per brain. The public method walks the results in order and looks up the
 * user's access entry for each result's brain. Only Admin, Reader and Writer entries pass it on to
 * the private helper. The helper borrows a brain context from the cache, applies the forgotten and
 * private rules from the base class and fills in display names for each entity type. It releases
 * the context on every path once the context has been acquired.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services
{
    public class DekuSearchResultAccessControlFilter : BaseSearchResultAccessControlFilter
    {
        /// <summary>
        /// This logger is used only by the per-result helper.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Deku.DekuSearchResultAccessControlFilter");

        private readonly ShortUseBrainContextCache _brainContextCache;
        private readonly BrainAccessEntryCache _brainAccessEntryCache;

        public DekuSearchResultAccessControlFilter(ShortUseBrainContextCache shortUseBrainContextCache,
            BrainAccessEntryCache brainAccessEntryCache)
        {
            _brainContextCache = shortUseBrainContextCache;
            _brainAccessEntryCache = brainAccessEntryCache;
        }

        /// <summary>
        /// brainIdsToResultsCount is changed in place and also returned. Counts already in it when
        /// the method is called use up each brain's cap, so results from a brain that has already
        /// reached MAX_RESULTS_PER_BRAIN are skipped from the start.
        /// </summary>
        public override async Task<(List<ExternalSearchResult>, Dictionary<Guid, int>)>
            PrepareExternalSearchResultsForDisplayAsync(Guid userId,
                List<ExternalSearchResult> resultsInOtherBrains,
                Dictionary<Guid, int> brainIdsToResultsCount,
                int maxResults,
                CancellationTokenSource cancellationTokenSource,
                bool? includeForgottenThoughtsSettingOverride = null,
                bool? hidePrivateThoughtsSettingOverride = null)
        {
            var accessibleSearchResults = new List<ExternalSearchResult>();
            // Only kept results are counted, not every result examined. Because the check is an
            // exact equality, a maxResults of 0 stops before the first result and an empty list is
            // returned.
            var resultsAdded = 0;

            foreach (var coreSearchResult in resultsInOtherBrains)
            {
                // A cancelled source ends the loop early and returns the partial list instead of
                // throwing. A null source means the method is never cancelled.
                if (resultsAdded == maxResults ||
                    (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested))
                {
                    break;
                }

                // Example with a cap of 3: a brain with no entry, or with 2 results so far, gets
                // this result checked; a brain already at 3 is skipped without an access lookup.
                if (!brainIdsToResultsCount.ContainsKey(coreSearchResult.BrainId) ||
                    brainIdsToResultsCount[coreSearchResult.BrainId] <
                    ExternalSearchResultsBundle.MAX_RESULTS_PER_BRAIN)
                {
                    var searchResult = coreSearchResult;
                    var brainAccessEntry =
                        await _brainAccessEntryCache.GetBrainAccessEntryAsync(searchResult.BrainId, userId);
                    // A missing entry or an entry of NoValue drops the result without any logging.
                    if (brainAccessEntry != null && brainAccessEntry.AccessType != AccessType.NoValue)
                    {
                        // Only Admin, Reader and Writer keep results; any other access type is
                        // dropped silently.
                        switch (brainAccessEntry.AccessType)
                        {
                            case AccessType.Admin:
                            case AccessType.Reader:
                            case AccessType.Writer:
                                {
                                    // The helper may set fields on the result and returns it
                                    // together with the keep decision. The returned reference is
                                    // what gets added to the list.
                                    var (updatedSearchResult, shouldKeepResult) = await GetExternalSearchResultInfoAsync(searchResult, userId, 
                                        brainAccessEntry.AccessType, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
                                    searchResult = updatedSearchResult;

                                    if (shouldKeepResult)
                                    {
                                        accessibleSearchResults.Add(searchResult);
                                        resultsAdded++;

                                        // The first kept result for a brain creates its entry with
                                        // a count of 1; later kept results increment it.
                                        if (brainIdsToResultsCount.ContainsKey(searchResult.BrainId))
                                        {
                                            brainIdsToResultsCount[searchResult.BrainId]++;
                                        }
                                        else
                                        {
                                            brainIdsToResultsCount.Add(searchResult.BrainId, 1);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            return (accessibleSearchResults, brainIdsToResultsCount);
        }

        /// <summary>
        /// Returns the result and whether to keep it. BrainName and AccessType are set only on the
        /// keep path at the end.
        /// </summary>
        private async Task<(ExternalSearchResult, bool)> GetExternalSearchResultInfoAsync(ExternalSearchResult result,
            Guid userId, AccessType accessType, bool? includeForgottenThoughtsSettingOverride = null, bool? hidePrivateThoughtsSettingOverride = null)
        {
            var brainContext =
                await _brainContextCache.TryGetBrainContextAsync(result.BrainId, userId);
            // If no context is available, the result is dropped and this is logged only at debug
            // level.
            if (brainContext == null)
            {
                logger.Debug(LogMessage.Create($"Unable to get BrainContext for {result.BrainId} while getting external search info."));
                return (result, false);
            }

            // When an override is given it takes the place of welrelio's own setting; the
            // forgotten flag is inverted because the context stores "include".
            var ignoreForgottenThoughtsOnRecall = includeForgottenThoughtsSettingOverride is null ? !brainContext.IncludeForgottenThoughts : !includeForgottenThoughtsSettingOverride.GetValueOrDefault();
            var hidePrivateThoughts = hidePrivateThoughtsSettingOverride ?? brainContext.ShouldHidePrivateThoughts;

            try
            {
                // Example: an include override of true gives ignoreForgottenThoughtsOnRecall =
                // false; with no override and a context whose IncludeForgottenThoughts is false,
                // it becomes true. A null hide override falls back to the context's
                // ShouldHidePrivateThoughts.
                var shouldIncludeResult = await ShouldIncludeExternalSearchResultAsync(result, brainContext, ignoreForgottenThoughtsOnRecall, hidePrivateThoughts);
                if (!shouldIncludeResult)
                {
                    return (result, false);
                }

                if (result.EntityType == EntityType.Thought)
                {
                    var thought = (await brainContext.GetThoughtAsync(result.SourceId, false)).Thought;
                    if (thought is null)
                    {
                        // The throw jumps to the catch below, which logs a warning and drops the
                        // result. The finally block still releases the context.
                        throw new ResultDoesNotExistException(result);
                    }
                    result.SourceName = thought.NameForSearch;
                    result.SearchResultType = SearchResultType.Name;
                }
                else if (result.EntityType == EntityType.Link)
                {
                    var link = (await brainContext.GetLinkAsync(result.SourceId, true)).Link;
                    if (link is null)
                    {
                        throw new ResultDoesNotExistException(result);
                    }

                    // idiosyncracy: if link name is blank, attempt to get name from link type
                    var linkName = link.NameForSearch;
                    // When a link's name is empty, the name is taken from its type link. This
                    // happens only if TypeId has a non-default value and the lookup succeeds;
                    // otherwise the empty name is kept.
                    if (string.IsNullOrEmpty(linkName))
                    {
                        if (link.TypeId.HasValue)
                        {
                            if (link.TypeId.Value != default)
                            {
                                var linkTypeResponse = await brainContext.GetLinkAsync(link.TypeId.Value, true);
                                // A failed type lookup is not treated as a missing result; the
                                // name simply stays empty.
                                if (linkTypeResponse.IsSuccess())
                                {
                                    linkName = linkTypeResponse.Link.NameForSearch;
                                }
                            }
                        }
                    }

                    result.SourceName = linkName;
                    result.SearchResultType = SearchResultType.Name;
                }
                else if (result.EntityType == EntityType.Attachment)
                {
                    var attachment = await brainContext.GetAttachmentAsync(result.AttachmentId);
                    if (attachment is null)
                    {
                        throw new ResultDoesNotExistException(result);
                    }

                    IAttachmentSource attachmentSource = null;
                    // Source types other than Link and Thought leave attachmentSource null, so the
                    // result is handled like a missing one.
                    if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        attachmentSource = (await brainContext.GetLinkAsync(attachment.SourceId, false)).Link;
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        attachmentSource = (await brainContext.GetThoughtAsync(attachment.SourceId, false)).Thought;
                    }

                    if (attachmentSource is null)
                    {
                        throw new ResultDoesNotExistException(result);
                    }

                    result.SourceName = attachmentSource.CleanedUpName;
                    result.AttachmentName = attachment.Name;
                    // The comparison is exact and case-sensitive, so only an attachment named
                    // exactly "Notes.md" is classed as a note.
                    result.SearchResultType = result.AttachmentName == "Notes.md" ? SearchResultType.Note : SearchResultType.Attachment;
                }
                else if (result.EntityType == EntityType.Brain)
                {
                    // Brain-level entries are logged as errors and dropped without throwing.
                    logger.Error(LogMessage.Create($"Unexpected entity type in external search results. Skipping result of entityType {result.EntityType}"));
                    return (result, false);
                }
                else
                {
                    // Any other entity type throws a plain Exception. The catch below does not
                    // handle it, so after the context is released it propagates out through
                    // PrepareExternalSearchResultsForDisplayAsync.
                    throw new Exception($"Unexpected entity type in external search results. EntityType: {result.EntityType}");
                }
            }
            catch (ResultDoesNotExistException)
            {
                logger.Warn(LogMessage.Create(
                    $"Result from index does not exist in database - reindexing may be needed. {result.SearchResultType} B:{result.BrainId} S:{result.SourceId} A:{result.AttachmentId}"));
                return (result, false);
            }
            finally
            {
                await _brainContextCache.ReleaseBrainContextAsync(brainContext);
            }

            result.BrainName = brainContext.Brain.Name;
            result.AccessType = accessType;
            return (result, true);
        }

        /// <summary>
        /// A private marker exception used only to jump from the entity lookups to the catch that
        /// drops missing results.
        /// </summary>
        private class ResultDoesNotExistException : Exception
        {
            public ExternalSearchResult result;

            public ResultDoesNotExistException(ExternalSearchResult result)
            {
                this.result = result;
            }
        }
    }
}
