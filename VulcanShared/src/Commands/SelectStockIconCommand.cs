/*
 * Opens the stock icon dialog for the action thought. The command is visible only for Normal, Type
 * or Tag thoughts and can run only when that thought is also writeable. The icon is chosen in the
 * dialog, not here.
 */
using Venus;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Select a built-in stock icon for a normal, type or tag thought.
	/// </summary>
	public class SelectStockIconCommand : VulcanCommandBase
	{
		static SelectStockIconCommand() {
			CommandBase.Ids[typeof(SelectStockIconCommand)] = "Thought.SelectStockIcon";
		}
		
		public SelectStockIconCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
		}

		public override bool IsVisible() {
			bool isVisible = IsThoughtAvailable;
			if (isVisible) {
				var kind = Thought.Kind;
				isVisible = kind == WelreLio.Core.Model.ThoughtKind.Normal ||
				            kind == WelreLio.Core.Model.ThoughtKind.Type ||
				            kind == WelreLio.Core.Model.ThoughtKind.Tag;
			}
			return isVisible;
		}
		
		public override bool CanExecute() 
		{
			// Reuses IsVisible so the thought-kind rule is kept in one place for both checks.
			return IsVisible() && IsActionThoughtWriteable;
		}

		protected override void Execute()
		{
			InteractionManager.ActiveBrainDialogs.ShowSelectStockIconDialog(Thought);
		}
	}
}
