// :set tabstop=4 : shiftwidth=4 : expandtab :

using System.Text.Json.Serialization.Metadata;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Newtonsoft.Json;
using SkiaSharp;

using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Models = WelreLio.Cloud.Core.Model;
using Microsoft.JSInterop;
using AppState = VulcanShared.Model.AppState;

namespace VulcanShared.Pages
{
	public partial class BrainsListContainer
	{
		[Inject]
		protected ILocalizer loc { get; set; } = default!;
		
		[Inject]
		protected IJSRuntime jsRuntime { get; set; } = null!;
		
		/// <summary>
		/// Handlers receive the sender and the Guid of the container that became active.
		/// </summary>
		public event EventHandler<Guid>? ActiveContainerChanged;
		
		// Tab-level active brain management
		public Guid ActiveBrainId { get; set; } = Guid.Empty;
		/// <summary>
		/// Setting ActiveBrainId does not raise this event, because that property is a plain
		/// auto-property. Subscribers learn of a change only when the event is raised explicitly.
		/// </summary>
		public event EventHandler<Guid>? OnActiveBrainChanged;
		
		/// <summary>
		/// Several of this interface's members, such as SetActiveBrain and SetCurrentRoute, have
		/// empty default bodies, so an implementation may leave them as no-ops.
		/// </summary>
		[Inject]
		protected IAppStateManager appStateManager { get; set; } = null!;
		
		[Inject]
		protected IJSRuntime js { get; set; } = null!;
	}
}
