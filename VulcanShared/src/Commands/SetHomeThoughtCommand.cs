/*
 * Makes the action thought the brain's home thought through SetHomeThoughtAsync, and reports it as
 * checked when it already is. In menus it is visible only while ShowAlternateCommands is set, but
 * toolbars show it for any available thought.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Commands;
using VulcanShared.Pages;
using CommandManager = Venus.CommandManager;

namespace VulcanShared.Commands
{



	/// <summary>
	/// Command that sets a thought as the home/main thought of welrelio.
	/// </summary>
	[Venus.CommandManager.ModifierUpdate]
	public class SetHomeThoughtCommand : VulcanCommandBaseAsync
	{
		static SetHomeThoughtCommand() {
			CommandBase.Ids[typeof(SetHomeThoughtCommand)] = "Thought.SetHomeThought";
		}
		public SetHomeThoughtCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
		}

		public override bool IsChecked()
		{
			return IsBrainContextAvailable && IsThoughtAvailable && BrainContext.Brain.HomeThoughtId == Thought.Id;
		}

		public override bool IsVisible()
		{
			return IsThoughtAvailable && ShowAlternateCommands;
		}

		public override bool IsVisibleForToolbar()
		{
			return IsThoughtAvailable;
		}

		public override bool CanExecute()
		{
			// Only a public Normal thought that is not forgotten and not already home qualifies.
			// The whole brain must be writeable, not just the thought.
			return IsBrainContextAvailable && IsThoughtAvailable && !Thought.ForgottenDateTime.HasValue && IsBrainWriteable && !Thought.ForgottenDateTime.HasValue && Thought.ACType == (int)WelreLio.Core.Model.ACType.Public && Thought.Kind == WelreLio.Core.Model.ThoughtKind.Normal && Thought.Id != BrainContext.Brain.HomeThoughtId;
		}
		
		/// <summary>
		/// Uses the same flag that gates IsVisible, so the alternative state and menu visibility
		/// stay in step.
		/// </summary>
		public override bool IsAlternativeShowing() => ShowAlternateCommands;

		protected override System.Threading.Tasks.Task ExecuteAsync()
		{
			return BrainContext.SetHomeThoughtAsync(Thought.Id);
		}
	}
}
