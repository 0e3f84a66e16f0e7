using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Controls;
using Venus.Controls;
using Venus.Controls.Menu;
using Microsoft.JSInterop;
using WelreLio.Core.Model;
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Pages.BrainView
{
    public class DayNavigator : VenusComponentBase, IAsyncDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.FullName
                ?? typeof(DayNavigator).FullName ?? "VulcanShared.Pages.BrainView.DayNavigator");

        #region Fields

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; }

        [Inject]
        private VulcanCommandManager VulcanCommandManager { get; set; }

        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Read only in InitializeAsync, so later changes to this parameter do not move the
        /// selection.
        /// </summary>
        [Parameter]
        public DateTime InitialSelectedDay { get; set; } = DateTime.Today;

        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        private BrainContext BrainContext => InteractionContext.BrainContext;

        // Select start week override based on date settings setting
        private bool? _overrideStartWeekOnMonday
        {
            get
            {
                // Any setting other than Monday or Sunday yields null, which is passed through
                // unchanged to the calendar.
                switch (ClientInfo.UserSettings.CalendarWeekStart)
                {
                    case WelreLio.Core.Model.CalendarWeekStart.Monday:
                        return true;
                    case WelreLio.Core.Model.CalendarWeekStart.Sunday:
                        return false;
                    default:
                        return null;
                }
            }
        }

        // The day currently selected by the user (defaults to today)
        public DateTime SelectedDay { get; private set; } = DateTime.Today;

        // Grouped events by day for the currently loaded window
        private Dictionary<DateTime, List<CalendarEvent>> _eventGroups;
        /// <summary>
        /// null means nothing has loaded yet and the spinner shows. An empty list means the "no
        /// events" panel shows.
        /// </summary>
        private List<DayGroupedListWidget.TimelineItem> _timelineItems;

        // Reference to the embedded calendar control
        private CalendarControl _calendarControl;

        // State flags
        private bool _shouldScrollToSelectedDay;
        /// <summary>
        /// Starts true so the spinner shows before the first load completes.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// While true, selected-day scrolls jump instead of animating, and OnAfterRenderAsync waits
        /// for the container to size.
        /// </summary>
        private bool _initialLoad = true;

        // Sliding window date range - the actual dates we have loaded events for
        private DateTime _loadedStartDate;
        /// <summary>
        /// default(DateTime) in _loadedStartDate means nothing has been loaded yet.
        /// </summary>
        private DateTime _loadedEndDate;

        // Number of days in the loaded window (from user settings)
        private int WindowDays => ClientInfo.UserSettings.DayNavigatorWindowDays;

        // Menu data for day navigator toolbar
        private MenuData _menuData;

        // Scroll position preservation fields
        private bool _shouldAdjustScrollAfterLoad;
        /// <summary>
        /// Id and pixel offset from the container top of the first visible day, taken before a
        /// reload and restored after it.
        /// </summary>
        private string _scrollReferenceElementId;
        private double _scrollReferenceOffset;

        // Event counts per day shown in the calendar control
        private Dictionary<DateTime, int> _daysWithEventCounts;

        #endregion

        #region Templates

        /// <summary>
        /// Each item carries the day it is listed under, so a multi-day event gets that day as
        /// CurrentDate.
        /// </summary>
        private RenderFragment<(CalendarEvent Event, DateTime Day)> EventContentTemplate => (data) => builder =>
        {
            builder.OpenComponent<EventWidget>(0);
            builder.AddAttribute(1, "Event", data.Event);
            builder.AddAttribute(2, "OnEventClicked", EventCallback.Factory.Create<Guid>(this, OpenEventDialog));
            builder.AddAttribute(3, "CurrentDate", data.Day);
            builder.CloseComponent();
        };

        private RenderFragment EmptyDayTemplate => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-sm bg-vapp-surface-2 p-1 rounded-lg border border-vapp-border-subtle");
            builder.AddContent(2, Localizer["Calendar.NoEventsScheduled"]);
            builder.CloseElement();
        };

        /// <summary>
        /// Text stating that no events are scheduled in the given date range.
        /// </summary>
        private RenderFragment NoEventsRangeTemplate(DateTime from, DateTime to) => builder =>
        {
            builder.AddContent(0, Localizer["Calendar.NoEventsScheduled"]);
            builder.AddContent(1, " ");
            builder.AddContent(2, Localizer["Calendar.From"]);
            builder.AddContent(3, " ");
            builder.AddContent(4, FormatDate(from));
            builder.AddContent(5, " ");
            builder.AddContent(6, Localizer["Calendar.To"]);
            builder.AddContent(7, " ");
            builder.AddContent(8, FormatDate(to));
        };

        #endregion

        #region Rendering

        /// <summary>
        /// Sequence numbers are fixed literals per call site, which Blazor's diffing uses to match
        /// frames between renders. They must stay constant and unique, not computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col border-l border-t border-vapp-border w-full h-full border-t bg-vapp-surface-2");

            // Header with either the month calendar or a compact date selector
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "border-b border-vapp-border flex-shrink-0 min-h-0 p-4");
            // Only this branch captures _calendarControl. When the calendar is hidden the
            // reference stays null, and SelectDay skips SetDateRange through ?.
            if (ClientInfo.UserSettings.ShowCalendar)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "flex justify-center");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "max-w-[380px] w-full");
                builder.OpenComponent<CalendarControl>(8);
                builder.AddAttribute(9, "AllowRangeSelection", false);
                builder.AddAttribute(10, "InitialDate", SelectedDay);
                // Plain delegates carry no automatic re-render of this component, so the handlers
                // call StateHasChanged themselves.
                builder.AddAttribute(11, "OnDateSelected", new Action<DateTime, DateTime>(HandleCalendarDateSelected));
                builder.AddAttribute(12, "AlwaysShowSixWeeks", true);
                builder.AddAttribute(13, "ShowToday", false);
                // This can be null between the reset in LoadEvents and the refill that follows it.
                builder.AddAttribute(14, "DaysWithEventCounts", _daysWithEventCounts);
                builder.AddAttribute(15, "OnMonthChanged", new Action<int, int>(HandleCalendarMonthChanged));
                builder.AddAttribute(16, "OverrideStartWeekOnMonday", _overrideStartWeekOnMonday);
                builder.AddAttribute(17, "ShowWeekNumbers", ClientInfo.UserSettings.ShowWeekNumbers);
                builder.AddComponentReferenceCapture(18, value => _calendarControl = (CalendarControl)value);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "flex flex-row place-items-center gap-2");
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "text-sm text-vapp-text-primary");
                builder.AddContent(23, Localizer["Calendar.FocussedDay"]);
                builder.AddContent(24, ":");
                builder.CloseElement();
                builder.OpenComponent<SelectDateWidget>(25);
                builder.AddAttribute(26, "SelectedDate", SelectedDay);
                builder.AddAttribute(27, "OnDateSelected", EventCallback.Factory.Create<DateTime>(this, HandleWidgetDateSelected));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Toolbar
            if (_menuData != null)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "px-2 py-1 border-b border-vapp-border flex-shrink-0");
                builder.OpenComponent<MenuToolbar>(30);
                builder.AddAttribute(31, "MenuData", _menuData);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Scrollable list of days
            builder.OpenElement(32, "div");
            // This id is looked up by the scripts in CaptureScrollReference,
            // AdjustScrollAfterLoad, ScrollToSelectedDay and WaitForContainerToBeSized, and must
            // match them.
            builder.AddAttribute(33, "id", "day-navigator-scroll-container");
            builder.AddAttribute(34, "class", "flex flex-col min-h-0 flex-grow py-2 flex-grow overflow-y-auto px-2");
            if (_timelineItems != null && _timelineItems.Any())
            {
                var gaps = AnalyzeEventGaps();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "flex justify-center py-2");
                builder.OpenComponent<CompactButton>(37);
                builder.AddAttribute(38, "FAIcon", "fa-solid fa-chevron-up");
                builder.AddAttribute(39, "Label", Localizer["Commands.CalendarEvent.PreviousWindow"]);
                builder.AddAttribute(40, "ShowLabel", true);
                builder.AddAttribute(41, "OnClickCallback", EventCallback.Factory.Create(this, NavigateToPreviousWindow));
                builder.AddAttribute(42, "Class", "min-w-[100px]");
                builder.CloseComponent();
                builder.CloseElement();

                if (gaps.ShouldHideStart)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "text-center py-4 px-2 text-vapp-text-muted text-sm");
                    // The notice covers the loaded start up to the day before the first event.
                    builder.AddContent(45, NoEventsRangeTemplate(_loadedStartDate, gaps.FirstEventDate.AddDays(-1)));
                    builder.CloseElement();
                }

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "day-navigator-wrapper");
                builder.OpenComponent<DayGroupedListWidget>(48);
                builder.AddAttribute(49, "Items", _timelineItems);
                builder.AddAttribute(50, "LatestFirst", false);
                builder.AddAttribute(51, "SelectedDay", (DateTime?)SelectedDay);
                builder.AddAttribute(52, "OnDayClicked", EventCallback.Factory.Create<DateTime>(this, OnDayTitleClicked));
                builder.CloseComponent();
                builder.CloseElement();

                if (gaps.ShouldHideEnd)
                {
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "text-center py-4 px-2 text-vapp-text-muted text-sm");
                    // The notice covers the day after the last event up to the loaded end.
                    builder.AddContent(55, NoEventsRangeTemplate(gaps.LastEventDate.AddDays(1), _loadedEndDate));
                    builder.CloseElement();
                }

                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "flex justify-center py-2");
                builder.OpenComponent<CompactButton>(58);
                builder.AddAttribute(59, "FAIcon", "fa-solid fa-chevron-down");
                builder.AddAttribute(60, "Label", Localizer["Commands.CalendarEvent.NextWindow"]);
                builder.AddAttribute(61, "ShowLabel", true);
                builder.AddAttribute(62, "OnClickCallback", EventCallback.Factory.Create(this, NavigateToNextWindow));
                builder.AddAttribute(63, "Class", "min-w-[100px]");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_timelineItems != null)
            {
                // Nothing in the loaded window
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "flex flex-col items-center justify-center h-full gap-4");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "text-vapp-text-muted text-center");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "text-base");
                builder.AddContent(70, NoEventsRangeTemplate(_loadedStartDate, _loadedEndDate));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "flex gap-2");
                builder.OpenComponent<CompactButton>(73);
                builder.AddAttribute(74, "FAIcon", "fa-solid fa-chevron-up");
                builder.AddAttribute(75, "Label", Localizer["Commands.CalendarEvent.PreviousWindow"]);
                builder.AddAttribute(76, "OnClickCallback", EventCallback.Factory.Create(this, NavigateToPreviousWindow));
                builder.CloseComponent();
                builder.OpenComponent<CompactButton>(77);
                builder.AddAttribute(78, "FAIcon", "fa-solid fa-chevron-down");
                builder.AddAttribute(79, "Label", Localizer["Commands.CalendarEvent.NextWindow"]);
                builder.AddAttribute(80, "OnClickCallback", EventCallback.Factory.Create(this, NavigateToNextWindow));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_isLoading)
            {
                builder.OpenComponent<Spinner>(81);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        #endregion

        #region Overridden Base Methods

        /// <summary>
        /// The order matters. The menu is set up first, then LoadEvents runs while SelectedDay
        /// still holds its default of today, not InitialSelectedDay. SelectDay at the end then
        /// reloads centred on InitialSelectedDay when that day falls on or outside the edges of the
        /// first window.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            // Initialize toolbar menu - ensure InteractionManager has current context
            LoadMenuData();

            // Load initial calendar events
            await LoadEvents();

            if (ClientInfo.UserSettings.ShowCalendar)
            {
                // Load events for the displayed month
                HandleCalendarMonthChanged(InitialSelectedDay.Year, InitialSelectedDay.Month);
            }

            // Subscribe to calendar events changed notifications
            BrainContext.CalendarEventsChanged += HandleCalendarEventsChanged;

            // Subscribe to cascading state change event to handle menu synchronization
            if (InteractionContext != null)
            {
                InteractionContext.CascadingStateChange += HandleCascadingStateChange;
            }

            // Now that the component is fully initialized, select the initial day
            SelectDay(InitialSelectedDay, true);
        }

        /// <summary>
        /// InteractionManager must be initialised before GetMenuData, so the menu is built against
        /// the current context and date. Any previous menu data is disposed before it is replaced.
        /// </summary>
        private void LoadMenuData()
        {
            // Ensure InteractionManager is initialized with current context for DayNavigator
            InteractionManager.Initialize(InteractionContext as IPageContext, selectedDate: SelectedDay);

            // Clear existing menu data
            _menuData?.Dispose();

            // Get the specific day navigator toolbar menu
            _menuData = VulcanCommandManager.GetMenuData("DayNavigatorToolbar", InteractionManager);
        }

        /// <summary>
        /// Reloads centred on SelectedDay, replacing any range extended by window navigation.
        /// </summary>
        private async Task HandleCalendarEventsChanged(object source)
        {
            // Reload data when calendar events change
            await LoadEvents();
        }

        /// <summary>
        /// Handles cascading state changes from the InteractionContext (e.g., selection changes, editing state changes).
        /// </summary>
        private void HandleCascadingStateChange(object sender, EventArgs e)
        {
            // First refresh the base component to update SimulatedFocus, UserCanEdit, etc.
            // Then update the menu with the refreshed base component state
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Loads calendar events for the window centered on the selected day.
        /// </summary>
        private async Task LoadEvents()
        {
            _isLoading = true;

            try
            {
                // This clears the month counts as well. Until HandleCalendarMonthChanged merges a
                // month in again, the calendar only gets counts for days in this window.
                _daysWithEventCounts = null; // Reset cached event counts

                // Calculate date range to load, centered on the selected day
                int halfWindow = WindowDays / 2;
                _loadedStartDate = SelectedDay.AddDays(-halfWindow);
                _loadedEndDate = SelectedDay.AddDays(halfWindow);

                // Fetch events from server
                var response = await BrainContext.GetCalendarEventsAsync(_loadedStartDate, _loadedEndDate);

                if (response.IsSuccess())
                {
                    // Group events by day
                    _eventGroups = new Dictionary<DateTime, List<CalendarEvent>>();

                    foreach (var evt in response.CalendarEvents)
                    {
                        AddEventToDays(evt, _eventGroups);
                    }

                    // Sort events within each day by start time
                    SortEventsByStartTime(_eventGroups);

                    // Add event count data for visible calendar dates
                    AddEventCountsToDictionary(_eventGroups);

                    // Ensure selected day is always present (even if empty) at the start
                    if (!_eventGroups.ContainsKey(SelectedDay.Date))
                    {
                        // The selected day always gets an entry, even an empty one, so it renders
                        // and ScrollToSelectedDay finds a "day-" element for it.
                        _eventGroups[SelectedDay.Date] = new List<CalendarEvent>();
                    }

                    // Sort days in ascending order
                    _eventGroups = SortEventGroupsByDate(_eventGroups);

                    // Create DayGroupedListWidget items
                    _timelineItems = CreateTimelineItems(_eventGroups);
                }
                else
                {
                    logger.Warn(LogMessage.Create($"Failed to load calendar events: {response.Errors[0]}"));
                    // An empty list rather than null makes the render show the "no events" panel
                    // with the attempted range instead of the spinner.
                    _timelineItems = new List<DayGroupedListWidget.TimelineItem>();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error loading calendar events: {ex.Message}", ex));
                _timelineItems = new List<DayGroupedListWidget.TimelineItem>();
            }
            finally
            {
                // Runs on success and failure alike, so the spinner never stays up after an error.
                _isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task OpenEventDialog(Guid eventId)
        {
            await InteractionContext?.GeneralBrainDialogs?.ShowEventPropertiesDialog(eventId);
        }

        #endregion

        #region Day Selection and Navigation

        /// <summary>
        /// Selects a day, ensures it exists in _eventGroups, and triggers re-render.
        /// </summary>
        /// <param name="selectedDate">The date to select</param>
        /// <param name="updateCalendarControl">Whether to update the calendar control range selectors</param>
        public async void SelectDay(DateTime selectedDate, bool updateCalendarControl = false)
        {
            // Store the previously selected day for cleanup
            var previousDay = SelectedDay.Date;

            // Update selected day
            SelectedDay = selectedDate;

            // Check if we need to reload events (day is outside loaded range)
            var needsReload = _loadedStartDate != default(DateTime) &&
                              (selectedDate <= _loadedStartDate || selectedDate >= _loadedEndDate);

            // Re-initialised so toolbar commands act on the newly selected date.
            InteractionManager.Initialize(InteractionContext as IPageContext, selectedDate: SelectedDay);

            // Update calendar control if requested
            if (updateCalendarControl)
            {
                // Sets a single-day range on the calendar to match the selection.
                _calendarControl?.SetDateRange(selectedDate, selectedDate);
            }

            // Remove previous day if it was an empty transient day
            RemoveDayIfEmpty(previousDay);

            // Reload events if the new day is outside the current window
            if (needsReload)
            {
                await LoadEvents();
            }
            else if (_eventGroups != null)
            {
                // Ensure selected day is always present (even if empty) at the start
                if (!_eventGroups.ContainsKey(SelectedDay.Date))
                {
                    _eventGroups[SelectedDay.Date] = new List<CalendarEvent>();

                    // Recreate sorted dictionary and timeline items
                    _eventGroups = SortEventGroupsByDate(_eventGroups);
                    _timelineItems = CreateTimelineItems(_eventGroups);
                }
            }

            // Consumed by OnAfterRenderAsync after this render.
            _shouldScrollToSelectedDay = true;
            StateHasChanged();
        }

        #endregion

        #region Window Navigation Methods

        /// <summary>
        /// Navigates to the previous window using a sliding window approach with DOM trimming.
        /// Loads the previous period and trims excess content from the end to maintain bounded DOM size.
        /// </summary>
        public async Task NavigateToPreviousWindow()
        {
            // Capture scroll position of first visible element before navigation
            await CaptureScrollReference();

            // Shift window backwards by the configured window size
            _loadedStartDate = _loadedStartDate.AddDays(-WindowDays);

            // Enforce maximum window constraint by trimming from the end if needed
            if ((_loadedEndDate - _loadedStartDate).Days > WindowDays * 2)
            {
                _loadedEndDate = _loadedStartDate.AddDays(WindowDays * 2);
            }

            // Load new window of events
            await LoadEventsForCurrentWindow();

            // Mark that we need to adjust scroll position after rendering
            _shouldAdjustScrollAfterLoad = true;

            // Trigger UI update
            StateHasChanged();
        }

        /// <summary>
        /// Navigates to the next window using a sliding window approach with automatic DOM trimming.
        /// When the window exceeds 2x WindowDays, automatically trims from the start to maintain bounded DOM size.
        /// </summary>
        public async Task NavigateToNextWindow()
        {
            // Shift window forwards by the configured window size
            _loadedEndDate = _loadedEndDate.AddDays(WindowDays);

            // Check if we have more than 2x window days loaded
            int currentDaysLoaded = (_loadedEndDate - _loadedStartDate).Days;
            // With WindowDays 14 and days 3 to 17 loaded, the first step forward gives a span of
            // 28 and no trim. A second step gives 42, so the start moves to end - 28. The
            // reference is captured after the dates change but before the DOM does.
            bool willTrimStart = currentDaysLoaded > (WindowDays * 2);

            // Only preserve scroll if we're actually going to trim
            if (willTrimStart)
            {
                await CaptureScrollReference();
                _loadedStartDate = _loadedEndDate.AddDays(-WindowDays * 2);
            }

            // Load new window of events
            await LoadEventsForCurrentWindow();

            // Mark that we need to adjust scroll position after rendering (only if we trimmed)
            if (willTrimStart)
            {
                _shouldAdjustScrollAfterLoad = true;
            }

            // Trigger UI update
            StateHasChanged();
        }

        /// <summary>
        /// Loads events for the current window without changing the initial load flag.
        /// Used for window navigation where we want to preserve scroll position.
        /// </summary>
        private async Task LoadEventsForCurrentWindow()
        {
            _isLoading = true;

            try
            {
                // Fetch events for the current sliding window
                var response = await BrainContext.GetCalendarEventsAsync(_loadedStartDate, _loadedEndDate);

                if (response.IsSuccess())
                {
                    // Group events by day
                    _eventGroups = new Dictionary<DateTime, List<CalendarEvent>>();

                    foreach (var evt in response.CalendarEvents)
                    {
                        AddEventToDays(evt, _eventGroups);
                    }

                    // Sort events within each day by start time
                    SortEventsByStartTime(_eventGroups);

                    // Add event count data for visible calendar dates
                    AddEventCountsToDictionary(_eventGroups);

                    // Ensure selected day is present (even if empty) when it lies inside the window
                    if (_loadedStartDate <= SelectedDay.Date && SelectedDay.Date <= _loadedEndDate)
                    {
                        if (!_eventGroups.ContainsKey(SelectedDay.Date))
                        {
                            _eventGroups[SelectedDay.Date] = new List<CalendarEvent>();
                        }
                    }

                    // Sort days in ascending order
                    _eventGroups = SortEventGroupsByDate(_eventGroups);

                    // Create DayGroupedListWidget items
                    _timelineItems = CreateTimelineItems(_eventGroups);
                }
                else
                {
                    logger.Warn(LogMessage.Create($"Failed to load calendar events: {response.Errors[0]}"));
                    _timelineItems = new List<DayGroupedListWidget.TimelineItem>();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error loading calendar events: {ex.Message}", ex));
                _timelineItems = new List<DayGroupedListWidget.TimelineItem>();
            }
            finally
            {
                _isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Captures the scroll position of the first visible element before DOM trimming.
        /// </summary>
        private async Task CaptureScrollReference()
        {
            try
            {
                // Finds the first "day-" element that intersects the visible part of the
                // container. It records that element's id and its top offset from the container
                // top, which is negative when the element is partly scrolled past. A missing
                // container, no visible day, or a failure leaves the fields unchanged.
                var scrollData = await JSRuntime.InvokeAsync<string[]>("eval", $@"
                (function() {{
                    var container = document.getElementById('day-navigator-scroll-container');
                    if (!container) return null;

                    var containerRect = container.getBoundingClientRect();
                    var dayElements = container.querySelectorAll('[id^=""day-""]');

                    for (var i = 0; i < dayElements.length; i++) {{
                        var el = dayElements[i];
                        var rect = el.getBoundingClientRect();
                        // Find first element that's visible in the viewport
                        if (rect.bottom > containerRect.top && rect.top < containerRect.bottom) {{
                            return [el.id, (rect.top - containerRect.top).toString()];
                        }}
                    }}
                    return null;
                }})()
            ");

                if (scrollData != null && scrollData.Length == 2)
                {
                    _scrollReferenceElementId = scrollData[0];
                    // JavaScript's toString always uses '.' as the decimal separator, so parsing
                    // with the current culture could misread the value under a comma-decimal
                    // locale.
                    _scrollReferenceOffset = double.Parse(scrollData[1], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error capturing scroll reference: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// Adjusts scroll position after DOM trimming to maintain visual consistency.
        /// </summary>
        private async Task AdjustScrollAfterLoad()
        {
            // Nothing was captured, so there is no position to restore.
            if (string.IsNullOrEmpty(_scrollReferenceElementId))
            {
                return;
            }

            try
            {
                await JSRuntime.InvokeVoidAsync("eval", $@"
                (function() {{
                    var container = document.getElementById('day-navigator-scroll-container');
                    var element = document.getElementById({JsonSerializer.Serialize(_scrollReferenceElementId)});
                    if (container && element) {{
                        var elementTop = element.offsetTop - container.offsetTop;
                        var targetScroll = elementTop - {_scrollReferenceOffset.ToString(CultureInfo.InvariantCulture)};
                        container.scrollTop = Math.max(0, targetScroll);
                    }}
                }})()
            ");
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error adjusting scroll after load: {ex.Message}", ex));
            }
            finally
            {
                // Clear the reference data
                _scrollReferenceElementId = null;
                _scrollReferenceOffset = 0;
            }
        }

        /// <summary>
        /// Handles the OnDateSelected event from the Calendar control.
        /// </summary>
        /// <param name="startDate">Start date of the selection (same as endDate for single date selection)</param>
        /// <param name="endDate">End date of the selection</param>
        private void HandleCalendarDateSelected(DateTime startDate, DateTime endDate)
        {
            // Use the end date as it represents the clicked date
            SelectDay(endDate);
        }

        /// <summary>
        /// Handles the OnDateSelected event from the SelectDateWidget.
        /// </summary>
        /// <param name="dateTime">The selected date</param>
        private void HandleWidgetDateSelected(DateTime dateTime)
        {
            // Don't update calendar control since the widget itself is showing the date
            SelectDay(dateTime);
        }

        private void OnDayTitleClicked(DateTime date)
        {
            // Update calendar control since day title clicks come from the day view
            SelectDay(date, true);
        }

        private async Task ScrollToSelectedDay(bool animate = true)
        {
            try
            {
                // Day elements are identified by their date-based id
                var targetId = $"day-{SelectedDay:yyyy-MM-dd}";

                // Use smooth scrolling when animating, otherwise jump instantly
                var scrollBehavior = animate ? "smooth" : "instant";

                // This is not wrapped in a function, so it runs as top-level script. A day shorter
                // than the container is centred: with container 600, day 200 and top 1000,
                // scrollTop is 800. A day at least as tall as the container is aligned 8 px below
                // the top instead.
                await JSRuntime.InvokeVoidAsync("eval", $@"
                var element = document.getElementById('{targetId}');
                if (element) {{
                    var container = document.getElementById('day-navigator-scroll-container');
                    if (container) {{
                        var elementHeight = element.offsetHeight;
                        var containerHeight = container.clientHeight;
                        
                        // Calculate scroll position to center the element
                        var elementTop = element.offsetTop - container.offsetTop;
                        var scrollTop;
                        
                        if (elementHeight >= containerHeight) {{
                            // If day is taller than container, scroll to top with small offset
                            scrollTop = elementTop - 8;
                        }} else {{
                            // Center the day in the viewport
                            scrollTop = elementTop - (containerHeight - elementHeight) / 2;
                            // Ensure we don't scroll past the beginning
                            scrollTop = Math.max(0, scrollTop);
                        }}
                        
                        container.scrollTo({{
                            top: scrollTop,
                            behavior: '{scrollBehavior}'
                        }});
                    }}
                }}
            ");
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error scrolling to selected day: {ex.Message}", ex));
            }
        }

        #endregion

        #region Day Management Methods

        /// <summary>
        /// Removes the specified day from _eventGroups if it has no events.
        /// </summary>
        /// <param name="date">The date to potentially remove</param>
        private void RemoveDayIfEmpty(DateTime date)
        {
            if (_eventGroups != null &&
                _eventGroups.ContainsKey(date) &&
                !_eventGroups[date].Any())
            {
                _eventGroups.Remove(date);
            }
        }

        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Three scroll jobs run in a fixed order after each render. The scroll restore after
        /// window navigation waits until no load is in flight, so a render that happens during the
        /// fetch keeps the flag for a later render. The selected-day scroll comes next. The
        /// initial-load scroll runs last, so it lands on the final layout.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Adjust scroll position after DOM trimming to maintain visual consistency
            if (_shouldAdjustScrollAfterLoad && !_isLoading)
            {
                _shouldAdjustScrollAfterLoad = false;
                await AdjustScrollAfterLoad();
            }

            if (_shouldScrollToSelectedDay)
            {
                _shouldScrollToSelectedDay = false;

                // Use instant scroll for the initial load
                var animate = !_initialLoad;
                await ScrollToSelectedDay(animate);
            }

            // For initial load, wait for the container to be properly sized before scrolling
            if (_initialLoad && !_isLoading && _timelineItems?.Any() == true)
            {
                // Wait for the container to be sized correctly
                await WaitForContainerToBeSized();

                _initialLoad = false;
                await ScrollToSelectedDay(false);
            }
        }

        /// <summary>
        /// "Sized" here means the content overflows the container (clientHeight &lt; scrollHeight).
        /// If the list fits without scrolling, this never becomes true, and the loop gives up after
        /// 10 tries 50 ms apart, about half a second in all.
        /// </summary>
        private async Task WaitForContainerToBeSized()
        {
            // Try up to 10 times to wait for the container to be sized
            int attempts = 0;
            while (attempts < 10)
            {
                var containerReady = await JSRuntime.InvokeAsync<bool>("eval", @"
                (function() {
                    var container = document.getElementById('day-navigator-scroll-container');
                    return !!(container && container.clientHeight < container.scrollHeight);
                })()
            ");

                if (containerReady)
                {
                    return; // Container is properly sized
                }

                attempts++;
                await Task.Delay(50); // Small delay between attempts
            }
        }

        /// <summary>
        /// Cleanup when component is disposed.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // Unsubscribe from notifications
            if (BrainContext != null)
            {
                BrainContext.CalendarEventsChanged -= HandleCalendarEventsChanged;
            }

            // Unsubscribe from cascading state changes
            if (InteractionContext != null)
            {
                InteractionContext.CascadingStateChange -= HandleCascadingStateChange;
            }

            // Dispose menu data to prevent memory leaks
            _menuData?.Dispose();

            return ValueTask.CompletedTask;
        }

        #endregion

        #region Event Processing Methods

        /// <summary>
        /// Adds an event to the appropriate day groups, handling multi-day events by adding them to all spanned days.
        /// </summary>
        /// <param name="evt">The event to add</param>
        /// <param name="eventGroups">The dictionary to add the event to</param>
        private void AddEventToDays(CalendarEvent evt, Dictionary<DateTime, List<CalendarEvent>> eventGroups)
        {
            // Placement rules. A timed event ending on the next day is listed only on its start
            // day: 22:00 on day 3 to 01:00 on day 4 goes under day 3. Otherwise the end day is
            // excluded by the loop, so an all-day event from day 3 to day 5 goes under days 3 and
            // 4. Days before _loadedStartDate can appear here when an event began before the
            // window.
            var startDate = evt.LocalStartDateTime.Date;
            var endDate = evt.LocalEndDateTime.Date;

            // If the event spans multiple days, add it to each day
            if (startDate == endDate || (!evt.IsAllDay && endDate == startDate.AddDays(1)))
            {
                // Single day event, or a timed event that ends on the following day
                if (!eventGroups.ContainsKey(startDate))
                {
                    eventGroups[startDate] = new List<CalendarEvent>();
                }

                // Skips an event already present in that day's list, using CalendarEvent's
                // equality.
                if (!eventGroups[startDate].Contains(evt))
                {
                    eventGroups[startDate].Add(evt);
                }
            }
            else
            {
                // Multi-day event - add to each day it spans
                for (var day = startDate; day < endDate; day = day.AddDays(1))
                {
                    if (!eventGroups.ContainsKey(day))
                    {
                        eventGroups[day] = new List<CalendarEvent>();
                    }

                    if (!eventGroups[day].Contains(evt))
                    {
                        eventGroups[day].Add(evt);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts events within each day by their local start time.
        /// </summary>
        /// <param name="eventGroups">The grouped events to sort</param>
        private void SortEventsByStartTime(Dictionary<DateTime, List<CalendarEvent>> eventGroups)
        {
            foreach (var dayGroup in eventGroups)
            {
                // List.Sort is not stable, so events with equal start times can appear in any
                // order.
                dayGroup.Value.Sort((a, b) => a.LocalStartDateTime.CompareTo(b.LocalStartDateTime));
            }
        }

        /// <summary>
        /// Sorts the day groups in ascending chronological order by date.
        /// </summary>
        /// <param name="eventGroups">The grouped events to sort by date</param>
        /// <returns>A new dictionary with days sorted in ascending order</returns>
        private Dictionary<DateTime, List<CalendarEvent>> SortEventGroupsByDate(Dictionary<DateTime, List<CalendarEvent>> eventGroups)
        {
            return eventGroups.OrderBy(kvp => kvp.Key)
                             .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Adds event count data for visible calendar dates based on day grouping data
        /// </summary>
        /// <param name="eventGroups">The day grouping data to process</param>
        private void AddEventCountsToDictionary(Dictionary<DateTime, List<CalendarEvent>> eventGroups)
        {
            if (eventGroups == null) return;

            if (_daysWithEventCounts == null)
            {
                _daysWithEventCounts = new Dictionary<DateTime, int>();
            }

            // Add event counts for each unique date (in case of multi-day events)
            foreach (var dayGroup in eventGroups)
            {
                if (dayGroup.Value != null && dayGroup.Value.Any())
                {
                    var dateKey = dayGroup.Key;
                    var eventCount = dayGroup.Value.Count;

                    // If this date already exists, keep the higher count
                    if (_daysWithEventCounts.ContainsKey(dateKey))
                    {
                        // The maximum is kept rather than a sum because window loads and month
                        // loads cover overlapping days, and adding them would count the same
                        // events twice.
                        _daysWithEventCounts[dateKey] = Math.Max(_daysWithEventCounts[dateKey], eventCount);
                    }
                    else
                    {
                        _daysWithEventCounts[dateKey] = eventCount;
                    }
                }
            }
        }

        /// <summary>
        /// Handles when the calendar component changes its displayed month.
        /// Calculates the extended view (previous month's last 6 days + current month + next month's first 15 days)
        /// and loads events for that entire range in one batch.
        /// </summary>
        /// <param name="year">The new displayed year</param>
        /// <param name="month">The new displayed month (1-12)</param>
        private async void HandleCalendarMonthChanged(int year, int month)
        {
            try
            {
                // Calculate the extended date range that will be displayed in the calendar:
                // - 6 trailing days from previous month
                // - Current month
                // - 15 days of the following month

                var monthStart = new DateTime(year, month, 1);
                // This is the last day of the displayed month, whatever its length.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                // Previous month trailing days (always 6)
                var extendedStart = monthStart.AddDays(-6);

                // First 15 days of the following month
                var extendedEnd = monthEnd.AddDays(15);

                // Load events for the entire calendar display range
                var response = await BrainContext.GetCalendarEventsAsync(extendedStart, extendedEnd);

                if (response.IsSuccess())
                {
                    // Group events into a local dictionary for processing
                    var localEventGroups = new Dictionary<DateTime, List<CalendarEvent>>();

                    foreach (var evt in response.CalendarEvents)
                    {
                        AddEventToDays(evt, localEventGroups);
                    }

                    // Process the events through the standard method to add counts
                    AddEventCountsToDictionary(localEventGroups);
                    // The calendar takes plain delegates, so this handler re-renders itself.
                    await InvokeAsync(StateHasChanged);
                }
                else
                {
                    logger.Warn(
                        LogMessage.Create($"Failed to load calendar month events: {response.Errors[0]}"));
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Error loading calendar month events: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// Create timeline items from the event groups
        /// </summary>
        private List<DayGroupedListWidget.TimelineItem> CreateTimelineItems(Dictionary<DateTime, List<CalendarEvent>> eventGroups)
        {
            var items = new List<DayGroupedListWidget.TimelineItem>();

            foreach (var dayGroup in eventGroups)
            {
                // Check if day has any events
                if (dayGroup.Value.Any())
                {
                    // Add events with their specific times for proper chronological ordering
                    foreach (var item in dayGroup.Value)
                    {
                        // An event is placed on each day it is grouped under, at its own start
                        // time. An event starting at 22:00 on day 3 and spanning day 4 yields
                        // items at 22:00 on both days.
                        var itemDateTime = dayGroup.Key.Date + item.LocalStartDateTime.TimeOfDay;
                        items.Add(new DayGroupedListWidget.TimelineItem()
                        {
                            DateTime = itemDateTime,
                            Content = EventContentTemplate((item, dayGroup.Key))
                        });
                    }

                }
                else
                {
                    // Empty day - add at midnight
                    items.Add(new DayGroupedListWidget.TimelineItem()
                    {
                        DateTime = dayGroup.Key,
                        Content = EmptyDayTemplate
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// Analyzes the gaps between the loaded window boundaries and the first/last events.
        /// A gap longer than WindowDays is reported so that an empty-range notice can be shown.
        /// </summary>
        private (bool ShouldHideStart, bool ShouldHideEnd, DateTime FirstEventDate, DateTime LastEventDate) AnalyzeEventGaps()
        {
            if (_eventGroups == null || !_eventGroups.Any())
            {
                return (false, false, DateTime.MinValue, DateTime.MinValue);
            }

            // Get all dates that have events (exclude empty day placeholders)
            var datesWithEvents = _eventGroups
                .Where(kvp => kvp.Value != null && kvp.Value.Any())
                .Select(kvp => kvp.Key)
                .OrderBy(d => d)
                .ToList();

            if (!datesWithEvents.Any())
            {
                return (false, false, DateTime.MinValue, DateTime.MinValue);
            }

            var firstEventDate = datesWithEvents.First();
            var lastEventDate = datesWithEvents.Last();

            // Count days with NO events between window boundaries and first/last event
            var daysBeforeFirstEvent = (firstEventDate - _loadedStartDate).Days; // Days between window start and first event
            var daysAfterLastEvent = (_loadedEndDate - lastEventDate).Days;      // Days between last event and window end

            // Report a gap when it spans more than WindowDays
            var shouldHideStart = daysBeforeFirstEvent > WindowDays;
            var shouldHideEnd = daysAfterLastEvent > WindowDays;

            return (shouldHideStart, shouldHideEnd, firstEventDate, lastEventDate);
        }

        /// <summary>
        /// Formats a date for display in navigation messages.
        /// </summary>
        private string FormatDate(DateTime date)
        {
            // Uses the current culture's month abbreviations.
            return date.ToString("MMM d, yyyy");
        }

        #endregion
    }
}
