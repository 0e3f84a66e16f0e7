/*
 * Opens the dynamic wallpaper upload dialog for a Type thought. Running it needs AllowPro and
 * write access, while visibility depends only on the thought kind. It does not check for an
 * existing wallpaper, so it is shown whether or not one is set.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Set a dynamic wallpaper on a ThoughtType thought
	/// </summary>
	public class SetDynamicWallpaperCommand : VulcanCommandBase
	{
		static SetDynamicWallpaperCommand() {
			CommandBase.Ids[typeof(SetDynamicWallpaperCommand)] = "Thought.SetDynamicWallpaper";
		}

		public SetDynamicWallpaperCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}

		public override bool IsVisible() {
			return IsThoughtAvailable && Thought.Kind == WelreLio.Core.Model.ThoughtKind.Type;
		}

		public override bool CanExecute() {
			return IsVisible() && AllowPro && IsActionThoughtWriteable;
		}

		protected override void Execute()
		{
			InteractionManager.ActiveBrainDialogs.ShowDynamicWallpaperUploadDialog(Thought);
		}
	}
}
