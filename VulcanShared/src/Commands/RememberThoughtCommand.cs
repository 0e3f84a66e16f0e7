/*
 * Restores a forgotten action thought through RememberThoughtAsync. It is shown only when the
 * thought has a ForgottenDateTime. It runs only when the brain context is available, the thought
 * is writeable, and the thought is not the brain's home thought.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{



	public class RememberThoughtCommand : VulcanCommandBaseAsync
	{
		static RememberThoughtCommand() {
			CommandBase.Ids[typeof(RememberThoughtCommand)] = "Thought.RememberThought";
		}
		
		public RememberThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
			
		}
		
		public override bool IsVisible()
		{
			if (IsThoughtAvailable) {
				return Thought.ForgottenDateTime.HasValue;
			}
			
			return false;
		}

		public override bool CanExecute()
		{
			return IsBrainContextAvailable && IsVisible() && IsActionThoughtWriteable && Thought.Id != BrainContext.Brain.HomeThoughtId;
		}

		protected override System.Threading.Tasks.Task ExecuteAsync()
		{
			return BrainContext.RememberThoughtAsync(Thought.Id);
		}
	}
}
