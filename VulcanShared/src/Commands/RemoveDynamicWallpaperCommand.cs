/*
 * Clears the dynamic wallpaper of a Type thought by passing a null source ID to
 * SetThoughtDynamicWallpaperAsync. Visibility looks the thought up in the thought type tree and
 * requires its DynamicWallpaperSourceId to have a value. CanExecuteAsync also requires AllowPro
 * and write access.
 */
using System.Threading.Tasks;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Remove the dynamic wallpaper from a ThoughtType thought
	/// </summary>
	public class RemoveDynamicWallpaperCommand : VulcanCommandBaseFullyAsync
	{
		static RemoveDynamicWallpaperCommand() {
			CommandBase.Ids[typeof(RemoveDynamicWallpaperCommand)] = "Thought.RemoveDynamicWallpaper";
		}

		public RemoveDynamicWallpaperCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}
		
		public override async Task<bool> IsVisibleAsync() {
			if (!IsThoughtAvailable || Thought.Kind != WelreLio.Core.Model.ThoughtKind.Type)
			{
				return false;
			}
			
			var tree = await BrainContext.GetThoughtTypeTreeAsync();
			var thought = tree.GetItem(Thought.Id);
			// A thought missing from the tree yields null, which is not equal to true, so the
			// command stays hidden.
			return thought?.DynamicWallpaperSourceId.HasValue == true;
		}
		
		public override async Task<bool> CanExecuteAsync() {
			return await IsVisibleAsync() && AllowPro && IsActionThoughtWriteable;
		}

		protected override async Task ExecuteAsync()
		{
			// Remove dynamic wallpaper by setting source ID to null
			await BrainContext.SetThoughtDynamicWallpaperAsync(Thought.Id, null);
		}
	}
}
