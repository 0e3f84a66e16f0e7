using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;

namespace Venus.Controls;

/// <summary>
/// Picks a duration from a list (DefaultValues, else preset minutes to days, or only days with
/// ShowDaysOnly), shown as "15 Minutes", "1.5 Hours", "2 Days". The choice goes to
/// OnDurationSelected.
/// </summary>
public class SelectDurationWidget : VenusComponentBase
{
    private static readonly TimeSpan[] defaultDurations =
        new[] { 5, 10, 15, 30, 45, 60, 90, 120, 180, 240, 480, 1440 }.Select(m => TimeSpan.FromMinutes(m)).ToArray();
    private static readonly TimeSpan[] defaultDayDurations =
        new[] { 1, 2, 3, 4, 5, 6, 7, 14, 30 }.Select(d => TimeSpan.FromDays(d)).ToArray();

    [Inject] private ILocalizer Localizer { get; set; }

    [Parameter] public TimeSpan SelectedDuration { get; set; }
    [Parameter] public EventCallback<TimeSpan> OnDurationSelected { get; set; }
    [Parameter] public IEnumerable<TimeSpan> DefaultValues { get; set; }
    [Parameter] public bool ShowDaysOnly { get; set; }

    private IEnumerable<TimeSpan> Durations => DefaultValues ?? (ShowDaysOnly ? defaultDayDurations : defaultDurations);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SelectDropDownControl>(0);
        builder.AddComponentParameter(1, "Label", FormatDuration(SelectedDuration));
        builder.AddComponentParameter(2, "Options", Durations.Select(d =>
            new SelectDropDownControl.SelectOption<object>(FormatDuration(d), d) { IsSelected = d == SelectedDuration }).ToList());
        builder.AddComponentParameter(3, "OnValueSelectedAsync", new Func<object, Task>(value => OnDurationSelected.InvokeAsync((TimeSpan)value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Under an hour in whole minutes, under a day in hours (one decimal when not whole), else in
    /// whole days.
    /// </summary>
    public string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes < 60)
        {
            var minutes = (int)duration.TotalMinutes;
            return $"{minutes} {Localizer[minutes == 1 ? "Calendar.Minute" : "Calendar.Minutes"]}";
        }
        if (duration.TotalHours < 24)
            return $"{duration.TotalHours:0.#} {Localizer[duration.TotalHours == 1 ? "Calendar.Hour" : "Calendar.Hours"]}";
        var days = (int)duration.TotalDays;
        return $"{days} {Localizer[days == 1 ? "Calendar.Day" : "Calendar.Days"]}";
    }
}
