/*
 * Renders the title-bar main menu button as a MenuControl whose list is rebuilt each time it is
 * opened. Opening through the button (HandleMenuOpened) or through ShowMenuAtAsync calls
 * InitializeCommands. That method prepares the interaction manager, disposes the previous MenuData
 * and asks the command manager for fresh menu data. Undo and redo sub-lists come from custom
 * render fragments looked up by id, and their items are fetched again after every render. Dispose
 * releases whichever MenuData is current.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Model;
using Venus.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class MainMenuButton : VenusComponentBase, IDisposable
{
	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; }

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; }

	[Inject]
	private BrainsListPageLocator BrainsListPageLocator { get; set; }

	[Inject]
	private BrainPageLocator BrainPageLocator { get; set; }

	[Inject]
	private VulcanCommandManager VulcanCommandManager { get; set; }

	[Inject]
	private VulcanInteractionManager InteractionManager { get; set; }

	[CascadingParameter]
	public IPageContext? PageContext { get; set; } = null;

	[Inject]
	private ILocalizer Localizer { get; set; }

	[CascadingParameter]
	public IInteractionContext? InteractionContext { get; set; } = null;
	/// <summary>
	/// Null when there is no cascading interaction context. It is passed as-is to the undo/redo
	/// lookup.
	/// </summary>
	private WelreLio.Client.BrainContext? BrainContext => InteractionContext?.BrainContext;
	private bool IsDekuMacOs => BackendPlatformInfo.IsDekuMacOs;
	/// <summary>
	/// Deku on macOS gets half the usual padding on both axes.
	/// </summary>
	private double XPadding => IsDekuMacOs ? 0.25 : 0.5;
	private double YPadding => IsDekuMacOs ? 0.5 : 1;

	private MenuControl? _menuControl;
	private MenuData? _menuData;
	private List<MenuItem>? _undoMenuItems;
	private List<MenuItem>? _redoMenuItems;
	/// <summary>
	/// Disabled "nothing to undo/redo" items, created in Initialize, stand in when the
	/// corresponding list is empty.
	/// </summary>
	private MenuItem _undoPlaceholderMenuItem;
	private MenuItem _redoPlaceholderMenuItem;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MenuControl>(0);
		builder.AddComponentParameter(1, "Class", "title-bar-widget");
		builder.AddComponentParameter(2, "ButtonAnchorPoint", AnchorPoint.BottomLeft);
		builder.AddComponentParameter(3, "MenuAnchorPoint", AnchorPoint.TopLeft);
		builder.AddComponentParameter(4, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, HandleMenuOpened));
		builder.AddAttribute(5, "ButtonFragment", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.OpenComponent<CompactButton>(6);
			buttonBuilder.AddComponentParameter(7, "Label", Localizer["MainToolbar.MainMenu"]);
			buttonBuilder.AddComponentParameter(8, "IsMenuButton", true);
			buttonBuilder.AddComponentParameter(9, "FAIcon", "bars");
			buttonBuilder.AddComponentParameter(10, "ShowDropdownIndicator", false);
			buttonBuilder.AddComponentParameter(11, "XPadding", XPadding);
			buttonBuilder.AddComponentParameter(12, "YPadding", YPadding);
			buttonBuilder.AddComponentParameter(13, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			buttonBuilder.CloseComponent();
		}));
		builder.AddAttribute(14, "MenuFragment", (RenderFragment)(menuBuilder =>
		{
			menuBuilder.OpenComponent<MenuListControl>(15);
			// Null until the menu has been opened once, because only InitializeCommands assigns
			// _menuData.
			menuBuilder.AddComponentParameter(16, "MenuData", _menuData);
			menuBuilder.AddComponentParameter(17, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetCustomRenderFragment));
			menuBuilder.AddComponentParameter(18, "OnMenuItemClickedAsync", new Func<string, Task>(HandleMenuItemClicked));
			menuBuilder.CloseComponent();
		}));
		// _menuControl is set only after the first render. The null-forgiving uses in the click
		// handler, the undo/redo callbacks and ShowMenuAtAsync depend on that having happened.
		builder.AddComponentReferenceCapture(19, value => _menuControl = (MenuControl)value);
		builder.CloseComponent();
	}

	protected override void Initialize()
	{
		_undoPlaceholderMenuItem = new MenuItem(Localizer["UndoRedo.NothingToUndo"], "", null, null);
		_undoPlaceholderMenuItem.IsEnabled = false;
		_redoPlaceholderMenuItem = new MenuItem(Localizer["UndoRedo.NothingToRedo"], "", null, null);
		_redoPlaceholderMenuItem.IsEnabled = false;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// This runs after every render, not only the first, so both lists track the current
		// brain's history. Choosing an undo/redo entry hides the menu and re-renders this
		// component.
		_undoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(
			BrainContext,
			Localizer,
			isUndo: true,
			id => { _menuControl!.HideMenu(); StateHasChanged(); },
			ClientInfo);
		_redoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(
			BrainContext,
			Localizer,
			isUndo: false,
			id => { _menuControl!.HideMenu(); StateHasChanged(); },
			ClientInfo);
	}

	private void HandleMenuOpened()
	{
		InitializeCommands();
	}

	private void InitializeCommands()
	{
		// ActionThought is null unless the cascading page context also implements
		// IInteractionContext.
		var ActionThought = (PageContext as IInteractionContext)?.ActionThought;
		InteractionManager.Initialize(PageContext, ActionThought);
		// The old MenuData is disposed before it is replaced, so at most one instance is alive per
		// button.
		_menuData?.Dispose();
		_menuData = VulcanCommandManager.GetMenuData("MainToolbarMenu", InteractionManager);
	}

	public void Dispose()
	{
		_menuData?.Dispose();
	}

	private Task HandleMenuItemClicked(string itemId)
	{
		// Every item click closes the menu. No async work is done, so a completed task is
		// returned.
		_menuControl!.HideMenu();
		return Task.CompletedTask;
	}

	public async Task ShowMenuAtAsync(double x, double y)
	{
		// Refresh available commands before showing the menu
		InitializeCommands();
		
		// Create a fake MouseEventArgs with the specified coordinates
		var MouseEventArgs = new Microsoft.AspNetCore.Components.Web.MouseEventArgs
		{
			ClientX = x,
			ClientY = y
		};
		// Only ClientX and ClientY are set on the synthesized event. The component must have
		// rendered first, or _menuControl is still null.
		await _menuControl!.ShowMenu(MouseEventArgs);
	}

	/// <summary>
	/// Ids other than the two below throw, so the menu definition must use exactly these fragment
	/// ids.
	/// </summary>
	private RenderFragment GetCustomRenderFragment(string id) => id switch
	{
		"UndoCustomRenderFragment" => UndoCustomRenderFragment,
		"RedoCustomRenderFragment" => RedoCustomRenderFragment,
		_ => throw new Exception("Unexpected id: " + id)
	};

	private RenderFragment UndoCustomRenderFragment => (builder) =>
	{
		var MenuItems = _undoMenuItems;
		// An empty or unloaded list shows the single disabled placeholder. The ??= recreates it if
		// Initialize has not run.
		if (MenuItems is null || MenuItems.Count == 0)
		{
			_undoPlaceholderMenuItem ??= new MenuItem(Localizer["UndoRedo.NothingToUndo"], "", null, null) {IsEnabled = false};
			MenuItems = [_undoPlaceholderMenuItem];
		}
		else
		{
			var ShortcutText = $"({Localizer["Commands.MainMenu.Edit.UndoShortcut"]})";
			var FirstMenuItem = MenuItems.First();
			// The shortcut hint goes on the first item only. StringContent is changed in place on
			// an item that survives re-renders, so the EndsWith check keeps "Delete (<shortcut>)"
			// from growing a second suffix. The id comparison leaves the placeholder untouched.
			if (_undoPlaceholderMenuItem is not null &&
				!string.Equals(FirstMenuItem.Id, _undoPlaceholderMenuItem.Id, StringComparison.InvariantCultureIgnoreCase) &&
				!FirstMenuItem.StringContent.EndsWith(ShortcutText))
			{
				FirstMenuItem.StringContent += $" {ShortcutText}";
			}
		}
		builder.OpenComponent<MenuListControl>(20);
		builder.AddComponentParameter(21, "MenuItems", MenuItems);
		builder.CloseComponent();
	};

	private RenderFragment RedoCustomRenderFragment => (builder) =>
	{
		// Mirrors the undo fragment with the redo list, redo placeholder and redo shortcut text.
		var MenuItems = _redoMenuItems;
		if (MenuItems is null || MenuItems.Count == 0)
		{
			_redoPlaceholderMenuItem ??= new MenuItem(Localizer["UndoRedo.NothingToRedo"], "", null, null) {IsEnabled = false};
			MenuItems = [_redoPlaceholderMenuItem];
		}
		else
		{
			var ShortcutText = $"({Localizer["Commands.MainMenu.Edit.RedoShortcut"]})";
			var FirstMenuItem = MenuItems.First();
			// The same once-only suffix rule as for undo applies to the first redo item.
			if (_redoPlaceholderMenuItem is not null &&
				!string.Equals(FirstMenuItem.Id, _redoPlaceholderMenuItem.Id, StringComparison.InvariantCultureIgnoreCase) &&
				!FirstMenuItem.StringContent.EndsWith(ShortcutText))
			{
				FirstMenuItem.StringContent += $" {ShortcutText}";
			}
		}
		builder.OpenComponent<MenuListControl>(22);
		builder.AddComponentParameter(23, "MenuItems", MenuItems);
		builder.CloseComponent();
	};
}
