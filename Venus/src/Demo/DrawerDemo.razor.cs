/*
 * Builds the menu data for a drawer demo: three leaf animal items plus a "Foods" entry that nests
 * three food items, and clicking any leaf item hides the second drawer.
 */
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.SVGs;

namespace Venus.Demo;

public partial class DrawerDemo
{
	private Drawer? _demoDrawer;
	private Drawer? _demoDrawer2;
	private Drawer? _demoDrawer3;

	private List<MenuItem>? _drawerSubMenuItems;
	private List<MenuItem>? _drawerMenuItems;

	protected override void Initialize()
	{
		_drawerSubMenuItems =
		[
			new MenuItem("Cheese", "cheese", MenuItemClickedHandler),
			new MenuItem("Cake", "cake", MenuItemClickedHandler) { IsChecked = true },
			new MenuItem("Ice Cream", "ice-cream", MenuItemClickedHandler)
		];

		// Built after the submenu list because the "Foods" entry takes that list, so it must
		// already be assigned.
		_drawerMenuItems =
		[
			new MenuItem("Elephant", "elephant", MenuItemClickedHandler),
			new MenuItem("Spider", "spider", MenuItemClickedHandler),
			new MenuItem("Ladybug", "bug", MenuItemClickedHandler),
			new MenuItem("Foods", "box", _drawerSubMenuItems, true)
		];
	}

	private Task MenuItemClickedHandler(string menuItemId)
	{
		// Every leaf item shares this handler and ignores the id; the ! assumes the drawer
		// reference is set before any click.
		_demoDrawer2!.Hide();
		return Task.CompletedTask;
	}
}
