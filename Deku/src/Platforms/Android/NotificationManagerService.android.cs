/*
 * Schedules calendar-event reminders as AlarmManager alarms that fire ReminderBroadcastReceiver,
 * which posts a notification on the reminder channel. Swiping that notification away fires
 * NotificationDismissedReceiver, which saves a dismiss time on the event through the brain's
 * context. An alarm is identified by a request code taken from the event id's hash, so scheduling
 * and cancelling must build matching intents. The ids of scheduled events are kept per brain in a
 * JSON map stored in Preferences, so that reminders for brains that no longer exist can be
 * cancelled later. Every change to that map loads, edits and saves the whole map under one lock.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.App;
using Deku.Services.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Core.Model;
using WelreLio.Sys;
using AndroidApp = Android.App.Application;
using WelreLio.Sys.Logging;

namespace Deku.Platforms.Android;

public class NotificationManagerService : INotificationManagerService
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Android.NotificationManagerService");

    /// <summary>
    /// Must equal ReminderBroadcastReceiver.CHANNEL_ID, because notifications built there are
    /// posted to the channel this class creates.
    /// </summary>
    private const string CHANNEL_ID = "welrelio_reminders";
    private const string CHANNEL_NAME = "WelreLio Reminders";
    private readonly Context context;
    private readonly NotificationManager notificationManager;
    
    // Track scheduled reminders: Key = BrainId, Value = List of EventIds
    private const string ScheduledMapKey = "reminders.scheduledByBrain";
    /// <summary>
    /// Guards each load-edit-save of the Preferences map, so that concurrent calls cannot overwrite
    /// each other's changes.
    /// </summary>
    private readonly object scheduledMapLock = new();

    public NotificationManagerService()
    {
        // Uses the current activity when there is one; otherwise falls back to the application
        // context.
        context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? AndroidApp.Context;
        notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;
        // The channel is created here so that it exists on Android 8+ before any notification is
        // posted to CHANNEL_ID.
        CreateNotificationChannel();
    }

    public async Task<bool> RequestNotificationPermissionAsync()
    {
        // From Android 13 (Tiramisu) on, posting notifications needs the POST_NOTIFICATIONS
        // runtime permission.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
        {
            var status = await Permissions.RequestAsync<Permissions.PostNotifications>();
            return status == PermissionStatus.Granted;
        }
        return true; // Below Android 13, no permission needed
    }

    public async Task<bool> AreNotificationsEnabledAsync()
    {
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
        {
            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
            return status == PermissionStatus.Granted;
        }
        else
        {
            // On older releases there is no runtime permission, so the app-level notification
            // switch decides.
            return notificationManager.AreNotificationsEnabled();
        }
    }

    
    /// <summary>
    /// Returns false when nothing was scheduled: no reminder minutes, an event already dismissed, a
    /// reminder time already past, no AlarmManager, or an exception.
    /// </summary>
    public async Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        if (!calendarEvent.ReminderMinutes.HasValue || calendarEvent.IsDismissed)
            return false;

        // For example, a start of 10:00 with ReminderMinutes = 15 gives 09:45. The result is
        // compared with DateTime.UtcNow, so StartDateTime is expected in UTC.
        var reminderTime = calendarEvent.StartDateTime.AddMinutes(-calendarEvent.ReminderMinutes.Value);
        if (reminderTime <= DateTime.UtcNow)
            return false;

        try
        {
            var alarmManager = context.GetSystemService(Context.AlarmService) as AlarmManager;
            if (alarmManager == null)
                return false;

            // The extras carry everything the receiver needs to build the notification without
            // loading the event again.
            var intent = new Intent(context, typeof(ReminderBroadcastReceiver));
            intent.PutExtra("eventId", calendarEvent.Id.ToString());
            intent.PutExtra("brainId", calendarEvent.BrainId.ToString());
            intent.PutExtra("sourceId", calendarEvent.SourceId?.ToString() ?? "");
            intent.PutExtra("title", calendarEvent.Summary ?? "Event Reminder");
            intent.PutExtra("body", GetReminderBody(calendarEvent, brainName));
            intent.PutExtra("brainName", brainName);

            // Android 12+ requires an explicit mutability flag. UpdateCurrent replaces the extras
            // of a matching existing PendingIntent, so rescheduling an event refreshes its text.
            var pendingIntentFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S 
                ? PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent 
                : PendingIntentFlags.UpdateCurrent;

            // The same event always gives the same request code, so scheduling it again replaces
            // its earlier alarm, and CancelAlarm can rebuild the identical PendingIntent.
            var pendingIntent = PendingIntent.GetBroadcast(
                context, 
                calendarEvent.Id.GetHashCode(), 
                intent, 
                pendingIntentFlags);

            // AlarmManager's RTC clocks take milliseconds since the Unix epoch.
            var triggerTimeMillis = new DateTimeOffset(reminderTime).ToUnixTimeMilliseconds();

            // Check for exact alarm permission on Android 12+
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S && !alarmManager.CanScheduleExactAlarms())
            {
                alarmManager.SetAndAllowWhileIdle(
                    AlarmType.RtcWakeup,
                    triggerTimeMillis,
                    pendingIntent);
                logger.Info(LogMessage.Create($"Scheduled inexact reminder for event {calendarEvent.Id} at {reminderTime} (SCHEDULE_EXACT_ALARM not granted)"));
            }
            else if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                alarmManager.SetExactAndAllowWhileIdle(
                    AlarmType.RtcWakeup,
                    triggerTimeMillis,
                    pendingIntent);
                logger.Info(LogMessage.Create($"Scheduled exact reminder for event {calendarEvent.Id} at {reminderTime}"));
            }
            else
            {
                alarmManager.SetExact(
                    AlarmType.RtcWakeup,
                    triggerTimeMillis,
                    pendingIntent);
                logger.Info(LogMessage.Create($"Scheduled exact reminder for event {calendarEvent.Id} at {reminderTime}"));
            }

            // The event is recorded only after the alarm call succeeds, so the map lists events
            // that actually had an alarm set.
            RecordScheduled(calendarEvent.BrainId, calendarEvent.Id);

            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to schedule reminder: {ex}"));
            return false;
        }
    }

    /// <summary>
    /// The caller knows only the event, so the alarm is rebuilt from the id alone and the map is
    /// scanned under every brain.
    /// </summary>
    public async Task CancelReminderAsync(Guid eventId)
    {
        // Cancel the current PendingIntent-based alarm
        CancelAlarm(eventId);
        
        // Remove from scheduled map (whether alarm exists or not)
        RemoveFromScheduledMap(eventId.ToString());
        
        // All the work is synchronous; the await only completes the async signature.
        await Task.CompletedTask;
    }
    
    public async Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds)
    {
        int cancelledCount = 0;
        
        lock (scheduledMapLock)
        {
            var map = LoadScheduledMap();
            // Keys that do not parse as a Guid count as removed, so bad entries are purged. For
            // example, with existing = {A} and map {A:[e1], B:[e2,e3]}, e2 and e3 are cancelled
            // and B is dropped.
            var removedBrainKeys = map.Keys.Where(k => 
                !Guid.TryParse(k, out var brainId) || !existingBrainIds.Contains(brainId)).ToList();
            
            foreach (var brainKey in removedBrainKeys)
            {
                if (map.TryGetValue(brainKey, out var eventIds))
                {
                    foreach (var eventIdString in eventIds)
                    {
                        // An event id that does not parse is dropped along with its brain key,
                        // without any cancel.
                        if (Guid.TryParse(eventIdString, out var eventId))
                        {
                            CancelAlarm(eventId);
                            cancelledCount++;
                        }
                    }
                }
                
                map.Remove(brainKey);
            }
            
            // Preferences is written only when a brain key was removed.
            if (removedBrainKeys.Count > 0)
            {
                SaveScheduledMap(map);
            }
        }
        
        // Logged after leaving the lock, so the lock covers only the map work.
        if (cancelledCount > 0)
        {
            logger.Info(LogMessage.Create($"Cancelled {cancelledCount} scheduled reminder(s) for removed brain(s)"));
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Only logs a warning. No alarm and no map entry is changed.
    /// </summary>
    public async Task CancelAllRemindersAsync()
    {
        // Best-effort: requires tracking all active PendingIntents, which we don't currently store
        logger.Warn(LogMessage.Create("CancelAllRemindersAsync not fully implemented for Android"));
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// The intent has the same component and request code as in ScheduleReminderAsync.
    /// PendingIntent matching ignores extras, so this finds the scheduled alarm without rebuilding
    /// them.
    /// </summary>
    private void CancelAlarm(Guid eventId)
    {
        try
        {
            var alarmManager = context.GetSystemService(Context.AlarmService) as AlarmManager;
            if (alarmManager == null)
                return;
                
            var intent = new Intent(context, typeof(ReminderBroadcastReceiver));
            
            var pendingIntentFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S 
                ? PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent 
                : PendingIntentFlags.UpdateCurrent;

            var pendingIntent = PendingIntent.GetBroadcast(
                context, 
                eventId.GetHashCode(), 
                intent, 
                pendingIntentFlags);
                
            alarmManager.Cancel(pendingIntent);
            // Cancelling the PendingIntent removes it from the system, so a later schedule creates
            // a new one.
            pendingIntent.Cancel();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to cancel reminder: {ex}"));
        }
    }
    
    /// <summary>
    /// Load the persisted map of BrainId -> [EventIds] from Preferences.
    /// </summary>
    private Dictionary<string, List<string>> LoadScheduledMap()
    {
        try
        {
            // A missing key yields an empty string, which gives an empty map.
            var mapJson = Preferences.Default.Get(ScheduledMapKey, string.Empty);
            if (string.IsNullOrEmpty(mapJson))
                return new Dictionary<string, List<string>>();
                
            // A JSON "null" deserializes to null, and corrupt JSON is caught below. Both give an
            // empty map, so the next save overwrites the stored value.
            var map = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(mapJson);
            return map ?? new Dictionary<string, List<string>>();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to load scheduled reminder map: {ex}"));
            return new Dictionary<string, List<string>>();
        }
    }
    
    /// <summary>
    /// Save the map of BrainId -> [EventIds] to Preferences.
    /// </summary>
    private void SaveScheduledMap(Dictionary<string, List<string>> map)
    {
        try
        {
            // The whole map is rewritten on each save. A failure is only logged, which leaves the
            // earlier stored value in place.
            var mapJson = JsonSerializer.Serialize(map);
            Preferences.Default.Set(ScheduledMapKey, mapJson);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to save scheduled reminder map: {ex}"));
        }
    }
    
    /// <summary>
    /// Record that a reminder has been scheduled for an event.
    /// </summary>
    private void RecordScheduled(Guid brainId, Guid eventId)
    {
        lock (scheduledMapLock)
        {
            var map = LoadScheduledMap();
            var brainKey = brainId.ToString();
            
            // A brain's entry is created the first time one of its events is scheduled.
            if (!map.TryGetValue(brainKey, out var eventIds))
            {
                eventIds = new List<string>();
                map[brainKey] = eventIds;
            }
            
            var eventIdString = eventId.ToString();
            // Rescheduling the same event keeps a single entry for it.
            if (!eventIds.Contains(eventIdString))
            {
                eventIds.Add(eventIdString);
            }
            
            SaveScheduledMap(map);
        }
    }
    
    /// <summary>
    /// Remove an eventId from the scheduled map (across all brains).
    /// </summary>
    private void RemoveFromScheduledMap(string eventIdString)
    {
        lock (scheduledMapLock)
        {
            var map = LoadScheduledMap();
            var changed = false;
            
            // The event id is removed under every brain because the caller knows only the event,
            // not welrelio it belonged to.
            foreach (var (brainKey, eventIds) in map)
            {
                if (eventIds.Remove(eventIdString))
                {
                    changed = true;
                }
            }
            
            // Remove empty brain keys
            var emptyKeys = map.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList();
            foreach (var key in emptyKeys)
            {
                map.Remove(key);
                changed = true;
            }
            
            if (changed)
            {
                SaveScheduledMap(map);
            }
        }
    }

    /// <summary>
    /// Cancel runs first, so if scheduling then returns false (for example, when the reminder time
    /// has passed), the event ends up with no alarm and no map entry.
    /// </summary>
    public async Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        // Cancel existing reminder and create a new one
        await CancelReminderAsync(calendarEvent.Id);
        await ScheduleReminderAsync(calendarEvent, brainName);
    }

    public async Task InitializeAsync()
    {
        // Only asks for permission; the result is discarded.
        await RequestNotificationPermissionAsync();
    }

    private void CreateNotificationChannel()
    {
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            // High importance lets reminders make sound and appear as heads-up notifications.
            var channel = new NotificationChannel(CHANNEL_ID, CHANNEL_NAME, NotificationImportance.High)
            {
                Description = "Reminders for WelreLio events"
            };
            
            channel.EnableVibration(true);
            channel.EnableLights(true);

            notificationManager.CreateNotificationChannel(channel);
        }
    }

    private string GetReminderBody(CalendarEvent calendarEvent, string brainName)
    {
        // The body is the brain name, a bullet, and the local start time in the culture's short
        // "g" format. A "Location:" line is added when the location is not blank.
        var body = $"{brainName} • {calendarEvent.LocalStartDateTime:g}";
        
        if (!string.IsNullOrWhiteSpace(calendarEvent.Location))
        {
            body += $"\nLocation: {calendarEvent.Location}";
        }

        return body;
    }
}


/// <summary>
/// BroadcastReceiver that receives alarm triggers and displays notifications
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = false)]
public class ReminderBroadcastReceiver : BroadcastReceiver
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Android.ReminderBroadcastReceiver");

    public const string CHANNEL_ID = "welrelio_reminders";
    
    /// <summary>
    /// Reads the extras set in ScheduleReminderAsync.
    /// </summary>
    public override void OnReceive(Context context, Intent intent)
    {
        var eventId = intent.GetStringExtra("eventId");
        var title = intent.GetStringExtra("title");
        var body = intent.GetStringExtra("body");
        var brainId = intent.GetStringExtra("brainId");
        var sourceId = intent.GetStringExtra("sourceId");
        
        logger.Info(LogMessage.Create($"Showing reminder notification for event {eventId}"));

        // Create intent to open the app and navigate to the event page
        var mainIntent = new Intent(context, typeof(MainActivity));
        mainIntent.PutExtra("eventId", eventId);
        mainIntent.PutExtra("brainId", brainId);
        mainIntent.PutExtra("sourceId", sourceId);
        mainIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
        
        var pendingIntentFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S 
            ? PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent 
            : PendingIntentFlags.UpdateCurrent;
        
        // Tapping opens MainActivity in a new, cleared task, with the event, brain and source ids
        // as extras.
        var pendingIntent = PendingIntent.GetActivity(
            context, 
            eventId.GetHashCode(), 
            mainIntent, 
            pendingIntentFlags);

        // Create delete intent to mark reminder as dismissed in backend
        var dismissIntent = new Intent(context, typeof(NotificationDismissedReceiver));
        dismissIntent.PutExtra("eventId", eventId);
        dismissIntent.PutExtra("brainId", brainId);
        // This uses the same request code as the content intent, but it is a broadcast to a
        // different component, so neither PendingIntent replaces the other.
        var deletePendingIntent = PendingIntent.GetBroadcast(
            context,
            eventId.GetHashCode(),
            dismissIntent,
            pendingIntentFlags);

        // Build notification
        var notification = new AndroidX.Core.App.NotificationCompat.Builder(context, CHANNEL_ID)
            .SetContentTitle(title)
            .SetContentText(body)
            .SetSmallIcon(Resource.Drawable.notification_icon)
            .SetPriority(NotificationCompat.PriorityHigh)
            .SetContentIntent(pendingIntent)
            .SetDeleteIntent(deletePendingIntent)
            .SetAutoCancel(true)
            .SetDefaults((int)NotificationDefaults.All)
            .SetGroup(brainId) // Group by BrainId for Android notification grouping
            .Build();

        // Show notification
        var notificationManager = AndroidX.Core.App.NotificationManagerCompat.From(context);

        // The notification id is the event id's hash, so a second reminder for the same event
        // replaces the one already shown.
        if (notificationManager.AreNotificationsEnabled())
        {
            notificationManager.Notify(eventId.GetHashCode(), notification);
        }
        else
        {
            logger.Warn(LogMessage.Create($"Cannot show notification - notifications disabled for event {eventId}"));
        }
    }
}


/// <summary>
/// BroadcastReceiver that handles notification dismissal events (swipe away or clear all)
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = false)]
public class NotificationDismissedReceiver : BroadcastReceiver
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Android.NotificationDismissedReceiver");

    public override void OnReceive(Context context, Intent intent)
    {
        var eventId = intent.GetStringExtra("eventId");
        var brainId = intent.GetStringExtra("brainId");
        
        logger.Info(LogMessage.Create($"Notification dismissed for event {eventId}"));
        
        // OnReceive returns at once; the dismissal is handled on the thread pool without being
        // awaited, and errors are logged inside HandleReminderDismissal.
        _ = Task.Run(async () => await HandleReminderDismissal(eventId, brainId));
    }
    
    private async Task HandleReminderDismissal(string? eventIdString, string? brainIdString)
    {
        // If either id fails to parse, nothing is recorded.
        if (Guid.TryParse(eventIdString, out var eventId) && Guid.TryParse(brainIdString, out var brainId))
        {
            try
            {
                // When no application services are available, the dismissal is not saved.
                var services = Microsoft.Maui.MauiApplication.Current?.Services;
                if (services == null)
                    return;
                    
                var brainProvider = services.GetService<VulcanShared.Model.BrainProvider>();
                if (brainProvider != null)
                {
                    var clientInfo = services.GetService<VulcanShared.Model.VulcanClientInfo>();
                    // The brain is looked up for this client and user. A null result means the
                    // brain cannot be opened, and the dismissal is skipped.
                    var brainContext = await brainProvider.TryGetBrainContextAsync(
                        clientInfo.ClientId, clientInfo.UserId, brainId);
                    if (brainContext != null)
                    {
                        var eventResponse = await brainContext.GetCalendarEventAsync(eventId);
                        if (eventResponse.IsSuccess() && eventResponse.CalendarEvent != null)
                        {
                            // Update the event to mark it as dismissed
                            var updatedEvent = new CalendarEventUpdateInfo();
                            // Only the dismiss time is written, as UTC now, and for a recurring
                            // event it is applied to this one instance.
                            updatedEvent.AddField(CalendarEventField.ReminderDismissDateTime, DateTime.UtcNow);
                            await brainContext.SaveCalendarEventAsync(
                                eventResponse.CalendarEvent, updatedEvent, RecurringEventHandling.OnlyThisInstance);
                            logger.Info(LogMessage.Create($"Marked reminder as dismissed for event {eventId}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to handle reminder dismissal: {ex}"));
            }
        }
    }
}
