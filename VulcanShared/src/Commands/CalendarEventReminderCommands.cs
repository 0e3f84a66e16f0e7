/*
 * Defines the calendar reminder menu commands. Each concrete subclass carries a
 * ReminderOffsetAttribute giving a number of minutes, or none. The shared base reads that
 * attribute by reflection to build its title, its checked state and the value it writes. Running a
 * command builds a CalendarEventUpdateInfo holding only the reminder field, asks how far to apply
 * it when the event is a recurring instance, and saves it through BrainContext. A custom command
 * scans the assembly for every concrete reminder subclass to collect the predefined offsets, and
 * it shows a checked, disabled entry only when the event's reminder matches none of them. Every
 * command here works on InteractionManager.CalendarEvent and hides itself when that is null.
 */
using System.Reflection;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus;
using Venus.CommandManager;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Marks a reminder command class with its offset. Inherited = false means that a subclass of a
    /// marked command with no attribute of its own reads as null, the same as the no-reminder case.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ReminderOffsetAttribute : Attribute
    {
        /// <summary>
        /// Reminder offset in minutes. Null stands for no reminder, and it is matched against an
        /// event whose ReminderMinutes is null.
        /// </summary>
        public int? Minutes { get; }

        /// <summary>
        /// Used as [ReminderOffset(90)] to give a 90-minute offset.
        /// </summary>
        public ReminderOffsetAttribute(int minutes) { Minutes = minutes; }
        /// <summary>
        /// The parameterless form, as on the None command, gives a null offset, so executing that
        /// command writes a cleared reminder.
        /// </summary>
        public ReminderOffsetAttribute() { Minutes = null; }
    }

    /// <summary>
    /// Base class for reminder commands.
    /// </summary>
    public abstract class CalendarEventReminderCommandBase : VulcanCommandBaseAsync
    {
        /// <summary>
        /// Static, so code that holds only a Type, such as the custom command's assembly scan, can
        /// read the offset without an instance. It returns null both for the parameterless
        /// attribute and for a type with no attribute.
        /// </summary>
        public static int? GetReminderOffset(Type commandType)
        {
            return commandType.GetCustomAttribute<ReminderOffsetAttribute>()?.Minutes;
        }

        /// <summary>
        /// Reads the attribute of the runtime subclass, so each derived command gets its own value
        /// from this shared base code.
        /// </summary>
        protected int? GetReminderOffset()
        {
            return GetReminderOffset(GetType());
        }

        /// <summary>
        /// These commands are kept out of keyboard bindings and search.
        /// </summary>
        public override bool IsKeyboardBindable => false;
        public override bool IsSearchable => false;

        public CalendarEventReminderCommandBase(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsVisible() => InteractionManager.CalendarEvent != null;

        /// <summary>
        /// Also needs a writable brain, because execution saves the event.
        /// </summary>
        public override bool CanExecute()
        {
            return InteractionManager.CalendarEvent != null && IsBrainWriteable;
        }

        public override bool IsChecked()
        {
            if (InteractionManager.CalendarEvent == null)
                return false;
            var commandOffset = GetReminderOffset();
            var eventReminder = InteractionManager.CalendarEvent.ReminderMinutes;
            // Checked when the event's reminder equals this command's offset, and the null-offset
            // None command is checked only when the event has no reminder. For example, an event
            // with ReminderMinutes 15 checks the 15-minute command and no other predefined one.
            return commandOffset == null ? eventReminder == null : eventReminder == commandOffset;
        }

        public override string Title()
        {
            var offset = GetReminderOffset();
            if (offset == null)
                return base.Title();
            // A null offset falls back to the base title. Otherwise the minutes become a TimeSpan
            // that CoreUtilities formats with the localizer; for example, 90 becomes a TimeSpan of
            // 1 hour 30 minutes.
            return CoreUtilities.FormatDuration(TimeSpan.FromMinutes(offset.Value), base.Localizer);
        }

        /// <summary>
        /// Exceptions from the prompt or the save are logged here and not rethrown, so the caller
        /// never sees them.
        /// </summary>
        protected override async Task ExecuteAsync()
        {
            try
            {
                var calendarEvent = InteractionManager.CalendarEvent;
                if (calendarEvent is null)
                    return;
                // The update carries only the reminder field. A null offset is stored as the
                // field's value, which clears the reminder.
                var updateInfo = new CalendarEventUpdateInfo();
                updateInfo.AddField(CalendarEventField.ReminderMinutes, GetReminderOffset());
                RecurringEventHandling? eventHandling;
                // Only a recurring instance needs the user to choose how far the change applies. A
                // single event is saved as OnlyThisInstance without a prompt.
                if (calendarEvent.IsRecurringInstance)
                {
                    eventHandling = await GetRecurringEventHandling();
                }
                else
                {
                    eventHandling = RecurringEventHandling.OnlyThisInstance;
                }
                // Null means the user chose Cancel, so nothing is saved.
                if (eventHandling != null)
                {
                    _ = await BrainContext.SaveCalendarEventAsync(calendarEvent, updateInfo, eventHandling.Value);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("WelreLio.Vulcan.CalendarEventReminderCommand").Error(
                    LogMessage.Create("Failed to update calendar event reminder", ex));
            }
        }

        /// <summary>
        /// Shows a four-button alert and turns the button the user clicks into a result. The first
        /// three buttons map to OnlyThisInstance, AllFollowingInstances and AllInstances, and
        /// Cancel maps to null.
        /// </summary>
        private async Task<RecurringEventHandling?> GetRecurringEventHandling()
        {
            // The TaskCompletionSource turns the callback-based alert into an awaitable result,
            // and the callback of the clicked button completes it.
            var tcs = new TaskCompletionSource<RecurringEventHandling?>();
            var importantAction = Localizer["Calendar.ChangeOnlyThisEvent"];
            var suggestedAction = Localizer["Calendar.ChangeAllFollowingEvents"];
            var tertiaryAction = Localizer["Calendar.ChangeAllTheEvents"];
            var cancel = Localizer["Button.Cancel"];
            // The label array and the callback array are matched by position, so reordering one
            // without the other changes which scope a button applies.
            InteractionManager.VenusSession.DisplayAlert(Localizer["Calendar.EditingRecurringInstance"], Localizer["Calendar.RecurringEvent"], [importantAction, suggestedAction, tertiaryAction, cancel], [async () => {
                tcs.SetResult(RecurringEventHandling.OnlyThisInstance); await Task.CompletedTask; }
                ,  async () => { tcs.SetResult(RecurringEventHandling.AllFollowingInstances); await Task.CompletedTask; }
                , async () => { tcs.SetResult(RecurringEventHandling.AllInstances); await Task.CompletedTask; }
                , async () => { tcs.SetResult(null); await Task.CompletedTask;} ]);
            // Suspends until a button callback sets the result.
            return await tcs.Task;

        }
    }

    /// <summary>
    /// Menu section entry for the reminder options. It is visible only while an event is current.
    /// </summary>
    public class CalendarEventReminderCommand : MenuSectionCommandBase
    {
        static CalendarEventReminderCommand()
        {
            // Each static constructor registers the command's id in the shared Ids map before the
            // type is first used.
            Ids[typeof(CalendarEventReminderCommand)] = "CalendarEvent.SetReminder";
        }

        public CalendarEventReminderCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsVisible() => InteractionManager.CalendarEvent != null;
    }

    /// <summary>
    /// With no argument this is the None option: its offset is null, and it is checked when the
    /// event has no reminder.
    /// </summary>
    [ReminderOffset]
    public class CalendarEventReminderNoneCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminderNoneCommand()
        {
            Ids[typeof(CalendarEventReminderNoneCommand)] = "CalendarEvent.Reminder.None";
        }

        public CalendarEventReminderNoneCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    /// <summary>
    /// The subclasses from here on differ only in their attribute minutes and their registered id.
    /// All of their behaviour comes from the base class.
    /// </summary>
    [ReminderOffset(5)]
    public class CalendarEventReminder5MinutesCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder5MinutesCommand()
        {
            Ids[typeof(CalendarEventReminder5MinutesCommand)] = "CalendarEvent.Reminder.5Minutes";
        }

        public CalendarEventReminder5MinutesCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(10)]
    public class CalendarEventReminder10MinutesCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder10MinutesCommand()
        {
            Ids[typeof(CalendarEventReminder10MinutesCommand)] = "CalendarEvent.Reminder.10Minutes";
        }

        public CalendarEventReminder10MinutesCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(15)]
    public class CalendarEventReminder15MinutesCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder15MinutesCommand()
        {
            Ids[typeof(CalendarEventReminder15MinutesCommand)] = "CalendarEvent.Reminder.15Minutes";
        }

        public CalendarEventReminder15MinutesCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(30)]
    public class CalendarEventReminder30MinutesCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder30MinutesCommand()
        {
            Ids[typeof(CalendarEventReminder30MinutesCommand)] = "CalendarEvent.Reminder.30Minutes";
        }

        public CalendarEventReminder30MinutesCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(45)]
    public class CalendarEventReminder45MinutesCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder45MinutesCommand()
        {
            Ids[typeof(CalendarEventReminder45MinutesCommand)] = "CalendarEvent.Reminder.45Minutes";
        }

        public CalendarEventReminder45MinutesCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(60)]
    public class CalendarEventReminder1HourCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder1HourCommand()
        {
            Ids[typeof(CalendarEventReminder1HourCommand)] = "CalendarEvent.Reminder.1Hour";
        }

        public CalendarEventReminder1HourCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    /// <summary>
    /// 90 minutes. The id uses an underscore in place of the decimal point.
    /// </summary>
    [ReminderOffset(90)]
    public class CalendarEventReminder1_5HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder1_5HoursCommand()
        {
            Ids[typeof(CalendarEventReminder1_5HoursCommand)] = "CalendarEvent.Reminder.1_5Hours";
        }

        public CalendarEventReminder1_5HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(120)]
    public class CalendarEventReminder2HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder2HoursCommand()
        {
            Ids[typeof(CalendarEventReminder2HoursCommand)] = "CalendarEvent.Reminder.2Hours";
        }

        public CalendarEventReminder2HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(150)]
    public class CalendarEventReminder2_5HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder2_5HoursCommand()
        {
            Ids[typeof(CalendarEventReminder2_5HoursCommand)] = "CalendarEvent.Reminder.2_5Hours";
        }

        public CalendarEventReminder2_5HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(180)]
    public class CalendarEventReminder3HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder3HoursCommand()
        {
            Ids[typeof(CalendarEventReminder3HoursCommand)] = "CalendarEvent.Reminder.3Hours";
        }

        public CalendarEventReminder3HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(240)]
    public class CalendarEventReminder4HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder4HoursCommand()
        {
            Ids[typeof(CalendarEventReminder4HoursCommand)] = "CalendarEvent.Reminder.4Hours";
        }

        public CalendarEventReminder4HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(300)]
    public class CalendarEventReminder5HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder5HoursCommand()
        {
            Ids[typeof(CalendarEventReminder5HoursCommand)] = "CalendarEvent.Reminder.5Hours";
        }

        public CalendarEventReminder5HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(360)]
    public class CalendarEventReminder6HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder6HoursCommand()
        {
            Ids[typeof(CalendarEventReminder6HoursCommand)] = "CalendarEvent.Reminder.6Hours";
        }

        public CalendarEventReminder6HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(480)]
    public class CalendarEventReminder8HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder8HoursCommand()
        {
            Ids[typeof(CalendarEventReminder8HoursCommand)] = "CalendarEvent.Reminder.8Hours";
        }

        public CalendarEventReminder8HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(720)]
    public class CalendarEventReminder12HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder12HoursCommand()
        {
            Ids[typeof(CalendarEventReminder12HoursCommand)] = "CalendarEvent.Reminder.12Hours";
        }

        public CalendarEventReminder12HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(1080)]
    public class CalendarEventReminder18HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder18HoursCommand()
        {
            Ids[typeof(CalendarEventReminder18HoursCommand)] = "CalendarEvent.Reminder.18Hours";
        }

        public CalendarEventReminder18HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    [ReminderOffset(1440)]
    public class CalendarEventReminder24HoursCommand : CalendarEventReminderCommandBase
    {
        static CalendarEventReminder24HoursCommand()
        {
            Ids[typeof(CalendarEventReminder24HoursCommand)] = "CalendarEvent.Reminder.24Hours";
        }

        public CalendarEventReminder24HoursCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }
    }

    /// <summary>
    /// Read-only entry that shows a reminder value that none of the predefined commands offers.
    /// </summary>
    public class CalendarEventReminderCustomCommand : VulcanCommandBase
    {
        /// <summary>
        /// Built once, when the type is initialized, from every concrete subclass of
        /// CalendarEventReminderCommandBase in this assembly. The None command adds null, so with
        /// the subclasses shown the array is null, 5, 10, 15 and so on up to 1440.
        /// </summary>
        private static readonly int?[] PredefinedReminderMinutes =
            typeof(CalendarEventReminderCustomCommand).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(CalendarEventReminderCommandBase)) && !t.IsAbstract)
                .Select(t => CalendarEventReminderCommandBase.GetReminderOffset(t))
                .Where(v => v.HasValue || !v.HasValue)
                .Distinct()
                .OrderBy(v => v ?? -1)
                .ToArray();

        static CalendarEventReminderCustomCommand()
        {
            Ids[typeof(CalendarEventReminderCustomCommand)] = "CalendarEvent.Reminder.Custom";
        }

        public override bool IsKeyboardBindable => false;
        public override bool IsAllowedOnToolbar => false;
        public override bool IsSearchable => false;

        public CalendarEventReminderCustomCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool IsVisible()
        {
            if (InteractionManager.CalendarEvent == null)
                return false;
            int? currentReminder = InteractionManager.CalendarEvent.ReminderMinutes;
            // Hidden when the reminder is one of the predefined values, including null through the
            // None entry. For example, ReminderMinutes 20 is not in the array, so this entry
            // appears.
            return !PredefinedReminderMinutes.Contains(currentReminder);
        }

        /// <summary>
        /// It can never be executed and is always checked, so it only displays the current custom
        /// value as the selected item.
        /// </summary>
        public override bool CanExecute() => false;

        public override bool IsChecked() => true;

        /// <summary>
        /// The title comes from the event's own minutes; for example, 20 is formatted as a
        /// 20-minute duration. A missing event or reminder falls back to the base title.
        /// </summary>
        public override string Title()
        {
            if (InteractionManager.CalendarEvent?.ReminderMinutes == null)
                return base.Title();
            return CoreUtilities.FormatDuration(
                TimeSpan.FromMinutes(InteractionManager.CalendarEvent.ReminderMinutes.Value), base.Localizer);
        }

        /// <summary>
        /// Left empty because CanExecute always returns false.
        /// </summary>
        protected override void Execute()
        {
        }
    }
}
