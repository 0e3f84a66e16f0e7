/*
 * Clears the type of the active thought when the action thought is exactly that type. The command
 * is hidden otherwise, needs write access, and is kept off toolbars. The clear call takes only the
 * active thought's ID.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
	

	/// <summary>
	/// Remove the type of the active thought
	/// </summary>
	public class RemoveTypeCommand : VulcanCommandBaseAsync
	{
		static RemoveTypeCommand() {
			CommandBase.Ids[typeof(RemoveTypeCommand)] = "Thought.RemoveType";
		}

		public RemoveTypeCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}

		public override bool IsVisible()
		{
			// With no active thought, TypeId evaluates to null, which never equals Thought.Id, so
			// the command stays hidden.
			return IsBrainContextAvailable && IsThoughtAvailable && Thought.Kind == WelreLio.Core.Model.ThoughtKind.Type && BrainContext.ActiveThought?.TypeId == Thought.Id;
		}

		public override bool CanExecute()
		{
			return IsVisible() && IsActionThoughtWriteable;
		}

		public override bool IsAllowedOnToolbar => false;

		protected override System.Threading.Tasks.Task ExecuteAsync()
		{
			return BrainContext.ClearThoughtTypeAsync(BrainContext.ActiveThought.Id);
		}
	}
}
