using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls.Menu;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Model;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Controls;

/// <summary>
/// Tree view of thoughts with a toolbar, delegating tree operations to ThoughtTree.
/// </summary>
public class TreeView : VenusComponentBase, IAsyncDisposable
{
	#region Injected Dependencies

	[Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
	[Inject] private VulcanInteractionManager VulcanInteractionManager { get; set; } = null!;
	[Inject] private VulcanConfiguration VC { get; set; } = null!;
	[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
	[Inject] private ImageRequestManager ImageRequestManager { get; set; } = null!;

	#endregion

	#region Cascaded Parameters

	[CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

	#endregion

	#region Private Fields

	/// <summary>
	/// Set by reference capture during render. It is null before then, and every delegated public
	/// method does nothing until it is set.
	/// </summary>
	private ThoughtTree? _thoughtTree;
	private MenuData? _menuData;
	private bool _isDisposed = false;
	/// <summary>
	/// Guid.Empty means no active thought. Only non-empty ids are stored, so this keeps the last
	/// real active thought.
	/// </summary>
	private Guid _lastActiveThoughtId = Guid.Empty;
	private string _backgroundVal = "";

	private BrainContext? BrainContext => InteractionContext?.BrainContext;
	private BrainSettings? BrainSettings => InteractionContext?.BrainSettings;
	private Ixlerio.View.Theme? ContentTheme => InteractionContext?.ContentAreaTheme;

	#endregion

	#region Lifecycle

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "flex flex-col h-full w-full overflow-hidden");
		__builder.OpenElement(2, "div");
		__builder.AddAttribute(3, "class", "flex items-center gap-2 h-8 shrink-0 pl-2 pr-[28px] border-b border-t border-vapp-border");
		if (_menuData != null)
		{
			if (_menuData.MenuItems?.Count > 0)
			{
				__builder.OpenComponent<MenuToolbar>(4);
				__builder.AddComponentParameter(5, "MenuData", _menuData);
				__builder.AddComponentParameter(6, "GroupButtons", true);
				__builder.AddComponentParameter(7, "UseScrolling", false);
				__builder.AddComponentParameter(8, "AllowWrap", false);
				__builder.AddComponentParameter(9, "UseSmallButtons", true);
				__builder.CloseComponent();
			}
		}
		__builder.CloseElement();
		__builder.AddMarkupContent(10, "\n\n    ");
		__builder.OpenElement(11, "div");
		__builder.AddAttribute(12, "class", "flex-grow overflow-auto p-2");
		// _backgroundVal holds a CSS colour, gradient or url(...), and is empty when there is no
		// brain context or settings.
		__builder.AddAttribute(13, "style", "padding-bottom: var(--user-action-bar-reserve, 0.5rem); background: " + _backgroundVal + "; background-size: cover; background-position: center;");
		__builder.OpenComponent<ThoughtTree>(14);
		__builder.AddComponentParameter(15, "IsOnContentBackground", BrainSettings?.NavBackgroundSource == NavBackgroundSource.Content);
		__builder.AddComponentParameter(16, "ShowParentsAndJumps", true);
		__builder.AddComponentReferenceCapture(17, __value => {
			_thoughtTree = (ThoughtTree)__value;
		});
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Subscribes before the awaited loads, so events raised during loading still reach the
	/// handlers. The handlers tolerate a null _thoughtTree until the first render.
	/// </summary>
	protected override async Task InitializeAsync()
	{
		if (InteractionContext != null)
		{
			// Initialize interaction managers
			VulcanInteractionManager.Initialize(InteractionContext, null, null, null, null, null);

			// Subscribe to cascade state changes
			InteractionContext.CascadingStateChange += HandleCascadingStateChangeAsync;

			// Subscribe to data eviction for tree refresh support
			InteractionContext.DataEvicted += HandleDataEvictedAsync;

			// Subscribe to prepared navigation (before page/width changes) to ensure expansion is ready
			if (BrainContext != null)
			{
				BrainContext.ActivatingThought += HandleActivatingThoughtAsync;
			}

			// Load background
			await UpdateBackgroundAsync();

			// Load toolbar menu data (custom config or default)
			await LoadToolbarMenuDataAsync();

			// Capture initial state
			var activeId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
			if (activeId != Guid.Empty)
			{
				_lastActiveThoughtId = activeId;
			}
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);

		// Parent-driven scroll on initial mount: ask the tree to bring the stored
		// active thought into view. Covers desktop cold start and re-mounts.
		if (firstRender && _lastActiveThoughtId != Guid.Empty && _thoughtTree != null)
		{
			// Runs only on first render, because _thoughtTree is captured during that render and
			// is not available earlier.
			await _thoughtTree.EnsureThoughtVisibleAsync(_lastActiveThoughtId, scrollIntoView: true);
		}
	}

	/// <summary>
	/// Disposes the previous MenuData before replacing it, so a reload does not leak the old
	/// instance.
	/// </summary>
	private async Task LoadToolbarMenuDataAsync()
	{
		// Load custom toolbar config (null if none saved)
		var config = await ClientInfo.GetToolbarConfigAsync();

		// Dispose old menu data if exists
		_menuData?.Dispose();

		// Get menu data with custom config applied
		_menuData = VulcanCommandManager.GetMenuDataWithCustomConfig("TreeToolbar", VulcanInteractionManager, config);
	}

	/// <summary>
	/// Because this handler is async void, the caller cannot observe its exceptions. _isDisposed is
	/// re-checked because a raise already in progress can arrive after DisposeAsync.
	/// </summary>
	private async void HandleCascadingStateChangeAsync(object sender, EventArgs e)
	{
		if (_isDisposed) return;

		await UpdateBackgroundAsync();

		// Highlight active thought
		var currentActiveId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
		// Highlights only when the active id changes to a new non-empty value, so unrelated state
		// changes leave the current highlight alone.
		if (currentActiveId != Guid.Empty && currentActiveId != _lastActiveThoughtId)
		{
			_lastActiveThoughtId = currentActiveId;
			_thoughtTree?.HighlightNode(currentActiveId);
		}

		await InvokeAsync(StateHasChanged);
	}

	private async Task UpdateBackgroundAsync()
	{
		if (BrainContext == null || BrainSettings == null)
		{
			_backgroundVal = "";
			return;
		}

		// The Content source uses the content theme colour, falling back to the notes background.
		// Any other source uses the wallpaper, or a gradient when there is none.
		if (BrainSettings.NavBackgroundSource == NavBackgroundSource.Content)
		{
			if (ContentTheme != null)
			{
				var color = ContentTheme.BackgroundColor;
				_backgroundVal = $"rgb({color.Red}, {color.Green}, {color.Blue})";
			}
			else
			{
				_backgroundVal = BrainSettings.Colors.NotesBackground.ToCssRgba(1.0);
			}
		}
		else
		{
			var (attachment, isDynamic) = await BrainContext.GetWallpaperAttachmentAsync(getBestAttOnly: true);

			string wallpaperUrl = "";
			if (attachment != null)
			{
				var imageRequest = isDynamic
					? ImageRequest.ForDynamicWallpaperImage(attachment, BrainContext.Brain.UserId)
					: ImageRequest.ForAttachment(attachment, BrainContext.Brain.UserId);

				// The wallpaper is served by request id; for example, prefix "/res" gives
				// "/res/image-request/{requestId}".
				Guid requestId = ImageRequestManager.GetImageRequestId(ClientInfo.ClientId, imageRequest, BrainContext.Brain.BrainVisibility);
				wallpaperUrl = $"{VC.ResourcePrefix}/image-request/{requestId}";
			}

			// With no wallpaper, the linear style places the top/bottom colour at 0% and 100% and
			// the centre colour at 50%. The radial style fades from the centre colour to the edge
			// colour.
			_backgroundVal = string.IsNullOrEmpty(wallpaperUrl)
				? (BrainSettings.PlexBackgroundGradientStyle == PlexBackgroundGradientStyle.Horizontal
					? $"linear-gradient(0deg, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 0%, {BrainSettings.Colors.PlexBackgroundCenter.ToCssRgba(1.0)} 50%, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 100%)"
					: $"radial-gradient(circle at center, {BrainSettings.Colors.PlexBackgroundCenter.ToCssRgba(1.0)} 0%, {BrainSettings.Colors.PlexBackgroundTopBottom.ToCssRgba(1.0)} 100%)")
				: $"url({wallpaperUrl})";
		}
	}

	public async ValueTask DisposeAsync()
	{
		if (_isDisposed) return;
		// Set before unsubscribing, so handlers already running return early and a second
		// DisposeAsync call does nothing.
		_isDisposed = true;

		if (InteractionContext != null)
		{
			InteractionContext.CascadingStateChange -= HandleCascadingStateChangeAsync;
			InteractionContext.DataEvicted -= HandleDataEvictedAsync;
		}

		// Unsubscribe from BrainContext prepared navigation event
		if (BrainContext != null)
		{
			BrainContext.ActivatingThought -= HandleActivatingThoughtAsync;
		}

		// Dispose menu data to prevent memory leaks
		_menuData?.Dispose();

		await Task.CompletedTask;
	}

	private async void HandleActivatingThoughtAsync(object? sender, ActivatingEventArgs e)
	{
		if (_isDisposed) return;

		// Expand ancestors for the target thought BEFORE rendering it, so it appears expanded on first display.
		if (e.EntityType != EntityType.Thought)
		{
			return;
		}

		// Runs the tree work on the renderer's context, since this event can arrive from
		// elsewhere.
		await InvokeAsync(async () =>
		{
			if (_thoughtTree != null)
			{
				await _thoughtTree.EnsureThoughtVisibleAsync(e.Id, scrollIntoView: true);
			}
		});
	}

	/// <summary>
	/// Notes-only changes are skipped. Null args or a null evictor still trigger a refresh.
	/// </summary>
	private async Task HandleDataEvictedAsync(object? sender, DataChangedEventArgs e)
	{
		if (_isDisposed) return;

		// Skip for notes-only changes - the tree doesn't care about Note text content
		if (e?.Evictor?.IsNotesOnlyChange == true) return;

		await InvokeAsync(async () =>
		{
			if (_thoughtTree != null)
			{
				// Non-silent refresh - let the tree handle type-aware expansion
				await _thoughtTree.RefreshAsync();
			}
		});
	}

	#endregion

	#region Public Methods - Delegated to ThoughtTree

	public async Task ExpandDeepestAsync()
	{
		if (_thoughtTree != null)
			await _thoughtTree.ExpandDeepestAsync();
	}

	public Task CollapseDeepestAsync()
	{
		// The collapse is synchronous; it is wrapped in a Task to match the async command
		// signature.
		_thoughtTree?.CollapseDeepest();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Highlights a specific node in the tree.
	/// Public method for menu commands to use.
	/// </summary>
	public void HighlightNode(object id)
	{
		_thoughtTree?.HighlightNode(id);
	}

	/// <summary>
	/// Async version of HighlightNode with optional scrolling for higher success rate.
	/// </summary>
	public async Task HighlightNodeAsync(object id, bool scrollIntoView = false)
	{
		if (_thoughtTree != null)
		{
			await _thoughtTree.HighlightNodeAsync(id, scrollIntoView);
		}
	}

	/// <summary>
	/// Clears the highlight from the currently highlighted node.
	/// </summary>
	public void ClearHighlight()
	{
		_thoughtTree?.ClearHighlight();
	}

	public async Task LocateActiveThoughtAsync()
	{
		var activeId = BrainContext?.ActiveThoughtId ?? Guid.Empty;
		if (activeId != Guid.Empty && _thoughtTree != null)
		{
			await _thoughtTree.EnsureThoughtVisibleAsync(activeId, true);
		}
	}

	/// <summary>
	/// Expands all direct children of the currently highlighted node.
	/// </summary>
	public async Task ExpandChildrenAsync()
	{
		if (_thoughtTree != null)
		{
			var limitReached = await _thoughtTree.ExpandAllChildrenOfHighlightedAsync();
			if (limitReached)
			{
				var notification = new VenusNotification(NotificationType.Info)
				{
					Title = "Expand limit reached",
					Description = "Only the first 100 nodes were expanded."
				};
				// The notification is not awaited and auto-dismisses after 3000 ms.
				_ = ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
			}
		}
	}

	/// <summary>
	/// Collapses all nodes except those in the current neighborhood.
	/// </summary>
	public async Task CollapseExceptHereAsync()
	{
		if (_thoughtTree != null)
		{
			await _thoughtTree.CollapseAllExceptHighlightedAsync();
		}
	}

	#endregion
}
