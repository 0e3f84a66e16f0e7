/*
 * Forwards brain, calendar and field operations to BrainLogicConnector for the current brain,
 * wrapping most calls in the scope returned by BeginOperation. It also adds client-side logic
 * around those calls: permission checks, an in-memory snooze table, loading a clipboard bundle
 * from sync data, and the calendar cache kept in BrainGraph.CalendarEventCache. Calendar reads
 * check that cache first and fetch only the ranges it lacks. Fetched events pass through
 * SetCachedDataForCalendarEventsAsync before they enter the cache. When data is evicted,
 * HandleGraphDataEvictedAsync hands changed event ids to RefreshTimelineAsync, which updates the
 * cache and raises CalendarEventsChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using CalendarEvent = WelreLio.Core.Model.CalendarEvent;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    #region BrainLogic

    /// <summary>
    /// Passes the current brain id along with the arguments to the connector's
    /// CreateOrMoveLinksAsync and returns its response unchanged. The scope stays open until the
    /// awaited call finishes.
    /// </summary>
    public async Task<GenericResponse<List<Guid>>> CreateOrModifyLinksAsync(List<Guid> sourceThoughts, Guid targetThought, LinkRelation relation)
    {
        using var scope = BeginOperation();
        return await BrainLogicConnector.CreateOrMoveLinksAsync(Brain.Id, sourceThoughts, targetThought, relation);
    }

    public async Task<GenericResponse<List<Guid>>> ReparentThoughtAsync(Guid sourceThoughtId, Guid newTargetThoughtId, LinkRelation sourceGate)
    {
        using var scope = BeginOperation();
        return await BrainLogicConnector.ReparentThoughtAsync(Brain.Id, sourceThoughtId, newTargetThoughtId, sourceGate);
    }

    public bool CanEditBrain()
    {
        return Brain.AccessContext.CanWrite;
    }

    public bool CanAdminBrain()
    {
        return Brain.AccessContext.CanAdmin;
    }

    /// <summary>
    /// Reads ActiveThought.Id, so an active thought must be set before this is called.
    /// </summary>
    public bool CanEditActiveThought()
    {
        return CanEditThought(ActiveThought.Id);
    }

    /// <summary>
    /// Both end thoughts of the link must be editable. If the link lookup fails, a warning is
    /// logged with code 5924 and the method answers false rather than throwing.
    /// </summary>
    public async Task<bool> CanEditLinkAsync(Guid linkId)
    {
        using var scope = BeginOperation();
        var resp = await GetLinkAsync(linkId, true);
        if (!resp.IsSuccess())
        {
            logger.Warn(LogMessage.Create("CanEditLink cannot retrieve link {0}", linkId), 5924);
            return false;
        }

        return CanEditThought(resp.Link.ThoughtIdA) && CanEditThought(resp.Link.ThoughtIdB);
    }

    /// <summary>
    /// Links are checked one after another, and the loop stops at the first one that is not
    /// editable, so later links are never fetched. An empty sequence gives true.
    /// </summary>
    public async Task<bool> CanEditLinksAsync(IEnumerable<Guid> linkIds)
    {
        foreach (var linkId in linkIds)
        {
            if (!await CanEditLinkAsync(linkId))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The answer comes from the brain-wide write flag alone, so every thought id in the brain gets
    /// the same result.
    /// </summary>
    public bool CanEditThought(Guid thoughtId)
    {
        return Brain.AccessContext.CanWrite;
    }

    public async Task<bool> VerifyAccessToThoughtAsync(Guid thoughtId)
    {
        using var scope = BeginOperation();
        if (!CanEditThought(thoughtId))
        {
            // Shows the localized access-denied alert before reporting false.
            await notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Dialog.AccessDenied.Title"), Localization.GetText("Dialog.AccessDenied.CurrentThought"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a bundle from three JSON files stored under the job's ThoughtsClipboard sync data.
    /// The bundle's access context grants writer access to sourceBrainId under the current user and
    /// account key.
    /// </summary>
    public async Task<ThoughtClipboardBundle> CreateThoughtClipboardBundleAsync(Guid jobId, Guid sourceBrainId)
    {
        using var scope = BeginOperation();
        var thoughtGroups = new ThoughtClipboardBundle
        {
            SourceAccessContext = new AccessContext(Brain.UserId, Brain.AccessContext.AccountKey, sourceBrainId, sourceBrainId.ToString(), AccessType.Writer, true)
        };

        // Each reader is declared with using var, so all three stay open until the method returns.
        using var thoughtsReader = await syncDataStore.GetReaderAsync(jobId, SyncDataType.ThoughtsClipboard, "thoughts.json");
        // Every thought from the file goes into one group, and the HashSet drops entries that
        // Thought's equality treats as the same.
        var thoughtGroup = new HashSet<Thought>();
        await foreach (var t in JsonFileEntityStore.ReadEntitiesAsync<Thought>(thoughtsReader))
        {
            thoughtGroup.Add(t);
        }
        thoughtGroups.ThoughtGroups.Add(thoughtGroup);

        using var linksReader = await syncDataStore.GetReaderAsync(jobId, SyncDataType.ThoughtsClipboard, "links.json");
        await foreach (var link in JsonFileEntityStore.ReadEntitiesAsync<Link>(linksReader))
        {
            thoughtGroups.Links.Add(link);
        }
        
        using var attachmentsReader = await syncDataStore.GetReaderAsync(jobId, SyncDataType.ThoughtsClipboard, "attachments.json");
        
        await foreach (var attachment in JsonFileEntityStore.ReadEntitiesAsync<Attachment>(attachmentsReader))
        {
            thoughtGroups.Attachments.Add(attachment);
        }

        // Maps the source brain id to the job's final path, so file paths in the bundle resolve
        // against the sync data rather than a regular brain directory.
        brainFilePathResolverFactory.RegisterSpecialBrainDirectory(thoughtGroups.SourceAccessContext.BrainId, syncDataStore.GetFinalPath(jobId));

        return thoughtGroups;
    }

    /// <summary>
    /// Returns the ids that fail CanEditThought, in input order; a repeated input id appears once
    /// per occurrence.
    /// </summary>
    public async Task<List<Guid>> VerifyAccessToSelectedThoughtsAsync(List<Guid> selectedThoughtIds, bool silent)
    {
        using var scope = BeginOperation();
        var inaccessibleThoughts = new List<Guid>();
        foreach (var thoughtId in selectedThoughtIds)
        {
            if (!CanEditThought(thoughtId))
                inaccessibleThoughts.Add(thoughtId);
        }
        // At most one alert is shown for the whole selection, and none when silent is true.
        if(!silent && inaccessibleThoughts.Count > 0)
            await notificationManager.RaiseAlertAsync(AlertClientId, Localization.GetText("Dialog.AccessDenied.Title"), Localization.GetText("Dialog.AccessDenied.AllSelectedThoughts"));
        return inaccessibleThoughts;
    }

    #region CalendarEvents
    

    public async Task<CalendarEventResponse> GetCalendarEventAsync(Guid eventId)
    {
        using var scope = BeginOperation();
        CalendarEvent calendarEvent = null;
        {
            // A cache hit returns at once without contacting the connector.
            calendarEvent = BrainGraph.CalendarEventCache.GetCalendarEvent(eventId);
            if (calendarEvent is not null)
            {
                return CalendarEventResponse.CreateSuccess(calendarEvent);
            }
        }

        var resp = await BrainLogicConnector.GetCalendarEventAsync(BrainId, eventId);
        if (resp.IsSuccess() && resp.CalendarEvent is not null)
        {
            // The event is prepared through SetCachedDataForCalendarEventsAsync before it is added
            // to the cache. A failed or empty response is returned as-is and is not cached.
            await SetCachedDataForCalendarEventsAsync(new List<CalendarEvent> { resp.CalendarEvent });
            BrainGraph.CalendarEventCache.Add(resp.CalendarEvent);
        }

        return resp;
    }
    public async Task<CalendarEvent> GetBaseCalendarEventAsync(CalendarEvent calEvent)
    {
        using var scope = BeginOperation();
        // RecurringEventId.Value throws InvalidOperationException when the event has no series id.
        // The lookup goes through GetCalendarEventAsync, so the cache is used, and the response's
        // CalendarEvent is returned whatever the outcome.
        return (await GetCalendarEventAsync(calEvent.RecurringEventId.Value)).CalendarEvent;
    }

    public async Task<CalendarEventListResponse> GetCalendarEventsForSourceAsync(Guid sourceId)
    {
        using var scope = BeginOperation();
        var response = await BrainLogicConnector.GetCalendarEventsForSourceAsync(BrainId, sourceId);
        // These events are prepared through SetCachedDataForCalendarEventsAsync but are not added
        // to CalendarEventCache.
        if (response.IsSuccess() && response.CalendarEvents?.Any() == true)
        {
            await SetCachedDataForCalendarEventsAsync(response.CalendarEvents);
        }
        return response;
    }

    public async Task<GenericResponse<List<Guid>>> GetRecurringInstancesForCalendarEventAsync(Guid calendarEventId)
    {
        using var scope = BeginOperation();
        return await BrainLogicConnector.GetRecurringInstancesForCalendarEventAsync(BrainId, calendarEventId);
    }

    public async Task<CalendarEventListResponse> GetRecurringCalendarEventsAsync()
    {
        using var scope = BeginOperation();
        // Unlike the recurring fetch in GetCalendarEventsAsync, this call does not mark the
        // cache's recurring events as initialized.
        var response = await BrainLogicConnector.GetRecurringCalendarEventsAsync(BrainId);
        if (response.IsSuccess() && response.CalendarEvents?.Any() == true)
        {
            await SetCachedDataForCalendarEventsAsync(response.CalendarEvents);
        }
        return response;
    }
    
    /// <summary>
    /// Get all calendar events on welrelio.
    /// </summary>
    /// <param name="startTime">The start time, in UTC, of the events that will be returned.</param>
    /// <param name="endTime">The end time, in UTC, of the events that will be returned.</param>
    /// <param name="ignoreMaximumTimeSpan">False (default) to prevent querying for more than 15 months at once.</param>
    public async Task<CalendarEventListResponse> GetCalendarEventsAsync(DateTime startTime, DateTime endTime, bool ignoreMaximumTimeSpan = false)
    {
        using var scope = BeginOperation();
        var diff = endTime - startTime;
        // The condition groups as (!ignore && span > 455 days) || BrainGraph == null, so a null
        // graph gives an empty success even when the limit is ignored. For example, Jan 1 to Apr 1
        // of the next year is 456 days, which gives an empty result.
        if (!ignoreMaximumTimeSpan && diff.TotalDays > 455 || BrainGraph == null)
        {
            return CalendarEventListResponse.CreateSuccess(new List<CalendarEvent>());
        }

        // The cache reports the part of the request it has not loaded yet. A null start means the
        // whole range is already cached and no range query is made.
        BrainGraph.CalendarEventCache.GetRequiredQueryRange(startTime, endTime, out var queryRangeStart, out var queryRangeEnd);
        // Recurring events are loaded once per cache. If the fetch fails the flag stays unset, so
        // the next call tries again.
        if (!BrainGraph.CalendarEventCache.AreRecurrringEventsInitialized)
        {
            var resp2 = await Brain.BrainLogicConnector.GetRecurringCalendarEventsAsync(Brain.Id);
            if (resp2.IsSuccess())
            {
                if (resp2.CalendarEvents.Any())
                    await SetCachedDataForCalendarEventsAsync(resp2.CalendarEvents);
                BrainGraph.CalendarEventCache.InitRecurringEvents(resp2.CalendarEvents);
            }
        }
        
        if (queryRangeStart.HasValue)
        {
            // Extends the fetched range 30 days past what is needed, and AddRange records that
            // buffered end as covered. For example, a missing range of Mar 1–Mar 31 is queried as
            // Mar 1–Apr 30, so the following month may be served from cache.
            var bufferedEnd = queryRangeEnd!.Value + TimeSpan.FromDays(30);
            var resp = await BrainLogicConnector.GetCalendarEventsAsync(BrainId, queryRangeStart.Value, bufferedEnd);
            if (resp.IsSuccess() && resp.CalendarEvents != null)
            {
                if (resp.CalendarEvents.Any())
                    await SetCachedDataForCalendarEventsAsync(resp.CalendarEvents);
                BrainGraph.CalendarEventCache.AddRange(resp.CalendarEvents, queryRangeStart.Value, bufferedEnd);
            }
        }

        // The result is always read from the cache, so a failed range fetch still returns success
        // with whatever is already cached.
        return CalendarEventListResponse.CreateSuccess(BrainGraph.CalendarEventCache.GetCalendarEvents(startTime, endTime));
    }

    public async Task<CalendarEventListResponse> GetCalendarEventsPastDueAsync(DateTime dueAfterTime)
    {
        using var scope = BeginOperation();
        // 28 * 24 * 60 minutes is 28 days on each side of dueAfterTime, a 56-day window that stays
        // well under the 455-day limit. A failed response is passed back unchanged.
        var resp = await GetCalendarEventsAsync(dueAfterTime - TimeSpan.FromMinutes(28 * 24 * 60), dueAfterTime + TimeSpan.FromMinutes(28 * 24 * 60));
        if (!resp.IsSuccess())
            return resp;

        resp.CalendarEvents = resp.CalendarEvents.Where(c => IsEventPastDue(c, dueAfterTime) && !IsEventSnoozing(c.Id))
            .ToList();
        return resp;
    }

    public bool IsEventSnoozing(Guid id)
    {
        // A snooze counts only while its stored time is later than the local DateTime.Now. Expired
        // entries stay in the dictionary and simply stop matching.
        return snoozeTimes.ContainsKey(id) && snoozeTimes[id] > DateTime.Now;
    }

    public static bool IsEventPastDue(CalendarEvent c, DateTime dueAfterTime)
    {
        if (c.ReminderMinutes != null)
        {
            // The reminder moment is the local start minus the reminder minutes. For example, a
            // 10:00 start with 15 minutes gives 9:45, which is due for a local dueAfterTime of
            // 9:50. ToLocalTime converts Utc and Unspecified kinds and leaves Local values as they
            // are.
            if ((c.LocalStartDateTime - TimeSpan.FromMinutes(c.ReminderMinutes.Value)) < dueAfterTime.ToLocalTime())
            {
                return !c.IsDismissed;
            }
        }
        // Events without ReminderMinutes are never past due.
        return false;
    }

    /// <summary>
    /// Snooze an event with the specified ID until the given datetime.
    /// The ID is generally that of a calendar event, but may also be that of a <see cref="Link"/>.
    /// </summary>
    /// <remarks>The snooze cache is currently just memory-based.</remarks>
    public void SnoozeEventUntil(Guid id, DateTime snoozeUntil)
    {
        // A later call replaces any earlier snooze for the id, even with an earlier time.
        // EventSnoozed fires on every call.
        if (snoozeTimes.ContainsKey(id))
            snoozeTimes[id] = snoozeUntil;
        else
            snoozeTimes.Add(id, snoozeUntil);
        EventSnoozed?.Invoke(BrainId, id, snoozeUntil);
    }

    public async Task<CalendarEventResponse> CreateCalendarEventAsync(CalendarEvent calEvent)
    {
        using var scope = BeginOperation();
        // The created event is not put into CalendarEventCache by this method.
        return await BrainLogicConnector.CreateCalendarEventAsync(BrainId, calEvent);
    }

    public async Task<BasicResponse> SaveCalendarEventAsync(CalendarEvent calEvent, CalendarEventUpdateInfo updateData, RecurringEventHandling howToHandleRecurrence)
    {
        using var scope = BeginOperation();
        // A virtual event is saved as an occurrence of its series, identified by the series id and
        // its local start time. This path needs RecurringEventId to be set. A stored event is
        // saved by its own id with no start time.
        if (calEvent.IsVirtual)
            return await BrainLogicConnector.SaveCalendarEventAsync(BrainId, calEvent.RecurringEventId.Value, calEvent.LocalStartDateTime, updateData,
                                                                    howToHandleRecurrence);
        else
            return await BrainLogicConnector.SaveCalendarEventAsync(BrainId, calEvent.Id, null, updateData, howToHandleRecurrence);
    }

    public async Task<GenericResponse<int>> DeleteCalendarEventsAsync(List<CalendarEvent> calEvents, Action<int> updateProgress)
    {
        using var scope = BeginOperation();
        // Unlike the other calendar calls this one also passes ClientId, and updateProgress is
        // handed straight to the connector.
        return await BrainLogicConnector.DeleteCalendarEventsAsync(ClientId, BrainId, calEvents, updateProgress);
    }

    /// <summary>
    /// The brain's data changed: the open thought's graph (CurrentThoughtGraph) is read again, and
    /// the timeline takes changed calendar events in again.
    /// </summary>
    private async Task HandleGraphDataEvictedAsync(object? sender, DataChangedEventArgs e)
    {
        // The thought data is refreshed first; the timeline is refreshed only when the change
        // includes calendar events. Those events are split by their Delete flag into an updated id
        // set and a deleted id set.
        await RefreshDataAsync(e.Evictor);
        if (e.Evictor.CalendarEvents.Count > 0)
            await RefreshTimelineAsync(e.Evictor.CalendarEvents.Where(c => !c.Delete).Select(c => c.Id).ToHashSet(),
                e.Evictor.CalendarEvents.Where(c => c.Delete).Select(c => c.Id).ToHashSet());
    }

    public async Task RefreshTimelineAsync(HashSet<Guid> updatedEventIds, HashSet<Guid> deletedEventIds)
    {
        using var scope = BeginOperation();
        //First that were deleted
        BrainGraph.CalendarEventCache.RemoveEventFromCache(deletedEventIds);

        //Then the modified ones
        var eventsToUpdate = new List<CalendarEvent>();
        // Each updated event is fetched on its own. Ids whose fetch fails or returns nothing are
        // left untouched in the cache by this method.
        foreach (var id in updatedEventIds)
        {
            var resp = await BrainLogicConnector.GetCalendarEventAsync(BrainId, id);
            if (resp.IsSuccess() && resp.CalendarEvent != null)
                eventsToUpdate.Add(resp.CalendarEvent);
        }

        if (eventsToUpdate.Any())
        {
            await SetCachedDataForCalendarEventsAsync(eventsToUpdate);
            foreach (var calEvent in eventsToUpdate)
            {
                BrainGraph.CalendarEventCache.UpdateEventInCache(calEvent);
            }
        }

        // Listeners are notified every time, even when no cached event changed.
        await CalendarEventsChanged.RaiseParallelAsync(this);
    }

    #endregion

    #region FieldInstances

    public async Task<FieldInstance> GetFieldInstanceAsync(Guid fieldInstanceId)
    {
        using var scope = BeginOperation();
        // Returns the response's Item without checking whether the call succeeded; the field
        // methods below follow the same pattern.
        return (await BrainLogicConnector.GetFieldInstanceAsync(BrainId, fieldInstanceId)).Item;
    }

    public async Task<FieldInstance> GetFieldInstanceFromSourceAsync(Guid sourceId, Guid fieldDefinitionId)
    {
        using var scope = BeginOperation();
        return (await BrainLogicConnector.GetFieldInstanceFromSourceAsync(BrainId, sourceId, fieldDefinitionId)).Item;
    }

    public async Task SaveFieldInstanceAsync(FieldInstance fieldInstance)
    {
        using var scope = BeginOperation();
        await BrainLogicConnector.SaveFieldInstanceAsync(BrainId, fieldInstance);
    }

    public async Task DeleteFieldInstanceAsync(Guid fieldInstanceId)
    {
        using var scope = BeginOperation();
        await BrainLogicConnector.DeleteFieldInstanceAsync(BrainId, fieldInstanceId);
    }

    #endregion

    #region FieldDefinitions

    private async Task<FieldDefinition> GetFieldDefinitionAsync(Guid fieldDefinitionId)
    {
        using var scope = BeginOperation();
        return (await BrainLogicConnector.GetFieldDefinitionAsync(BrainId, fieldDefinitionId)).Item;
    }

    private async Task SaveFieldDefinitionAsync(FieldDefinition fieldDefinition)
    {
        using var scope = BeginOperation();
        await BrainLogicConnector.SaveFieldDefinitionAsync(BrainId, fieldDefinition);
    }

    public async Task DeleteFieldDefinitionAsync(Guid fieldDefinitionId)
    {
        using var scope = BeginOperation();
        await BrainLogicConnector.DeleteFieldDefinitionAsync(BrainId, fieldDefinitionId);
    }

    public async Task EnsureFieldDefinitionExistsAsync(SystemFieldHelper.SystemFieldEnum systemFieldEnum)
    {
        using var scope = BeginOperation();
        // The system field definition id is derived from welrelio id and the enum, so the existence
        // check and the created definition refer to the same id.
        var fieldDefinition = await GetFieldDefinitionAsync(SystemFieldHelper.GetSystemFieldDefinitionId(BrainId, systemFieldEnum));
        // A definition is created only when the lookup gives null. An existing definition is
        // neither compared nor overwritten.
        if (fieldDefinition == null)
        {
            fieldDefinition = SystemFieldHelper.GetSystemFieldDefinition(BrainId, systemFieldEnum);
            await SaveFieldDefinitionAsync(fieldDefinition);
        }
    }

    #endregion

    public async Task<ThoughtListResponse> MergeSelectedThoughtsAsync(List<Guid> selectedThoughtsIds, Guid primaryThoughtId, Dictionary<Guid, Guid> primaryLinkTypeId, bool activate)
    {
        using var scope = BeginOperation();
        // GetNoteInMarkdownFormatAsync is handed to the connector as a callback. On success the
        // first returned thought is treated as the merged primary thought.
        var resp = await BrainLogicConnector.MergeSelectedThoughtsAsync(BrainId, selectedThoughtsIds, primaryThoughtId, primaryLinkTypeId, GetNoteInMarkdownFormatAsync);
        if (resp.IsSuccess())
        {
            var primaryThought = resp.Thoughts[0];
            
            // The merged thought is activated if asked, or when the active thought has been
            // forgotten (ForgottenDateTime set).
            if (activate || ActiveThought.ForgottenDateTime != null)
            {
                await ActivateThoughtAsync(primaryThought.Id, true, true);
            }
            else
            {
                // Peeks before pushing so the thought that was on top can be pushed back
                // afterwards, keeping it current while the merged thought is recorded just beneath
                // it in the instance list.
                var currentInstanceId = InstancePtl.Peek();
                
                BrainGraph.GlobalPtl.Push(primaryThought.Id);
                InstancePtl.Push(primaryThought.Id);

                OnAddToRecentThoughts?.Invoke(this, primaryThought);
                if (currentInstanceId is not null)
                {
                    InstancePtl.Push(currentInstanceId.Value);
                    OnAddToRecentThoughts?.Invoke(this, (await GetThoughtAsync(currentInstanceId.Value, false)).Thought);
                }
                
                // Persists the global past-thoughts list after the push.
                await BrainGraph.SaveGlobalPastThoughtsListAsync();
            }
        }

        return resp;
    }

    /// <summary>
    /// Removes duplicate search results, and also removes calendar event attachments whose calendar event is already in the results
    /// </summary>
    public List<SearchResult> RemoveDuplicateAndRedundantSearchResults(List<SearchResult> list)
    {
        using var scope = BeginOperation();
        // Results for the user meta brain are returned unchanged.
        if (IsUserMetaBrain)
            return list;
        
        var uniqueList = new List<SearchResult>();
        var uniqueIds = new HashSet<(EntityType EntityType, Guid SourceId, Guid AttachmentId)>();
        foreach (var result in list)
        {
            // The first result for each (EntityType, SourceId, AttachmentId) is kept, and the
            // original order is preserved.
            var uniqueIdTuple = (result.EntityType, result.SourceId, result.AttachmentId);
            if (uniqueIds.Add(uniqueIdTuple))
                uniqueList.Add(result);
        }

        var finalList = new List<SearchResult>();
        var calendarEventsWithNotepads = uniqueList.Where(r => r.EntityType is EntityType.CalendarEvent or EntityType.VirtualCalendarEvent)
                                              .Select(r => r.SourceId)
                                              .ToHashSet();
        foreach (var searchResult in uniqueList)
        {
            // Add fails for attachments whose calendar event is already in the results, so they
            // are dropped. It also records the source id, so when the event itself is missing only
            // the first attachment per event survives. For example, [Event E, Attachment of E]
            // keeps only the event, and two attachments of E without the event keep only the
            // first.
            if (searchResult.EntityType != EntityType.CalendarEventAttachment || calendarEventsWithNotepads.Add(searchResult.SourceId))
                finalList.Add(searchResult);
        }

        return finalList;
    }

    public async Task<HashSet<Guid>> GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync(DateTime dateTime)
    {
        using var scope = BeginOperation();
        // Forwards the brain id and the current user id along with the cutoff time.
        return await BrainLogicConnector.GetThoughtsModifiedOrSyncUpdatedAfterDateTimeAsync(BrainId, Brain.UserId, dateTime);
    }

    public async Task<HashSet<Guid>> GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync(DateTime dateTime)
    {
        using var scope = BeginOperation();
        return await BrainLogicConnector.GetLinksModifiedOrSyncUpdatedAfterDateTimeAsync(BrainId, Brain.UserId, dateTime);
    }
    #endregion
}
