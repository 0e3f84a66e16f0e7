using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Commands;

/// <summary>
/// Command to navigate to today's date in the day navigator.
/// </summary>
public class GoToTodayCommand : VulcanCommandBase
{
	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands.GoToTodayCommand");

	static GoToTodayCommand()
	{
		Ids[typeof(GoToTodayCommand)] = "CalendarEvent.GoToToday";
	}

	public GoToTodayCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	/// <summary>
	/// Checked only when the navigator exists and its selected day equals today's date; a missing
	/// navigator gives null, which compares unequal.
	/// </summary>
	public override bool IsChecked()
	{
		// Check if the currently selected day in the DayNavigator is today
		var selectedDay = InteractionManager.InteractionContext?.GetDayNavigatorReference()?.SelectedDay;
		var today = DateTime.Today;
		return selectedDay == today;
	}

	/// <summary>
	/// Uses the local date at midnight from DateTime.Today; when no day navigator is present only a
	/// warning is logged.
	/// </summary>
	protected override void Execute()
	{
		var today = DateTime.Today;
		var dayNavigator = InteractionManager.InteractionContext?.GetDayNavigatorReference();
		if (dayNavigator != null)
		{
			dayNavigator.SelectDay(today, updateCalendarControl: true);
			logger.Info(LogMessage.Create($"Navigated to today: {today:yyyy-MM-dd}"));
		}
		else
		{
			logger.Warn(LogMessage.Create("DayNavigator not found or not visible"));
		}
	}
}
