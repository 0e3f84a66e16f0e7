using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Commands.UserSettings;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to toggle calendar display.
/// </summary>
public class ShowCalendarCommand : UserSettingsCommandBase
{
	private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Vulcan.ShowCalendarCommand");

	public ShowCalendarCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	static ShowCalendarCommand()
	{
		Ids[typeof(ShowCalendarCommand)] = "CalendarEvent.ShowCalendar";
	}

	protected override UserSettingType UserSettingType => UserSettingType.ShowCalendar;

	/// <summary>
	/// Writes the inverse of the current setting, so each run toggles the calendar on or off.
	/// </summary>
	protected override object UserSettingValue => !InteractionManager.ClientInfo.UserSettings.ShowCalendar;

	/// <summary>
	/// Welrelio page is refreshed after the change so the calendar appears or disappears at once.
	/// </summary>
	protected override bool ShouldUpdateBrainPage => true;

	protected override bool IsChecked(WelreLio.Core.Model.UserSettings userSettings)
	{
		return userSettings.ShowCalendar;
	}
}
