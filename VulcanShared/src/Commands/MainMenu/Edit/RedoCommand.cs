/*
 * Redoes the most recently undone brain action, then shows a notification naming it for three
 * seconds. CanExecute needs an adminable brain, at least one redo item and no search UI showing.
 * ExecuteAsync reads the action name first and then shifts the undo/redo stack forward by one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands.MainMenu.Edit;

public class RedoCommand : VulcanCommandBaseAsync
{
	private static readonly ILogger logger;

	static RedoCommand()
	{
		logger = LogManager.GetLogger("Deku.RedoCommand");
		Ids[typeof(RedoCommand)] = "MainMenu.Edit.Redo";
	}
	public RedoCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
	{
	}

	public override bool CanExecute()
	{
		if (!IsBrainAdminable) return false;
		// Blocks on the async stack lookup because CanExecute must return a bool synchronously.
		var actions = BrainContext.GetUndoRedoStackAsync().GetAwaiter().GetResult().RedoItems;
		if (actions.Count == 0) return false;

		if (InteractionManager.FocusManager.IsSearchUIShowing) return false;

		return true;
	}

	public override string Title()
	{
		return Localizer.Format($"Commands.{Id}", "");
	}

	protected override async Task ExecuteAsync()
	{
		var stack = await BrainContext.GetUndoRedoStackAsync();
		// The action name is read before UndoRedoShiftAsync(1) changes the stack; if the stack or
		// the item is missing, the name stays empty.
		var undoRedoAction = stack?.RedoItems.LastOrDefault();
		string action = "";
		if (undoRedoAction != null) action = undoRedoAction.ActionName;
		await BrainContext.UndoRedoShiftAsync(1);

		var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
		{
			Title = "",
			Description = Localizer.Format($"Commands.{Id}", 1, action)
		};
		await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(
			notification,
			3000); // 3 second display
	}
}
