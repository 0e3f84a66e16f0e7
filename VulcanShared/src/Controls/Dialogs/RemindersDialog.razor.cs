/*
 * Shows a dialog that lists the current brain's past-due calendar reminders and lets the user
 * snooze or dismiss them one at a time, or snooze them all at once. LoadReminders is the one path
 * that refills state: it fetches the past-due events, sorts them newest first, wraps each in a
 * TimelineItem whose content renders an EventWidget with snooze and dismiss buttons, and then
 * requests a re-render. Initialization, the brain's CalendarEventsChanged event, ShowAsync and
 * every snooze or dismiss action all go back through it. The chosen snooze length is kept as an
 * index into SnoozeTimes, and it is copied from a static field at startup so the last choice
 * carries over to later dialogs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
using ILogger = WelreLio.Sys.Logging.ILogger;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using System;
using static VulcanShared.Controls.DayGroupedListWidget;
using VulcanShared.Pages.BrainView;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls.Dialogs;

public class RemindersDialog : VenusComponentBase, IAsyncDisposable
{
    // Static logger for class-level logging
    static readonly ILogger logger = LogManager.GetLogger(typeof(RemindersDialog).FullName);

    /// <summary>
    /// Holds the rendered BaseDialog, captured during rendering. It stays null until the first
    /// render, so Show and Close use null-conditional calls.
    /// </summary>
    private BaseDialog dialog;
    /// <summary>
    /// Holds the sorted past-due events, and _timelineItems holds one entry per event in the same
    /// order. LoadReminders replaces both together.
    /// </summary>
    private List<CalendarEvent> _calendarEvents = new();
    private List<TimelineItem> _timelineItems = new();
    /// <summary>
    /// Starts true so that the first render shows the spinner instead of the empty-state text.
    /// LoadReminders sets it back to false after each load, whether the load succeeded or not.
    /// </summary>
    private bool _isLoading = true;

    // Instance field for current dialog session snooze duration
    private int _snoozeTimeIndex = 2; // Default to 10 minutes

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// Resolved on each access, so it follows whatever BrainContext the cascaded interaction
    /// context holds at that moment.
    /// </summary>
    private BrainContext BrainContext => InteractionContext?.BrainContext;

    // Static field (outside of instances) remembers last snooze duration used
    private static int _lastSnoozeTimeIndex = 2; // Default to 10 minutes

    // Predefined snooze durations in minutes
    static readonly int[] SnoozeTimes = { 1, 5, 10, 15, 30, 60, 120, 240, 480, 1440 };
    /// <summary>
    /// Holds SnoozeTimes as TimeSpans with the same indices, and is passed to the duration picker
    /// as its preset choices.
    /// </summary>
    static readonly TimeSpan[] SnoozeDurations = SnoozeTimes.Select(m => TimeSpan.FromMinutes(m)).ToArray();

    /// <summary>
    /// The scrollable body shows one of three states: the grouped event list when events exist, a
    /// spinner while loading with no events, and otherwise the empty-state text. The snooze row
    /// below it appears only when there are events.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "ShowCancelButton", false);
        builder.AddComponentParameter(2, "ShowSubmitButton", false);
        builder.AddComponentParameter(3, "ShowCloseDialogButton", true);
        // With no BrainContext the null-conditional yields null, and string concatenation turns
        // that into an empty string, so the title becomes a space followed by the localized label.
        builder.AddComponentParameter(4, "Title", BrainContext?.Brain.Name + " " + Localizer["Calendar.Reminders"]);
        builder.AddComponentParameter(5, "Settings", new BaseDialog.DialogSettings { IsDraggable = true, IsFullPageWidthWhenNarrow = true });
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "min-w-[350px] max-w-[100%] sm:max-w-[650px]");

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "max-h-[calc(90vh-18rem)] overflow-y-auto bg-vapp-surface-2/40 rounded-lg border border-vapp-border p-2");
            // The list is checked before _isLoading, so during a reload the events already loaded
            // stay visible and are not replaced by the spinner.
            if (_calendarEvents != null && _calendarEvents.Any())
            {
                content.OpenComponent<DayGroupedListWidget>(11);
                content.AddComponentParameter(12, "Items", _timelineItems);
                // LatestFirst matches the newest-first sort applied in LoadReminders.
                content.AddComponentParameter(13, "LatestFirst", true);
                content.CloseComponent();
            }
            else if (_isLoading)
            {
                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "flex justify-center p-4");
                content.OpenComponent<Spinner>(16);
                content.CloseComponent();
                content.CloseElement();
            }
            else
            {
                content.OpenElement(17, "div");
                content.AddAttribute(18, "class", "text-center p-4 text-vapp-text-muted");
                content.AddContent(19, Localizer["Calendar.NoPastDueReminders"]);
                content.CloseElement();
            }
            content.CloseElement();

            if (_calendarEvents != null && _calendarEvents.Any())
            {
                content.OpenElement(20, "div");
                content.AddAttribute(21, "class", "mt-4 flex flex-row items-center gap-4");

                content.OpenElement(22, "span");
                content.AddAttribute(23, "class", "text-sm w-24 text-vapp-text-primary");
                content.AddContent(24, Localizer["Calendar.SnoozeAmount"]);
                content.AddContent(25, ":");
                content.CloseElement();

                content.AddMarkupContent(26, "\n                ");
                content.OpenComponent<SelectDurationWidget>(27);
                // The picker starts at the duration for the current index; for example, index 2
                // gives 10 minutes.
                content.AddComponentParameter(28, "SelectedDuration", TimeSpan.FromMinutes(SnoozeTimes[_snoozeTimeIndex]));
                content.AddComponentParameter(29, "DefaultValues", SnoozeDurations);
                // The picker reports a TimeSpan, and OnSnoozeDurationSelected maps it back to the
                // nearest preset index.
                content.AddComponentParameter(30, "OnDurationSelected", EventCallback.Factory.Create<TimeSpan>(this, OnSnoozeDurationSelected));
                content.CloseComponent();

                content.AddMarkupContent(31, "\n                ");
                content.OpenElement(32, "button");
                content.AddAttribute(33, "class", "btn-default w-40");
                content.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSnoozeAll));
                content.AddMarkupContent(35, "<i class=\"fas fa-fw fa-snooze pr-2\"></i>");
                content.AddContent(36, Localizer["Calendar.SnoozeAll"]);
                content.CloseElement();

                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(37, value => dialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once: it takes the last used snooze index, loads the reminders, then subscribes so that
    /// later calendar changes in this brain reload the list.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        // Set current dialog snooze duration to last used duration
        _snoozeTimeIndex = _lastSnoozeTimeIndex;

        await LoadReminders();

        // Subscribe to calendar events changes
        if (BrainContext != null)
        {
            BrainContext.CalendarEventsChanged += HandleCalendarEventsChanged;
        }
    }

    /// <summary>
    /// Raised by the brain context when calendar events change. The handler reloads so that the
    /// list reflects those changes.
    /// </summary>
    private async Task HandleCalendarEventsChanged(object source)
    {
        // Reload reminders when calendar events change
        await LoadReminders();
    }

    /// <summary>
    /// Does nothing when there is no BrainContext, which leaves _isLoading and the lists as they
    /// were. Both a failed response and an exception end with empty lists, so the empty-state text
    /// shows instead of stale items.
    /// </summary>
    private async Task LoadReminders()
    {
        if (BrainContext != null)
        {
            _isLoading = true;
            try
            {
                logger.Info(LogMessage.Create($"Loading past due reminders for brain {BrainContext?.BrainId}"));
                // The past-due cutoff is the current UTC time; the local conversion is used only
                // in the log message.
                var currentTime = DateTime.UtcNow;
                logger.Info(LogMessage.Create($"RemindersDialog - Current UTC time: {currentTime}, Local time: {currentTime.ToLocalTime()}"));
                var response = await BrainContext.GetCalendarEventsPastDueAsync(currentTime);

                if (response.IsSuccess())
                {
                    // The sort below compares y to x, giving descending start times; for example,
                    // events at 11:00 and 09:00 end up in the order 11:00, 09:00. The timeline
                    // items are built after the sort, so they follow the same order.
                    _calendarEvents = response.CalendarEvents;
                    logger.Info(LogMessage.Create($"Found {_calendarEvents?.Count ?? 0} past due reminders"));

                    // Sort events by date, most recent at the top
                    _calendarEvents.Sort((x, y) => y.StartDateTime.CompareTo(x.StartDateTime));

                    // Convert to timeline items for grouped list
                    _timelineItems = _calendarEvents.Select(calEvent => CreateTimelineItem(calEvent)).ToList();

                    // Auto-close dialog if no reminders are available
                    if (!_calendarEvents.Any())
                    {
                        logger.Info(LogMessage.Create("No past due reminders found, closing dialog"));
                        Close();
                    }
                }
                else
                {
                    // Only the first error is logged.
                    logger.Warn(LogMessage.Create($"Failed to load past due reminders: {response.Errors[0]}"));
                    _calendarEvents = new List<CalendarEvent>();
                    _timelineItems = new List<TimelineItem>();
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error loading reminders: {ex}"));
                _calendarEvents = new List<CalendarEvent>();
                _timelineItems = new List<TimelineItem>();
            }

            _isLoading = false;
            // Goes through InvokeAsync because the reload can start from the CalendarEventsChanged
            // handler, not only from UI events on the renderer's context.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Reloads before showing so the dialog opens with the current reminders.
    /// </summary>
    public async Task ShowAsync()
    {
        await LoadReminders();
        dialog?.Show();
    }

    public void Close()
    {
        dialog?.Close();
    }

    private void OnSnoozeDurationSelected(TimeSpan selectedDuration)
    {
        // Find the closest matching duration in our predefined array
        int totalMinutes = (int)selectedDuration.TotalMinutes;
        int closestIndex = 0;
        int smallestDifference = int.MaxValue;

        // Example: a picked duration of 20 minutes gives differences of 19, 15, 10, 5, 10 and so
        // on, so index 3 (15 minutes) wins. Fractional minutes are truncated by the int cast
        // above, so 90.9 minutes counts as 90.
        for (int i = 0; i < SnoozeTimes.Length; i++)
        {
            int difference = Math.Abs(SnoozeTimes[i] - totalMinutes);
            // Only a strictly smaller difference replaces the best match, so ties go to the
            // shorter preset; for example, 45 minutes is 15 away from both 30 and 60, and 30 is
            // chosen.
            if (difference < smallestDifference)
            {
                smallestDifference = difference;
                closestIndex = i;
            }
        }
        
        // Writing the static field as well makes later dialogs start from this choice.
        _snoozeTimeIndex = closestIndex;
        _lastSnoozeTimeIndex = closestIndex;
    }

    private async Task OnEventEdit(Guid eventId)
    {
        await InteractionContext?.GeneralBrainDialogs?.ShowEventPropertiesDialog(eventId);
    }

    private async Task OnEventSnooze(Guid eventId)
    {
        try
        {
            // The target is local time plus the selected preset; for example, index 2 at 14:00
            // gives 14:10. If the call throws, the error is logged and the reload below is
            // skipped.
            var snoozeDateTime = DateTime.Now + TimeSpan.FromMinutes(SnoozeTimes[_snoozeTimeIndex]);
            BrainContext.SnoozeEventUntil(eventId, snoozeDateTime);

            // Refresh the reminders after snoozing
            await LoadReminders();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error snoozing event {eventId}: {ex}"));
        }
    }

    /// <summary>
    /// Fetches the event fresh by id instead of using the listed instance. If the fetch fails or
    /// returns no event, nothing is saved, but the list is still reloaded.
    /// </summary>
    private async Task OnEventDismiss(Guid eventId)
    {
        try
        {
            // Get the event first
            var eventResponse = await BrainContext.GetCalendarEventAsync(eventId);
            if (eventResponse.IsSuccess() && eventResponse.CalendarEvent != null)
            {
                var calEvent = eventResponse.CalendarEvent;

                // For a virtual event, the dismiss time is stamped on it before
                // GetBaseCalendarEventAsync produces the event that is saved.
                if (calEvent.IsVirtual)
                {
                    calEvent.ReminderDismissDateTime = DateTime.UtcNow;
                    calEvent = await BrainContext.GetBaseCalendarEventAsync(calEvent);
                }

                // Saved with DismissReminder and limited to this one instance of a recurring
                // event.
                await BrainContext.SaveCalendarEventAsync(calEvent, CalendarEventUpdateInfo.DismissReminder, RecurringEventHandling.OnlyThisInstance);
            }

            // Refresh the reminders after dismissing
            await LoadReminders();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error dismissing event {eventId}: {ex}"));
        }
    }

    private async Task OnSnoozeAll()
    {
        try
        {
            // Computed once, so every event is snoozed to the same moment.
            var snoozeDateTime = DateTime.Now + TimeSpan.FromMinutes(SnoozeTimes[_snoozeTimeIndex]);

            // If one snooze call throws, the remaining events are skipped, the error is logged and
            // no reload happens.
            foreach (var calEvent in _calendarEvents)
            {
                BrainContext.SnoozeEventUntil(calEvent.Id, snoozeDateTime);
            }

            // Refresh the reminders after snoozing all
            await LoadReminders();
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error snoozing all events: {ex}"));
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (BrainContext != null)
        {
            // Removes the handler added in InitializeAsync. This only matches if BrainContext
            // still resolves to the context it was added on.
            BrainContext.CalendarEventsChanged -= HandleCalendarEventsChanged;
        }
    }

    /// <summary>
    /// Each item is dated by the event's StartDateTime and renders its content through
    /// EventItemTemplate.
    /// </summary>
    private TimelineItem CreateTimelineItem(CalendarEvent calEvent)
    {
        return new TimelineItem
        {
            DateTime = calEvent.StartDateTime,
            Content = EventItemTemplate(calEvent)
        };
    }

    /// <summary>
    /// Sequence numbers restart at 0 here because each RenderFragment has its own sequence space.
    /// CurrentDate uses the event's local start date.
    /// </summary>
    RenderFragment<CalendarEvent> EventItemTemplate => (calEvent) => builder =>
    {
        builder.OpenComponent<EventWidget>(0);
        builder.AddComponentParameter(1, nameof(EventWidget.Event), calEvent);
        builder.AddComponentParameter(2, nameof(EventWidget.OnEventClicked), EventCallback.Factory.Create<Guid>(this, async (id) => await OnEventEdit(id)));
        builder.AddComponentParameter(3, nameof(EventWidget.CurrentDate), calEvent.LocalStartDateTime.Date);
        builder.AddAttribute(4, "CustomActions", (RenderFragment)(ab =>
        {
            ab.OpenElement(0, "div");
            // Stops clicks on the snooze and dismiss buttons from bubbling to the enclosing
            // elements of the EventWidget.
            ab.AddEventStopPropagationAttribute(1, "onclick", true);

            ab.OpenComponent<ButtonGroup>(2);
            ab.AddAttribute(3, "ChildContent", (RenderFragment)(cb =>
            {
                cb.OpenComponent<CompactButton>(0);
                cb.AddComponentParameter(1, "FAIcon", "snooze");
                cb.AddComponentParameter(2, "Label", Localizer["Calendar.Snooze"]);
                // The lambda captures calEvent, so each button acts on its own event's id.
                cb.AddComponentParameter(3, "OnClickCallback", EventCallback.Factory.Create(this, async () => await OnEventSnooze(calEvent.Id)));
                cb.CloseComponent();

                cb.AddMarkupContent(4, @"
                        ");
                cb.OpenComponent<CompactButton>(5);
                cb.AddComponentParameter(6, "FAIcon", "bell-slash");
                cb.AddComponentParameter(7, "Label", Localizer["Calendar.Dismiss"]);
                cb.AddComponentParameter(8, "OnClickCallback", EventCallback.Factory.Create(this, async () => await OnEventDismiss(calEvent.Id)));
                cb.CloseComponent();
            }));
            ab.CloseComponent();

            ab.CloseElement();
        }));
        builder.CloseComponent();
    };
}
