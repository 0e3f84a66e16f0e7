using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using WelreLio.Sys;
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Controls;

/// <summary>
/// Button for thoughts, summary and notes that brings up the actions menu
/// </summary>
public partial class ThoughtActionsButton : VenusComponentBase, IDisposable
{
	private MenuControl _menuControl;
	private MenuData    _menuData;

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	[Parameter]
	public ContentEntityContext EntityContext { get; set; }

	[Inject]
	private VulcanCommandManager VulcanCommandManager { get; set; }

	[Inject]
	private VulcanInteractionManager InteractionManager { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	private string _label => Localizer["BrainPage.Actions"];

	/// <summary>
	/// Subscribes before building the menu; Dispose must unsubscribe, or the context keeps this
	/// component alive and calls it after removal.
	/// </summary>
	protected override void Initialize()
	{
		// watch for cascading state change
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler;

		SetupMenu();
	}

	private void CascadingStateChangeHandler(object sender, EventArgs args)
	{
		SetupMenu();

		StateHasChanged();
	}

	/// <summary>
	/// Setup the menu for this thought/summary/note
	/// </summary>
	public void SetupMenu()
	{
		// Without a source entity there is nothing to build a menu for, so the previous menu data
		// is kept.
		if (EntityContext?.Source == null)
		{
			return;
		}

		// if this isn't the context for our brain then ignore it
		if (EntityContext?.Source.BrainId != InteractionContext.BrainId)
		{
			return;
		}

		// setup the interaction manager
		InteractionManager.Initialize(InteractionContext, EntityContext.Source);

		// Dispose first in case we've set up before
		_menuData?.Dispose();

		// setup the menubar
		_menuData = VulcanCommandManager.GetMenuData("ThoughtActionsMenu", InteractionManager);
	}

	/// <summary>
	/// Closes the popup after any menu item runs; the command id is not needed.
	/// </summary>
	private Task HideMenu(string commandId)
	{
		_menuControl.HideMenu();

		return Task.CompletedTask;
	}

	/// <summary>
	/// When disposing, remove the event handlers before it's too late!
	/// </summary>
	public void Dispose()
	{
		// remove event listener
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;

		// destroy the menu
		_menuData?.Dispose();
	}
}
