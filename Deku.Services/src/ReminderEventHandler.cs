using Deku.Services.Platform;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>
/// Handles calendar event eviction and snooze notifications for reminders,
/// and prunes reminders when brains are deleted.
/// Subscribes to BrainGraph.DataEvicted for cleanup when events are removed from memory.
/// </summary>
public class ReminderEventHandler : IDisposable
{
    private readonly INotificationManagerService notificationManager;
    private readonly ReminderBackgroundService reminderBackgroundService;
    private readonly RemindersDialogService remindersDialogService;
    private readonly BrainDataManager brainDataManager;
    private readonly VulcanClientInfo clientInfo;
    private readonly EventBus eventBus;
    private bool isDisposed;

    // Track multiple contexts per brain (user can have same brain open in multiple windows)
    private readonly Dictionary<Guid, List<BrainContext>> subscribedContextsByBrainId = new();
    // Context whose graph holds the eviction handler, per brain
    private readonly Dictionary<Guid, BrainContext> evictionContextsByBrainId = new();
    // Track pending snooze re-check timers per event
    private readonly Dictionary<Guid, System.Threading.Timer> snoozeRecheckTimers = new();
    private readonly object _subscriptionLock = new();
    private static readonly ILogger logger = LogManager.GetLogger("Deku.ReminderEventHandler");

    public ReminderEventHandler(
        INotificationManagerService notificationManager,
        ReminderBackgroundService reminderBackgroundService,
        RemindersDialogService remindersDialogService,
        BrainDataManager brainDataManager,
        VulcanClientInfo clientInfo,
        EventBus eventBus)
    {
        this.notificationManager = notificationManager;
        this.reminderBackgroundService = reminderBackgroundService;
        this.remindersDialogService = remindersDialogService;
        this.brainDataManager = brainDataManager;
        this.clientInfo = clientInfo;
        this.eventBus = eventBus;
    }

    /// <summary>
    /// Starts listening for events -- brain context registrations, brain deletions and eviction-based cleanup.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Subscribe to brain context registration events
        brainDataManager.BrainContextRegistered += HandleBrainContextRegisteredAsync;
        brainDataManager.BrainContextUnregistered += HandleBrainContextUnregisteredAsync;

        // Subscribe to updated brains list to handle brain deletions
        // If a brain is deleted, we need to prune its reminders
        // Filter by this ClientInfo's UserId to only receive updates for this user
        eventBus.SubscribeToUpdatedBrainsList(clientInfo.UserId, HandleUpdatedBrainsListAsync);

        // Subscribe to events for already-registered contexts
        var existingContexts = brainDataManager.GetAllBrainContexts()
            .Where(bc => bc.Brain?.UserId == clientInfo.UserId)
            .ToList();

        foreach (BrainContext context in existingContexts)
        {
            await SubscribeToBrainContextAsync(context);
        }
    }

    /// <summary>
    /// Handles when a new BrainContext is registered.
    /// </summary>
    private async Task HandleBrainContextRegisteredAsync(BrainContext brainContext)
    {
        if (brainContext?.Brain?.UserId == clientInfo.UserId)
        {
            await SubscribeToBrainContextAsync(brainContext);
        }
    }

    /// <summary>
    /// Handles when a BrainContext is unregistered.
    /// </summary>
    private async Task HandleBrainContextUnregisteredAsync(BrainContext brainContext)
    {
        if (brainContext == null)
            return;

        await UnsubscribeFromBrainContextAsync(brainContext);
    }



    /// <summary>
    /// Subscribes to eviction events and snooze events for a specific BrainContext.
    /// </summary>
    private async Task SubscribeToBrainContextAsync(BrainContext brainContext)
    {
        if (brainContext?.BrainGraph == null)
            return;

        Guid brainId = brainContext.BrainId;
        bool isFirstContext = false;

        lock (_subscriptionLock)
        {
            if (!subscribedContextsByBrainId.TryGetValue(brainId, out var contexts))
            {
                contexts = new List<BrainContext>();
                subscribedContextsByBrainId[brainId] = contexts;
            }

            // The same context registered twice is ignored, so snooze and eviction handlers are
            // attached once per context.
            if (contexts.Any(c => c.ContextId == brainContext.ContextId))
                return;

            contexts.Add(brainContext);
            // Only the first context of a brain attaches the eviction handler and triggers
            // scheduling; later windows on the same brain share it.
            isFirstContext = contexts.Count == 1;
            if (isFirstContext)
                evictionContextsByBrainId[brainId] = brainContext;
        }

        // Snooze event applies to per-context notification handling (each window needs its own storage)
        brainContext.EventSnoozed += OnEventSnoozed;

        if (isFirstContext)
        {
            // Attached to the first context's graph only; eviction events from other windows'
            // graphs are not observed, so Dispose detaches from the first context alone to match.
            brainContext.BrainGraph.DataEvicted += OnDataEvicted;

            // Scheduled apart from the registration: it opens a context of its own on the same
            // brain, whose start waits until this registration has finished.
            string brainName = brainContext.Brain?.Name ?? "Unknown Brain";
            _ = Task.Run(async () =>
            {
                try
                {
                    // Scheduling failures are logged so one brain cannot stop subscription of the
                    // others.
                    await reminderBackgroundService.ScheduleRemindersForBrainAsync(brainId, brainName);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error rescheduling reminders for brain {brainId}: {ex}"));
                }
            });
        }
    }

    /// <summary>
    /// Unsubscribes from eviction events for a specific BrainContext.
    /// </summary>
    private Task UnsubscribeFromBrainContextAsync(BrainContext brainContext)
    {
        if (brainContext == null)
            return Task.CompletedTask;

        Guid brainId = brainContext.BrainId;
        bool shouldCleanup = false;
        BrainContext? evictionContext = null;

        lock (_subscriptionLock)
        {
            if (!subscribedContextsByBrainId.TryGetValue(brainId, out var contexts))
                return Task.CompletedTask;

            int removedCount = contexts.RemoveAll(c => c.ContextId == brainContext.ContextId);
            if (removedCount == 0)
                return Task.CompletedTask;

            // The eviction handler stays attached until the last window on a brain closes.
            if (contexts.Count == 0)
            {
                subscribedContextsByBrainId.Remove(brainId);
                evictionContextsByBrainId.Remove(brainId, out evictionContext);
                shouldCleanup = true;
            }
        }

        // Always detach the snooze handler for this context
        brainContext.EventSnoozed -= OnEventSnoozed;

        // The eviction handler is detached from the graph of the context it was attached to.
        if (shouldCleanup && evictionContext?.BrainGraph != null)
        {
            evictionContext.BrainGraph.DataEvicted -= OnDataEvicted;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles calendar event eviction from memory. Cancels the OS notification of a deleted event
    /// and re-schedules the notification of an updated event.
    /// </summary>
    private async Task OnDataEvicted(object? sender, WelreLio.Core.DataChangedEventArgs e)
    {
        // Evictions that touch no calendar events are common and ignored here.
        if (e.Evictor.CalendarEvents.Count == 0)
            return;

        foreach (var eventEviction in e.Evictor.CalendarEvents)
        {
            try
            {
                if (eventEviction.Delete)
                {
                    // Event deleted from welrelio -- cancel its notification
                    await notificationManager.CancelReminderAsync(eventEviction.Id);
                }
                else
                {
                    // Event updated -- reschedule with the updated information
                    Guid brainId = e.Evictor.BrainId;
                    // Any open window for welrelio serves the re-read; none open means the
                    // updated event is not rescheduled.
                    BrainContext? brainContext = GetBrainContextForBrain(brainId);
                    if (brainContext != null)
                    {
                        var eventResponse = await brainContext.GetCalendarEventAsync(eventEviction.Id);
                        if (eventResponse.IsSuccess() && eventResponse.CalendarEvent != null)
                        {
                            var calendarEvent = eventResponse.CalendarEvent;
                            // Brain is assumed loaded here; a null throws and is caught and logged
                            // per event below.
                            string brainName = brainContext.Brain!.Name;
                            await notificationManager.UpdateReminderAsync(calendarEvent, brainName);

                            // Re-check if reminders dialog should show based on updated event
                            if (calendarEvent.ReminderMinutes.HasValue && !calendarEvent.IsDismissed)
                            {
                                DateTime reminderTime = calendarEvent.LocalStartDateTime.AddMinutes(-calendarEvent.ReminderMinutes.Value);
                                // An update that moves the reminder into the past reopens the
                                // dialog at once instead of waiting for the next background pass.
                                if (reminderTime <= DateTime.Now)
                                {
                                    await remindersDialogService.ShowRemindersDialogAsync(brainId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling calendar event eviction {eventEviction.Id}: {ex}"));
            }
        }
    }

    private void OnEventSnoozed(Guid brainId, Guid eventId, DateTime snoozeUntil)
    {
        if (isDisposed) return;

        // One extra second past the snooze end so the re-check lands after the snooze has expired;
        // a time already passed is clamped to a one-second delay.
        TimeSpan delay = snoozeUntil - DateTime.Now + TimeSpan.FromSeconds(1);
        if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);

        lock (_subscriptionLock)
        {
            // Snoozing the same event again replaces the earlier timer, so only the latest snooze
            // fires.
            if (snoozeRecheckTimers.TryGetValue(eventId, out var existingTimer))
            {
                existingTimer.Dispose();
            }

            // One-shot timer; its callback runs on a thread-pool thread, not the caller's.
            snoozeRecheckTimers[eventId] = new System.Threading.Timer(
                _ => OnSnoozeExpired(brainId, eventId),
                null,
                delay,
                System.Threading.Timeout.InfiniteTimeSpan);
        }

        logger.Info(LogMessage.Create($"Reminders: scheduled snooze re-check for brain {brainId} event {eventId} in {delay.TotalSeconds:F0}s"));
    }

    private void OnSnoozeExpired(Guid brainId, Guid eventId)
    {
        // The timer removes itself under the lock so a concurrent re-snooze or Dispose does not
        // see a stale entry.
        lock (_subscriptionLock)
        {
            if (snoozeRecheckTimers.TryGetValue(eventId, out var timer))
            {
                timer.Dispose();
                snoozeRecheckTimers.Remove(eventId);
            }
        }

        // Checked after removal so a timer racing Dispose still leaves the dictionary empty.
        if (isDisposed) return;

        logger.Info(LogMessage.Create($"Reminders: snooze expired for brain {brainId} event {eventId}, re-checking"));

        // Fire-and-forget; HandleSnoozeExpiredAsync catches its own exceptions so none go
        // unobserved.
        _ = HandleSnoozeExpiredAsync(brainId, eventId);
    }

    private async Task HandleSnoozeExpiredAsync(Guid brainId, Guid eventId)
    {
        try
        {
            await remindersDialogService.ShowRemindersDialogAsync(brainId);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error showing reminders after snooze expiry for brain {brainId}: {ex}"));
        }

        // Also re-fire the OS notification so it's visible even if the dialog doesn't reopen
        try
        {
            // No subscribed window for welrelio means only the dialog is attempted, with no OS
            // notification.
            BrainContext? brainContext = GetBrainContextForBrain(brainId);
            if (brainContext != null)
            {
                var eventResponse = await brainContext.GetCalendarEventAsync(eventId);
                if (eventResponse.IsSuccess() && eventResponse.CalendarEvent != null)
                {
                    string brainName = brainContext.Brain?.Name ?? "Unknown Brain";
                    await notificationManager.ShowReminderNowAsync(eventResponse.CalendarEvent, brainName);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error showing OS notification after snooze expiry for brain {brainId} event {eventId}: {ex}"));
        }
    }

    private async Task HandleUpdatedBrainsListAsync(object? sender, WelreLio.Core.UpdatedBrainsListEventArgs e)
    {
        // Only handle brain deletions - cancel reminders for deleted brains
        if (!e.IsDeleted)
            return;

        logger.Info(LogMessage.Create($"Reminders: brain {e.BrainId} deleted - pruning its scheduled reminders"));

        try
        {
            // PruneRemindersForRemovedBrainsAsync fetches updated list and cancels reminders for missing brains
            await reminderBackgroundService.PruneRemindersForRemovedBrainsAsync();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error pruning reminders for deleted brain {e.BrainId}: {ex}"));
        }
    }

    /// <summary>
    /// Gets the first BrainContext for a given brain ID from our subscribed list.
    /// </summary>
    private BrainContext? GetBrainContextForBrain(Guid brainId)
    {
        lock (_subscriptionLock)
        {
            if (subscribedContextsByBrainId.TryGetValue(brainId, out var contexts) && contexts.Count > 0)
            {
                // Any context works because all contexts of a brain read the same data.
                return contexts.First();
            }
        }
        return null;
    }

    /// <summary>
    /// Cleans up event subscriptions.
    /// </summary>
    public void Dispose()
    {
        if (!isDisposed)
        {
            // Unsubscribe from brain context registration events
            brainDataManager.BrainContextRegistered -= HandleBrainContextRegisteredAsync;
            brainDataManager.BrainContextUnregistered -= HandleBrainContextUnregisteredAsync;

            // Unsubscribe from updated brains list
            eventBus.UnsubscribeFromUpdatedBrainsList(clientInfo.UserId, HandleUpdatedBrainsListAsync);

            lock (_subscriptionLock)
            {
                foreach (var kvp in subscribedContextsByBrainId)
                {
                    var contexts = kvp.Value;
                    if (contexts.Count > 0)
                    {
                        if (evictionContextsByBrainId.TryGetValue(kvp.Key, out var firstContext) && firstContext?.BrainGraph != null)
                        {
                            firstContext.BrainGraph.DataEvicted -= OnDataEvicted;
                        }
                    }

                    foreach (var context in contexts)
                    {
                        context.EventSnoozed -= OnEventSnoozed;
                    }
                }

                subscribedContextsByBrainId.Clear();
                evictionContextsByBrainId.Clear();

                // Dispose snooze recheck timers
                foreach (var timer in snoozeRecheckTimers.Values)
                {
                    timer.Dispose();
                }
                snoozeRecheckTimers.Clear();
            }

            // Set last, so snooze timers firing mid-dispose may still run; their callbacks recheck
            // this flag.
            isDisposed = true;
        }
    }
}
