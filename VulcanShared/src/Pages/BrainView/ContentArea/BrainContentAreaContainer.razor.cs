// :set tabstop=4 : shiftwidth=4 : expandtab :

using Microsoft.AspNetCore.Components;
using Venus;

using WelreLio.Core.Model;
using Microsoft.JSInterop;
using WelreLio.Sys;

namespace VulcanShared.Pages.BrainView.ContentArea
{
	/// <summary>
	/// A wrapper container that cascades the active brain ID to all child components.
	/// This container only renders its content when the application is in Normal state,
	/// preventing Blazor crashes when BrainsListContainer is hidden during login/registration.
	/// </summary>
	public partial class BrainContentAreaContainer : VulcanContainerBase
	{
		[Inject]
		protected ILocalizer loc { get; set; } = default!;

		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = null!;
		
		/// <summary>
		/// Optional view loader injected by the framework; null! only satisfies nullability until
		/// injection runs.
		/// </summary>
		[Inject]
		protected VulcanShared.IModuleViewLoader moduleViewLoader { get; set; } = null!;

	}
}
