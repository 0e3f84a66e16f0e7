using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Controls;

/// <summary>
/// Standalone component that renders the unlinked mention context menu.
/// Fetches menu data internally so we only pay for it when the menu is shown.
/// </summary>
public class UnlinkedMentionContextMenuControl : VenusComponentBase, IDisposable
{
	[CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;
	[Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;
	[Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

	private MenuData? _menuData;

	/// <summary>
	/// Callback invoked when a menu item is clicked.
	/// Command string is passed to the handler.
	/// </summary>
	[Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<MenuListControl>(0);
		__builder.AddComponentParameter(1, "MenuData", _menuData);
		__builder.AddComponentParameter(2, "OnMenuItemClickedAsync", OnCommandClickedAsync);
		__builder.CloseComponent();
	}

	/// <summary>
	/// The interaction manager must be initialized with the cascaded context before the menu data
	/// is built against it.
	/// </summary>
	protected override void Initialize()
	{
		InteractionManager.Initialize(InteractionContext, null, null, null, null, null);
		// Menu data is built once here, so it reflects the context at initialization.
		_menuData = VulcanCommandManager.GetMenuData("UnlinkedMentionContextMenu", InteractionManager);
	}

	public void Dispose()
	{
		// This component owns _menuData and releases it on disposal.
		_menuData?.Dispose();
	}
}
