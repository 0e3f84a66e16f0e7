/*
 * Opens the event properties dialog for the calendar event held by the interaction manager. It is
 * visible while an event is selected and enabled only when the brain is also writeable.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to edit the selected calendar event.
/// </summary>
public class EditCalendarEventCommand : VulcanCommandBaseAsync
{
	private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Vulcan.EditCalendarEventCommand");

	static EditCalendarEventCommand()
	{
		Ids[typeof(EditCalendarEventCommand)] = "CalendarEvent.Edit";
	}

	public EditCalendarEventCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return InteractionManager.CalendarEvent != null;
	}

	public override bool CanExecute()
	{
		return InteractionManager.CalendarEvent != null && IsBrainWriteable;
	}

	public override bool IsAllowedOnToolbar => false;

	protected override async Task ExecuteAsync()
	{
		if (InteractionManager.CalendarEvent == null)
		{
			return;
		}

		var calendarEvent = InteractionManager.CalendarEvent;
		// Only the event's id is passed to the dialog, not the event object.
		await InteractionManager.GeneralBrainDialogs?.ShowEventPropertiesDialog(calendarEvent.Id);
	}
}
