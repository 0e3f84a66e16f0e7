/*
 * Renders a month calendar grid by building the Blazor render tree by hand, and reports the
 * selected date or range through OnDateSelected. The displayed month lives in _year and _month.
 * Each handler that changes it (previous/next buttons, the month and year pickers, Today, clicking
 * a dimmed neighbouring-month day, SetDateRange) updates those two fields and then calls
 * UpdateWeekRows, which rebuilds the header letters and the week rows. BuildRenderTree reads those
 * lists with null-forgiving operators, so it relies on Initialize having run UpdateWeekRows first.
 * Range selection is driven by the two most recent clicks, kept in _lastClick and
 * _secondLastClick.
 */
#region Using Directives

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;

#endregion

namespace Venus.Controls;

public class CalendarControl : VenusComponentBase
{
    #region Parameters

    /// <summary>
    /// DateTime.MinValue means "not set": Initialize then starts from the session's current local
    /// date instead.
    /// </summary>
    [Parameter] public DateTime InitialDate { get; set; } = DateTime.MinValue;
    /// <summary>
    /// Used only when AllowRangeSelection is true; MinValue makes the initial selection a single
    /// day.
    /// </summary>
    [Parameter] public DateTime InitialEndDate { get; set; } = DateTime.MinValue;
    [Parameter] public Action<DateTime, DateTime>? OnDateSelected { get; set; }
    [Parameter] public bool AllowRangeSelection { get; set; } = true;
    [Parameter] public bool AlwaysShowSixWeeks { get; set; }
    /// <summary>
    /// Keys are looked up by exact equality with each cell's date, and cells are always midnight
    /// values, so keys that carry a time of day never match.
    /// </summary>
    [Parameter] public Dictionary<DateTime, int>? DaysWithEventCounts { get; set; }
    [Parameter] public Action<int, int>? OnMonthChanged { get; set; }
    [Parameter] public string TextClasses { get; set; } = "text-sm";
    /// <summary>
    /// Null falls back to the culture's first day of the week; ignored entirely when
    /// ShowWeekNumbers is true, which forces Monday.
    /// </summary>
    [Parameter] public bool? OverrideStartWeekOnMonday { get; set; }
    [Parameter] public bool ShowWeekNumbers { get; set; }
    [Parameter] public bool ShowToday { get; set; } = true;

    /// <summary>
    /// Starts as null, so a null override on the first parameter set causes no rebuild here; a
    /// rebuild happens only when the value actually changes.
    /// </summary>
    private bool? _lastOverrideStartWeekOnMonday;

    protected override void OnParametersSet()
    {
        if (_lastOverrideStartWeekOnMonday != OverrideStartWeekOnMonday)
        {
            _lastOverrideStartWeekOnMonday = OverrideStartWeekOnMonday;
            UpdateWeekRows();
        }
    }

    #endregion

    #region Injects

    [Inject] ILocalizer Localizer { get; set; } = null!;
    [Inject] VenusSession VenusSession { get; set; } = null!;

    #endregion

    #region Rendering

    /// <summary>
    /// The grid has 7 columns, or 8 with week numbers, and every row below must fill exactly that
    /// many cells.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Days with events show one, two or at most three of these dots, however large the count.
        const string eventDot = "<div class=\"w-1 h-1 rounded-full bg-vapp-accent-primary\"></div>";
        const string eventDotSeparator = "\n\t\t\t\t\t\t\t\t";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full select-none " + TextClasses);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", $"grid {(ShowWeekNumbers ? "grid-cols-8" : "grid-cols-7")} gap-1");

        // Month and year pickers
        builder.OpenElement(4, "div");
        // Pickers take 5 (or 6) columns and the two arrow buttons take one each, filling the 7- or
        // 8-column header row.
        builder.AddAttribute(5, "class", ShowWeekNumbers ? "col-span-6" : "col-span-5");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-row place-items-center -gap-2");

        builder.OpenComponent<BasicSelectControl>(8);
        builder.AddComponentParameter(9, "Options", _monthOptions);
        builder.AddComponentParameter(10, "InitialValue", Month);
        builder.AddComponentParameter(11, "HideControls", true);
        builder.AddComponentParameter(12, "TextSizeClass", "text-base");
        builder.AddComponentParameter(13, "OnChange", EventCallback.Factory.Create<string>(this, MonthSelected));
        builder.CloseComponent();

        builder.AddMarkupContent(14, "\n\t\t\t\t");

        builder.OpenComponent<SelectNumberWidget>(15);
        builder.AddComponentParameter(16, "SelectedNumber", _year);
        builder.AddComponentParameter(17, "Range", 50);
        builder.AddComponentParameter(18, "MinValue", (int?)100);
        builder.AddComponentParameter(19, "MaxValue", (int?)9999);
        builder.AddComponentParameter(20, "UseNumberFormatting", false);
        builder.AddComponentParameter(21, "HideControls", true);
        builder.AddComponentParameter(22, "OnNumberSelected", EventCallback.Factory.Create<int>(this, YearSelected));
        builder.AddComponentParameter(23, "Class", "inline-flex");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Previous and next month buttons
        builder.AddMarkupContent(24, "\n\t\t");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "btn-quiet h-8 border-transparent px-0");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousMonth));
        builder.AddMarkupContent(28, "<i class=\"fas fa-fw fa-chevron-left fa-xs\"></i>");
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n\t\t");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "btn-quiet h-8 border-transparent px-0");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextMonth));
        builder.AddMarkupContent(33, "<i class=\"fas fa-fw fa-chevron-right fa-xs\"></i>");
        builder.CloseElement();

        // Day of week headers
        if (ShowWeekNumbers)
            builder.AddMarkupContent(34, "<div></div>");

        // The extra blank cell added above keeps the day letters aligned when the week-number
        // column is shown.
        foreach (string dayName in _daysOfTheWeek!)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "text-center text-[80%] text-vapp-text-muted/50");
            builder.AddContent(37, dayName);
            builder.CloseElement();
        }

        // Week rows
        foreach (List<DateTime> weekRow in _weekRows!)
        {
            if (ShowWeekNumbers)
            {
                int weekNumber = GetWeekNumber(weekRow);
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "text-center text-[80%] text-vapp-text-muted/50 py-1");
                builder.AddContent(40, weekNumber);
                builder.CloseElement();
            }

            foreach (DateTime day in weekRow)
            {
                // Days before or after the displayed month are dimmed; today is compared with the
                // session's local date, not the machine clock.
                bool isOtherMonth = day.Month != _month;
                bool isToday = day == VenusSession.CurrentLocalDateTime.Date;
                // Inclusive on both ends; with the default StartRange MaxValue and EndRange
                // MinValue no day can match.
                bool isSelected = (day >= StartRange) && (day <= EndRange);
                bool hasEvents = (DaysWithEventCounts != null) && DaysWithEventCounts.ContainsKey(day);
                int eventCount = hasEvents ? DaysWithEventCounts![day] : 0;

                // Selection wins over the today highlight, and the other-month dimming wins over
                // the selected text colour.
                string backgroundClasses = isSelected
                    ? "bg-vapp-accent-primary hover:bg-vapp-accent-primary/80"
                    : isToday ? "bg-vapp-btn-active" : "hover:bg-vapp-btn-hover ";
                string textClasses = isOtherMonth
                    ? "text-vapp-text-primary/30"
                    : isSelected ? "text-vapp-text-on-accent" : "text-vapp-text-primary";

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", $"relative {textClasses} {backgroundClasses} text-center cursor-pointer rounded py-1");
                // Each iteration has its own foreach variable, so each cell's handler passes its
                // own date.
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DateSelected(day)));

                builder.OpenElement(44, "div");
                builder.AddContent(45, day.Day);
                builder.CloseElement();

                // Zero or negative counts draw nothing even though the key exists.
                if (hasEvents && (eventCount > 0))
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "absolute bottom-0.5 left-1/2 -translate-x-1/2 flex gap-0.5 items-center");
                    if (eventCount == 1)
                        builder.AddMarkupContent(48, eventDot);
                    else if (eventCount == 2)
                        builder.AddMarkupContent(49, eventDot + eventDotSeparator + eventDot);
                    else
                        builder.AddMarkupContent(50, eventDot + eventDotSeparator + eventDot + eventDotSeparator + eventDot);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        // Today button
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", ShowWeekNumbers ? "col-span-6" : "col-span-5");
        builder.CloseElement();

        if (ShowToday)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-span-2 btn-quiet h-8 border-transparent px-0 mt-2");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectToday));
            builder.AddContent(56, Localizer["Calendar.Today", 0]);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Public Properties and Methods

    /// <summary>
    /// MaxValue/MinValue form an empty range until Initialize, a click or SetDateRange assigns real
    /// dates.
    /// </summary>
    public DateTime StartRange { get; private set; } = DateTime.MaxValue;
    public DateTime EndRange { get; private set; } = DateTime.MinValue;

    #endregion

    #region Protected Properties and Methods

    /// <summary>
    /// Abbreviated name of the displayed month; MonthSelected maps the picker's string back to a
    /// number with the same culture call.
    /// </summary>
    private string Month => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(_month);
    /// <summary>
    /// Uses the row's first cell, which is the first day of the week. Example: the row Mon 29 Dec
    /// 2025 to Sun 4 Jan 2026 gets 53 from GetWeekOfYear, but four of its days fall in 2026, so it
    /// returns 1.
    /// </summary>
    private int GetWeekNumber(List<DateTime> row)
    {
        int weekNumber = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(row[0],
            CalendarWeekRule.FirstFourDayWeek, _firstDayOfWeek);

        // Fix for Dec 30-31 showing as week 53 when they should be week 1 of next year
        // If the week is 53 and most days in this row are actually from next year, use week 1
        if (weekNumber == 53)
        {
            int year = row[0].Year;
            int nextYearDays = row.Count(d => d.Year > year);
            if (nextYearDays >= 4)
                weekNumber = 1;
        }

        return weekNumber;
    }

    #endregion

    #region Initialize

    /// <summary>
    /// _month must be 1 to 12 and _year a valid DateTime year, otherwise the DateTime constructors
    /// below throw.
    /// </summary>
    private void UpdateWeekRows()
    {
        var firstDayOfWeek = ShowWeekNumbers
            ? DayOfWeek.Monday
            : OverrideStartWeekOnMonday switch
              {
                  true => DayOfWeek.Monday,
                  false => DayOfWeek.Sunday,
                  _ => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek // default when OverrideStartWeekOnMonday is null
              };

        _firstDayOfWeek = firstDayOfWeek;
        _daysOfTheWeek = [];
        string[] dayNames = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
        for (int index = 0; index < 7; index++)
        {
            // Rotates the culture's Sunday-based name array, e.g. a Monday start reads indices
            // 1..6 then 0.
            int dayIndex = ((int)_firstDayOfWeek + index) % 7;
            // Keeps only the first character of each day name.
            _daysOfTheWeek.Add(dayNames[dayIndex].Remove(1));
        }

        DateTime start = new(_year, _month, 1);
        // First day of the following month, rolling December over to January of the next year;
        // rows are generated until they pass it.
        DateTime end = new(_month + 1 == 13 ? _year + 1 : _year, _month + 1 == 13 ? 1 : _month + 1, 1);

        // Calculate offset to align with first day of week
        int offsetDays = ((int)start.DayOfWeek - (int)_firstDayOfWeek + 7) % 7;
        DateTime sow = start - TimeSpan.FromDays(offsetDays);

        _weekRows = [];
        // Example: February 2026 starts on a Sunday, so with a Sunday start it needs only 4 rows;
        // AlwaysShowSixWeeks pads it to 6. No month needs more than 6 rows, since 6 offset days
        // plus 31 fit in 42.
        while ((sow < end) || (AlwaysShowSixWeeks && _weekRows.Count < 6))
        {
            List<DateTime> weekRow = [];
            for (var j = 0; j < 7; j++)
                weekRow.Add(sow + TimeSpan.FromDays(j));

            sow += TimeSpan.FromDays(7);
            _weekRows.Add(weekRow);
        }
    }

    /// <summary>
    /// Month options are added in 1 to 12 order, matching the indices MonthSelected searches.
    /// </summary>
    protected override void Initialize()
    {
        _monthOptions = [];
        for (var index = 1; index <= 12; index++)
            _monthOptions.Add(CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(index));

        // The initial date may carry a time of day, so .Date is taken for the range while year and
        // month choose the view.
        var initialDate = (InitialDate == DateTime.MinValue) ? VenusSession.CurrentLocalDateTime : InitialDate;
        _year = initialDate.Year;
        _month = initialDate.Month;
        StartRange = initialDate.Date;
        EndRange = (!AllowRangeSelection || (InitialEndDate == DateTime.MinValue)) ? initialDate.Date : InitialEndDate.Date;

        UpdateWeekRows();
    }

    #endregion

    #region Event Handlers

    private void PreviousMonth()
    {
        // Wraps January back to December of the previous year before the rows are rebuilt and
        // listeners are told.
        _month -= 1;
        if (_month == 0)
        {
            _month = 12;
            _year -= 1;
        }

        UpdateWeekRows();

        OnMonthChanged?.Invoke(_year, _month);
    }

    private void NextMonth()
    {
        _month += 1;
        if (_month == 13)
        {
            _month = 1;
            _year += 1;
        }

        UpdateWeekRows();

        OnMonthChanged?.Invoke(_year, _month);
    }

    private void SelectToday()
    {
        // Compared before the fields are overwritten, so OnMonthChanged fires only when the view
        // really moves; DateSelected below then sees a matching month and does not fire it a
        // second time.
        bool monthChanged = (_year != VenusSession.CurrentLocalDateTime.Date.Year) || (_month != VenusSession.CurrentLocalDateTime.Date.Month);
        _year = VenusSession.CurrentLocalDateTime.Date.Year;
        _month = VenusSession.CurrentLocalDateTime.Date.Month;
        UpdateWeekRows();
        if (monthChanged)
            OnMonthChanged?.Invoke(_year, _month);

        DateSelected(VenusSession.CurrentLocalDateTime.Date);
    }

    private void YearSelected(int year)
    {
        // Keeps the current month; only the year changes.
        _year = year;
        UpdateWeekRows();

        OnMonthChanged?.Invoke(_year, _month);
        StateHasChanged();
    }

    private void MonthSelected(string monthName)
    {
        // If no culture name matches, _month is left as it was, yet the rows are still rebuilt and
        // OnMonthChanged still fires.
        for (int index = 1; index <= 12; index++)
        {
            if (CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(index) == monthName)
            {
                _month = index;
                break;
            }
        }
        UpdateWeekRows();

        OnMonthChanged?.Invoke(_year, _month);
        StateHasChanged();
    }

    private void DateSelected(DateTime date)
    {
        // Clicking a dimmed day from the neighbouring month switches the view to that month first.
        if ((date.Month != _month) || (date.Year != _year))
        {
            _month = date.Month;
            _year = date.Year;
            UpdateWeekRows();
            OnMonthChanged?.Invoke(_year, _month);
        }

        // Shifts the click history so the range always spans the last two clicks. Example: click
        // the 10th, then the 5th gives 5 to 10; clicking the 20th next gives 5 to 20, pairing with
        // the previous click rather than the range start.
        _secondLastClick = _lastClick;
        _lastClick = date;

        // A first click, or single-date mode, selects just that day.
        if (!AllowRangeSelection || (_secondLastClick == null))
        {
            StartRange = _lastClick.Value;
            EndRange = _lastClick.Value;
        }
        else
        {
            if (_lastClick < _secondLastClick)
            {
                StartRange = _lastClick.Value;
                EndRange = _secondLastClick.Value;
            }
            else
            {
                EndRange = _lastClick.Value;
                StartRange = _secondLastClick.Value;
            }
        }

        OnDateSelected?.Invoke(StartRange, EndRange);
        StateHasChanged();
    }

    /// <summary>
    /// Sets the range and moves the view to start's month without raising OnDateSelected or
    /// OnMonthChanged and without touching the click history, so the next click still pairs with
    /// the last clicked date.
    /// </summary>
    public void SetDateRange(DateTime start, DateTime end)
    {
        StartRange = start;
        EndRange = end;
        _year = start.Year;
        _month = start.Month;
        UpdateWeekRows();
        StateHasChanged();
    }

    #endregion

    #region Private Properties and Methods

    /// <summary>
    /// The displayed month and year, not necessarily those of the selection.
    /// </summary>
    private int _year;
    private int _month;
    /// <summary>
    /// One list of 7 consecutive dates per displayed week, rebuilt by UpdateWeekRows.
    /// </summary>
    private List<List<DateTime>>? _weekRows;
    private List<string>? _daysOfTheWeek;
    private List<string>? _monthOptions;
    /// <summary>
    /// Start day used both for the grid layout and for GetWeekNumber.
    /// </summary>
    private DayOfWeek _firstDayOfWeek;
    /// <summary>
    /// The two most recent clicked dates; null until the first click.
    /// </summary>
    private DateTime? _lastClick;
    private DateTime? _secondLastClick;

    #endregion
}
