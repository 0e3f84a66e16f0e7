/*
 * Shows a context popover with a two-item menu at the mouse position on a left click, and choosing
 * either item runs the same handler, which hides the popover.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus.Controls.Menu;

namespace Venus.Demo;

public partial class ContextPopoverAndContextMenuDemo
{
	private List<MenuItem> _menuItems1 =  [
		new MenuItem("Initiate Deresolution", "skull", MenuControl1Clicked, null),
		new MenuItem("Create Product Release", "user-ninja", MenuControl1Clicked, null)
	];

	/// <summary>
	/// Static so the static item handler can reach it.
	/// </summary>
	private static Venus.Controls.ContextPopover _contextPopoverMenu = null!;
	private static Task MenuControl1Clicked(string id)
	{
		_contextPopoverMenu.HidePopover();
		return Task.CompletedTask;
	}

	private void HandleLeftClick(MouseEventArgs e)
	{
		if (e.Button == 0) // 0 is left button
		{
			_contextPopoverMenu.ShowPopover(e.ClientX, e.ClientY);
		}
	}
}
