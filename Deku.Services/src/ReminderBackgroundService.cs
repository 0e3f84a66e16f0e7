using Deku.Services.Platform;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>
/// Background service that periodically checks for upcoming calendar events with reminders
/// and schedules OS notifications for them.
/// </summary>
public class ReminderBackgroundService :IDisposable
{
    private readonly INotificationManagerService notificationManager;
    private readonly RemindersDialogService remindersDialogService;
    private readonly TimeSpan checkInterval;
    private readonly TimeSpan lookbackPeriod = TimeSpan.FromDays(30);
    private readonly TimeSpan lookaheadPeriod = TimeSpan.FromDays(30);
    private readonly VulcanClientInfo clientInfo;
    private CancellationTokenSource? cancellationTokenSource;
    private Task? backgroundTask;
    private readonly BrainProvider brainProvider;
    private static readonly ILogger logger = LogManager.GetLogger("Deku.ReminderBackgroundService");

    public ReminderBackgroundService(
        INotificationManagerService notificationManager,
        RemindersDialogService remindersDialogService,
        VulcanClientInfo clientInfo,
        BrainProvider brainProvider)
    {
        this.notificationManager = notificationManager;
        this.remindersDialogService = remindersDialogService;
        this.clientInfo = clientInfo;
        this.brainProvider = brainProvider;
        this.checkInterval = TimeSpan.FromMinutes(15);
    }

    public void Start()
    {
        // A second Start is ignored while a token source exists; Dispose clears it, which lets
        // Start run again afterwards.
        if (cancellationTokenSource != null)
            return;

        cancellationTokenSource = new CancellationTokenSource();
        backgroundTask = Task.Run(async () => await ExecuteAsync(cancellationTokenSource.Token));
    }

    private async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.Info(LogMessage.Create($"ReminderBackgroundService starting"));

        // Initialize notification channels
        await notificationManager.InitializeAsync();

        // Initial delay to let the app fully load
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndScheduleRemindersAsync(stoppingToken);
            }
            catch (ObjectDisposedException)
            {
                // Service is disposed, exit gracefully
                logger.Info(LogMessage.Create($"ReminderBackgroundService stopping due to service disposal"));
                // Disposal ends the loop for good; any other error is logged and retried on the
                // next interval.
                break;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error in reminder background service: {ex}"));
            }

            // Cancelling during this delay throws TaskCanceledException out of the loop rather
            // than ending it through the while condition; Dispose expects that.
            await Task.Delay(checkInterval, stoppingToken);
        }

        logger.Info(LogMessage.Create($"ReminderBackgroundService stopping"));
    }

    private async Task CheckAndScheduleRemindersAsync(CancellationToken stoppingToken)
    {
        // Get the current user's brains that are on this device (remote-only ones left out)
        List<ExtendedBrainInfo> localBrains =
            await brainProvider.TryGetBrainsAsync(clientInfo.UserId, filterRemoteBrains: true);

        // Cancel reminders for brains that are no longer in the user's brain list
        await CancelRemindersForRemovedBrainsAsync(localBrains);

        // For each brain, check for upcoming calendar events with reminders
        foreach (ExtendedBrainInfo brainInfo in localBrains)
        {
            // Cancellation is checked between brains only, so a brain already being scheduled
            // finishes first.
            if (stoppingToken.IsCancellationRequested)
                break;

            // Unavailable brains are skipped this round but keep their reminders, because the
            // removed-brain cleanup above uses the full list.
            if (!brainInfo.IsAvailable)
                continue;

            try
            {
                await ScheduleRemindersForBrainAsync(brainInfo.Id, brainInfo.Name);
            }
            catch (ObjectDisposedException)
            {
                // Service is disposed, propagate the exception to stop processing
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error scheduling reminders for brain {brainInfo.Name} - {brainInfo.Id}: {ex}"));
            }
        }
    }

    /// <summary>
    /// Removes scheduled reminders for any brain that is no longer in the user's brain list (e.g. deleted).
    /// </summary>
    public async Task PruneRemindersForRemovedBrainsAsync()
    {
        List<ExtendedBrainInfo> localBrains =
            await brainProvider.TryGetBrainsAsync(clientInfo.UserId, filterRemoteBrains: true);

        await CancelRemindersForRemovedBrainsAsync(localBrains);
    }

    private async Task CancelRemindersForRemovedBrainsAsync(List<ExtendedBrainInfo>? localBrains)
    {
        // A null list means the brains could not be fetched; nothing is cancelled so a failed
        // lookup does not wipe every reminder.
        if (localBrains == null)
            return;

        HashSet<Guid> validBrainIds = localBrains.Select(b => b.Id).ToHashSet();
        await notificationManager.CancelRemindersForRemovedBrainsAsync(validBrainIds);
    }

    private async Task<List<CalendarEvent>?> GetEventsForBrain(Guid brainId, DateTime startTime, DateTime endTime)
    {
        using BrainContext? brainContext = await brainProvider.TryGetBrainContextAsync(clientInfo.ClientId, clientInfo.UserId, brainId);
        if (brainContext == null)
            return null;

        CalendarEventListResponse response = await brainContext.GetCalendarEventsAsync(startTime, endTime, false);
        if (!response.IsSuccess())
        {
            logger.Warn(LogMessage.Create($"Failed to get calendar events for brain {brainContext.BrainId}"));
            return null;
        }

        return response.CalendarEvents;
    }

    /// <summary>
    /// Schedules all upcoming or past-due reminders for a specific brain.
    /// This is public so it can be called when brains are refreshed.
    /// </summary>
    public async Task ScheduleRemindersForBrainAsync(Guid brainId, string? brainName = null)
    {
        // Get events in the extended lookback/lookahead window
        DateTime startTime = DateTime.UtcNow.Add(-lookbackPeriod);
        DateTime endTime = DateTime.UtcNow.Add(lookaheadPeriod);

        var events = await GetEventsForBrain(brainId, startTime, endTime);

        // Null (no context or failed query) and empty both leave existing notifications untouched.
        if (events == null || events.Count == 0)
            return;

        // Get events with reminders that are not dismissed and not disabled
        var eventsWithReminders = events
            .Where(e => e.ReminderMinutes.HasValue && !e.IsDismissed && e.Status != CalendarEventStatus.Cancelled)
            .ToList();

        // Local time is used because reminder times are computed from LocalStartDateTime; the
        // query window above uses UTC.
        DateTime now = DateTime.Now;

        // For recurring events, deduplicate to only show the most recent past-due instance
        // Group past-due recurring instances by their RecurringEventId (or own Id if not recurring)
        var pastDueRecurringGroups = eventsWithReminders
            .Where(e => {
                // Reminder time is local start minus the lead time, e.g. a 10:00 start with 15
                // reminder minutes fires at 09:45 and counts as past due from then on.
                DateTime reminderTime = e.LocalStartDateTime.AddMinutes(-e.ReminderMinutes!.Value);
                return reminderTime <= now && e.IsRecurringInstance;
            })
            .GroupBy(e => e.RecurringEventId ?? e.Id)
            .ToList();

        // From each recurring group, take only the most recent past-due instance
        var eventsToSchedule = new List<CalendarEvent>();

        foreach (var group in pastDueRecurringGroups)
        {
            // Newest start wins, so a series that missed several occurrences while the app was
            // closed yields one reminder, not one per missed instance.
            var mostRecentPastDue = group.OrderByDescending(e => e.StartDateTime).First();
            eventsToSchedule.Add(mostRecentPastDue);
        }

        // Add non-recurring events that are past due
        eventsToSchedule.AddRange(
            eventsWithReminders.Where(e =>
            {
                DateTime reminderTime = e.LocalStartDateTime.AddMinutes(-e.ReminderMinutes!.Value);
                bool isFuture = reminderTime > now;
                bool isPastDueNonRecurring = reminderTime <= now && !e.IsRecurringInstance;
                // Always false once the grouping above has run, since every past-due recurring
                // instance lands in some group; kept as a guard if the grouping predicate diverges
                // from this one.
                bool isPastDueButNotInRecurringGroup = reminderTime <= now && e.IsRecurringInstance &&
                    !pastDueRecurringGroups.Any(g => g.Key == (e.RecurringEventId ?? e.Id));

                // Future reminders are scheduled for every instance, recurring or not; only
                // past-due recurring instances are collapsed to one per series.
                return isFuture || isPastDueNonRecurring || isPastDueButNotInRecurringGroup;
            }));

        // Show dialog if there's a past-due reminder (before scheduling OS notifications)
        bool hasPastDueReminder = eventsToSchedule.Where(e =>
        {
            DateTime reminderTime = e.LocalStartDateTime.AddMinutes(-e.ReminderMinutes!.Value);
            // IsDismissed was already filtered out above, so this reduces to the past-due test
            // against a fresh clock reading.
            return reminderTime <= DateTime.Now && !e.IsDismissed;
        }).ToList().Any();

        if (hasPastDueReminder)
        {
            // The dialog opens before OS notifications are scheduled so a due reminder is seen
            // even if a scheduling call below throws.
            await remindersDialogService.ShowRemindersDialogAsync(brainId);
        }

        // Get brain name if not provided
        if (string.IsNullOrEmpty(brainName))
        {
            using BrainContext? brainContext = await brainProvider.TryGetBrainContextAsync(clientInfo.ClientId, clientInfo.UserId, brainId);
            // A brain with no loaded context still gets notifications, labelled with a fixed
            // fallback name.
            brainName = brainContext?.Brain?.Name ?? "Unknown Brain";
        }


        foreach (var calendarEvent in eventsToSchedule)
        {
            try
            {
                // Each event is scheduled on its own so one failure does not stop the remaining
                // reminders.
                await notificationManager.ScheduleReminderAsync(calendarEvent, brainName);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error scheduling reminder for event {calendarEvent.Id}: {ex}"));
            }
        }
    }

    public void Dispose()
    {
        cancellationTokenSource?.Cancel();
        try
        {
            // Waits at most five seconds; a loop still running after that keeps going until its
            // next cancellation check.
            backgroundTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            // Expected during shutdown
        }
        // Cleared so a later Start creates a fresh loop.
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
    }
}
