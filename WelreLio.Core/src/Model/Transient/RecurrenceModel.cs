using System.Globalization;
using System.Text;

namespace WelreLio.Core.Model.Transient;

/// <summary>
/// How an event repeats, read from and written as an iCalendar RRULE ("RRULE:FREQ=WEEKLY;
/// INTERVAL=2;BYDAY=MO,WE;COUNT=10" or "...;UNTIL=20250101T000000Z").
/// </summary>
public class RecurrenceModel
{
    private const int MaxOccurrences = 100000;
    private static readonly string[] DayCodes = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    public CalendarEventFrequency Frequency { get; set; } = CalendarEventFrequency.Never;
    public int Interval { get; set; } = 1;
    public HashSet<DayOfWeek> Weekdays { get; set; } = [];
    public CalendarEventRecurrenceEndType EndType { get; set; } = CalendarEventRecurrenceEndType.NeverEnds;
    public int Count { get; set; }
    public DateTime? Until { get; set; }
    public DateTime StartsOn { get; set; }

    /// <summary>
    /// Set when the rule text had parts that could not be read.
    /// </summary>
    public bool HasErrors { get; private set; }

    public static RecurrenceModel Deserialize(string recurrenceData)
    {
        var model = new RecurrenceModel();
        if (string.IsNullOrWhiteSpace(recurrenceData))
            return model;

        var rule = recurrenceData.Trim();
        if (rule.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
            rule = rule[6..];
        foreach (var part in rule.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            var value = pair.Length == 2 ? pair[1].Trim().ToUpperInvariant() : "";
            switch (pair[0].Trim().ToUpperInvariant())
            {
                case "FREQ":
                    model.Frequency = value switch
                    {
                        "DAILY" => CalendarEventFrequency.Daily,
                        "WEEKLY" => CalendarEventFrequency.Weekly,
                        "MONTHLY" => CalendarEventFrequency.Monthly,
                        "YEARLY" => CalendarEventFrequency.Yearly,
                        _ => Fail(model, CalendarEventFrequency.Never),
                    };
                    break;
                case "INTERVAL":
                    model.Interval = int.TryParse(value, out var interval) && interval > 0 ? interval : Fail(model, 1);
                    break;
                case "COUNT":
                    model.Count = int.TryParse(value, out var count) && count > 0 ? count : Fail(model, 0);
                    model.EndType = CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences;
                    break;
                case "UNTIL":
                    var formats = new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd" };
                    if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until))
                    {
                        model.Until = until;
                        model.EndType = CalendarEventRecurrenceEndType.EndsOnDate;
                    }
                    else
                        model.HasErrors = true;
                    break;
                case "BYDAY":
                    foreach (var day in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var index = Array.IndexOf(DayCodes, day.Length >= 2 ? day[^2..] : day);
                        if (index >= 0)
                            model.Weekdays.Add((DayOfWeek)index);
                        else
                            model.HasErrors = true;
                    }
                    break;
                case "WKST":
                    break;
                default:
                    model.HasErrors = true;
                    break;
            }
        }
        return model;
    }

    private static T Fail<T>(RecurrenceModel model, T value)
    {
        model.HasErrors = true;
        return value;
    }

    public string Serialize()
    {
        if (Frequency == CalendarEventFrequency.Never)
            return string.Empty;
        var sb = new StringBuilder("RRULE:FREQ=").Append(Frequency.ToString().ToUpperInvariant());
        if (Interval > 1)
            sb.Append(";INTERVAL=").Append(Interval);
        if (Frequency == CalendarEventFrequency.Weekly && Weekdays?.Count > 0)
            sb.Append(";BYDAY=").Append(string.Join(",", Weekdays.OrderBy(d => d).Select(d => DayCodes[(int)d])));
        if (EndType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences && Count > 0)
            sb.Append(";COUNT=").Append(Count);
        else if (EndType == CalendarEventRecurrenceEndType.EndsOnDate && Until != null)
            sb.Append(";UNTIL=").Append(Until.Value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// A short English description, e.g. "Every 2 weeks on Mon, Wed, 10 times".
    /// </summary>
    public string GetSummary(DateTime start)
    {
        if (Frequency == CalendarEventFrequency.Never)
            return string.Empty;
        var unit = Frequency switch
        {
            CalendarEventFrequency.Daily => "day",
            CalendarEventFrequency.Weekly => "week",
            CalendarEventFrequency.Monthly => "month",
            _ => "year",
        };
        var sb = new StringBuilder(Interval > 1 ? $"Every {Interval} {unit}s" : $"Every {unit}");
        if (Frequency == CalendarEventFrequency.Weekly)
        {
            IEnumerable<DayOfWeek> days = Weekdays?.Count > 0 ? Weekdays.OrderBy(d => d) : [start.DayOfWeek];
            sb.Append(" on ").Append(string.Join(", ", days.Select(d => CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(d))));
        }
        if (EndType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences && Count > 0)
            sb.Append($", {Count} times");
        else if (EndType == CalendarEventRecurrenceEndType.EndsOnDate && Until != null)
            sb.Append($", until {Until.Value.ToLocalTime():d}");
        return sb.ToString();
    }

    /// <summary>
    /// The occurrences of the base event that overlap the period, numbered from 0 for the first
    /// occurrence of the series.
    /// </summary>
    public IEnumerable<CalendarEvent> GetRecurrenceInstances(CalendarEvent baseEvent, DateTime periodStart, DateTime periodEnd)
    {
        if (Frequency == CalendarEventFrequency.Never)
            yield break;

        var duration = baseEvent.EndDateTime - baseEvent.StartDateTime;
        var first = baseEvent.LocalStartDateTime;
        int index = 0;
        foreach (var localStart in Occurrences(first))
        {
            if (index >= MaxOccurrences)
                yield break;
            if (EndType == CalendarEventRecurrenceEndType.EndsAfterNumberOfOccurrences && Count > 0 && index >= Count)
                yield break;
            var start = localStart.ToUniversalTime();
            if (Until != null && start > Until.Value)
                yield break;
            if (start > periodEnd)
                yield break;
            if (start + duration >= periodStart)
                yield return CalendarEvent.CreateRecurrentEvent(baseEvent, localStart, index);
            index++;
        }
    }

    private IEnumerable<DateTime> Occurrences(DateTime first)
    {
        int interval = Math.Max(1, Interval);
        if (Frequency == CalendarEventFrequency.Weekly && Weekdays?.Count > 0)
        {
            var weekStart = first.Date.AddDays(-(int)first.DayOfWeek);
            for (int week = 0; ; week += interval)
                foreach (var day in Weekdays.OrderBy(d => d))
                {
                    var date = weekStart.AddDays(week * 7 + (int)day) + first.TimeOfDay;
                    if (date >= first)
                        yield return date;
                }
        }

        for (int n = 0; ; n++)
        {
            yield return Frequency switch
            {
                CalendarEventFrequency.Daily => first.AddDays(n * interval),
                CalendarEventFrequency.Weekly => first.AddDays(7 * n * interval),
                CalendarEventFrequency.Monthly => first.AddMonths(n * interval),
                _ => first.AddYears(n * interval),
            };
        }
    }
}
