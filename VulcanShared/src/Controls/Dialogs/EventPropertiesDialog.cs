/*
 * Renders a dialog for creating or editing one calendar event: summary, timing, reminder, color,
 * linked thought and a recurrence rule. A caller opens it through Show, which stores the event id,
 * resets every field to new-event defaults and, for a non-empty id, loads the stored event into
 * the private fields that the render fragment binds to. Each control writes back into those
 * fields, and the recurrence controls also re-serialize the rule into _recurrenceData. Saving
 * either creates an event from the fields, or diffs them against a freshly loaded copy and sends
 * only the changed fields, asking how to apply them when the event is a recurring instance. While
 * the dialog exists it listens for evictions of its event from the brain graph, and then closes or
 * reloads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Core;
using VulcanShared.Pages.BrainView;
using WelreLio.Sys.Logging;
using WelreLio.Core.Model.Transient;
using VulcanShared.Model;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// All form state lives in private fields that persist between openings, and LoadEventIfNeeded
/// resets them each time. IDisposable serves to detach the DataEvicted handler attached during
/// initialization.
/// </summary>
public class EventPropertiesDialog : VenusComponentBase, IDisposable
{
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is null until the first render
    /// completes; Show, Close and the eviction handler all call into it.
    /// </summary>
    Venus.Controls.Dialogs.BaseDialog dialog = null!;
    /// <summary>
    /// Shared by all instances and written to only when a save fails.
    /// </summary>
    private static readonly WelreLio.Sys.Logging.ILogger logger = LogManager.GetLogger(typeof(EventPropertiesDialog).FullName!);

    /// <summary>
    /// Supplies BrainContext, through which every load and save goes; the load and save paths
    /// dereference BrainContext with !, so they need this cascade to be present.
    /// </summary>
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; } = null;
    /// <summary>
    /// The event as last loaded from the store, or null for a new event; it drives the
    /// EventActionsButton and the cancelled-status check in Show.
    /// </summary>
    WelreLio.Core.Model.CalendarEvent? _currentEvent = null;
    /// <summary>
    /// Rule edited by the recurrence controls; UpdateRecurrenceModel serializes it into
    /// _recurrenceData, and LoadEventData rebuilds it from _recurrenceData when an existing event
    /// loads.
    /// </summary>
    WelreLio.Core.Model.Transient.RecurrenceModel _recurrenceModel = new();

    /// <summary>
    /// Text fields bound to the three inputs; their browser-side length limits are the constants
    /// declared below.
    /// </summary>
    string _eventSummary = String.Empty;
    string _location = String.Empty;
    string _description = String.Empty;
    /// <summary>
    /// Day of the event; for timed events it is combined with _startTime to form the start moment.
    /// </summary>
    DateTime _startDate = DateTime.Today;
    /// <summary>
    /// For all-day events this is the last day covered, counted inclusively; for timed events it is
    /// kept on or after _startDate, but the saved end comes from _startTime and _durationMinutes
    /// instead.
    /// </summary>
    DateTime _endDate = DateTime.Today;
    TimeSpan _startTime = TimeSpan.FromHours(9);
    /// <summary>
    /// Length of a timed event in whole minutes; with _startDate and _startTime it yields
    /// EndDateTime.
    /// </summary>
    int _durationMinutes = 60;
    /// <summary>
    /// Days an all-day event spans, counting both the first and the last day, so it stays equal to
    /// (_endDate - _startDate).Days + 1.
    /// </summary>
    int _allDayDuration = 1;
    /// <summary>
    /// Arguments of the last Show call, applied by InitializeNewEvent so that a new event starts on
    /// that day and with that thought.
    /// </summary>
    DateTime? _initialDate = null;
    WelreLio.Core.Model.Thought? _initialThought = null;
    bool _isAllDay = false;
    bool _hasReminder = false;
    /// <summary>
    /// Index into ReminderTimesInMinutes, not a minute count; the default of 1 selects 10 minutes.
    /// </summary>
    int _reminderOffsetIndex = 1;
    /// <summary>
    /// Color chosen by the user as hex text, or null when none is set; it is parsed with
    /// Color.FromHexString when saving or comparing.
    /// </summary>
    string? _eventColor = null;
    /// <summary>
    /// Hex form of the loaded event's CachedColor, passed to SelectColorWidget as its default; it
    /// is null for new events.
    /// </summary>
    string? _defaultColorHex = null;
    /// <summary>
    /// Readable text of the rule, built by UpdateRecurrenceSummary; it is empty while the frequency
    /// is Never.
    /// </summary>
    string _recurrenceSummary = string.Empty;
    /// <summary>
    /// Serialized recurrence rule that is saved and compared for changes; UpdateRecurrenceModel
    /// leaves it empty whenever the frequency is Never.
    /// </summary>
    string _recurrenceData = string.Empty;
    /// <summary>
    /// Set when the loaded event is an instance of a recurring series; _recurringInstanceNumber
    /// below is then its zero-based position, or -1 when unknown.
    /// </summary>
    bool _isRecurringInstance = false;
    int _recurringInstanceNumber = -1;
    /// <summary>
    /// Thought linked to the event, saved as SourceId with SourceType Thought; its name also stands
    /// in for a blank summary.
    /// </summary>
    WelreLio.Core.Model.Thought? _associatedThought = null;
    /// <summary>
    /// Captured reference to the thought picker, so that LoadEventData can push a loaded thought
    /// into it.
    /// </summary>
    ThoughtButton _thoughtButton = null!;
    /// <summary>
    /// Snapshot of the editable fields, taken by StoreInitialValues after each reset or successful
    /// load; HasChanges compares the live fields against these to choose the cancel label.
    /// </summary>
    string _initialEventSummary = string.Empty;
    string _initialLocation = string.Empty;
    string _initialDescription = string.Empty;
    DateTime _initialStartDate = DateTime.Today;
    DateTime _initialEndDate = DateTime.Today;
    TimeSpan _initialStartTime = TimeSpan.FromHours(9);
    int _initialDurationMinutes = 60;
    bool _initialIsAllDay = false;
    int _initialAllDayDuration = 1;
    bool _initialHasReminder = false;
    int _initialReminderOffsetIndex = 1;
    string _initialRecurrenceData = string.Empty;
    string? _initialEventColor = null;
    WelreLio.Core.Model.Thought? _initialAssociatedThought = null;

    // Recurrence UI state
    WelreLio.Core.Model.CalendarEventFrequency _frequency = WelreLio.Core.Model.CalendarEventFrequency.Never;
    /// <summary>
    /// Repeat every N units; the interval widget limits N to the range 1 through 100.
    /// </summary>
    int _interval = 1;
    /// <summary>
    /// Days selected for a weekly rule; InitializeNewEvent seeds the set with the start date's
    /// weekday.
    /// </summary>
    HashSet<DayOfWeek> _selectedWeekdays = [];
    WelreLio.Core.Model.CalendarEventRecurrenceEndType _endType = WelreLio.Core.Model.CalendarEventRecurrenceEndType.NeverEnds;
    /// <summary>
    /// Count used when the rule ends after a number of occurrences; its widget allows 1 through
    /// 999.
    /// </summary>
    int _occurrences = 10;
    /// <summary>
    /// Local end date for an EndsOnDate rule; UpdateRecurrenceModel stores it in the model as UTC.
    /// </summary>
    DateTime _recurrenceEndDate = DateTime.Today.AddMonths(1);
    /// <summary>
    /// Localized frequency labels for the select control, with a map from each label back to its
    /// frequency; InitializeFrequencyOptions fills both.
    /// </summary>
    List<string> _frequencyOptions = [];
    Dictionary<string, WelreLio.Core.Model.CalendarEventFrequency> _frequencyMap = [];

    /// <summary>
    /// Fixed reminder choices in minutes, in ascending order from 5 minutes to 28 days, 17 entries
    /// in all; a duration picked in the widget snaps to the closest entry, and only its index is
    /// kept.
    /// </summary>
    static readonly int[] ReminderTimesInMinutes = [5, 10, 30, 60, 2 * 60, 4 * 60, 8 * 60, 24 * 60, 48 * 60, 3 * 24 * 60, 4 * 24 * 60, 5 * 24 * 60, 6 * 24 * 60, 7 * 24 * 60, 14 * 24 * 60, 21 * 24 * 60, 28 * 24 * 60];

    // A set maximum length for the summary, location, and description fields
    const int MaxEventSummaryLength = 255;
    /// <summary>
    /// These limits are applied only as the maxlength attribute of the inputs.
    /// </summary>
    const int MaxEventLocationLength = 255;
    const int MaxEventDescriptionLength = 2000;

    /// <summary>
    /// Gets the Id of the event being edited, or Guid.Empty when a new event is being created.
    /// </summary>
    Guid EventId { get; set; } = Guid.Empty;

    /// <summary>
    /// Null when there is no interaction context; the DataEvicted subscription steps check for
    /// null, while the load and save paths expect a value.
    /// </summary>
    private BrainContext? BrainContext => InteractionContext?.BrainContext;
    /// <summary>
    /// Create label for a new event; otherwise the summary text, falling back to the edit label
    /// while the summary is blank.
    /// </summary>
    string Title
    {
        get
        {
            return EventId == Guid.Empty
                ? Localizer["Calendar.CreateEvent"]
                : string.IsNullOrWhiteSpace(_eventSummary) ? Localizer["Calendar.EditEvent"] : _eventSummary;
        }
    }

    string? DefaultColorHex => _defaultColorHex;
    /// <summary>
    /// End moment as saved: midnight after _endDate for all-day events, otherwise start date plus
    /// start time plus duration. For example, a 09:30 start with 90 minutes gives 11:00 on the
    /// start date.
    /// </summary>
    DateTime EndDateTime => _isAllDay ? _endDate.AddDays(1) : _startDate.Add(_startTime).AddMinutes(_durationMinutes);

    /// <summary>
    /// Frequency options are built before loading because the render fragment reads them; the
    /// DataEvicted subscription then routes store changes for this event to HandleDataChangedAsync.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        InitializeFrequencyOptions();
        await LoadEventIfNeeded();

        if (BrainContext?.BrainGraph is not null)
        {
            BrainContext.BrainGraph.DataEvicted += HandleDataChangedAsync;
        }
    }

    /// <summary>
    /// Each parameter update repeats LoadEventIfNeeded, which resets the fields and, when EventId
    /// is set, reloads the event.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadEventIfNeeded();
    }

    /// <summary>
    /// Detaches the eviction handler attached during initialization, so the graph stops calling
    /// into this component after disposal.
    /// </summary>
    public void Dispose()
    {
        if (BrainContext?.BrainGraph is not null)
        {
            BrainContext.BrainGraph.DataEvicted -= HandleDataChangedAsync;
        }
    }

    /// <summary>
    /// Shows the calendar event dialog to create a new event or edit an existing one.
    /// </summary>
    /// <param name="eventId">
    /// Calendar event ID to edit. If empty, creates a new event.
    /// </param>
    /// <param name="initialDate">
    /// Initial date when creating a new event. Ignored when editing an existing event.
    /// </param>
    public async Task Show(Guid eventId = default, DateTime? initialDate = null, WelreLio.Core.Model.Thought? associatedThought = null)
    {
        // The arguments are stored before loading because InitializeNewEvent and LoadEventData
        // read EventId, _initialDate and _initialThought.
        EventId = eventId;
        _initialDate = initialDate;
        _initialThought = associatedThought;

        // Load event first
        await LoadEventIfNeeded();

        // Update UI before showing
        await InvokeAsync(StateHasChanged);

        // Wait for UI update to complete before showing dialog; a cancelled event stays closed
        if (_currentEvent?.Status != CalendarEventStatus.Cancelled)
            dialog?.Show();
    }

    /// <summary>
    /// Renders a BaseDialog whose submit runs SaveEventAsync and whose body is RenderDialogContent.
    /// The sequence numbers are fixed per call site, as Blazor's diffing expects, so they must stay
    /// constant when lines are edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BaseDialog>(0);
        __builder.AddComponentParameter(1, "OnSubmitAsync", new Func<Task<bool>>(SaveEventAsync));
        __builder.AddComponentParameter(2, "ShowCancelButton", true);
        __builder.AddComponentParameter(3, "ShowSubmitButton", true);
        // The submit button depends on the summary text alone; CanSaveEvent, which also accepts a
        // linked thought, is checked inside SaveEventAsync and on Enter.
        __builder.AddComponentParameter(4, "DisableSubmitButton", string.IsNullOrWhiteSpace(_eventSummary));
        __builder.AddComponentParameter(5, "Title", Title);
        __builder.AddComponentParameter(6, "CustomSubmitButtonLabel", Localizer["Button.Save"]);
        // Reads Discard when there are changes or the event is new, and reads Close only for an
        // unchanged existing event.
        __builder.AddComponentParameter(7, "CustomCancelButtonLabel", HasChanges ? Localizer["Button.Discard"] : EventId != Guid.Empty ? Localizer["Button.Close"] : Localizer["Button.Discard"]);
        __builder.AddComponentParameter(8, "Settings", new BaseDialog.DialogSettings
        {
            IsDraggable = true,
            IsFullPageWidthWhenNarrow = true,
            BlurBackground = false,
            PersistDialog = true
        });
        __builder.AddComponentParameter(9, "ChildContent", RenderDialogContent());
        // Stores the rendered BaseDialog in dialog; until this runs, dialog stays null.
        __builder.AddComponentReferenceCapture(10, value => dialog = (BaseDialog)value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Builds the form body. Each input writes straight into a private field, and the layout
    /// branches on _isAllDay and _frequency so that only the controls for the current choices are
    /// rendered.
    /// </summary>
    RenderFragment RenderDialogContent() => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "min-w-[500px] max-w-[100%]");

        // Summary Input
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "mb-4");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "flex items-center gap-2");
        __builder.OpenElement(6, "input");
        __builder.AddAttribute(7, "type", "text");
        __builder.AddAttribute(8, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
        __builder.AddAttribute(9, "class", "flex-1 px-2 py-1 text-vapp-text-primary bg-transparent border border-vapp-border rounded-md transition-all duration-150 focus:outline-none focus:border-vapp-accent-primary focus:shadow-[0_0_0_1px_var(--vapp-accent-primary)]");
        __builder.AddAttribute(10, "placeholder", Localizer["Calendar.EventSummary"]);
        __builder.AddAttribute(11, "maxlength", MaxEventSummaryLength);
        // Enter in this field goes to HandleKeyPress, which saves and closes.
        __builder.AddAttribute(12, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
        __builder.AddAttribute(13, "value", BindConverter.FormatValue(_eventSummary));
        // Binds on input rather than change, so _eventSummary follows each keystroke and feeds
        // Title, the submit state and HasChanges.
        __builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, __value => _eventSummary = __value, _eventSummary));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();

        // Selecting a color sets _eventColor, and removing it sets _eventColor back to null;
        // DefaultColor is the cached color from the loaded event.
        __builder.OpenComponent<SelectColorWidget>(15);
        __builder.AddComponentParameter(16, "SelectedColor", _eventColor);
        __builder.AddComponentParameter(17, "DefaultColor", DefaultColorHex);
        __builder.AddComponentParameter(18, "OnColorSelected", EventCallback.Factory.Create<string>(this, OnColorSelected));
        __builder.AddComponentParameter(19, "OnColorRemoved", EventCallback.Factory.Create(this, OnColorRemoved));
        __builder.AddComponentParameter(20, "ShowTextInput", false);
        __builder.CloseComponent();

        // The actions button needs a loaded event, so it is left out for new events and until
        // loading succeeds.
        if (EventId != Guid.Empty && _currentEvent is not null)
        {
            __builder.OpenComponent<EventActionsButton>(21);
            __builder.AddComponentParameter(22, "CalendarEvent", _currentEvent);
            __builder.CloseComponent();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        // Date/Time Inputs
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "mb-4");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "flex gap-2");

        // Start Date/Time
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "flex flex-col gap-1");
        __builder.OpenComponent<SelectDateWidget>(29);
        __builder.AddComponentParameter(30, "SelectedDate", _startDate);
        __builder.AddComponentParameter(31, "OnDateSelected", EventCallback.Factory.Create<DateTime>(this, OnStartDateSelected));
        __builder.CloseComponent();
        __builder.CloseElement();

        // End Date/Time (only shown for all-day events)
        if (_isAllDay)
        {
            // All-day layout: start date, end date and a day count, which the date and duration
            // handlers keep consistent; the two markup lines wrap the day count in parentheses.
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "flex items-center text-vapp-text-primary");
            __builder.AddContent(34, Localizer["Calendar.To"]);
            __builder.CloseElement();

            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "flex flex-col gap-1");
            __builder.OpenComponent<SelectDateWidget>(37);
            __builder.AddComponentParameter(38, "SelectedDate", _endDate);
            __builder.AddComponentParameter(39, "OnDateSelected", EventCallback.Factory.Create<DateTime>(this, OnEndDateSelected));
            __builder.CloseComponent();
            __builder.CloseElement();

            // Display duration for all day events
            __builder.AddMarkupContent(40, "<div class=\"flex items-center text-vapp-text-primary\">\n                        (\n                    </div>");

            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "flex flex-col gap-1");
            __builder.OpenComponent<SelectDurationWidget>(43);
            // The day count is passed as a TimeSpan of whole days, and ShowDaysOnly limits the
            // widget to days.
            __builder.AddComponentParameter(44, "SelectedDuration", TimeSpan.FromDays(_allDayDuration));
            __builder.AddComponentParameter(45, "OnDurationSelected", EventCallback.Factory.Create<TimeSpan>(this, OnAllDayDurationSelectedTimeSpan));
            __builder.AddComponentParameter(46, "ShowDaysOnly", true);
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.AddMarkupContent(47, "<div class=\"flex items-center text-vapp-text-primary\">\n                        )\n                    </div>");
        }
        else
        {
            // Timed layout shows a start time and a duration instead of an end date; the end comes
            // from EndDateTime.
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "flex flex-col gap-1");
            __builder.OpenComponent<SelectTimeWidget>(50);
            __builder.AddComponentParameter(51, "SelectedTime", _startTime);
            __builder.AddComponentParameter(52, "OnTimeSelected", EventCallback.Factory.Create<TimeSpan>(this, OnStartTimeSelected));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "flex flex-col gap-1");
            __builder.OpenComponent<SelectDurationWidget>(55);
            __builder.AddComponentParameter(56, "SelectedDuration", TimeSpan.FromMinutes(_durationMinutes));
            __builder.AddComponentParameter(57, "OnDurationSelected", EventCallback.Factory.Create<TimeSpan>(this, OnDurationSelectedTimeSpan));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        // All-day and Reminder Options
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "class", "mb-4");
        __builder.OpenElement(60, "div");
        __builder.AddAttribute(61, "class", "flex gap-4 items-center");

        __builder.OpenElement(62, "label");
        __builder.AddAttribute(63, "class", "flex items-center gap-1.5 cursor-pointer");
        __builder.OpenElement(64, "input");
        __builder.AddAttribute(65, "type", "checkbox");
        __builder.AddAttribute(66, "class", "cursor-pointer");
        // Toggling all-day only flips the flag; _endDate and _allDayDuration keep their values,
        // and the layout switches on the next render.
        __builder.AddAttribute(67, "checked", BindConverter.FormatValue(_isAllDay));
        __builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, __value => _isAllDay = __value, _isAllDay));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.OpenElement(69, "span");
        __builder.AddAttribute(70, "class", "text-sm text-vapp-text-primary");
        __builder.AddContent(71, Localizer["Calendar.AllDay"]);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(72, "label");
        __builder.AddAttribute(73, "class", "flex items-center gap-1.5 cursor-pointer");
        __builder.OpenElement(74, "input");
        __builder.AddAttribute(75, "type", "checkbox");
        __builder.AddAttribute(76, "class", "cursor-pointer");
        __builder.AddAttribute(77, "checked", BindConverter.FormatValue(_hasReminder));
        __builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, __value => _hasReminder = __value, _hasReminder));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.OpenElement(79, "span");
        __builder.AddAttribute(80, "class", "text-sm text-vapp-text-primary");
        __builder.AddContent(81, Localizer["Calendar.Reminder"]);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(82, "div");
        // The reminder picker stays in the layout, hidden, while reminders are off, so toggling
        // the box does not shift the row.
        __builder.AddAttribute(83, "class", _hasReminder ? "" : "invisible");
        __builder.OpenComponent<SelectDurationWidget>(84);
        // Shows the minute count at the current index; for example, index 1 displays 10 minutes.
        __builder.AddComponentParameter(85, "SelectedDuration", TimeSpan.FromMinutes(ReminderTimesInMinutes[_reminderOffsetIndex]));
        __builder.AddComponentParameter(86, "OnDurationSelected", EventCallback.Factory.Create<TimeSpan>(this, OnReminderDurationSelected));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();

        // Associated Thought
        __builder.OpenElement(87, "div");
        __builder.AddAttribute(88, "class", "mb-4");
        __builder.OpenElement(89, "div");
        __builder.AddAttribute(90, "class", "flex flex-row place-items-center gap-2");
        __builder.OpenElement(91, "label");
        __builder.AddAttribute(92, "class", "text-sm text-vapp-text-primary");
        __builder.AddContent(93, Localizer["Calendar.AssociatedThought"]);
        __builder.AddContent(94, ":");
        __builder.CloseElement();
        // Creation is turned off, so only existing thoughts can be linked; the choice arrives in
        // OnThoughtChanged.
        __builder.OpenComponent<ThoughtButton>(95);
        __builder.AddComponentParameter(96, "InitialThought", _associatedThought);
        __builder.AddComponentParameter(97, "ButtonLabel", Localizer["Button.Select"]);
        __builder.AddComponentParameter(98, "OnThoughtChanged", EventCallback.Factory.Create<ThoughtSelectorResult>(this, OnThoughtChanged));
        __builder.AddComponentParameter(99, "AllowCreation", false);
        __builder.AddComponentParameter(100, "ShowRecentThoughts", true);
        __builder.AddComponentReferenceCapture(101, value => _thoughtButton = (ThoughtButton)value);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        // Location
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "mb-4");
        __builder.OpenElement(104, "input");
        __builder.AddAttribute(105, "type", "text");
        __builder.AddAttribute(106, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
        __builder.AddAttribute(107, "class", "w-full px-3 py-2 text-vapp-text-primary bg-transparent border border-vapp-border rounded-md transition-all duration-150 focus:outline-none focus:border-vapp-accent-primary focus:shadow-[0_0_0_1px_var(--vapp-accent-primary)]");
        __builder.AddAttribute(108, "placeholder", Localizer["Calendar.Location"]);
        __builder.AddAttribute(109, "maxlength", MaxEventLocationLength);
        __builder.AddAttribute(110, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
        __builder.AddAttribute(111, "value", BindConverter.FormatValue(_location));
        __builder.AddAttribute(112, "oninput", EventCallback.Factory.CreateBinder(this, __value => _location = __value, _location));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();

        // Multi-line Body Text Input (above recurring event section)
        __builder.OpenElement(113, "div");
        __builder.AddAttribute(114, "class", "mb-4");
        // This textarea has no keypress handler, so Enter adds a line break instead of saving.
        __builder.OpenElement(115, "textarea");
        __builder.AddAttribute(116, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
        __builder.AddAttribute(117, "class", "w-full px-3 py-2 text-vapp-text-primary bg-transparent border border-vapp-border rounded-md transition-all duration-150 focus:outline-none focus:border-vapp-accent-primary focus:shadow-[0_0_0_1px_var(--vapp-accent-primary)] resize-y min-h-[60px]");
        __builder.AddAttribute(118, "placeholder", Localizer["Calendar.Description"]);
        __builder.AddAttribute(119, "maxlength", MaxEventDescriptionLength);
        __builder.AddAttribute(120, "rows", "3");
        __builder.AddAttribute(121, "value", BindConverter.FormatValue(_description));
        __builder.AddAttribute(122, "oninput", EventCallback.Factory.CreateBinder(this, __value => _description = __value, _description));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();

        // Recurring Event Section
        __builder.OpenElement(123, "div");
        __builder.AddAttribute(124, "class", "flex flex-col gap-4");

        // Shown only once LoadEventData has found the instance's position in its series.
        if (_isRecurringInstance && _recurringInstanceNumber >= 0)
        {
            __builder.OpenElement(125, "div");
            __builder.AddAttribute(126, "class", "text-sm text-vapp-text-muted");
            // The zero-based instance number is shown one-based, so the first instance reads as 1.
            __builder.AddContent(127, Localizer.Format("Calendar.ThisIsRecurringEvent", (_recurringInstanceNumber + 1).ToString()));
            __builder.CloseElement();
        }

        // Recurrence Selector
        __builder.OpenElement(128, "div");
        __builder.AddAttribute(129, "class", "flex items-center gap-2");
        __builder.OpenElement(130, "label");
        __builder.AddAttribute(131, "class", "block text-sm text-vapp-text-primary");
        __builder.AddContent(132, Localizer["Calendar.Repeat"]);
        __builder.CloseElement();
        // The select works on display strings. InitialValue must equal one of the options, which
        // holds because GetFrequencyDisplayText and InitializeFrequencyOptions use the same
        // localizer keys.
        __builder.OpenComponent<BasicSelectControl>(133);
        __builder.AddComponentParameter(134, "Options", _frequencyOptions);
        __builder.AddComponentParameter(135, "InitialValue", GetFrequencyDisplayText(_frequency));
        __builder.AddComponentParameter(136, "OnChange", EventCallback.Factory.Create<string>(this, OnFrequencyChanged));
        __builder.CloseComponent();

        // The interval controls appear only for a repeating rule.
        if (_frequency != CalendarEventFrequency.Never)
        {
            __builder.OpenElement(137, "span");
            __builder.AddAttribute(138, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(139, Localizer["Calendar.Every"]);
            __builder.CloseElement();
            __builder.OpenComponent<SelectNumberWidget>(140);
            __builder.AddComponentParameter(141, "SelectedNumber", _interval);
            __builder.AddComponentParameter(142, "Range", 100);
            __builder.AddComponentParameter(143, "MinValue", 1);
            __builder.AddComponentParameter(144, "MaxValue", 100);
            __builder.AddComponentParameter(145, "WidthClasses", "w-16");
            // Each pick re-serializes the rule and re-renders, so the unit label switches between
            // singular and plural.
            __builder.AddComponentParameter(146, "OnNumberSelected", EventCallback.Factory.Create<int>(this, val => { _interval = val; UpdateRecurrenceModel(); StateHasChanged(); }));
            __builder.CloseComponent();
            __builder.OpenElement(147, "span");
            __builder.AddAttribute(148, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(149, GetIntervalLabel());
            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (_frequency != CalendarEventFrequency.Never)
        {
            // Weekday Selection (only for Weekly)
            if (_frequency == CalendarEventFrequency.Weekly)
            {
                __builder.OpenElement(150, "div");
                __builder.AddAttribute(151, "class", "flex gap-2 flex-wrap");
                __builder.OpenElement(152, "label");
                __builder.AddAttribute(153, "class", "block text-sm text-vapp-text-primary");
                __builder.AddContent(154, Localizer["Calendar.OnDays"]);
                __builder.CloseElement();

                // One checkbox per weekday, in enum order with Sunday first; each lambda captures
                // its own day because a foreach variable is new on each pass.
                foreach (DayOfWeek day in Enum.GetValues<DayOfWeek>())
                {
                    __builder.OpenElement(155, "label");
                    __builder.AddAttribute(156, "class", "flex items-center gap-1.5 cursor-pointer min-w-[40px] text-center");
                    __builder.OpenElement(157, "input");
                    __builder.AddAttribute(158, "type", "checkbox");
                    __builder.AddAttribute(159, "class", "cursor-pointer");
                    // The checked state is read from the set on each render; changes flow back
                    // only through ToggleWeekday.
                    __builder.AddAttribute(160, "checked", _selectedWeekdays.Contains(day));
                    __builder.AddAttribute(161, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleWeekday(day, e)));
                    __builder.CloseElement();
                    __builder.OpenElement(162, "span");
                    __builder.AddAttribute(163, "class", "text-sm text-vapp-text-primary");
                    __builder.AddContent(164, GetDayAbbreviation(day));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            // Ending options
            __builder.OpenElement(165, "div");
            // The three radios share the name endType, so the browser allows only one to be
            // checked; each handler sets _endType and re-serializes the rule.
            __builder.AddAttribute(166, "class", "flex flex-col gap-2 ml-12");

            __builder.OpenElement(167, "label");
            __builder.AddAttribute(168, "class", "flex items-center gap-2 cursor-pointer");
            __builder.OpenElement(169, "input");
            __builder.AddAttribute(170, "type", "radio");
            __builder.AddAttribute(171, "class", "cursor-pointer");
            __builder.AddAttribute(172, "name", "endType");
            __builder.AddAttribute(173, "value", "never");
            __builder.AddAttribute(174, "checked", _endType == CalendarEventRecurrenceEndType.NeverEnds);
            __builder.AddAttribute(175, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _endType = CalendarEventRecurrenceEndType.NeverEnds; UpdateRecurrenceModel(); }));
            __builder.CloseElement();
            __builder.OpenElement(176, "span");
            __builder.AddAttribute(177, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(178, Localizer["Calendar.NeverEnds"]);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(179, "label");
            __builder.AddAttribute(180, "class", "flex items-center gap-2 cursor-pointer");
            __builder.OpenElement(181, "input");
            __builder.AddAttribute(182, "type", "radio");
            __builder.AddAttribute(183, "class", "cursor-pointer");
            __builder.AddAttribute(184, "name", "endType");
            __builder.AddAttribute(185, "value", "after");
            __builder.AddAttribute(186, "checked", _endType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences);
            __builder.AddAttribute(187, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _endType = CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences; UpdateRecurrenceModel(); }));
            __builder.CloseElement();
            __builder.OpenElement(188, "span");
            __builder.AddAttribute(189, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(190, Localizer["Calendar.EndsAfter"]);
            __builder.CloseElement();
            // The occurrence count and the end date are disabled unless their radio is selected,
            // but their values are kept.
            __builder.OpenComponent<SelectNumberWidget>(191);
            __builder.AddComponentParameter(192, "SelectedNumber", _occurrences);
            __builder.AddComponentParameter(193, "Range", 100);
            __builder.AddComponentParameter(194, "MinValue", 1);
            __builder.AddComponentParameter(195, "MaxValue", 999);
            __builder.AddComponentParameter(196, "UseNumberFormatting", false);
            __builder.AddComponentParameter(197, "OnNumberSelected", EventCallback.Factory.Create<int>(this, val => { _occurrences = val; UpdateRecurrenceModel(); StateHasChanged(); }));
            __builder.AddComponentParameter(198, "Disabled", _endType != CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences);
            __builder.AddComponentParameter(199, "WidthClasses", "w-20");
            __builder.AddComponentParameter(200, "Class", "mx-2");
            __builder.CloseComponent();
            __builder.OpenElement(201, "span");
            __builder.AddAttribute(202, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(203, Localizer["Calendar.Occurrences"]);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(204, "label");
            __builder.AddAttribute(205, "class", "flex items-center gap-2 cursor-pointer");
            __builder.OpenElement(206, "input");
            __builder.AddAttribute(207, "type", "radio");
            __builder.AddAttribute(208, "class", "cursor-pointer");
            __builder.AddAttribute(209, "name", "endType");
            __builder.AddAttribute(210, "value", "on");
            __builder.AddAttribute(211, "checked", _endType == CalendarEventRecurrenceEndType.EndsOnDate);
            __builder.AddAttribute(212, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _endType = CalendarEventRecurrenceEndType.EndsOnDate; UpdateRecurrenceModel(); }));
            __builder.CloseElement();
            __builder.OpenElement(213, "span");
            __builder.AddAttribute(214, "class", "text-sm text-vapp-text-primary");
            __builder.AddContent(215, Localizer["Calendar.EndsOn"]);
            __builder.CloseElement();
            __builder.OpenComponent<SelectDateWidget>(216);
            __builder.AddComponentParameter(217, "SelectedDate", _recurrenceEndDate);
            __builder.AddComponentParameter(218, "OnDateSelected", EventCallback.Factory.Create<DateTime>(this, OnRecurrenceEndDateSelected));
            __builder.AddComponentParameter(219, "Disabled", _endType != CalendarEventRecurrenceEndType.EndsOnDate);
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Creates a new empty event with default values.
    /// </summary>
    void InitializeNewEvent()
    {
        _eventSummary = string.Empty;
        _location = string.Empty;
        _description = string.Empty;
        // A new event starts on the date passed to Show, or on today, and its end date starts
        // equal to the start date.
        _startDate = _initialDate?.Date ?? DateTime.Today;
        _endDate = _startDate;
        // The all-day default is the user's last choice, which SaveEventAsync stores after each
        // creation.
        _isAllDay = ClientInfo.UserSettings.CalendarEventDefaultAllDay;
        DateTime now = DateTime.Now;
        // Rounds the start up to the next whole hour unless the clock is exactly on the hour; for
        // example, 14:20 gives 15:00.
        _startTime = now.Minute == 0 ? now.TimeOfDay : TimeSpan.FromHours(now.Hour + 1);
        // From 23:01 onward the next hour is 24:00, which is wrapped to 00:00 of the same start
        // date.
        if (_startTime.TotalHours >= 24)
            _startTime = TimeSpan.Zero;
        _durationMinutes = 60;
        _allDayDuration = 1;
        _hasReminder = false;
        _reminderOffsetIndex = 1;
        _recurrenceSummary = string.Empty;
        _recurrenceData = string.Empty;
        _eventColor = null;
        _defaultColorHex = null;
        _isRecurringInstance = false;
        _recurringInstanceNumber = -1;
        _currentEvent = null;
        // A thought passed to Show becomes the linked thought of the new event.
        _associatedThought = _initialThought;
        _recurrenceModel = new WelreLio.Core.Model.Transient.RecurrenceModel();
        _frequency = WelreLio.Core.Model.CalendarEventFrequency.Never;
        _interval = 1;
        _selectedWeekdays.Clear();
        // A weekly rule defaults to the start date's weekday.
        _selectedWeekdays.Add(_startDate.DayOfWeek);
        _endType = WelreLio.Core.Model.CalendarEventRecurrenceEndType.NeverEnds;
        _occurrences = 10;
        _recurrenceEndDate = DateTime.Today.AddMonths(1);
        // Snapshots the defaults so that HasChanges starts out false, including for an existing
        // event before its data arrives.
        StoreInitialValues();
    }

    /// <summary>
    /// Loads an existing event from the database.
    /// </summary>
    async Task LoadEventIfNeeded()
    {
        // Always resets to defaults first, so no field from a previously shown event carries over;
        // for an existing event, LoadEventData then overwrites the fields.
        InitializeNewEvent();
        if (EventId != Guid.Empty)
            await LoadEventData();
    }

    /// <summary>
    /// Loads calendar event data from the database and populates the form fields.
    /// </summary>
    async Task LoadEventData()
    {
        // Guards direct callers such as the eviction handler, which call this method without going
        // through LoadEventIfNeeded.
        if (EventId == Guid.Empty)
            return;
            
        // A failed response or a missing event leaves the current field values in place, and only
        // the final re-render runs.
        var response = await BrainContext!.GetCalendarEventAsync(EventId);
        if (response.IsSuccess() && response.CalendarEvent is not null)
        {
            var calEvent = response.CalendarEvent;
            
            // Store the loaded calendar event
            _currentEvent = calEvent;

            // If this is a cancelled recurring instance, close the dialog
            if (calEvent.Status == CalendarEventStatus.Cancelled)
            {
                // Fields are not filled for a cancelled event; Show then sees the cancelled status
                // on _currentEvent and does not open the dialog.
                dialog.Close();
                return;
            }
            
            // Populate form fields
            _eventSummary = calEvent.Summary ?? string.Empty;
            _location = calEvent.Location ?? string.Empty;
            _description = calEvent.Description ?? string.Empty;
            // Splits the local start into its parts; for example, 14:30 on day D gives _startDate
            // D at midnight and _startTime 14:30.
            _startDate = calEvent.LocalStartDateTime.Date;
            _startTime = calEvent.LocalStartDateTime.TimeOfDay;
            _isAllDay = calEvent.IsAllDay;
            
            // Handle end date/duration based on event type
            if (_isAllDay)
            {
                // For all-day events, _endDate represents the last day the event spans (inclusive).
                // The event is saved with LocalEndDateTime as an exclusive boundary (first moment of next day),
                // so we subtract one day to convert back to the UI's inclusive representation.
                _endDate = calEvent.LocalEndDateTime.AddDays(-1).Date;
                // Calculate duration in days for all-day event
                _allDayDuration = (_endDate - _startDate).Days + 1;
            }
            else
            {
                // Duration is end minus start in minutes, truncated by the int cast; _endDate is
                // pinned to the start date because a timed event's end comes from its duration.
                var duration = calEvent.LocalEndDateTime - calEvent.LocalStartDateTime;
                _durationMinutes = (int)duration.TotalMinutes;
                _endDate = _startDate;
            }
            
            // Set reminder options
            _hasReminder = calEvent.ReminderMinutes is not null;
            
            // Load recurrence information from database
            _recurrenceData = calEvent.RecurrenceData ?? string.Empty;

            // Load color information
            _eventColor = ColorToHexString(calEvent.Color);
            _isRecurringInstance = calEvent.IsRecurringInstance;

            // Load the default color
            _defaultColorHex = calEvent.CachedColor is not null ? ColorToHexString(calEvent.CachedColor) : null;

            // Set reminder offset index based on current reminder minutes
            if (_hasReminder && calEvent.ReminderMinutes is not null)
                _reminderOffsetIndex = FindClosestReminderOffset((int)calEvent.ReminderMinutes);
            
            // If this is a recurring instance, find its position in the recurring sequence
            if (_isRecurringInstance)
            {
                // Get the base recurring event
                var baseEvent = await BrainContext!.GetBaseCalendarEventAsync(calEvent);
                // If the base event cannot be found, the instance number stays -1 and the series
                // notice is not shown.
                if (baseEvent is not null)
                {
                    // Zero-based position of this instance within the base event's series.
                    _recurringInstanceNumber = calEvent.GetCalendarEventRecurringInstanceNumber(baseEvent);
                }
            }

            // Parse recurrence data for UI if it exists
            if (!string.IsNullOrEmpty(_recurrenceData))
            {
                // A rule that fails to deserialize shows as Never in the controls, but
                // _recurrenceData keeps the stored string, so CreateUpdateInfo sees no recurrence
                // change unless the user edits the rule.
                try
                {
                    _recurrenceModel = RecurrenceModel.Deserialize(_recurrenceData);
                    LoadRecurrenceFromModel();
                }
                catch
                {
                    _recurrenceModel = new WelreLio.Core.Model.Transient.RecurrenceModel();
                    _frequency = CalendarEventFrequency.Never;
                }
            }

            // Set associated thought if event has one
            if (calEvent.SourceId is not null && calEvent.SourceType == WelreLio.Core.Model.CalendarEvent.EntityType.Thought)
            {
                // When the linked thought cannot be loaded, the event still opens, with no thought
                // selected.
                var thoughtResponse = await BrainContext!.GetThoughtAsync(calEvent.SourceId.Value);
                if (thoughtResponse.IsSuccess() && thoughtResponse.Thought is not null)
                {
                    _associatedThought = thoughtResponse.Thought;
                    // The picker also receives the thought directly; the null check covers a load
                    // that runs before the picker has been rendered.
                    _thoughtButton?.SetThought(_associatedThought);
                }
            }

            UpdateRecurrenceSummary();
            // Update the initial values so thee's no unsaved changes warning being displayed upon opening
            StoreInitialValues();
        }
        
          // Re-renders whether or not loading succeeded, so the form shows whatever the fields now
          // hold.
          await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// An event needs either a summary or a linked thought; the thought's name then serves as the
    /// summary.
    /// </summary>
    bool CanSaveEvent => !string.IsNullOrWhiteSpace(_eventSummary) || _associatedThought is not null;

    /// <summary>
    /// Saves the calendar event to the database.
    /// </summary>
    /// <returns></returns>
    async Task<bool> SaveEventAsync()
    {
        // HandleKeyPress reads a true result as "stay open". An event that cannot be saved
        // therefore keeps the dialog open, and every other path returns false.
        if (!CanSaveEvent)
            return true;

        try
        {
            CalendarEvent calEvent;
            
            // If no EventId exists, this is create mode - always create the base event
            if (EventId == Guid.Empty)
            {
                // Create mode builds a fresh event with a new id in the current brain and copies
                // every form field into it.
                calEvent = CalendarEvent.CreateNew(Guid.NewGuid(), BrainContext!.BrainId);
                FillCalendarEventFromForm(calEvent);
                await BrainContext!.CreateCalendarEventAsync(calEvent);
                // Store the new value of the calendar long/short pref
                ClientInfo.SetUserSettingAndSave(UserSettingType.CalendarEventDefaultAllDay, _isAllDay);
            }
            else
            {
                // EventId exists - try to load the event first (edit mode)
                var loadResponse = await BrainContext!.GetCalendarEventAsync(EventId);
                
                // Edit mode reloads the event from the store and diffs the form against that fresh
                // copy rather than against the snapshot, so only fields that differ from the
                // stored values are sent.
                if (loadResponse.IsSuccess() && loadResponse.CalendarEvent is not null)
                {
                    // Load succeeded - edit the event in place
                    calEvent = loadResponse.CalendarEvent;
                    var updateInfo = CreateUpdateInfo(calEvent);
                    
                    // When nothing differs, nothing is saved and the method falls through to
                    // return false.
                    if (!updateInfo.IsEmpty)
                    {
                        // Check if this is a recurring instance and prompt for handling strategy
                        RecurringEventHandling recurringEventHandling = RecurringEventHandling.AllInstances;

                        // For an instance, the user picks whether the change applies to this
                        // instance, to later ones or to the whole series; a date or time change
                        // offers only this instance, and cancelling returns before anything is
                        // saved.
                        if (calEvent.IsRecurringInstance)
                        {
                            var recurringHandling = await ShowRecurringEventUpdateDialog(updateInfo.IsDateOrTimeChanged);
                            if (recurringHandling is null)
                                return false;

                            recurringEventHandling = recurringHandling.Value;
                        }
                        
                        // Use unified update method
                        await BrainContext!.SaveCalendarEventAsync(calEvent, updateInfo, recurringEventHandling);
                    }
                }
                else
                {
                    // The event no longer exists
                    return false;
                }
            }
            // Both create and edit end here with false, which HandleKeyPress takes as the signal
            // to close.
            return false;
        }
        catch (Exception ex)
        {
            // Any exception from loading, prompting or saving is logged and then reported to the
            // user in an alert.
            logger.Error(LogMessage.Create("Failed to save calendar event", ex));
            VenusSession.DisplayAlert(Localizer["Calendar.SaveEventFailed"], Localizer["Error"], [Localizer["Button.OK"]]);
            return false;
        }
    }

    /// <summary>
    /// Reopens the dialog with the fields as they are, without resetting or loading; a call with no
    /// arguments binds to this overload rather than to the Show overload with optional parameters.
    /// </summary>
    public void Show()
    {
        dialog.Show();
    }

    public void Close()
    {
        dialog.Close();
    }

    /// <summary>
    /// Fills a CalendarEvent object with data from the form.
    /// </summary>
    void FillCalendarEventFromForm(CalendarEvent calEvent)
    {
        // Handle empty summary by using thought name if available
        if (string.IsNullOrWhiteSpace(_eventSummary) && _associatedThought is not null)
            calEvent.Summary = _associatedThought.Name;
        else
            calEvent.Summary = _eventSummary;
        
        calEvent.Location = _location;
        calEvent.Description = _description;
        calEvent.IsAllDay = _isAllDay;
        // RecurrenceData is already serialized into _recurrenceData by UpdateRecurrenceModel()
        calEvent.RecurrenceData = _recurrenceData;
        
        // All-day events store midnight of the first day and an exclusive end at midnight after
        // the last day; a three-day event starting on day D stores its end at D plus three days.
        if (_isAllDay)
        {
            calEvent.LocalStartDateTime = _startDate;
            calEvent.LocalEndDateTime = _endDate.AddDays(1);
        }
        else
        {
            calEvent.LocalStartDateTime = _startDate.Add(_startTime);
            calEvent.LocalEndDateTime = EndDateTime;
        }
        
        // Stores the minutes from the table entry at the current index, or null when reminders are
        // off.
        calEvent.ReminderMinutes = _hasReminder ? ReminderTimesInMinutes[_reminderOffsetIndex] : null;
        calEvent.Color = string.IsNullOrEmpty(_eventColor) ? null : WelreLio.Graphics.Color.FromHexString(_eventColor, WelreLio.Graphics.Color.White);

        // Set the associated thought if selected
        if (_associatedThought is not null)
        {
            // A linked thought sets SourceId and SourceType together; without one, both are
            // cleared.
            calEvent.SourceId = _associatedThought.Id;
            calEvent.SourceType = WelreLio.Core.Model.CalendarEvent.EntityType.Thought;
        }
        else
        {
            calEvent.SourceId = null;
            calEvent.SourceType = WelreLio.Core.Model.CalendarEvent.EntityType.Unknown;
        }
    }

    /// <summary>
    /// Builds a field-by-field diff between the stored event and the form, recording each changed
    /// field with its new value. The derived values are computed the same way
    /// FillCalendarEventFromForm computes them, so create and edit write matching data.
    /// </summary>
    CalendarEventUpdateInfo CreateUpdateInfo(CalendarEvent calEvent)
    {
        var updateInfo = new CalendarEventUpdateInfo();
        
        // Check if summary changed
        string effectiveSummary = string.IsNullOrWhiteSpace(_eventSummary) && _associatedThought is not null
            ? _associatedThought.Name
            : _eventSummary;
        // The effective summary substitutes the thought's name for a blank summary, as on create.
        if (calEvent.Summary != effectiveSummary)
            updateInfo.AddField(CalendarEventField.Summary, effectiveSummary);
        
        // Check if location changed
        if (calEvent.Location != _location)
            updateInfo.AddField(CalendarEventField.Location, _location);
        
        // Check if description changed
        if (calEvent.Description != _description)
            updateInfo.AddField(CalendarEventField.Description, _description);
        
        // Check if all-day status changed
        if (calEvent.IsAllDay != _isAllDay)
            updateInfo.AddField(CalendarEventField.IsAllDay, _isAllDay);
        
        // Check if recurrence changed
        // _recurrenceData is already serialized by UpdateRecurrenceModel()
        if (calEvent.RecurrenceData != _recurrenceData)
            updateInfo.AddField(CalendarEventField.RecurrenceData, _recurrenceData);
        
        // Check if reminder changed minutes
        int? newReminderMinutes = _hasReminder ? ReminderTimesInMinutes[_reminderOffsetIndex] : null;
        // Compared as minutes, so switching reminders off records a null value.
        if (calEvent.ReminderMinutes != newReminderMinutes)
            updateInfo.AddField(CalendarEventField.ReminderMinutes, newReminderMinutes);

        // Check if color changed
        WelreLio.Graphics.Color? newColor = string.IsNullOrEmpty(_eventColor) ? null : WelreLio.Graphics.Color.FromHexString(_eventColor, WelreLio.Graphics.Color.White);
        // The comparison uses the same hex-to-Color conversion as create, so an unchanged hex
        // string yields no change.
        if (calEvent.Color != newColor)
            updateInfo.AddField(CalendarEventField.Color, newColor);
        
        // Compare calculated dates with loaded entity
        DateTime newStartDateTime, newEndDateTime;
        if (_isAllDay)
        {
            newStartDateTime = _startDate;
            newEndDateTime = _endDate.AddDays(1);
        }
        else
        {
            newStartDateTime = _startDate.Add(_startTime);
            newEndDateTime = EndDateTime;
        }
        
        // Check if date/time changed
        if (calEvent.LocalStartDateTime != newStartDateTime)
            updateInfo.AddField(CalendarEventField.LocalStartDateTime, newStartDateTime);
        if (calEvent.LocalEndDateTime != newEndDateTime)
            updateInfo.AddField(CalendarEventField.LocalEndDateTime, newEndDateTime);
        
        // Check if associated thought has changed
        var newSourceId = _associatedThought?.Id;
        var newSourceType = _associatedThought is not null ? WelreLio.Core.Model.CalendarEvent.EntityType.Thought : WelreLio.Core.Model.CalendarEvent.EntityType.Unknown;
        // SourceId and SourceType are diffed separately, so unlinking a thought can record both
        // fields.
        if (calEvent.SourceId != newSourceId)
            updateInfo.AddField(CalendarEventField.SourceId, newSourceId);
        if (calEvent.SourceType != newSourceType)
            updateInfo.AddField(CalendarEventField.SourceType, newSourceType);

        return updateInfo;
    }

    /// <summary>
    /// Returns the index of the table entry nearest to the given minutes, returning at once on an
    /// exact match. Ties keep the earlier, shorter entry because only a strictly smaller difference
    /// replaces it. For 45 minutes, 30 and 60 both differ by 15, so index 2 (30 minutes) wins;
    /// anything above 28 days maps to the last index.
    /// </summary>
    int FindClosestReminderOffset(int reminderMinutes)
    {
        int closestIndex = 0;
        int closestDiff = int.MaxValue;

        for (int i = 0; i < ReminderTimesInMinutes.Length; i++)
        {
            if (ReminderTimesInMinutes[i] == reminderMinutes)
                return i; // Exact match

            int diff = Math.Abs(ReminderTimesInMinutes[i] - reminderMinutes);
            if (diff < closestDiff)
            {
                closestDiff = diff;
                closestIndex = i;
            }
        }
        return closestIndex;
    }

    /// <summary>
    /// Builds the option labels in display order plus a map from label to frequency; if two labels
    /// localize to the same text, the map keeps the later frequency.
    /// </summary>
    void InitializeFrequencyOptions()
    {
        _frequencyOptions.Clear();
        _frequencyMap.Clear();
        
        // Build list of frequency options with display text
        var frequencyItems = new[]
        {
            (frequency: CalendarEventFrequency.Never, text: Localizer["Calendar.Never"]),
            (frequency: CalendarEventFrequency.Daily, text: Localizer["Calendar.Daily"]),
            (frequency: CalendarEventFrequency.Weekly, text: Localizer["Calendar.Weekly"]),
            (frequency: CalendarEventFrequency.Monthly, text: Localizer["Calendar.Monthly"]),
            (frequency: CalendarEventFrequency.Yearly, text: Localizer["Calendar.Yearly"])
        };
        
        foreach (var (frequency, text) in frequencyItems)
        {
            _frequencyOptions.Add(text);
            _frequencyMap[text] = frequency;
        }
    }

    /// <summary>
    /// Uses the same localizer keys as InitializeFrequencyOptions, so the returned text matches an
    /// option; a value it does not know shows as Never.
    /// </summary>
    string GetFrequencyDisplayText(CalendarEventFrequency frequency)
    {
        return frequency switch
        {
            CalendarEventFrequency.Never => Localizer["Calendar.Never"],
            CalendarEventFrequency.Daily => Localizer["Calendar.Daily"],
            CalendarEventFrequency.Weekly => Localizer["Calendar.Weekly"],
            CalendarEventFrequency.Monthly => Localizer["Calendar.Monthly"],
            CalendarEventFrequency.Yearly => Localizer["Calendar.Yearly"],
            _ => Localizer["Calendar.Never"]
        };
    }

    /// <summary>
    /// Text that is not in the map is ignored, and the frequency stays as it was.
    /// </summary>
    void OnFrequencyChanged(string selectedOption)
    {
        // Map display text to frequency
        if (_frequencyMap.TryGetValue(selectedOption, out var frequency))
        {
            _frequency = frequency;
            UpdateRecurrenceModel();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Copies the recurrence controls into the model and re-serializes it. Weekdays, Count and
    /// Until are written only in the cases that use them, so values set earlier stay in the model;
    /// the end date is stored as UTC and read back with ToLocalTime in LoadRecurrenceFromModel.
    /// </summary>
    void UpdateRecurrenceModel()
    {
        _recurrenceModel.Frequency = _frequency;
        _recurrenceModel.Interval = _interval;
        _recurrenceModel.StartsOn = _startDate;
        _recurrenceModel.EndType = _endType;
        
        // An empty weekday set is not written to the model.
        if (_frequency == CalendarEventFrequency.Weekly && _selectedWeekdays.Any())
            _recurrenceModel.Weekdays = _selectedWeekdays;
        
        if (_endType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences)
            _recurrenceModel.Count = _occurrences;
        else if (_endType == CalendarEventRecurrenceEndType.EndsOnDate)
            _recurrenceModel.Until = _recurrenceEndDate.ToUniversalTime();
        
        // Serialize to _recurrenceData only when frequency is not Never
        _recurrenceData = _frequency == CalendarEventFrequency.Never ? string.Empty : _recurrenceModel.Serialize();
        // Refreshes the readable summary from the updated model.
        UpdateRecurrenceSummary();
    }

    /// <summary>
    /// Reverse of UpdateRecurrenceModel: copies the deserialized rule into the controls. Values the
    /// rule lacks, such as weekdays or an end date, keep whatever the fields held, which after
    /// LoadEventIfNeeded are the new-event defaults.
    /// </summary>
    void LoadRecurrenceFromModel()
    {
        _frequency = _recurrenceModel.Frequency;
        _interval = _recurrenceModel.Interval;
        
        if (_recurrenceModel.Weekdays is not null && _recurrenceModel.Weekdays.Any())
            _selectedWeekdays = [.. _recurrenceModel.Weekdays];
        
        _endType = _recurrenceModel.EndType;
        
        if (_endType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences)
            _occurrences = _recurrenceModel.Count;
        else if (_endType == CalendarEventRecurrenceEndType.EndsOnDate)
        {
            if (_recurrenceModel.Until.HasValue)
                _recurrenceEndDate = _recurrenceModel.Until.Value.ToLocalTime();
        }
    }

    /// <summary>
    /// Gives the singular unit label when the interval is 1 and the plural otherwise; the result is
    /// empty for Never.
    /// </summary>
    string GetIntervalLabel()
    {
        return _frequency switch
        {
            CalendarEventFrequency.Daily => _interval == 1 ? Localizer["Calendar.Day"] : Localizer["Calendar.Days"],
            CalendarEventFrequency.Weekly => _interval == 1 ? Localizer["Calendar.Week"] : Localizer["Calendar.Weeks"],
            CalendarEventFrequency.Monthly => _interval == 1 ? Localizer["Calendar.Month"] : Localizer["Calendar.Months"],
            CalendarEventFrequency.Yearly => _interval == 1 ? Localizer["Calendar.Year"] : Localizer["Calendar.Years"],
            _ => string.Empty
        };
    }

    /// <summary>
    /// Finds the date in the current week that falls on the given weekday and formats it with the
    /// current culture's short day name; for example, if today is Wednesday, Monday lies two days
    /// back.
    /// </summary>
    string GetDayAbbreviation(DayOfWeek day)
    {
        // Get abbreviation by formatting a date with that day of week
        var baseDate = DateTime.Today;
        var targetDate = baseDate.AddDays((int)day - (int)DateTime.Today.DayOfWeek);
        return targetDate.ToString("ddd"); // Sun, Mon, Tue, Wed, Thu, Fri, Sat
    }

    /// <summary>
    /// The checkbox change carries a bool; the set ignores adding a day that is already present or
    /// removing one that is absent.
    /// </summary>
    void ToggleWeekday(DayOfWeek day, ChangeEventArgs e)
    {
        if ((bool)e.Value!)
            _selectedWeekdays.Add(day);
        else
            _selectedWeekdays.Remove(day);
        UpdateRecurrenceModel();
    }

    /// <summary>
    /// Stores a local date; UpdateRecurrenceModel converts it to UTC for the rule.
    /// </summary>
    void OnRecurrenceEndDateSelected(DateTime date)
    {
        _recurrenceEndDate = date;
        UpdateRecurrenceModel();
    }

    /// <summary>
    /// GetSummary receives the start date; if it throws, the generic custom-recurrence label is
    /// used and the error does not propagate.
    /// </summary>
    void UpdateRecurrenceSummary()
    {
        if (_frequency != CalendarEventFrequency.Never)
        {
            try
            {
                // Generate human-readable summary, starting from the event's start date
                _recurrenceSummary = _recurrenceModel.GetSummary(_startDate);
            }
            catch
            {
                // If we can't generate summary, fall back to a basic description
                _recurrenceSummary = Localizer["Calendar.CustomRecurrence"];
            }
        }
        else
        {
            _recurrenceSummary = string.Empty;
        }
    }

    /// <summary>
    /// For all-day events, the end date moves with the start to keep the same day count, so a
    /// three-day event moved to start on day 10 ends on day 12. Timed events only pull an earlier
    /// end date forward.
    /// </summary>
    void OnStartDateSelected(DateTime selectedDate)
    {
        _startDate = selectedDate;
        // If start date is after end date, adjust end date
        if (_isAllDay)
            _endDate = _startDate.AddDays(_allDayDuration - 1);
        else if (_endDate < _startDate)
            _endDate = _startDate;
        StateHasChanged();
    }

    /// <summary>
    /// An end before the start drags the start back to it, giving a one-day span; otherwise the
    /// all-day count becomes the inclusive number of days, so a start on day 10 and an end on day
    /// 14 gives 5.
    /// </summary>
    void OnEndDateSelected(DateTime selectedDate)
    {
        _endDate = selectedDate;
        // If end date is before start date, adjust start date
        if (_endDate < _startDate)
            _startDate = _endDate;
        if (_isAllDay)
            _allDayDuration = (_endDate - _startDate).Days + 1;
        StateHasChanged();
    }

    void OnAllDayDurationSelectedTimeSpan(TimeSpan duration)
    {
        // Fractional days are truncated by the cast; a two-day choice sets the end to the day
        // after the start.
        _allDayDuration = (int)duration.TotalDays;
        // Update end date to reflect the new all-day duration
        _endDate = _startDate.AddDays(_allDayDuration - 1);
        StateHasChanged();
    }
    
    void OnStartTimeSelected(TimeSpan selectedTime)
    {
        _startTime = selectedTime;
        StateHasChanged();
    }
    
    void OnDurationSelectedTimeSpan(TimeSpan selectedDuration)
    {
        // Truncated to whole minutes by the cast.
        _durationMinutes = (int)selectedDuration.TotalMinutes;
        StateHasChanged();
    }
    
    void OnReminderDurationSelected(TimeSpan selectedDuration)
    {
        // Any duration from the widget snaps to the nearest table entry; for example, 45 minutes
        // becomes 30.
        int reminderOffsetMinutes = (int)selectedDuration.TotalMinutes;
        _reminderOffsetIndex = FindClosestReminderOffset(reminderOffsetMinutes);
        StateHasChanged();
    }

    void OnColorSelected(string color)
    {
        _eventColor = color;
        StateHasChanged();
    }

    void OnColorRemoved(){
        _eventColor = null;
        StateHasChanged();
    }

    /// <summary>
    /// Formats red, green and blue as two uppercase hex digits each, ignoring any other channel;
    /// for example, 255, 128 and 0 give #FF8000.
    /// </summary>
    private string? ColorToHexString(WelreLio.Graphics.Color? color)
    {
        if (color is null)
            return null;

        return $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}";
    }

    /// <summary>
    /// A null result, or a result with no thought, unlinks the thought.
    /// </summary>
    void OnThoughtChanged(ThoughtSelectorResult result)
    {
        _associatedThought = result?.FirstThought;
        StateHasChanged();
    }

    /// <summary>
    /// Enter saves and then closes when the form can be saved and the save returns false; when
    /// there is nothing to save, Enter just closes the dialog.
    /// </summary>
    async Task HandleKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            if (CanSaveEvent)
            {
                var stayOpen = await SaveEventAsync();
                if (!stayOpen)
                    Close();
            }
            else
                Close();
        }
    }

    /// <summary>
    /// Asks how deleting a recurring instance should apply, then waits for a button. The alert's
    /// callbacks match its buttons by position, and each one completes the TaskCompletionSource
    /// that the method awaits.
    /// </summary>
    async Task<WelreLio.Core.Model.RecurringEventHandling> ShowRecurringEventDeleteDialog()
    {
        string thisEventOnlyButton = Localizer["Calendar.ChangeOnlyThisEvent"];
        string allFollowingEventsButton = Localizer["Calendar.ChangeAllFollowingEvents"];
        string allEventsButton = Localizer["Calendar.ChangeAllTheEvents"];
        string cancelButton = Localizer["Button.Cancel"];

        // The awaited task finishes only when a button callback sets its result.
        var tcs = new TaskCompletionSource<WelreLio.Core.Model.RecurringEventHandling>();

        VenusSession.DisplayAlert(
            Localizer["Calendar.DeletingRecurringInstance"],
            Localizer["Calendar.RecurringEvent"],
            [
                thisEventOnlyButton,
                allFollowingEventsButton,
                allEventsButton,
                cancelButton
            ],
            [
                // thisEventOnlyButton
                async () =>
                {
                    tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.OnlyThisInstance);
                    await Task.CompletedTask;
                },
                // allFollowingEventsButton
                async () =>
                {
                    tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.AllFollowingInstances);
                    await Task.CompletedTask;
                },
                // allEventsButton
                async () =>
                {
                    tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.AllInstances);
                    await Task.CompletedTask;
                },
                // cancelButton
                async () =>
                {
                    tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.OnlyThisInstance);
                    await Task.CompletedTask;
                }
            ]);

        return await tcs.Task;
    }

    /// <summary>
    /// ClientInfo supplies the spellcheck and all-day settings and stores the all-day choice;
    /// VenusSession shows the alerts; Localizer provides every label.
    /// </summary>
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] VenusSession VenusSession { get; set; } = null!;
    [Inject] WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// Returns null when the user cancels, which SaveEventAsync treats as an abort. When the date
    /// or time changed, only the this-instance option is offered next to cancel; otherwise the
    /// change can also go to following instances or to all of them.
    /// </summary>
    async Task<WelreLio.Core.Model.RecurringEventHandling?> ShowRecurringEventUpdateDialog(bool dateTimeChanged)
    {
        string thisEventOnlyButton = Localizer["Calendar.ChangeOnlyThisEvent"];
        string allFollowingEventsButton = Localizer["Calendar.ChangeAllFollowingEvents"];
        string allEventsButton = Localizer["Calendar.ChangeAllTheEvents"];
        string cancelButton = Localizer["Button.Cancel"];
        string changeThisInstanceButton = Localizer["Calendar.ChangeThisInstance"];

        // The result is nullable so that cancel can be told apart from a chosen strategy.
        var tcs = new TaskCompletionSource<WelreLio.Core.Model.RecurringEventHandling?>();
        
        if (dateTimeChanged)
        {
            VenusSession.DisplayAlert(
                Localizer["Calendar.EditingRecurringInstanceDateChange"],
                Localizer["Calendar.RecurringEvent"],
                [changeThisInstanceButton, cancelButton],
                [
                    // changeThisInstanceButton
                    async () =>
                    {
                        tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.OnlyThisInstance);
                        await Task.CompletedTask;
                    },
                    // cancelButton
                    async () =>
                    {
                        tcs.SetResult(null);
                        await Task.CompletedTask;
                    }
                ]);
        }
        else
        {
            VenusSession.DisplayAlert(
                Localizer["Calendar.EditingRecurringInstance"],
                Localizer["Calendar.RecurringEvent"],
                [thisEventOnlyButton, allFollowingEventsButton, allEventsButton, cancelButton],
                [
                    // thisEventOnlyButton
                    async () =>
                    {
                        tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.OnlyThisInstance);
                        await Task.CompletedTask;
                    },
                    // allFollowingEventsButton
                    async () =>
                    {
                        tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.AllFollowingInstances);
                        await Task.CompletedTask;
                    },
                    // allEventsButton
                    async () =>
                    {
                        tcs.SetResult(WelreLio.Core.Model.RecurringEventHandling.AllInstances);
                        await Task.CompletedTask;
                    },
                    // cancelButton
                    async () =>
                    {
                        tcs.SetResult(null);
                        await Task.CompletedTask;
                    }
                ]);
        }

        return await tcs.Task;
    }

    /// <summary>
    /// Track and stores the initial value of each field in the form when we first open it.
    /// </summary>
    void StoreInitialValues()
    {
        // Called at the end of InitializeNewEvent and after a successful load, so the snapshot
        // matches what the form showed at that point.
        _initialEventSummary = _eventSummary;
        _initialLocation = _location;
        _initialDescription = _description;
        _initialStartDate = _startDate;
        _initialEndDate = _endDate;
        _initialStartTime = _startTime;
        _initialDurationMinutes = _durationMinutes;
        _initialIsAllDay = _isAllDay;
        _initialAllDayDuration = _allDayDuration;
        _initialHasReminder = _hasReminder;
        _initialReminderOffsetIndex = _reminderOffsetIndex;
        _initialRecurrenceData = _recurrenceData;
        _initialEventColor = _eventColor;
        _initialAssociatedThought = _associatedThought;
    }

    /// <summary>
    /// Decides the cancel label. A new event counts as changed once it has a summary or a thought;
    /// an existing one is compared field by field with the snapshot, with thoughts compared by Id
    /// rather than by reference.
    /// </summary>
    bool HasChanges
    {
        get
        {
            // For new events, check if any meaningful data was entered
            if (EventId == Guid.Empty)
                return !string.IsNullOrWhiteSpace(_eventSummary) || _associatedThought is not null;

            // For editing existing events, compare against initial values
            return _eventSummary != _initialEventSummary
                || _location != _initialLocation
                || _description != _initialDescription
                || _startDate != _initialStartDate
                || _endDate != _initialEndDate
                || _startTime != _initialStartTime
                || _durationMinutes != _initialDurationMinutes
                || _isAllDay != _initialIsAllDay
                || _allDayDuration != _initialAllDayDuration
                || _hasReminder != _initialHasReminder
                || _reminderOffsetIndex != _initialReminderOffsetIndex
                || _recurrenceData != _initialRecurrenceData
                || _eventColor != _initialEventColor
                || _associatedThought?.Id != _initialAssociatedThought?.Id;
        }
    }

    /// <summary>
    /// Acts only when the eviction batch contains this dialog's event. A deletion closes the
    /// dialog; any other change reloads through LoadEventData without resetting first, so the form
    /// and snapshot take the stored values and replace unsaved edits. Both steps run through
    /// InvokeAsync so that they reach the component on its renderer's context.
    /// </summary>
    async Task HandleDataChangedAsync(object? sender, DataChangedEventArgs e)
    {
        // Check if our current event has been deleted or updated in the cloud
        if (EventId != Guid.Empty && e.Evictor.CalendarEvents.Any(evt => evt.Id == EventId))
        {
            // Cannot fail here, since Any has just found a match; if several entries share the id,
            // the first one decides.
            var relevantEviction = e.Evictor.CalendarEvents.First(evt => evt.Id == EventId);

            if (relevantEviction.Delete)
            {
                // The event has been deleted in the cloud
                // We close the dialog as if a user had hit cancel
                // Changes on the cloud always win anyway
                await InvokeAsync(() => dialog.Close());
            }
            else
            {
                // Event was updated. Reload the form to show fresh data
                await InvokeAsync(async () =>
                {
                    await LoadEventData();
                    StateHasChanged();
                });
            }
        }
    }
}
