/*
 * Models a calendar event that is stored through Entity Framework, serialized as a data contract
 * and searchable, and it also builds the event's recurrence instances. Timed events keep
 * StartDateTime and EndDateTime in UTC, while all-day events keep local midnight dates. The Local*
 * properties and the IsAllDay setter convert between these two forms, so IsAllDay must be set
 * before any local time is assigned. The static factories copy an event's details first and then
 * set its times, ids and external id in a fixed order. Recurrence instances get ids built from the
 * base event id and the instance start, so GetCalendarEventRecurringInstanceNumber can find an
 * instance again by generating the series once more.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Runtime.Serialization;
using WelreLio.Core.Data;
using WelreLio.Core.Model.Transient;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using IndexAttribute = WelreLio.Core.Data.IndexAttribute;

namespace WelreLio.Core.Model;

[DataContract]
[Table("CalendarEvents")]
public class CalendarEvent : SyncEntityBase, ISearchableEntity
{
    /// <summary>
    /// Values stored in SourceType; the numbers are persisted, so changing one alters how existing
    /// rows are read.
    /// </summary>
    public enum EntityType
    {
        Unknown = -1,
        Thought = 2,
        Link = 3,
    }

	private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Model.CalendarEvent");

	private bool isAllDay;
	/// <summary>
	/// Cached position of this instance in its series, filled by CreateRecurrentEvent or by the
	/// lookup in GetCalendarEventRecurringInstanceNumber; it is neither mapped nor serialized.
	/// </summary>
	private int? recurringInstanceNumber;

	// Set while a serializer fills the event (sync, import, undo data): the stored times it
	// reads are already in the form IsAllDay expects, so they are not converted again.
	private bool deserializing;

	[OnDeserializing]
	private void OnDeserializing(StreamingContext context) => deserializing = true;

	[OnDeserialized]
	private void OnDeserialized(StreamingContext context) => deserializing = false;

	/// <summary>
	/// Registers the entity after the shared SyncEntityBase setup; under SQLite each DateTime
	/// column is stored as ticks and each Guid column as text, so queries and ordering on those
	/// columns work on those stored forms.
	/// </summary>
	public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
		var model = modelBuilder.Entity<CalendarEvent>();
		SyncEntityBase.BuildModel(isSqlite, model);

		if (isSqlite)
		{
			model.Property(e => e.StartDateTime)
			       .HasConversion(new DateTimeToTicksConverter());

			model.Property(e => e.EndDateTime)
			       .HasConversion(new DateTimeToTicksConverter());

			model.Property(e => e.ExternalUpdateDateTime)
			       .HasConversion(new DateTimeToTicksConverter());

			model.Property(e => e.SourceId)
			       .HasConversion<string>();

			model.Property(e => e.ReminderDismissDateTime)
				   .HasConversion(new DateTimeToTicksConverter());

			model.Property(e => e.RecurringEventId)
				   .HasConversion<string>();

			model.Property(e => e.OriginalStartDateTime)
				   .HasConversion(new DateTimeToTicksConverter());
		}
	}
    /// <summary>
    /// Builds an unsaved virtual instance of a recurring series. IsAllDay is copied before the
    /// local times are set so that they follow the right rules. The end keeps the base event's
    /// length: with a base event lasting 1 hour and a local start of 9:00, the end is 10:00.
    /// </summary>
    public static CalendarEvent CreateRecurrentEvent(CalendarEvent baseEvent, DateTime recurrentEventLocalStartTime, int? eventIndex)
    {
		var ce = new CalendarEvent();
		CopyEventDetails(ce, baseEvent);

		ce.BrainId = baseEvent.BrainId;
        ce.recurringInstanceNumber = eventIndex;

        ce.LocalStartDateTime = recurrentEventLocalStartTime;
		ce.LocalEndDateTime = recurrentEventLocalStartTime + (baseEvent.EndDateTime - baseEvent.StartDateTime);

		// The id comes from the base id and the stored start, so generating the same instance
		// again gives the same id.
		ce.Id = GuidUtility.Create(baseEvent.Id, ce.StartDateTime.ToString("yyyyMMddTHHmmssZ"));
		ce.OriginalStartDateTime = ce.StartDateTime;
        ce.RecurringEventId = baseEvent.Id;
        ce.IsVirtual = true;
        // Must run after OriginalStartDateTime is set, because the external id is built from it.
        ce.GenerateExternalId(baseEvent);
		var now = DateTime.UtcNow;
		ce.CreationDateTime = now;
        ce.ModificationDateTime = now;

		return ce;
	}
    /// <summary>
    /// Moves an existing instance onto a new base event. The instance keeps its original date and
    /// takes the new base's start hour and minute: an original start of Mar 5 14:30 with a new base
    /// starting at 09:15 gives Mar 5 09:15, with seconds set to 0. OriginalStartDateTime must have
    /// a value, or reading Value throws.
    /// </summary>
    public static CalendarEvent CreateRecurrentEventFrom(CalendarEvent oldRecurringEvent, CalendarEvent newBaseEvent)
    {
        // At the end of the day, the start time of the recurring event instance
        // will be decided by the start time of the old recurring event instance
        // and the start time of the newBaseEvent.
        var oldInstanceStart = oldRecurringEvent.OriginalStartDateTime!.Value;
        var ocId = new DateTime(oldInstanceStart.Year, oldInstanceStart.Month, oldInstanceStart.Day, newBaseEvent.StartDateTime.Hour, newBaseEvent.StartDateTime.Minute, 0);
        var newId = GuidUtility.Create(newBaseEvent.Id, ocId.ToString("yyyyMMddTHHmmssZ"));

        // The copied start and end remain those of the old instance; only the recurrence identity
        // changes.
        var ce = CreateNewFrom(oldRecurringEvent, newId);

        ce.OriginalStartDateTime = ocId;
        ce.RecurringEventId = newBaseEvent.Id;
        ce.GenerateExternalId(newBaseEvent);
        ce.Status = oldRecurringEvent.Status;

        return ce;
    }
	/// <summary>
	/// Creates an empty event. ExternalId is the id's 32 hex digits without hyphens, and the start
	/// and end stay at their default values until the caller sets them.
	/// </summary>
	public static CalendarEvent CreateNew(Guid id, Guid brainId)
	{
		var ce = new CalendarEvent();
		var now = DateTime.UtcNow;

		ce.Id = id;
		ce.BrainId = brainId;
        ce.CreationDateTime = now;
        ce.ModificationDateTime = now;
        ce.ExternalId = id.ToString().Replace("-", "");
        ce.Location = "";

		return ce;
	}
	public static CalendarEvent CreateNewFrom(CalendarEvent oldEvent, Guid id)
    {
        var ce = CreateNew(id, oldEvent.BrainId);

        // The times are set after CopyEventDetails so that copying IsAllDay does not convert the
        // old event's stored times, which are already in the right form.
        CopyEventDetails(ce, oldEvent);
        ce.StartDateTime = oldEvent.StartDateTime;
        ce.EndDateTime = oldEvent.EndDateTime;

        return ce;
    }

	/// <summary>
	/// Copies content, reminder and recurrence fields only; it leaves out ids, times, status and
	/// recurrence links. Setting IsAllDay here can convert copyTo's current times through the
	/// IsAllDay setter. CachedThought is copied as a reference.
	/// </summary>
	private static void CopyEventDetails(CalendarEvent copyTo, CalendarEvent copyFrom)
	{
		copyTo.Summary = copyFrom.Summary;
		copyTo.Description = copyFrom.Description;
		copyTo.IsAllDay = copyFrom.IsAllDay;
		copyTo.ColorInt = copyFrom.ColorInt;
		copyTo.CachedColor = copyFrom.CachedColor;
        copyTo.CachedThought = copyFrom.CachedThought;
        copyTo.Location = copyFrom.Location;
        copyTo.SourceId = copyFrom.SourceId;
        copyTo.SourceType = copyFrom.SourceType;
        copyTo.RecurrenceData = copyFrom.RecurrenceData;
        copyTo.ReminderMinutes = copyFrom.ReminderMinutes;
        copyTo.ReminderDismissDateTime = copyFrom.ReminderDismissDateTime;
    }

	[Index(IsNoCase = true)]
	[Column("Summary")]
	[DataMember(Name = "Summary")]
	public string? Summary { get; set; }

	[Column("Description")]
	[DataMember(Name = "Description")]
	public string? Description { get; set; } = "";

	[Index]
	[Column("StartDateTime")]
	[DataMember(Name = "StartDateTime")]
	public DateTime StartDateTime { get; set; }

	[Index]
	[Column("EndDateTime")]
	[DataMember(Name = "EndDateTime")]
	public DateTime EndDateTime { get; set; }

	[Column("ExternalId")]
	[DataMember(Name = "ExternalId")]
	public string? ExternalId { get; set; }

	[Column("ExternalUpdateDateTime")]
	[DataMember(Name = "ExternalUpdateDateTime")]
	public DateTime? ExternalUpdateDateTime { get; set; }

	[Column("Location")]
	[DataMember(Name = "Location")]
	public string? Location { get; set; }

	[Index]
	[Column("SourceId")]
	[DataMember(Name = "SourceId")]
	public Guid? SourceId { get; set; }

	[Column("SourceType")]
	[DataMember(Name = "SourceType")]
	public EntityType SourceType { get; set; }

    [Column("IsAllDay")]
	[DataMember(Name = "IsAllDay")]
	public bool IsAllDay
	{
		get
		{
			return isAllDay;
		}
		set
		{
			if (isAllDay == value)
			{
				// no change, ciao ciao
				return;
			}

			// Both local values are read before the flag changes, so they are still interpreted
			// under the old mode.
			var localStart = LocalStartDateTime;
			var localEnd = LocalEndDateTime;
			isAllDay = value;
			// Turning all-day off, or filling the event from stored data, leaves the stored values
			// as they are.
			if (isAllDay && !deserializing)
			{
				// The local times were read while isAllDay was still false, so timed values are
				// converted from UTC first, and only the time of day is dropped.
				StartDateTime = localStart.Date;
				// For example, a timed event on Dec 9 from 9:00 to 10:00 gives a start and end of
				// Dec 9, and the check below moves the end to Dec 10.
				EndDateTime = localEnd.Date;

				// End date can not be the same as start date. This will create
				// an event that shows two days instead of one.
				if (EndDateTime <= StartDateTime)
				{
					EndDateTime = EndDateTime + TimeSpan.FromDays(1);
				}
			}
		}
	}

	[Column("Color")]
	[DataMember(Name = "Color")]
	public int? ColorInt { get; set; }

	[Column("ReminderMinutes")]
	[DataMember(Name = "ReminderMinutes")]
	public int? ReminderMinutes { get; set; }

	[Index]
	[Column("ReminderDismissDateTime")]
	[DataMember(Name = "ReminderDismissDateTime")]
	public DateTime? ReminderDismissDateTime { get; set; }

	[Column("RecurringEventId")]
	[DataMember(Name = "RecurringEventId")]
	public Guid? RecurringEventId { get; set; }

	[Column("OriginalStartDateTime")]
	[DataMember(Name = "OriginalStartDateTime")]
	public DateTime? OriginalStartDateTime { get; set; }

	[Column("RecurrenceData")]
	[DataMember(Name = "RecurrenceData")]
	public string? RecurrenceData { get; set; } = "";

	/// <summary>
	/// Has no Column attribute, unlike the neighbouring properties; new events start as Confirmed.
	/// </summary>
	[DataMember(Name = "Status")]
	public Model.CalendarEventStatus Status { get; set; } = CalendarEventStatus.Confirmed;

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public Model.EntityType SearchableEntityType
	{
		get { return Model.EntityType.CalendarEvent; }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public string? NameForSearch
	{
		get { return Summary; }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public string? NameForSearchSort
	{
		get { return Summary; }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public bool IsActive
	{
		// Only Confirmed and Tentative count as active.
		get { return Status == CalendarEventStatus.Confirmed || Status == CalendarEventStatus.Tentative; }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public bool HasRecurrence
	{
		// Both null and empty recurrence data mean the event does not repeat.
		get { return !string.IsNullOrEmpty(RecurrenceData); }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public bool IsRecurringInstance
	{
		get { return RecurringEventId.HasValue; }
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public bool IsDismissed
	{
		get
		{
			// Both a dismissal time and a reminder offset are needed; if either is missing the
			// event is not dismissed.
			if (!ReminderDismissDateTime.HasValue || !ReminderMinutes.HasValue)
			{
				return false;
			}

			// The reminder fires at the start minus the offset: a 10:00 start with a 15-minute
			// reminder fires at 9:45, so a dismissal at 9:50 counts and one at 9:40 does not.
			return ReminderDismissDateTime.Value >= StartDateTime - TimeSpan.FromMinutes(ReminderMinutes.Value);
		}
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public bool IsVirtual { get; set; }

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public Color? Color
	{
		get
		{
			if (ColorInt.HasValue)
			{
				// ColorInt holds the packed ARGB value that the setter writes with ToArgb.
				return global::WelreLio.Graphics.Color.FromArgb(ColorInt.Value);
			}

			return null;
		}
		set
		{
			if (value.HasValue)
			{
				ColorInt = value.Value.ToArgb();
			}
			else
			{
				ColorInt = null;
			}
		}
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public Color? CachedColor { get; set; }

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public Thought? CachedThought { get; set; }

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public DateTime LocalStartDateTime
	{
		get
		{
			if (IsAllDay)
			{
				// All-day values are already local dates, so only their kind is changed and no
				// time-zone shift is applied.
				return DateTime.SpecifyKind(StartDateTime, DateTimeKind.Local);
			}
			
			return StartDateTime.ToLocalTime();
		}
		set
		{
			if (IsAllDay)
			{
				// Any time of day is dropped, so an all-day start is always midnight.
				StartDateTime = DateTime.SpecifyKind(value, DateTimeKind.Local).Date;
				return;
			}

			StartDateTime = value.ToUniversalTime();
		}
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public DateTime LocalEndDateTime
	{
		get
		{
			if (IsAllDay)
			{
				return DateTime.SpecifyKind(EndDateTime, DateTimeKind.Local);
			}

			return EndDateTime.ToLocalTime();
		}
		set
		{
			if (IsAllDay)
			{
				EndDateTime = DateTime.SpecifyKind(value, DateTimeKind.Local).Date;
				if (value.Date != value)
				{
					// The value has a time of day, so at the end of
					// the day, the end datetime of this event should
					// be midnight! (Ex - Given Dec 9 at 9:45 PM,
					// the delta from midnight will be 2:15. So we
					// must round up to the next midnight to ensure
					// an end date time in the future, not the past.)
					EndDateTime += TimeSpan.FromDays(1);
				}
			}
			else
			{
				EndDateTime = value.ToUniversalTime();
			}
		}
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public TimeSpan LocalStartTime
	{
		[Obfuscation(Exclude = true)]
		get
		{
			// Seconds are dropped; only the hour and minute are kept.
			return new TimeSpan(LocalStartDateTime.Hour, LocalStartDateTime.Minute, 0);
		}
		set
		{
			// Keeps the current local date. For an all-day event the new time is dropped again by
			// the LocalStartDateTime setter.
			LocalStartDateTime = new DateTime(LocalStartDateTime.Year, LocalStartDateTime.Month, LocalStartDateTime.Day, value.Hours, value.Minutes, 0);
		}
	}

	[NotMapped]
	[Obfuscation(Exclude = true)]
	public TimeSpan LocalEndTime
	{
		get
		{
			return new TimeSpan(LocalEndDateTime.Hour, LocalEndDateTime.Minute, 0);
		}
		set
		{
			// For an all-day event, any time other than midnight moves the end to the next day's
			// midnight.
			LocalEndDateTime = new DateTime(LocalEndDateTime.Year, LocalEndDateTime.Month, LocalEndDateTime.Day, value.Hours, value.Minutes, 0);
		}
	}

	public IEnumerable<CalendarEvent> GenerateRecurrenceInstances(DateTime periodStart, DateTime periodEnd)
	{
		// Errors are logged, but whatever instances the model still produces are returned anyway.
		var model = RecurrenceModel.Deserialize(RecurrenceData);
        if (model.HasErrors)
        {
            logger.Error(LogMessage.Create($"Failed to generate recurring events for event. Start: {StartDateTime.ToShortDateString()}; RRULE: {RecurrenceData};"));
        }

        return model.GetRecurrenceInstances(this, periodStart, periodEnd);
	}

	/// <summary>
	/// Returns 0 for an event that is not a recurrence instance, and also when no matching instance
	/// is found. Otherwise it generates the base event's instances over a window that starts at
	/// this instance's original start and lasts as long as the base event, matches them by id and
	/// caches the number found.
	/// </summary>
	public int GetCalendarEventRecurringInstanceNumber(CalendarEvent baseEvent)
	{
		if (!IsRecurringInstance)
		{
			return 0;
		}

        if (recurringInstanceNumber != null)
        {
			return recurringInstanceNumber.Value;
		}

        var eventStart = OriginalStartDateTime ?? StartDateTime;
		var eventDelta = baseEvent.EndDateTime - baseEvent.StartDateTime;
		foreach (var e in baseEvent.GenerateRecurrenceInstances(eventStart, eventStart + eventDelta))
        {
            if (Id == e.Id)
            {
                recurringInstanceNumber = e.recurringInstanceNumber;
				return recurringInstanceNumber.Value;
            }
        }

        return 0;
	}

	/// <summary>
	/// The suffix is a date alone for an all-day base event and a full timestamp otherwise, so each
	/// instance in a series gets a distinct external id.
	/// </summary>
	private void GenerateExternalId(CalendarEvent baseEvent)
	{
        if (baseEvent.isAllDay)
        {
            ExternalId = $"{baseEvent.ExternalId}_{OriginalStartDateTime:yyyyMMdd}";
		}
        else
        {
			ExternalId = $"{baseEvent.ExternalId}_{OriginalStartDateTime:yyyyMMddTHHmmssZ}";
        }
	}
}
