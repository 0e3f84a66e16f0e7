/*
 * Deletes the calendar event held by the interaction manager by saving it with a cancel update. A
 * plain event is cancelled on a background task with all-instances handling. A recurring instance
 * first prompts the user to choose only this, all following, or all instances. The delete step
 * rereads InteractionManager.CalendarEvent, so it acts on whichever event is current when it runs,
 * and failures are logged and shown in an alert.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to delete the selected calendar event
/// </summary>
public class DeleteCalendarEventCommand : VulcanCommandBase
{
	private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Vulcan.DeleteCalendarEventCommand");

	static DeleteCalendarEventCommand()
	{
		Ids[typeof(DeleteCalendarEventCommand)] = "CalendarEvent.Delete";
	}

	public DeleteCalendarEventCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return InteractionManager.CalendarEvent != null;
	}

	public override bool CanExecute()
	{
		// Visible whenever an event is selected, but executable only while the brain is writeable.
		return InteractionManager.CalendarEvent != null && IsBrainWriteable;
	}

	public override bool IsAllowedOnToolbar => false;

	protected override void Execute()
	{
		if (InteractionManager.CalendarEvent == null)
		{
			return;
		}

		// Check if this is a recurring event instance
		if (InteractionManager.CalendarEvent.IsRecurringInstance)
		{
			// The dialog's callbacks perform the delete, so nothing is deleted on this path.
			ShowRecurringEventDeleteDialog();
			return;
		}

		// Single event deletion
		Task.Run(async () =>
		{
			// The task is not awaited, so errors are reported only by the catch inside
			// DeleteEventWithHandlingAsync.
			await DeleteEventWithHandlingAsync(RecurringEventHandling.AllInstances);
		});
	}

	/// <summary>
	/// Deletes the calendar event with the specified recurring event handling
	/// </summary>
	private async Task DeleteEventWithHandlingAsync(RecurringEventHandling handling)
	{
		try
		{
			// Read here rather than captured, because the dialog callbacks run later than Execute.
			CalendarEvent? eventToDelete = InteractionManager.CalendarEvent;
			if (eventToDelete == null)
			{
				return;
			}

			// Deletion is expressed as saving the event with the Cancel update info and the chosen
			// recurrence handling.
			await BrainContext.SaveCalendarEventAsync(eventToDelete, CalendarEventUpdateInfo.Cancel, handling);
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Failed to delete calendar event", ex));
			InteractionManager.VenusSession.DisplayAlert(
						Localizer["Calendar.DeleteEventFailed"],
						Localizer["Error"],
						new[] { Localizer["Button.OK"] });
		}
	}

	/// <summary>
	/// Shows a dialog asking how to handle deletion of a recurring event instance
	/// </summary>
	private void ShowRecurringEventDeleteDialog()
	{
		string actionOnlyThisEvent = Localizer["Calendar.ChangeOnlyThisEvent"];
		string actionAllFollowingEvents = Localizer["Calendar.ChangeAllFollowingEvents"];
		string actionAllTheEvents = Localizer["Calendar.ChangeAllTheEvents"];
		string buttonCancel = Localizer["Button.Cancel"];

		// Buttons and callbacks pair by position, so the fourth button, Cancel, gets a null
		// callback and no delete.
		InteractionManager.VenusSession.DisplayAlert(
			Localizer["Calendar.DeletingRecurringInstance"],
			Localizer["Calendar.RecurringEvent"],
			new[] { actionOnlyThisEvent, actionAllFollowingEvents, actionAllTheEvents, buttonCancel },
			new Func<Task>[]
			{
				async () => await this.DeleteEventWithHandlingAsync(RecurringEventHandling.OnlyThisInstance),
				async () => await this.DeleteEventWithHandlingAsync(RecurringEventHandling.AllFollowingInstances),
				async () => await this.DeleteEventWithHandlingAsync(RecurringEventHandling.AllInstances),
				null,
			});
	}
}
