/*
 * Renders one brain as a clickable grid row in a list: thumbnail, favourite star, name, an
 * optional status cell, a visibility icon, the copyable brain id and an actions button.
 * BuildRenderTree builds the tree by hand, and each cell with a tooltip goes through AddHint,
 * which hands a RenderFragment to HintDecorator. Favourite state is read from, and toggles are
 * sent to, the cascading page context when it is a BrainsListPage. OnParametersSet rebuilds the
 * access-and-sharing command for the current Brain each time parameters arrive. That command sets
 * both the visibility icon's cursor style and what its click does, and Dispose releases the last
 * one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls;

public class BrainIconListViewControl : ComponentBase, IDisposable
{
	[Parameter] public ExtendedBrainInfo Brain { get; set; }
	[Parameter] public EventCallback<ExtendedBrainInfo> OnBrainSelected { get; set; }
	[Parameter] public Action<MouseEventArgs, ExtendedBrainInfo>? OnContextMenu { get; set; }
	[Parameter] public bool ShowTitle { get; set; }
	[Parameter] public string? SectionTitle { get; set; }
	[Parameter] public bool IsLastItemInList { get; set; } = false;
	[Parameter] public bool IsFocused { get; set; } = false;
	[Parameter] public RenderFragment<ExtendedBrainInfo>? BrainStatusCustomRenderFragment { get; set; }
	
	/// <summary>
	/// Ids in this list are dimmed rather than left out: IsHidden only feeds OpacityClass.
	/// </summary>
	[Parameter]
	public List<Guid> HiddenBrainIds { get; set; } = new();
	
	[CascadingParameter] public IPageContext? PageContext { get; set; }
	
	[Inject] IClipboardService ClipboardService { get; set; }
	[Inject] VulcanCommandManager VulcanCommandManager { get; set; }
	[Inject] VulcanInteractionManager InteractionManager { get; set; }
	[Inject] VulcanClientInfo ClientInfo { get; set; }
	[Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] BrainIconManager BrainIconManager { get; set; }
	[Inject] ILocalizer Localizer { get; set; }

	/// <summary>
	/// Null when there is no page context or it is another page type, so favourite display and
	/// toggling quietly do nothing.
	/// </summary>
	public VulcanShared.Pages.BrainsListPage? BrainsListPage => PageContext as VulcanShared.Pages.BrainsListPage;

	private bool IsFavoriteBrain =>
		BrainsListPage is not null && BrainsListPage.IsFavoriteBrain(Brain.Id);

	private bool IsHidden =>
		HiddenBrainIds.Contains(Brain.Id);

	/// <summary>
	/// A brain that is hidden, or whose IsAvailable is false, gets opacity-25. For example, an
	/// available brain not in HiddenBrainIds gets opacity-100.
	/// </summary>
	private string OpacityClass =>
		IsHidden || !Brain.IsAvailable ? "opacity-25" : "opacity-100";

	/// <summary>
	/// Replaced on every parameter set and disposed both there and in Dispose, so at most one
	/// instance is held at a time.
	/// </summary>
	CommandBase? _brainAccessAndSharingCommand;

	/// <summary>
	/// Unlisted and MembersOnly share one icon. Any other value yields an empty class, so no glyph
	/// is drawn.
	/// </summary>
	private string VisibilityIcon => Brain.BrainVisibility switch
	{
		BrainVisibility.Private => "fa-lock",
		BrainVisibility.Unlisted or BrainVisibility.MembersOnly => "fa-lock-open",
		BrainVisibility.Public => "fa-globe",
		_ => ""
	};

	/// <summary>
	/// Unlisted and MembersOnly show the BrainPage.Public text and Public shows
	/// BrainPage.Discoverable, matching the icon mapping above.
	/// </summary>
	private string VisibilityString => Brain.BrainVisibility switch
	{
		BrainVisibility.Private => Localizer["BrainPage.Private"],
		BrainVisibility.Unlisted or BrainVisibility.MembersOnly => Localizer["BrainPage.Public"],
		BrainVisibility.Public => Localizer["BrainPage.Discoverable"],
		_ => ""
	};

	private string StatusIcon => Brain.BrainStatus switch
	{
		BrainStatus.Synced => "fa-signal-stream",
		BrainStatus.Remote => "fa-cloud",
		BrainStatus.Local => "fa-computer",
		_ => ""
	};

	private string StatusString => Brain.BrainStatus switch
	{
		BrainStatus.Synced => Localizer["BrainPage.Synced"],
		BrainStatus.Remote => Localizer["BrainPage.Remote"],
		BrainStatus.Local => Localizer["BrainPage.Local"],
		_ => ""
	};

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// When IsDeku is true the row gets a ninth column for the status cell. Narrow layout:
		// image 1, star 2, name 3–6, status 7, actions 9. At sm and wider without Deku the cells
		// auto-place: image 1, star 2, name 3–5, visibility 6, id 7, actions 8.
		var columns = BackendPlatformInfo.IsDeku ? "grid-cols-9" : "grid-cols-8";
		var background = IsFocused ? "bg-vapp-btn-selected" : "bg-vapp-surface-3 hover:bg-vapp-btn-hover";
		var corners = IsLastItemInList ? "rounded-b-lg" : "";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", $"h-14 cursor-pointer transition duration-150 ease-out group/row grid {columns} items-center {background} {corners}");
		builder.AddAttribute(2, "data-testid", "brain-item");
		builder.AddAttribute(3, "data-brain-id", Brain.Id);
		// The row click selects welrelio. Inner controls stop propagation of their own clicks so
		// they don't also select it.
		builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBrainSelected.InvokeAsync(Brain)));
		// Right-click passes the mouse event to the parent's OnContextMenu. Preventing default
		// suppresses the browser's own menu, and stopping propagation keeps enclosing handlers
		// from also reacting.
		builder.AddAttribute(5, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs evt) => OnContextMenu?.Invoke(evt, Brain)));
		builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);
		builder.AddEventStopPropagationAttribute(7, "oncontextmenu", true);

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "flex items-center pl-2");
		builder.AddAttribute(10, "title", Brain.Name);
		builder.OpenElement(11, "img");
		builder.AddAttribute(12, "class", $"rounded 2xsm:rounded-md sm:rounded-lg max-h-12 {OpacityClass}");
		builder.AddAttribute(13, "src", BrainIconManager.GetBrainThumbnailPath(Brain));
		builder.AddAttribute(14, "alt", Brain.Name);
		builder.AddAttribute(15, "style", "-webkit-touch-callout: none !important; object-fit: contain;");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(16, "\n\n\t");

		builder.OpenElement(17, "div");
		builder.AddAttribute(18, "class", "w-min");
		// AddHint uses three sequence numbers (19, 20, 21), which is why the next frame starts at
		// 22. The same gap follows the hints at 30, 35, 43 and 49.
		AddHint(builder, 19, IsFavoriteBrain ? Localizer["BrainPage.RemoveFavorite"] : Localizer["BrainPage.Favorite"], RenderFavoriteToggle);
		builder.CloseElement();
		builder.AddMarkupContent(22, "\n\n\t");

		builder.OpenElement(23, "div");
		builder.AddAttribute(24, "class", $"flex items-center col-span-4 sm:col-span-3 transition ease-out duration-150 group-hover/row:text-vapp-text-primary {OpacityClass}");
		builder.OpenElement(25, "span");
		builder.AddAttribute(26, "class", "truncate");
		builder.AddContent(27, Brain.Name);
		builder.CloseElement();
		builder.CloseElement();

		if (BackendPlatformInfo.IsDeku)
		{
			builder.OpenElement(28, "div");
			builder.AddAttribute(29, "class", "col-start-7 flex justify-center sm:col-start-auto");
			AddHint(builder, 30, StatusString, statusBuilder =>
			{
				statusBuilder.OpenElement(0, "div");
				statusBuilder.AddAttribute(1, "class", "group");
				statusBuilder.AddContent(2, BrainStatusCustomRenderFragment.Invoke(Brain));
				statusBuilder.CloseElement();
			});
			builder.CloseElement();
		}

		builder.OpenElement(33, "div");
		// Under IsDeku the visibility cell is hidden on narrow screens, so the status cell can sit
		// in column 7.
		builder.AddAttribute(34, "class", "flex justify-end w-min " + (BackendPlatformInfo.IsDeku ? "hidden sm:block" : ""));
		AddHint(builder, 35, VisibilityString, RenderVisibilityIcon);
		builder.CloseElement();
		builder.AddMarkupContent(38, "\n\n\n\t");

		builder.OpenElement(39, "div");
		builder.AddAttribute(40, "class", $"text-vapp-text-muted hidden sm:block text-center hover:text-vapp-text-primary transition-all ease-out duration-300 cursor-pointer {OpacityClass}");
		// The copy runs without being awaited; its result is reported only through the
		// notification. Stopping propagation keeps the click from also selecting the row.
		builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ = CopyBrainId(Brain.Id); }));
		builder.AddEventStopPropagationAttribute(42, "onclick", true);
		AddHint(builder, 43, Localizer["BrainPage.CopyId"], idBuilder =>
		{
			idBuilder.OpenElement(0, "div");
			idBuilder.AddAttribute(1, "class", "truncate text-xs font-[monospace]");
			idBuilder.AddContent(2, Brain.Id);
			idBuilder.CloseElement();
		});
		builder.CloseElement();
		builder.AddMarkupContent(46, "\n\n\t");

		builder.OpenElement(47, "div");
		// On narrow screens the actions button is pinned to the last column, 9 or 8 to match the
		// column count chosen above. At sm it returns to auto placement.
		builder.AddAttribute(48, "class", "flex justify-end " + (BackendPlatformInfo.IsDeku ? "col-start-9" : "col-start-8") + " sm:col-start-auto sm:mr-4");
		AddHint(builder, 49, Localizer["BrainPage.BrainActions"], RenderActionsButton);
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// Wraps content in a HintDecorator showing text as its hint. The content fragment is rendered
	/// by that component, so its own sequence numbers start again from 0.
	/// </summary>
	static void AddHint(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
	{
		builder.OpenComponent<HintDecorator>(sequence);
		builder.AddComponentParameter(sequence + 1, "Text", text);
		builder.AddComponentParameter(sequence + 2, "ChildContent", content);
		builder.CloseComponent();
	}

	/// <summary>
	/// The visible star and the star shown on hover are swapped: a favourite shows a solid star
	/// that turns outlined on hover, and a non-favourite the reverse. The hover effect comes only
	/// from the group-hover opacity classes.
	/// </summary>
	void RenderFavoriteToggle(RenderTreeBuilder builder)
	{
		var shownStar = IsFavoriteBrain ? "fas" : "fa-regular";
		var hoverStar = IsFavoriteBrain ? "fa-regular" : "fas";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex justify-start group w-min px-1 2xsm:px-2 sm:px-4 py-3");
		builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavoriteBrain(Brain.Id)));
		// Stopping propagation keeps a favourite toggle from opening welrelio.
		builder.AddEventStopPropagationAttribute(3, "onclick", true);
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "relative inline-block w-[1.2rem] h-[0.9rem]");
		builder.OpenElement(6, "i");
		builder.AddAttribute(7, "class", $"fa-fw absolute top-0 left-0 w-full h-full {shownStar} fa-star transition-all duration-300 ease-out text-vapp-icon group-hover:opacity-0 group-hover:text-vapp-icon-hover pointer-events-none");
		builder.CloseElement();
		builder.AddMarkupContent(8, "\n\t\t\t\t\t");
		builder.OpenElement(9, "i");
		builder.AddAttribute(10, "class", $"fa-fw absolute top-0 left-0 w-full h-full {hoverStar} fa-star transition-all duration-300 ease-out text-vapp-icon opacity-0 group-hover:opacity-100 text-vapp-icon-hover pointer-events-none");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	void RenderVisibilityIcon(RenderTreeBuilder builder)
	{
		// With no command, or when CanExecute is false, the icon is dimmed with a default cursor.
		// A click still calls VerifyAndExecute.
		var cursor = (_brainAccessAndSharingCommand?.CanExecute() ?? false)
			? "cursor-pointer text-vapp-icon group-hover:text-vapp-icon-hover"
			: "cursor-default text-vapp-icon-dim";

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex justify-center group");
		builder.OpenElement(2, "i");
		builder.AddAttribute(3, "class", $"fas fa-fw mx-4 my-2 {cursor} transition ease-out duration-300 {VisibilityIcon} {OpacityClass}");
		builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleVisibilityIconClicked));
		builder.AddEventStopPropagationAttribute(5, "onclick", true);
		builder.CloseElement();
		builder.CloseElement();
	}

	void RenderActionsButton(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "group");
		// Stopping propagation on the wrapper as well as on the icon means clicks on the padding
		// around the bars also do not select the row.
		builder.AddEventStopPropagationAttribute(2, "onclick", true);
		builder.OpenElement(3, "i");
		builder.AddAttribute(4, "class", "fas fa-fw fa-bars mx-4 my-2 cursor-pointer text-vapp-icon group-hover:text-vapp-icon-hover cursor-pointer transition ease-out duration-300");
		// The actions button opens the same parent context menu as a right-click on the row, using
		// this click's mouse event.
		builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs evt) => ShowContextMenu(evt, Brain)));
		builder.AddEventStopPropagationAttribute(6, "onclick", true);
		builder.CloseElement();
		builder.CloseElement();
	}
	
	/// <summary>
	/// Initialize runs first so the interaction manager is set to this Brain before it is passed to
	/// GetCommandById. The previous command is disposed before the new one replaces it.
	/// </summary>
	protected override void OnParametersSet()
	{
		InteractionManager.Initialize(actionBrain: Brain);
		(_brainAccessAndSharingCommand as IDisposable)?.Dispose();
		_brainAccessAndSharingCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.BrainAccessAndSharing");
	}

	/// <summary>
	/// Releases the command from the most recent OnParametersSet, if it implements IDisposable.
	/// </summary>
	public void Dispose()
	{
		(_brainAccessAndSharingCommand as IDisposable)?.Dispose();
	}

	void ShowContextMenu(MouseEventArgs evt, ExtendedBrainInfo brain)
	{
		OnContextMenu?.Invoke(evt, brain);
	}

	/// <summary>
	/// The clipboard gets the Guid in its default hyphenated form. SetTextAsync's boolean result
	/// picks an info or an error notification, and each is shown with a 3000 auto-dismiss value.
	/// </summary>
	async Task CopyBrainId(Guid id)
	{
		if (await ClipboardService.SetTextAsync(id.ToString()))
		{
			var notification = new VenusNotification(NotificationType.Info)
			{
				Title = Localizer["BrainPage.CopyBrainIdSucceededNotifTitle"],
				Description = Localizer["BrainPage.CopyBrainIdSucceededNotifDesc"],
			};
			await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
		}
		else
		{ 
			var notification = new VenusNotification(NotificationType.Error)
			{
				Title = Localizer["BrainPage.CopyBrainIdFailedNotifTitle"],
				Description = Localizer["BrainPage.CopyBrainIdFailedNotifDesc"],
			};
			await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
		}
	}
	
	/// <summary>
	/// Does nothing when the page context is not a BrainsListPage. The star refreshes from
	/// IsFavoriteBrain on the next render.
	/// </summary>
	void ToggleFavoriteBrain(Guid id)
	{
		BrainsListPage?.ToggleFavoriteBrain(id);
	}
	
	void HandleVisibilityIconClicked()
	{
		_brainAccessAndSharingCommand?.VerifyAndExecute();
	}
}
