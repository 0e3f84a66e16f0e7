/*
 * Builds the sets of thought ids behind several thought reports, and the "most recently" id lists,
 * for the partial BrainLogic class. Each public report method checks accessContext.CanRead and
 * then collects a HashSet<Guid> of ids, either from a BrainDataConnection query or from other
 * BrainLogic helpers. Where a time window is given, it narrows that set with
 * GetThoughtsByTimeAsync. The set then goes, with maxResult, sorting, access type and search text,
 * to SortFilterCacheAndReturnReportResultAsync, which builds the response. Each helper opens its
 * own connection from brainDataConnectionManager, tagged with its method name, and disposes it
 * with await using. Exceptions are logged and become an error response, an empty list or null, but
 * are rethrown while a debugger is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core.Response;
using System.Diagnostics;
using WelreLio.Core.Data;
using WelreLio.Sys.Logging;
using WelreLio.Core.Model;

namespace WelreLio.Core
{
    public partial class BrainLogic
    {
        #region Refactored Methods 2023

        /// <summary>
        /// Combines up to three filter stages over thought ids: selected types, tags, then a time
        /// window. Type results are unioned, so each extra type widens the set. Each later stage
        /// intersects with the set built so far, or replaces it when no earlier stage ran. With no
        /// types, no tags, no excluded tags and no active time window, every thought from
        /// GetThoughtsExcludeAsync is reported.
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtsByFilterAsync(AccessContext accessContext, Guid reportId, List<Guid> selectedTypes,
            List<Guid> tags, List<Guid> excludeTags, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            // The rights check comes before any query, so an unauthorized caller never reaches the
            // data connection.
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                // Starts empty, and the type stage only adds to it. If selectedTypes is empty,
                // this set stays empty until a later stage replaces it.
                HashSet<Guid> resultThtList = new HashSet<Guid>();

                //Thought Type
                foreach (Guid typeId in selectedTypes)
                {
                    // UntypedThoughtId is a marker, not a real type. It is expanded to the
                    // thoughts that have no type instead of being looked up as a thought.
                    if (typeId == UntypedThoughtId)
                    {
                        HashSet<Guid> untypedThts = await GetUntypedThoughtsAsync(accessContext);
                        resultThtList.UnionWith(untypedThts);
                        continue;
                    }

                    // The id is first looked up as a thought. If that succeeds with a thought, the
                    // id is treated as a type and its instances are added. Otherwise, including on
                    // a failed lookup, the id is treated as a link type and the thoughts using it
                    // are added.
                    ThoughtResponse resp = await GetThoughtAsync(accessContext, typeId);
                    if (resp.IsSuccess() && resp.Thought != null)
                    {
                        HashSet<Guid> thtList = await GetThoughtsOfTypeAsync(accessContext, typeId);
                        resultThtList.UnionWith(thtList);
                    }
                    else
                    {
                        HashSet<Guid> thtList = await GetThoughtsUsingLinkTypeAsync(accessContext, typeId);
                        resultThtList.UnionWith(thtList);
                    }
                }

                //Tags
                if (tags.Count > 0 || excludeTags.Count > 0)
                {
                    // When the untagged marker is among the tags, this branch ignores the other
                    // tag ids and excludeTags. It keeps only the thoughts that carry none of the
                    // existing tags.
                    if (tags.Contains(UntaggedThoughtId))
                    {
                        ThoughtListResponse resp = await GetTagsAsync(accessContext);
                        if (!resp.IsSuccess())
                        {
                            // Reads the first error entry of the failed response, and returns a
                            // generic error so the report is not built from a partial tag list.
                            logger.Error(LogMessage.Create("Could not get tags: {0}", resp.Errors[0]));
                            return Response<ReportResultResponse>.CreateError();
                        }
                        // Collects the ids of every tag, so the next call can find the thoughts
                        // linked to none of them.
                        List<Guid> tagIds = resp.Thoughts.Select(t => t.Id).ToList();

                        HashSet<Guid> thoughtsWithoutTags = await GetThoughtsWithoutTagsAsync(accessContext, tagIds);

                        // Intersecting with the still-empty type set would always give nothing, so
                        // without selected types the tag result becomes the whole set. For
                        // example, no types and tags {untagged} gives every untagged thought,
                        // while types {T} gives only the untagged thoughts of type T.
                        if (selectedTypes.Count == 0)
                            resultThtList = thoughtsWithoutTags;
                        else
                            resultThtList.IntersectWith(thoughtsWithoutTags);
                    }
                    else
                    {
                        // Both the wanted tags and the excluded tags go to one query. This branch
                        // also runs when tags is empty but excludeTags is not.
                        HashSet<Guid> tagsResultThtList = await GetThoughtsWithTagsAsync(accessContext, tags, excludeTags);

                        if (selectedTypes.Count == 0)
                            resultThtList = tagsResultThtList;
                        else
                            resultThtList.IntersectWith(tagsResultThtList);
                    }
                }

                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    // The time stage runs only if a filter type is set and at least one bound
                    // differs from DateTime.MinValue, which stands for an unset bound.
                    // FilterOption.OnlyNotForgotten keeps forgotten thoughts out of this stage's
                    // result.
                    HashSet<Guid> thtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.OnlyNotForgotten, thoughtsWithEventsInRange);
                    // This checks the same three lists that decide whether the type and tag stages
                    // ran. If none of them ran, the time result is taken as is, so it is not
                    // intersected with an empty set.
                    if (selectedTypes.Count == 0 && tags.Count == 0 && excludeTags.Count == 0)
                    {
                        resultThtList = thtList;
                    }
                    else
                    {
                        // Narrows the earlier result to thoughts that also match the window. For
                        // example, types giving {a, b, c} and time giving {b, d} leave {b}.
                        resultThtList.IntersectWith(thtList);
                    }
                }
                else if (selectedTypes.Count == 0 && tags.Count == 0 && excludeTags.Count == 0)
                {
                    // With no type, tag or time filter at all, every thought is reported: the
                    // empty set means no ids are excluded.
                    resultThtList = await GetThoughtsExcludeAsync(accessContext, new HashSet<Guid>());
                }

                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                // The full exception is logged first. With a debugger attached it is rethrown so
                // it stops there; otherwise the caller gets a generic error response instead of an
                // exception.
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }

        }

        /// <summary>
        /// Fetches the ids of all forgotten thoughts. On failure it returns null rather than an
        /// empty set, and GetForgottenThoughtsByFilterAsync passes that value straight on.
        /// </summary>
        private async Task<HashSet<Guid>> GetForgottenThoughtsAsync(AccessContext accessContext)
        {
            // Because the query is awaited inside the try, its exceptions are caught below. The
            // connection is disposed asynchronously when the method exits, on both the success and
            // the failure path.
            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetForgottenThoughtsAsync));
            try
            {
                return await conn.GetForgottenThoughtsAsync();
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Get most recently(LastModifiedDate) modified thought ids
        /// </summary>
        /// <param name="count">max number of Ids in the list</param>
        public async Task<List<Guid>> GetMostRecentlyModifiedThoughtIdsAsync(AccessContext accessContext, int count, bool shouldHidePrivateThoughts)
        {
            // Without read rights this returns an empty list instead of an error, so callers
            // cannot tell missing rights from an empty result.
            if (!accessContext.CanRead)
            {
                return new List<Guid>();
            }

            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentlyModifiedThoughtIdsAsync));
            try
            {
                // count and shouldHidePrivateThoughts go to the connection unchanged. The ordering
                // by LastModifiedDate and the limit are applied there.
                return await conn.GetMostRecentlyModifiedThoughtIdsAsync(count, shouldHidePrivateThoughts);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return new List<Guid>();
            }
        }

        /// <summary>
        /// Get most recently modified thought ids(based on EventLog Table)
        /// </summary>
        /// <param name="count">max number of Ids in the list</param>
        /// <param name="includeForgottenThoughts">wether to include forgotten thoughts in the result list</param>
        public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(AccessContext accessContext, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            // Like the other list methods, lack of read rights gives an empty list of (id, time)
            // pairs rather than an error response.
            if (!accessContext.CanRead)
            {
                return new List<(Guid id, DateTime time)>();
            }

            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentlyModifiedThoughtIdsFromLogAsync));
            try
            {
                // This overload applies no time bounds. It only passes the count and the forgotten
                // and private flags to the connection.
                return await conn.GetMostRecentlyModifiedThoughtIdsFromLogAsync(count, includeForgottenThoughts, shouldHidePrivateThoughts);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return new List<(Guid id, DateTime time)>();
            }
        }

        /// <summary>
        /// Get most recently modified thought ids(based on EventLog Table)
        /// </summary>
        /// <param name="count">max number of Ids in the list</param>
        /// <param name="newerThan">thoughts should be modified newer than</param>
        /// <param name="olderThan">thoughts should be modified older than</param>
        /// <param name="includeForgottenThoughts">wether to include forgotten thoughts in the result list</param>
        public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(AccessContext accessContext, int count, DateTime? newerThan, DateTime? olderThan, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            // Same rights check and empty result as the unbounded overload.
            if (!accessContext.CanRead)
            {
                return new List<(Guid id, DateTime time)>();
            }

            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentlyModifiedThoughtIdsFromLogAsync));
            try
            {
                // newerThan and olderThan are nullable and forwarded as given. How a null bound is
                // treated is up to the connection method.
                return await conn.GetMostRecentlyModifiedThoughtIdsFromLogAsync(count, newerThan, olderThan, includeForgottenThoughts, shouldHidePrivateThoughts);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return new List<(Guid id, DateTime time)>();
            }
        }

        /// <summary>
        /// Get most recently created thought ids(thought CreatedDate value)
        /// </summary>
        /// <param name="count">max number of Ids in the list</param>
        /// <param name="includeForgottenThoughts">wether to include forgotten thoughts in the result list</param>
        public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyCreatedThoughtIdsAsync(AccessContext accessContext, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            // Returns an empty list when the caller lacks read rights.
            if (!accessContext.CanRead)
            {
                return new List<(Guid id, DateTime time)>();
            }

            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentlyCreatedThoughtIdsAsync));
            try
            {
                // Sorting by creation date and limiting to count happen in the connection query.
                // Only the forgotten and private flags are passed along.
                return await conn.GetMostRecentlyCreatedThoughtIdsAsync(count, includeForgottenThoughts, shouldHidePrivateThoughts);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return new List<(Guid id, DateTime time)>();
            }
        }

        /// <summary>
        /// Get most recently accessed thought ids(Attachments.OccurredDate value)
        /// </summary>
        /// <param name="count">max number of Ids in the list</param>
        /// <param name="includeForgottenThoughts">wether to include forgotten thoughts in the result list</param>
        public async Task<List<(Guid ThtId, DateTime Time)>> GetMostRecentlyAccessedThoughtIdsAsync(AccessContext accessContext, int count, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            // Returns an empty list when the caller lacks read rights.
            if (!accessContext.CanRead)
            {
                return new List<(Guid id, DateTime time)>();
            }

            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetMostRecentlyAccessedThoughtIdsAsync));
            try
            {
                // The time of each pair comes from the attachment occurrence date, as the summary
                // states. The connection does the ordering and the limit.
                return await conn.GetMostRecentlyAccessedThoughtIdsAsync(count, includeForgottenThoughts, shouldHidePrivateThoughts);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return new List<(Guid id, DateTime time)>();
            }
        }

        /// <summary>
        /// Starts from the thoughts whose attachments match attachmentsFilter, query and minLength.
        /// The attachment stage always runs, so an active time window can only narrow this set and
        /// never replaces it.
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtsByAttachmentsAsync(AccessContext accessContext, Guid reportId, AttachmentFilterType attachmentsFilter, string query,
            int minLength, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();

                // The connection is scoped to this one statement, so it is released before the
                // time stage and the final sort run.
                await using (BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetThoughtsByAttachmentsAsync)))
                    resultThtList = await conn.GetThoughtsByAttachmentsAsync(attachmentsFilter, query, minLength);

                //Time
                if (timeFilterType != ReportTimeFilterType.None)
                {
                    // The nested checks make the same test as the combined condition in the other
                    // report methods. Both bounds equal to DateTime.MinValue means no time window.
                    if (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime))
                    {
                        HashSet<Guid> thtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.OnlyNotForgotten, thoughtsWithEventsInRange);
                        resultThtList.IntersectWith(thtList);
                    }
                }

                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        /// <summary>
        /// Reports thought types rather than ordinary thoughts. With an active time window,
        /// GetThoughtsByTimeAsync is asked for types via FilterOption.Types; otherwise every type
        /// is listed.
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtTypesByFilterAsync(AccessContext accessContext, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();
                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    resultThtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.Types, thoughtsWithEventsInRange);
                }
                else
                {
                    // Every type returned by GetTypesAsync is added by id. The response's success
                    // flag is not checked before Thoughts is read.
                    ThoughtListResponse resp = await GetTypesAsync(accessContext);
                    foreach (Thought tht in resp.Thoughts)
                    {
                        resultThtList.Add(tht.Id);
                    }
                }


                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        /// <summary>
        /// Mirrors GetThoughtTypesByFilterAsync for tags: FilterOption.Tags when a time window is
        /// active, otherwise every tag from GetTagsAsync.
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtTagsByFilterAsync(AccessContext accessContext, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();
                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    // Only tags matching the time window are kept, so the window replaces the full
                    // tag list instead of intersecting with it.
                    resultThtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.Tags, thoughtsWithEventsInRange);
                }
                else
                {
                    ThoughtListResponse resp = await GetTagsAsync(accessContext);
                    foreach (Thought tht in resp.Thoughts)
                    {
                        resultThtList.Add(tht.Id);
                    }
                }


                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }


        /// <summary>
        /// Reports forgotten thoughts. It uses FilterOption.OnlyForgotten when a time window is
        /// active, the reverse of the OnlyNotForgotten used by the other thought reports.
        /// </summary>
        public async Task<ReportResultResponse> GetForgottenThoughtsByFilterAsync(AccessContext accessContext, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();

                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    resultThtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.OnlyForgotten, thoughtsWithEventsInRange);
                }
                else
                {
                    // With no usable window this is every forgotten thought. If the helper failed,
                    // the set here is null.
                    resultThtList = await GetForgottenThoughtsAsync(accessContext);
                }


                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        /// <summary>
        /// Gets the ids of thoughts with no parent and, when a window is given, intersects them
        /// with GetThoughtsByTimeAsync. ReportTimeFilterType.None or two DateTime.MinValue bounds
        /// skip that step.
        /// </summary>
        private async Task<HashSet<Guid>> GetParentlessThoughtsAsync(AccessContext accessContext, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType, HashSet<Guid> thoughtsWithEventsInRange)
        {
            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetParentlessThoughtsAsync));
            try
            {
                HashSet<Guid> thoughts = await conn.GetParentlessThoughtsAsync();
                //Time
                if (timeFilterType != ReportTimeFilterType.None)
                {
                    if (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime))
                    {
                        // The connection opened above stays held while this time query runs,
                        // because it is disposed only when the method returns.
                        HashSet<Guid> thtList = await GetThoughtsByTimeAsync(accessContext, startTime, endTime, timeFilterType, FilterOption.OnlyNotForgotten, thoughtsWithEventsInRange);
                        thoughts.IntersectWith(thtList);
                    }
                }
                // On success the set returned is the one from the connection, narrowed in place
                // when a window applied.
                return thoughts;
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return null;
            }
        }



        /// <summary>
        /// Both branches call the same helper. The else branch passes DateTime.MinValue bounds and
        /// None so that the helper skips its time step. For example, a Created filter with both
        /// bounds at MinValue ends up here and reports every parentless thought.
        /// </summary>
        public async Task<ReportResultResponse> GetParentlessThoughtsByFilterAsync(AccessContext accessContext, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter,
            HashSet<Guid> thoughtsWithEventsInRange)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();

                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    resultThtList = await GetParentlessThoughtsAsync(accessContext, startTime, endTime, timeFilterType, thoughtsWithEventsInRange);
                }
                else
                {
                    // thoughtsWithEventsInRange is still passed, but with
                    // ReportTimeFilterType.None the helper does not use it.
                    resultThtList = await GetParentlessThoughtsAsync(accessContext, DateTime.MinValue, DateTime.MinValue, ReportTimeFilterType.None, thoughtsWithEventsInRange);
                }


                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        /// <summary>
        /// Unlike the parentless helper, this one passes the time window straight into the
        /// connection query instead of intersecting with GetThoughtsByTimeAsync afterwards. It
        /// therefore takes no thoughtsWithEventsInRange set.
        /// </summary>
        private async Task<HashSet<Guid>> GetOrphanThoughtsAsync(AccessContext accessContext, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType)
        {
            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetOrphanThoughtsAsync));
            try
            {
                // Returns null instead of a set if the query throws, after logging.
                return await conn.GetOrphanThoughtsAsync(startTime, endTime, timeFilterType);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Gets the ids of thoughts that share a name with another thought. It takes no time
        /// parameters, and it returns null on failure like the other private helpers.
        /// </summary>
        private async Task<HashSet<Guid>> GetDuplicateNameThoughtsAsync(AccessContext accessContext)
        {
            await using BrainDataConnection conn = brainDataConnectionManager.GetConnection(accessContext, nameof(GetDuplicateNameThoughtsAsync));
            try
            {
                return await conn.GetDuplicateNameThoughtsAsync();
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return null;
            }
        }


        /// <summary>
        /// Orphan reports take no thoughtsWithEventsInRange. Any time filtering is done inside the
        /// orphan query with the given bounds.
        /// </summary>
        public async Task<ReportResultResponse> GetOrphanThoughtsByFilterAsync(AccessContext accessContext, Guid reportId, DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType,
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();

                //Time
                if (timeFilterType != ReportTimeFilterType.None && (!DateTime.MinValue.Equals(startTime) || !DateTime.MinValue.Equals(endTime)))
                {
                    resultThtList = await GetOrphanThoughtsAsync(accessContext, startTime, endTime, timeFilterType);
                }
                else
                {
                    // DateTime.MinValue bounds together with None mean no time window is applied
                    // in the orphan query.
                    resultThtList = await GetOrphanThoughtsAsync(accessContext, DateTime.MinValue, DateTime.MinValue, ReportTimeFilterType.None);
                }


                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        /// <summary>
        /// The duplicate-name report has no time window: the whole duplicate set goes straight to
        /// sorting and filtering.
        /// </summary>
        public async Task<ReportResultResponse> GetDuplicateNameThoughtsByFilterAsync(AccessContext accessContext, Guid reportId, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            if (!accessContext.CanRead)
            {
                return Response<ReportResultResponse>.CreateUnauthorizedError();
            }

            try
            {
                HashSet<Guid> resultThtList = new HashSet<Guid>();
                // The result of the duplicate-name query replaces the empty set created just
                // above.
                resultThtList = await GetDuplicateNameThoughtsAsync(accessContext);
                //Sort and Filter and Return
                return await SortFilterCacheAndReturnReportResultAsync(accessContext, reportId, maxResult, sorting, reportThoughtAccessType, searchFilter, resultThtList);
            }
            catch (Exception exc)
            {
                logger.Error(LogMessage.Create("{0}", exc));
                if (Debugger.IsAttached)
                    throw;
                return Response<ReportResultResponse>.CreateError();
            }
        }

        #endregion
    }
}
