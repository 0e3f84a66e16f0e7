/*
 * Keeps calendar events for one contiguous date window, coveredStart to coveredEnd, so callers can
 * ask what still needs fetching and then read events locally. Ordinary events and recurrence
 * instances live in cacheMap, keyed by id. Active master recurring events are kept apart in
 * recurringEventsCache and are expanded into instances over the current window when events are
 * added or removed or the window changes. A caller uses GetRequiredQueryRange to find the range to
 * fetch, AddRange to store the results and widen or move the window, and GetCalendarEvents to
 * read. Map changes happen under cacheLock; C# locks are reentrant, so nested calls that take it
 * again do not deadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public class CalendarEventCache
{
    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("WelreLio.Client.CalendarEventCache");

    private CacheMap cacheMap;

    /// <summary>
    /// Entry count that, together with a window longer than 546 days, triggers trimming in
    /// AddRange.
    /// </summary>
    private const int MaxCacheSize = 3000;
    public bool AreRecurrringEventsInitialized { get; private set; } = false;
    /// <summary>
    /// Both bounds start at DateTime.MinValue, so before the first AddRange no request falls inside
    /// the window and GetRequiredQueryRange returns the full request.
    /// </summary>
    private DateTime coveredStart = DateTime.MinValue;
    private DateTime coveredEnd = DateTime.MinValue;

    private readonly Dictionary<Guid, CalendarEvent> recurringEventsCache = [];
    private object cacheLock = new object();

    public CalendarEventCache()
    {
        cacheMap = new();
    }

    public void Reset()
    {
        coveredStart = DateTime.MinValue;
        coveredEnd = DateTime.MinValue;
        lock (cacheLock)
        {
            cacheMap.Clear();
            recurringEventsCache.Clear();
        }
        AreRecurrringEventsInitialized = false;
    }

    internal void Add(CalendarEvent calEvent)
    {
        lock (cacheLock)
        {
            // An inactive master is neither stored nor expanded, so it produces no instances.
            if (calEvent.HasRecurrence && !calEvent.IsRecurringInstance)
            {
                // Store master recurring event separately
                if (calEvent.IsActive)
                {
                    recurringEventsCache[calEvent.Id] = calEvent;
                    // Instances are generated only over the current window; AddRange expands every
                    // stored master again whenever the window changes.
                    AddRecurringInstancesForEvent(calEvent);
                }
            }
            else
            {
                // Regular or recurring instance events go in the main cache
                cacheMap.AddEvent(calEvent);
            }
        }
    }

    private void AddRecurringInstancesForEvent(CalendarEvent calEvent)
    {
        try
        {
            // Generation errors are logged and swallowed, so one bad recurrence rule does not stop
            // other events from loading.
            List<CalendarEvent> recurringInstances = calEvent.GenerateRecurrenceInstances(coveredStart, coveredEnd).ToList();
            foreach (CalendarEvent @event in recurringInstances)
            {
                lock (cacheLock)
                {
                    cacheMap.AddEvent(@event);
                }
            }
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to generate recurring events for event. Start: {calEvent.StartDateTime.ToShortDateString()}; RRULE: {calEvent.RecurrenceData}; Exception: {e}"));
        }
    }

    internal CalendarEvent? GetCalendarEvent(Guid calEventId)
    {
        lock (cacheLock)
        {
            // Master recurring events are not in cacheMap, so a master's id returns null here.
            if (cacheMap.ContainsKey(calEventId))
            {
                return cacheMap[calEventId];
            }
            else
            {
                return null;
            }
        }
    }

    internal void RemoveEventFromCache(HashSet<Guid> eventIds)
    {
        // Removes every instance of a master, real or virtual, together with the master.
        RemoveEvent(eventIds, false);
    }

    internal void UpdateEventInCache(CalendarEvent calEvent)
    {
        // Only virtual instances of a master are dropped before Add stores the new version and
        // regenerates them. Stored non-virtual instances survive, and CacheMap.AddEvent keeps them
        // over generated copies with the same id.
        RemoveEvent([calEvent.Id], true);
        Add(calEvent);
    }

    private void RemoveEvent(HashSet<Guid> eventIds, bool onlyVirtual)
    {
        lock (cacheLock)
        {
            foreach (Guid eventId in eventIds)
            {
                CalendarEvent? @event = GetCalendarEvent(eventId);
                if (@event is not null)
                {
                    cacheMap.Remove(eventId);

                    // Removing one instance regenerates its master's instances over the window,
                    // and the loop then moves to the next id without the master check below.
                    if (@event.IsRecurringInstance)
                    {
                        if (recurringEventsCache.ContainsKey(@event.RecurringEventId!.Value))
                        {
                            this.AddRecurringInstancesForEvent(recurringEventsCache[@event.RecurringEventId.Value]);
                        }

                        continue;
                    }
                }

                // Reached for ids that are not in cacheMap or are not instances. A master id
                // removes its instances, only the virtual ones when onlyVirtual is set, and then
                // the master itself.
                if (recurringEventsCache.ContainsKey(eventId))
                {
                    List<Guid> instanceIdsToBeRemoved = [];
                    // Ids are collected first, because removing from a Dictionary while
                    // enumerating it would throw.
                    foreach (KeyValuePair<Guid, CalendarEvent> kvp in cacheMap)
                    {
                        if (kvp.Value.RecurringEventId == eventId
                            && (kvp.Value.IsVirtual || !onlyVirtual))
                        {
                            instanceIdsToBeRemoved.Add(kvp.Value.Id);
                        }
                    }

                    foreach (Guid instanceId in instanceIdsToBeRemoved)
                    {
                        cacheMap.Remove(instanceId);
                    }
                    recurringEventsCache.Remove(eventId);
                }
            }
        }
    }

    internal void GetRequiredQueryRange(DateTime start, DateTime end, out DateTime? queryRangeStart, out DateTime? queryRangeEnd)
    {
        // Example with a window from day 0 to day 90: a request for days 10–80 needs nothing, so
        // both outputs are null, and a request for days 60–150 starts inside, so only days 90–150
        // are fetched.
        if (start >= coveredStart && end <= coveredEnd)
        {
            queryRangeStart = null;
            queryRangeEnd = null;
        }
        else if (start >= coveredStart && start <= coveredEnd)
        {
            queryRangeStart = coveredEnd;
            queryRangeEnd = end;
        }
        else if (end >= coveredStart && end <= coveredEnd)
        {
            queryRangeStart = start;
            queryRangeEnd = coveredEnd;
        }
        else
        {
            // The request lies wholly outside the window or wholly around it. After the window the
            // gap is start minus coveredEnd, and before it the gap is coveredStart minus end. A
            // request enclosing the whole window gives a negative gap and fetches the full
            // request. With a window of days 0–90, a request for days 120–150 has a gap of 30,
            // under 227, so days 90–150 are fetched and the window stays contiguous. A request for
            // days 400–430 has a gap of 310 and fetches just days 400–430.
            TimeSpan gap = start - coveredEnd;
            if (end < coveredStart)
            {
                gap = coveredStart - end;
            }

            // If the gap is less than that amount we want to fetch the gap and the rest of the range at once,
            // rather than fetching the rest of the range now, and the gap when it is actually needed, later.
            TimeSpan maxFetchGap = TimeSpan.FromDays(227);
            if (gap.TotalDays >= 0 && gap.TotalDays < maxFetchGap.TotalDays)
            {
                if (end < coveredStart)
                {
                    queryRangeStart = start;
                    queryRangeEnd = coveredStart;
                }
                else
                {
                    queryRangeStart = coveredEnd;
                    queryRangeEnd = end;
                }
            }
            else
            {
                queryRangeStart = start;
                queryRangeEnd = end;
            }
        }
    }

    internal void InitRecurringEvents(List<CalendarEvent> recurringCalendarEvents)
    {
        lock (cacheLock)
        {
            // Replaces the master set without generating instances; instances appear when AddRange
            // next expands every master.
            recurringEventsCache.Clear();
            foreach (CalendarEvent @event in recurringCalendarEvents)
            {
                if (@event.IsActive)
                {
                    recurringEventsCache[@event.Id] = @event;
                }
            }
            AreRecurrringEventsInitialized = true;
        }
    }

    internal void AddRange(List<CalendarEvent> calendarEvents, DateTime start, DateTime end)
    {
        lock (cacheLock)
        {
            // A range disjoint from the window empties cacheMap and becomes the new window, while
            // masters stay cached; a range touching or overlapping the window widens it to the
            // union.
            if (end < coveredStart || start > coveredEnd)
            {
                cacheMap.Clear();
                coveredStart = start;
                coveredEnd = end;
            }
            else
            {
                if (end > coveredEnd)
                {
                    coveredEnd = end;
                }
                if (start < coveredStart)
                {
                    coveredStart = start;
                }
            }
            foreach (CalendarEvent calendarEvent in calendarEvents)
            {
                Add(calendarEvent);
            }

            // Every master is expanded over the possibly widened window after the new events are
            // stored, so generated virtual instances cannot replace the real instances just added.
            foreach (KeyValuePair<Guid, CalendarEvent> kvp in recurringEventsCache)
            {
                AddRecurringInstancesForEvent(kvp.Value);
            }

            // We don't want to exceed a certain amount of memory being used by the cache.
            TimeSpan coveredDateRange = coveredEnd - coveredStart;
            // Example in days: the window is 0–600 after a request for 500–600, with 3500 entries.
            // Because 0 is before the request start and before 600−455=145, coveredStart moves to
            // 145. The end side is untouched because the request reached the window end. Events
            // wholly outside 145–600 are then evicted; masters are never evicted.
            if (coveredDateRange.TotalDays > 546 && cacheMap.Count() > CalendarEventCache.MaxCacheSize)
            {
                if (coveredStart < start && coveredStart < (coveredEnd - TimeSpan.FromDays(455)))
                {
                    DateTime requestedStart = coveredEnd - TimeSpan.FromDays(455);
                    if (requestedStart > coveredStart)
                    {
                        coveredStart = requestedStart;
                    }
                }

                if (coveredEnd > end && coveredEnd > (coveredStart + TimeSpan.FromDays(455)))
                {
                    DateTime requestedEnd = coveredStart + TimeSpan.FromDays(455);
                    if (requestedEnd < coveredEnd)
                    {
                        coveredEnd = requestedEnd;
                    }
                }

                HashSet<Guid> idsToRemove = [];
                foreach (CalendarEvent @event in cacheMap.Values)
                {
                    if (@event.StartDateTime > coveredEnd || @event.EndDateTime < coveredStart)
                    {
                        idsToRemove.Add(@event.Id);
                    }
                }
                foreach (Guid id in idsToRemove)
                {
                    cacheMap.Remove(id);
                }
            }
        }
    }

    internal List<CalendarEvent> GetCalendarEvents(DateTime startTime, DateTime endTime)
    {
        lock (cacheLock)
        {
            // The overlap test is strict, so an event ending exactly at startTime or starting
            // exactly at endTime is excluded; inactive events are skipped.
            return cacheMap.Values.Where(e => e.IsActive && e.StartDateTime < endTime && e.EndDateTime > startTime).ToList();
        }
    }

    internal HashSet<Guid> RemoveEventsForSourceIds(HashSet<Guid> sourceIds)
    {
        HashSet<Guid> eventIdsToRemove = [];
        lock (cacheLock)
        {
            // Only cacheMap entries are removed and their ids returned; masters with a matching
            // source stay in recurringEventsCache and are expanded again over the window below.
            foreach (KeyValuePair<Guid, CalendarEvent> kvp in cacheMap)
            {
                if (kvp.Value.SourceId != null)
                {
                    if (sourceIds.Contains(kvp.Value.SourceId.Value))
                    {
                        eventIdsToRemove.Add(kvp.Key);
                    }
                }
            }
            foreach (Guid id in eventIdsToRemove)
            {
                cacheMap.Remove(id);
            }

            foreach (KeyValuePair<Guid, CalendarEvent> kvp in recurringEventsCache)
            {
                if (kvp.Value.SourceId != null)
                {
                    if (sourceIds.Contains(kvp.Value.SourceId.Value))
                    {
                        AddRecurringInstancesForEvent(kvp.Value);
                    }
                }
            }
        }
        return eventIdsToRemove;
    }

    /// <summary>
    /// Dictionary of events by id whose AddEvent never overwrites a non-virtual entry; plain
    /// indexer writes and Remove behave as usual.
    /// </summary>
    private class CacheMap : Dictionary<Guid, CalendarEvent>
    {
        public void AddEvent(CalendarEvent newEvent)
        {
            // A recurring event instance with same start day and time as a virtual event will replace the virtual event
            if (ContainsKey(newEvent.Id) && this[newEvent.Id].IsVirtual == false)
            {
                return;
            }
            this[newEvent.Id] = newEvent;
        }
    }
}
