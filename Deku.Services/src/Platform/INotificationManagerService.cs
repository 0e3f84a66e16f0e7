using WelreLio.Core.Model;

namespace Deku.Services.Platform;

/// <summary>
/// Service for managing notifications in Deku
/// </summary>
public interface INotificationManagerService
{
    /// <summary>
    /// Request user permission for notifications
    /// </summary>
    /// <returns>True if permission granted, false otherwise</returns>
    Task<bool> RequestNotificationPermissionAsync();

    /// <summary>
    /// Check if notifications are enabled
    /// </summary>
    /// <returns>True if notifications are enabled, false otherwise</returns>
    Task<bool> AreNotificationsEnabledAsync();

    /// <summary>
    /// Schedule a reminder notification for an event
    /// </summary>
    /// <param name="calendarEvent">Event to create reminder for</param>
    /// <param name="brainName">Name of welrelio containing the event</param>
    /// <returns>True if reminder was scheduled, false otherwise</returns>
    Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName);

    /// <summary>
    /// Cancel a scheduled reminder
    /// </summary>
    /// <param name="eventId">ID of the event to cancel reminder for</param>
    Task CancelReminderAsync(Guid eventId);

    /// <summary>
    /// Cancel all scheduled reminders.
    /// </summary>
    Task CancelAllRemindersAsync();

    /// <summary>
    /// Has no default body, so every implementation must supply it.
    /// </summary>
    Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName);

    Task InitializeAsync();

    /// <summary>
    /// Cancel reminders belonging to brains that no longer exist.
    /// </summary>
    /// <param name="existingBrainIds">The set of brain IDs that currently exist</param>
    Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds) => Task.CompletedTask;

    /// <summary>
    /// Show an immediate native notification for a reminder (without rescheduling).
    /// </summary>
    Task ShowReminderNowAsync(CalendarEvent calendarEvent, string brainName) => ScheduleReminderAsync(calendarEvent, brainName);
}

/// <summary>
/// Represents a scheduled reminder notification
/// </summary>
public class ReminderNotification
{
    /// <summary>
    /// Unique identifier for the notification
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Title of the reminder
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Body text of the reminder
    /// </summary>
    public string Body { get; set; }

    /// <summary>
    /// When the notification should be shown
    /// </summary>
    public DateTime ScheduledTime { get; set; }

    /// <summary>
    /// ID of the associated calendar event
    /// </summary>
    public Guid EventId { get; set; }

    /// <summary>
    /// ID of welrelio containing the event
    /// </summary>
    public Guid BrainId { get; set; }

    /// <summary>
    /// Optional ID of the source (today, calendar, etc.)
    /// </summary>
    public Guid? SourceId { get; set; }
}

/// <summary>
/// Null implementation of INotificationManagerService for platforms without notification support
/// </summary>
public class NullNotificationManagerService : INotificationManagerService
{
    public Task<bool> RequestNotificationPermissionAsync() => Task.FromResult(false);
    public Task<bool> AreNotificationsEnabledAsync() => Task.FromResult(false);
    public Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName) => Task.FromResult(false);
    public Task CancelReminderAsync(Guid eventId) => Task.CompletedTask;
    public Task CancelAllRemindersAsync() => Task.CompletedTask;
    public Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName) => Task.CompletedTask;
    public Task InitializeAsync() => Task.CompletedTask;
}
