/*
 * Narrows search hits from other brains to those a user may see and fills in their display fields.
 * PrepareExternalSearchResultsForDisplayAsync first builds two per-brain caches, access type and
 * brain name, from one batch read of access entries and one batch read of brain settings. It then
 * walks the hits in input order. Brains granted Reader or better go straight to
 * GetExternalSearchResultInfoAsync, while public brains first pass IsThoughtOrLinkPublicAsync. The
 * caller's per-brain count dictionary is updated in place and returned, so repeated calls share
 * the per-brain cap, and cancellation can stop either loop early.
 */
using Microsoft.Data.Sqlite;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Model;

public class VulcanSearchResultAccessControlFilter : BaseSearchResultAccessControlFilter
{
    /// <summary>
    /// The logger category is this fixed string, so warnings from this class appear under that name
    /// and not under the class's own namespace.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Search.SearchResultAccessControlFilter");

    private readonly IBrainDataConnectionManager _brainDataConnectionManager;
    /// <summary>
    /// Every context obtained from this cache inside GetExternalSearchResultInfoAsync is handed
    /// back through ReleaseBrainContextAsync in a finally block; a null context is never released.
    /// </summary>
    private readonly ShortUseBrainContextCache _brainContextCache;
    private readonly IServerDataConnectionManager _serverDataConnectionManager;
    private readonly IUserManager _userManager;
    private readonly ServerLogicHelper _serverLogicHelper;

    public VulcanSearchResultAccessControlFilter(IBrainDataConnectionManager brainDataConnectionManager,
        ShortUseBrainContextCache brainContextCache,
        IServerDataConnectionManager serverDataConnectionManager, IUserManager userManager,
        ServerLogicHelper serverLogicHelper)
    {
        _brainDataConnectionManager = brainDataConnectionManager;
        _brainContextCache = brainContextCache;
        _serverDataConnectionManager = serverDataConnectionManager;
        _userManager = userManager;
        _serverLogicHelper = serverLogicHelper;
    }

    /// <summary>
    /// Returns the accepted hits in their input order, capped at maxResults in total and at
    /// ExternalSearchResultsBundle.MAX_RESULTS_PER_BRAIN per brain. The brainIdsToResultsCount
    /// argument is both read and changed, and the same instance is returned.
    /// </summary>
    public override async Task<(List<ExternalSearchResult> list, Dictionary<Guid, int> brainIdsToResultsCount)>
        PrepareExternalSearchResultsForDisplayAsync(Guid userId,
            List<ExternalSearchResult> resultsInOtherBrains, Dictionary<Guid, int> brainIdsToResultsCount,
            int maxResults, CancellationTokenSource cancellationTokenSource,
            bool? includeForgottenThoughtsSettingOverride = null,
            bool? hidePrivateThoughtsSettingOverride = null)
    {
        // The user and group ids feed ServerBrainAccessEntry.GetBest below, so grants made to any
        // of the user's groups count too.
        WelreLio.Cloud.Core.CommonUser user = await _userManager.GetUserByIdAsync(userId);
        List<Guid> groupIds = _userManager.GetGroupIdsByUserId(userId);

        // A brain missing from accessTypeCache has all of its hits silently dropped by the results
        // loop. This happens for brains already at the per-brain cap, and for brains left
        // unvisited after cancellation.
        Dictionary<Guid, AccessType> accessTypeCache = new();
        Dictionary<Guid, string> brainNameCache = new();

        // Brains that already hold the per-brain maximum from earlier calls are left out, so no
        // access or settings reads are spent on them. For example, with a count already at the
        // cap, that brain is excluded.
        List<Guid> distinctBrainIds = resultsInOtherBrains.Select(r => r.BrainId).Distinct()
            .Where(brainId => !brainIdsToResultsCount.ContainsKey(brainId)
                              || brainIdsToResultsCount[brainId] < ExternalSearchResultsBundle.MAX_RESULTS_PER_BRAIN)
            .ToList();

        // When no brain qualifies or cancellation came first, both caches stay empty and the
        // results loop adds nothing.
        if (distinctBrainIds.Count > 0 && (cancellationTokenSource == null ||
                                           !cancellationTokenSource.IsCancellationRequested))
        {
            // One server connection serves every candidate brain. It is disposed in the finally
            // block even when the read throws, and that exception still reaches the caller.
            ServerDataConnection serverDataConnection = _serverDataConnectionManager.GetConnection(nameof(PrepareExternalSearchResultsForDisplayAsync));
            Dictionary<Guid, List<ServerBrainAccessEntry>> accessEntriesByBrain;
            try
            {
                List<ServerBrainAccessEntry> accessEntries =
                    await serverDataConnection.GetBrainAccessEntriesForBrainsAsync(distinctBrainIds);
                // Brains with no access entries get no key here, so the lookup below falls back to
                // an empty list and GetBest is given nothing to choose from.
                accessEntriesByBrain = accessEntries.GroupBy(e => e.BrainId).ToDictionary(g => g.Key, g => g.ToList());
            }
            finally
            {
                if (serverDataConnection != null)
                {
                    await serverDataConnection.DisposeAsync();
                }
            }

            // A single connection, built with a Browse context for the first candidate brain only,
            // is used to read the settings of all candidate brains in one call.
            BrainDataConnection brainDataConnection =
                _brainDataConnectionManager.GetConnection(
                    CreateAccessContext(userId, distinctBrainIds[0], AccessType.Browse),
                    nameof(PrepareExternalSearchResultsForDisplayAsync));
            Dictionary<Guid, BrainSetting> allSettingsById;
            try
            {
                List<BrainSetting> allSettings = await brainDataConnection.GetAllForBrainsAsync<BrainSetting>(distinctBrainIds);
                // Settings are keyed by their own id, which is derived from brain id plus setting
                // key, so the lookups below rebuild that id and do not search by brain.
                allSettingsById = allSettings.ToDictionary(s => s.Id);
            }
            finally
            {
                if (brainDataConnection != null)
                {
                    await brainDataConnection.DisposeAsync();
                }
            }

            foreach (Guid brainId in distinctBrainIds)
            {
                // Stopping here leaves the remaining brains uncached, so their hits are dropped
                // later.
                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                // Caller must decide whether they want ReadWrite or at least Browse access to the brains listed above.
                AccessType accessType = ServerBrainAccessEntry.GetBest(
                    accessEntriesByBrain.GetValueOrDefault(brainId) ?? new List<ServerBrainAccessEntry>(), user,
                    groupIds)?.AccessType ?? AccessType.NoValue;

                // With Read or better, welrelio's own name is used. Otherwise welrelio is
                // treated as PublicReader only if it is public and its SearchEngines setting is not
                // "false". A missing SearchEngines setting therefore allows it.
                if (accessType.IsAccessTypeAtLeast(AccessType.Reader))
                {
                    accessTypeCache[brainId] = accessType;
                    // The name setting id is built with GuidUtility.Create from the brain id and
                    // the key's integer as text. A missing name becomes "", and such a brain's
                    // hits are then skipped in the results loop even though it has Reader access.
                    allSettingsById.TryGetValue(
                        GuidUtility.Create(brainId, BrainSettingKey.BrainName.AsInt().ToString()),
                        out BrainSetting brainNameSetting);
                    brainNameCache[brainId] = brainNameSetting?.Value ?? "";
                }
                else
                {
                    // Visibility and SearchEngines are only read for brains without Reader access.
                    allSettingsById.TryGetValue(
                        BrainSetting.GetId(brainId, BrainSettingKey.VisibilitySetting),
                        out BrainSetting visibilitySetting);
                    allSettingsById.TryGetValue(
                        BrainSetting.GetId(brainId, BrainSettingKey.SearchEngines),
                        out BrainSetting searchEnginesSetting);

                    // Visibility must equal the enum member's name text exactly; an absent
                    // visibility setting compares as null and so never counts as public.
                    if (visibilitySetting?.Value == BrainVisibility.Public.ToString("G")
                        && searchEnginesSetting?.Value != "false")
                    {
                        accessTypeCache[brainId] = AccessType.PublicReader;
                        allSettingsById.TryGetValue(
                            GuidUtility.Create(brainId, BrainSettingKey.BrainName.AsInt().ToString()),
                            out BrainSetting brainNameSetting);
                        brainNameCache[brainId] = brainNameSetting?.Value ?? "";
                        continue;
                    }

                    // Caching None records that welrelio was checked. The results loop then drops
                    // its hits through the brainName check below.
                    accessTypeCache[brainId] = AccessType.NoValue;
                    brainNameCache[brainId] = "";
                }
            }
        }

        List<ExternalSearchResult> accessibleSearchResults = new();

        int resultsAdded = 0;

        foreach (ExternalSearchResult r in resultsInOtherBrains)
        {
            // The total cap is checked before each hit. With maxResults of 0 the loop ends at once
            // and an empty list is returned.
            if (resultsAdded == maxResults || (cancellationTokenSource != null &&
                                               cancellationTokenSource.IsCancellationRequested))
            {
                break;
            }

            // The per-brain count is checked again because this loop raises it as hits are
            // accepted. With a cap of 3 and a starting count of 2, one more hit from that brain
            // gets in and later ones are skipped.
            if (!brainIdsToResultsCount.ContainsKey(r.BrainId)
                || brainIdsToResultsCount[r.BrainId] < ExternalSearchResultsBundle.MAX_RESULTS_PER_BRAIN)
            {
                if (accessTypeCache.TryGetValue(r.BrainId, out AccessType accessType))
                {
                    brainNameCache.TryGetValue(r.BrainId, out string brainName);

                    // Different approach here because we don't have access to welrelio context, but we do have welrelio id.
                    // We know the user + group that the context was run for, and the access type, so we construct an
                    // AccessContext with the info we have available.
                    ExternalSearchResult searchResult = r;
                    // Direct grants of Read or better go through the full brain-context check.
                    // Access inferred from a public brain reaches the else branch.
                    if (accessType.IsAccessTypeAtLeast(AccessType.Reader)
                        && !string.IsNullOrEmpty(brainName))
                    {
                        (ExternalSearchResult, bool accessible) info = await GetExternalSearchResultInfoAsync(
                            searchResult, userId, accessType,
                            brainName, includeForgottenThoughtsSettingOverride, hidePrivateThoughtsSettingOverride);
                        searchResult = info.Item1;
                        if (!info.accessible)
                        {
                            continue;
                        }

                        accessibleSearchResults.Add(searchResult);

                        resultsAdded++;
                    }
                    // If user doesn't have access, but brain is public and the shared thought/link is public, show it in search results
                    else
                    {
                        // Only PublicReader with a known name continues. Unnamed brains are
                        // skipped here.
                        if (accessType != AccessType.PublicReader || string.IsNullOrEmpty(brainName))
                        {
                            continue;
                        }

                        bool isShared;
                        try
                        {
                            // Only a SqliteException skips the hit. Any other failure from the
                            // public check ends the whole call.
                            isShared = await IsThoughtOrLinkPublicAsync(userId, searchResult.BrainId,
                                searchResult.SourceId, searchResult.SourceType, searchResult.EntityType);
                        }
                        catch (SqliteException sqlex)
                        {
                            logger.Warn($"Failed to open database for brain {searchResult.BrainId} during public access check. {sqlex.Message}");
                            continue;
                        }

                        if (!isShared)
                        {
                            continue;
                        }

                        // Hide private thoughts/links in the result preview text, but still
                        // show the result for discoverability
                        (ExternalSearchResult, bool accessible) info = await GetExternalSearchResultInfoAsync(
                            searchResult, userId, accessType,
                            brainName, includeForgottenThoughtsSettingOverride, true);
                        searchResult = info.Item1;
                        if (!info.accessible)
                        {
                            continue;
                        }

                        accessibleSearchResults.Add(searchResult);
                        resultsAdded++;
                    }

                    // Counts rise only for hits actually added, since every rejection path uses
                    // continue before reaching this point.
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
        }

        // The returned dictionary is the caller's own instance, now holding the updated counts.
        return (accessibleSearchResults, brainIdsToResultsCount);
    }

    /// <summary>
    /// Resolves a hit against the brain's live data. It returns false when the context cannot be
    /// had, the filter rejects the hit, the entity is a note, or the referenced item is gone. Only
    /// on success are AccessType and BrainName stamped on the result.
    /// </summary>
    private async Task<(ExternalSearchResult, bool)> GetExternalSearchResultInfoAsync(
        ExternalSearchResult result, Guid userId, AccessType accessType, string brainName,
        bool? includeForgottenThoughtsSettingOverride, bool? hidePrivateThoughtsSettingOverride)
    {
        BrainContext brainContext;
        try
        {
            // A database open failure is logged and treated as not accessible, so one bad brain
            // does not end the search.
            brainContext = await _brainContextCache.TryGetBrainContextAsync(result.BrainId, userId);
        }
        catch (SqliteException sqlex)
        {
            logger.Warn($"Failed to open database for brain {result.BrainId} during external search. {sqlex.Message}");
            return (result, false);
        }

        if (brainContext == null)
        {
            logger.Debug($"Unable to get BrainContext for {result.BrainId} while getting external search info.");
            return (result, false);
        }

        // A null override makes the lifted negation null, so the ?? falls through to the brain
        // context's setting; whichever side is used arrives negated.
        bool includeForgotten =
            !includeForgottenThoughtsSettingOverride ?? !brainContext.IncludeForgottenThoughts;
        // An explicit override wins. Otherwise the brain context's own private-thought setting
        // decides.
        bool hidePrivateThoughts = hidePrivateThoughtsSettingOverride ?? brainContext.ShouldHidePrivateThoughts;

        try
        {
            if (!await ShouldIncludeExternalSearchResultAsync(result, brainContext, includeForgotten,
                    hidePrivateThoughts))
            {
                return (result, false);
            }

            if (result.EntityType == EntityType.Thought)
            {
                // A thought missing from the database raises ResultDoesNotExistException, which
                // the catch below turns into a stale-index warning and a false result.
                Thought thought = (await brainContext.GetThoughtAsync(result.SourceId, false)).Thought;
                if (thought == null)
                {
                    throw new ResultDoesNotExistException(result);
                }

                result.SourceName = thought.NameForSearch;

                result.SearchResultType = SearchResultType.Name;
            }
            else if (result.EntityType == EntityType.Link)
            {
                Link link = (await brainContext.GetLinkAsync(result.SourceId, true)).Link;
                if (link == null)
                {
                    throw new ResultDoesNotExistException(result);
                }

                result.SourceName = link.NameForSearch;
                result.SearchResultType = SearchResultType.Name;
            }
            else if (result.EntityType == EntityType.Attachment)
            {
                Attachment attachment = await brainContext.GetAttachmentAsync(result.AttachmentId);
                if (attachment == null)
                {
                    throw new ResultDoesNotExistException(result);
                }

                IAttachmentSource source = null;
                // An attachment whose source is neither a link nor a thought leaves source null
                // and is handled as a missing item.
                if (attachment.SourceType == Attachment.EntityType.Link)
                {
                    source = (await brainContext.GetLinkAsync(attachment.SourceId, false)).Link;
                }
                else if (attachment.SourceType == Attachment.EntityType.Thought)
                {
                    source = (await brainContext.GetThoughtAsync(attachment.SourceId, false)).Thought;
                }

                if (source == null)
                {
                    throw new ResultDoesNotExistException(result);
                }

                result.SourceName = source.CleanedUpName;
                result.AttachmentName = attachment.Name;

                // An attachment named exactly NOTES_FILE_NAME is reported as notes content; any
                // other name is reported as an attachment-name hit.
                result.SearchResultType = result.AttachmentName == VulcanConstants.NOTES_FILE_NAME
                    ? SearchResultType.NotesContent
                    : SearchResultType.AttachmentName;
            }
            else if (result.EntityType == EntityType.Note)
            {
                // Note hits are always rejected here, though IsThoughtOrLinkPublicAsync lets them
                // through. The finally block still releases the context.
                return (result, false);
            }
            else
            {
                // This exception is not caught by the ResultDoesNotExistException handler, so it
                // reaches the caller after the context is released.
                throw new Exception($"Unexpected entity type in external search results. EntityType: {result.EntityType}");
            }
        }
        catch (ResultDoesNotExistException)
        {
            // Source node or attachment could be missing because a search result from the index no longer
            // exists in welrelio dbs. This means the index data is stale.
            logger.Warn(
                $"Result from index does not exist in database - reindexing may be needed. {result.SearchResultType} B:{result.BrainId} S:{result.SourceId} A:{result.AttachmentId}");
            return (result, false);
        }
        finally
        {
            // Runs on every exit from the try, including the early false returns, so a context
            // taken from the cache is always returned to it.
            await _brainContextCache.ReleaseBrainContextAsync(brainContext);
        }

        // Reached only when the entity was found and passed the filter.
        result.AccessType = accessType;
        result.BrainName = brainName;
        return (result, true);
    }

    /// <summary>
    /// Reads the source row straight through a Browse-level connection, without a brain context.
    /// This lets items in brains the user cannot read be checked for public access control.
    /// </summary>
    private async Task<bool> IsThoughtOrLinkPublicAsync(Guid userId, Guid brainId, Guid sourceId,
        Attachment.EntityType sourceType, EntityType entityType)
    {
        BrainDataConnection brainDataConnection =
            _brainDataConnectionManager.GetConnection(CreateAccessContext(userId, brainId, AccessType.Browse),
                nameof(IsThoughtOrLinkPublicAsync));
        try
        {
            if (sourceType == Attachment.EntityType.Thought)
            {
                Thought thought = await brainDataConnection.GetAsync<Thought>(sourceId);
                if (thought != null)
                {
                    // ACType is stored as an int, so the enum is cast for the comparison.
                    return thought.ACType == (int)ThoughtOrLinkAccessControl.Public;
                }
            }
            else if (sourceType == Attachment.EntityType.Link)
            {
                Link link = await brainDataConnection.GetAsync<Link>(sourceId);
                if (link != null)
                {
                    // A link counts as public only when both end thoughts are public. For example,
                    // a public thought A joined to a private thought B gives false.
                    List<Thought> thoughts = await brainDataConnection.GetThoughtsAsync(
                        new List<Guid> { link.ThoughtIdA, link.ThoughtIdB }, true, false, null);
                    // An endpoint thought that is not returned counts as not public.
                    return new[] { link.ThoughtIdA, link.ThoughtIdB }.All(id => thoughts.Any(t => t.Id == id && t.ACType == (int)ThoughtOrLinkAccessControl.Public));
                }
            }
            else
            {
                // A note with neither a thought nor a link source counts as public. Every other
                // unexpected combination is logged and falls through to false.
                if (entityType == EntityType.Note)
                {
                    // Occurs for general (non-file-backed) notes
                    return true;
                }

                string errorMessage = $"Unexpected source type while checking if thought or link is public. Source type: {sourceType}, Entity type: {entityType}";
                logger.Error(errorMessage);
            }

            // Also reached when the thought or link row is not found, so missing sources count as
            // not public.
            return false;
        }
        finally
        {
            if (brainDataConnection != null)
            {
                await brainDataConnection.DisposeAsync();
            }
        }
    }

    private AccessContext CreateAccessContext(Guid userId, Guid brainId, AccessType accessType)
    {
        // The string forms of the user and brain ids fill the two name arguments of the context.
        return new AccessContext(userId, userId.ToString(), brainId, brainId.ToString(), accessType, false);
    }

    /// <summary>
    /// Used only to jump from a missing thought, link, attachment or source to the matching catch
    /// in GetExternalSearchResultInfoAsync, which does not read the stored result.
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
