using System.Linq;
using System.Threading.Tasks;
using Venus;
using VulcanShared.Pages;
using WelreLio.Core.Model;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Pins the thought to the brain's pins list, or takes it off the list when it is pinned.
	/// </summary>
	[Venus.CommandManager.ModifierUpdate]
	public class TogglePinCommand : VulcanCommandBaseAsync
	{
		static TogglePinCommand() {
			CommandBase.Ids[typeof(TogglePinCommand)] = "Thought.TogglePin";
		}
		public TogglePinCommand(VulcanInteractionManager interactionManager) : base(interactionManager) {
		}

		private bool IsPinned => BrainContext.BrainGraph?.PinIds.Contains(Thought.Id) == true;

		public override bool IsChecked() => IsBrainContextAvailable && IsThoughtAvailable && IsPinned;

		public override bool IsVisible() => IsBrainContextAvailable && IsThoughtAvailable;

		public override bool CanExecute() => IsBrainContextAvailable && IsThoughtAvailable && IsBrainWriteable && Thought.Kind == ThoughtKind.Normal;

		protected override async Task ExecuteAsync()
		{
			if (IsPinned)
				await BrainContext.RemovePinAsync(Thought.Id);
			else
				await BrainContext.CreatePinAsync(Thought.Id);
		}
	}
}
