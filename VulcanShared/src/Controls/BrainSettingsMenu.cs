/*
 * Shows a brain-settings dropdown: a compact button opens a MenuControl whose list is filled from
 * menu data built by VulcanCommandManager under the id "BrainSettingsMenu". Initialize binds the
 * interaction manager to the cascaded context and then builds that data, which the menu fragment
 * reads when rendered. After an item is clicked, HideMenu closes the menu except for two commands,
 * and Dispose releases the menu data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public class BrainSettingsMenu : VenusComponentBase, IDisposable
{
	[Inject]
	private VulcanCommandManager VulcanCommandManager { get; set; }

	[Inject]
	private VulcanInteractionManager InteractionManager { get; set; }
	
	[Inject]
	private ILocalizer Localizer { get; set; }
	
	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }
	
	/// <summary>
	/// Set by the reference capture when the MenuControl renders; HideMenu calls through it.
	/// </summary>
	private MenuControl _menuControl;

	/// <summary>
	/// Owned by this component and released in Dispose.
	/// </summary>
	private MenuData _brainMenuData;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<MenuControl>(0);
		__builder.AddComponentParameter(1, "ButtonAnchorPoint", AnchorPoint.BottomLeft);
		__builder.AddComponentParameter(2, "MenuAnchorPoint", AnchorPoint.TopLeft);
		__builder.AddAttribute(3, "ButtonFragment", new RenderFragment(__builder2 => {
			__builder2.OpenComponent<CompactButton>(4);
			__builder2.AddComponentParameter(5, "Label", Localizer["BrainToolbar.BrainSettings", 0]);
			__builder2.AddComponentParameter(6, "IsMenuButton", true);
			__builder2.AddComponentParameter(7, "FAIcon", "sliders-h");
			__builder2.AddComponentParameter(8, "ShowDropdownIndicator", true);
			__builder2.AddComponentParameter(9, "DropdownDirection", "down");
			__builder2.AddComponentParameter(10, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
			__builder2.CloseComponent();
		}));
		__builder.AddAttribute(11, "MenuFragment", new RenderFragment(__builder2 => {
			__builder2.OpenComponent<Venus.Controls.Menu.MenuListControl>(12);
			__builder2.AddComponentParameter(13, "MenuData", _brainMenuData);
			__builder2.AddComponentParameter(14, "OnMenuItemClickedAsync", new Func<string, Task>(HideMenu));
			__builder2.CloseComponent();
		}));
		// Keeps the rendered MenuControl instance so a menu click can close it.
		__builder.AddComponentReferenceCapture(15, __value => {
			_menuControl = (MenuControl)__value;
			return;
		});
		__builder.CloseComponent();
	}

	protected override void Initialize()
	{
		// Done first so the manager already holds the cascaded context when GetMenuData receives
		// it.
		InteractionManager.Initialize(InteractionContext);
		_brainMenuData = VulcanCommandManager.GetMenuData("BrainSettingsMenu", InteractionManager);
	}

	private Task HideMenu(string commandId)
	{
		// These two commands return without hiding, so the menu stays open after them; every other
		// command id closes it.
		if (commandId is "View.NavLocation" or "View.PlexFontSize") 
			return Task.CompletedTask;
		
		_menuControl.HideMenu();
		return Task.CompletedTask;
	}

	public void Dispose()
	{
		// The null check covers disposal before Initialize built the data.
		_brainMenuData?.Dispose();
	}
}
