namespace WelreLio.Core.Model;

/// <summary>
/// A report's settings, kept as a JSON attachment so the report can be run again.
/// </summary>
public class SavedReport
{
    public SavedReport()
    {
    }

    public SavedReport(string name)
    {
        Name = name;
    }

    public string Name { get; set; }
    public string? ReportQuery { get; set; }
    public string? SearchFilterTextEntry { get; set; }
    public ReportType ReportType { get; set; }
    public List<Guid> SelectedTypes { get; set; } = new();
    public List<Guid> WithTags { get; set; } = new();
    public List<Guid> WithoutTags { get; set; } = new();
    public ReportTimeFilterType TimeFilterType { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public ReportThoughtAccessType ReportThoughtAccessType { get; set; } = ReportThoughtAccessType.All;
    public ReportSortOrder ReportSortOrder { get; set; }
    public AttachmentFilterType AttachmentFilter { get; set; }
    public string? AttachmentsQueryTextEntry { get; set; }
    public string? AttachmentsSizeTextEntry { get; set; }
}

/// <summary>
/// A brain's look as a theme file stores it; the values mirror the brain settings of the same
/// names (colours as ARGB by setting key).
/// </summary>
public class ThemeData
{
    public string? ThemeName { get; set; }
    public string? ThemeFilePath { get; set; }
    public string? ThemeHash { get; set; }
    public string? FontName { get; set; }
    public string? MarkdownNotesStyle { get; set; }
    public Dictionary<BrainSettingKey, int>? ColorDict { get; set; }
    public ImageLocation WallpaperAlignment { get; set; }
    /// <summary>Negative when the theme does not set it.</summary>
    public int FillOpacity { get; set; } = -1;
    public int LinkThickness { get; set; } = -1;
    public int LinkOpacity { get; set; } = -1;
}

/// <summary>
/// One change a find-and-replace would make (or made): the entity, its text before and after.
/// </summary>
public class FindAndReplaceResult
{
    public Guid EntityId { get; set; }
    public EntityType EntityType { get; set; }
    public string Before { get; set; }
    public string After { get; set; }
    public FindAndReplaceResultStatus Status { get; set; }
}

/// <summary>
/// Which fields of a calendar event to change and their new values.
/// </summary>
public class CalendarEventUpdateInfo
{
    public Dictionary<CalendarEventField, object?> Fields { get; } = new();

    public CalendarEventUpdateInfo AddField(CalendarEventField field, object? value)
    {
        Fields[field] = value;
        return this;
    }

    public bool IsEmpty => Fields.Count == 0;

    /// <summary>True when a start, end or all-day field changes (which recurring instances must follow).</summary>
    public bool IsDateOrTimeChanged => Fields.Keys.Any(f => f is CalendarEventField.LocalStartDateTime or CalendarEventField.LocalEndDateTime
        or CalendarEventField.LocalStartTime or CalendarEventField.LocalEndTime or CalendarEventField.IsAllDay);

    /// <summary>
    /// Marks the event cancelled.
    /// </summary>
    public static CalendarEventUpdateInfo Cancel => new CalendarEventUpdateInfo().AddField(CalendarEventField.Status, CalendarEventStatus.Cancelled);

    /// <summary>
    /// Dismisses the event's reminder now.
    /// </summary>
    public static CalendarEventUpdateInfo DismissReminder => new CalendarEventUpdateInfo().AddField(CalendarEventField.ReminderDismissDateTime, DateTime.UtcNow);
}
