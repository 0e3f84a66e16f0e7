/*
 * Removes the action thought, which must be a Tag thought, from the active thought's tags through
 * RemoveTagAsync. It appears only when the active thought already carries that tag, needs write
 * access to run, and is kept off toolbars.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
	

	/// <summary>
	/// Remove the action thought as a tag from the active thought
	/// </summary>
	public class RemoveTagCommand : VulcanCommandBaseAsync
	{
		static RemoveTagCommand() {
			CommandBase.Ids[typeof(RemoveTagCommand)] = "Thought.RemoveTag";
		}

		public RemoveTagCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}

		public override bool IsVisible()
		{
			// With no active thought, the null-conditional yields null and the coalescing operator
			// turns it into false.
			return IsBrainContextAvailable && IsThoughtAvailable && Thought.Kind == WelreLio.Core.Model.ThoughtKind.Tag && (BrainContext.ActiveThought?.TagIds.Contains(Thought.Id) ?? false);
		}

		public override bool CanExecute()
		{
			return IsVisible() && IsActionThoughtWriteable;
		}

		public override bool IsAllowedOnToolbar => false;

		protected override System.Threading.Tasks.Task ExecuteAsync()
		{
			return BrainContext.RemoveTagAsync(BrainContext.ActiveThought.Id, Thought.Id);
		}
	}
}
