// :set tabstop=4 : shiftwidth=4 : expandtab :

using Microsoft.AspNetCore.Components;
using Venus;

using WelreLio.Core.Model;
using VulcanShared.Commands;
using VulcanShared.Pages.BrainView.ContentArea;
using WelreLio.Sys.Logging;
using Microsoft.JSInterop;
using WelreLio.Sys;

namespace VulcanShared.Pages.BrainView.BrainPage
{
	/// <summary>
	/// This container hosts the BrainsListContainer with a BrainPageTabs at the bottom,
	/// replacing the MainTabControl as the top navigation when showing welreLio list.
	/// </summary>
	public partial class BrainViewContainer : VulcanContainerBase, IConfirmationDialogOwner
	{
		[Inject]
		protected ILocalizer loc { get; set; } = default!;
		
		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = default!;
		
		[Inject]
		protected IAppStateManager appStateManager { get; set; } = null!;
		
		[Inject]
		protected VulcanShared.IModuleViewLoader moduleViewLoader { get; set; } = null!;

		#region Command & Query ID Registration
		
		/// <summary>
		/// Runs once per type before first use, so the NewBrainCommand ID is registered before any
		/// instance of this container exists.
		/// </summary>
		static BrainViewContainer()
		{
			// Register IDs for BrainsListContainer commands
			Venus.CommandBase.Ids[typeof(NewBrainCommand)] = Constants.CommandNew;
		}
		
		#endregion
	}
}
