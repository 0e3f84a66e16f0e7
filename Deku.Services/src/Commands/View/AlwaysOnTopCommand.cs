/*
 * Adds a View command that toggles whether the window stays on top. It exists only on the desktop
 * Electron build. Its checked state is read back from the window state service, using the window
 * id of the current tab manager.
 */
using System.Threading.Tasks;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Sys;
using System.Reflection;
using VulcanShared.Services;

namespace Deku.Services.Commands.View;

public class AlwaysOnTopCommand : VulcanCommandBaseAsync
{
	static AlwaysOnTopCommand()
	{
		Ids[typeof(AlwaysOnTopCommand)] = "View.AlwaysOnTop";
	}

	public AlwaysOnTopCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return IsDekuDesktop && BackendPlatformInfo.IsElectron;
	}

	public override bool CanExecute()
	{
		return IsVisible();
	}

	public override bool IsChecked()
	{
		var windowStateService = InteractionManager.DependencyResolver.Resolve<IWindowStateService>();
		var windowTabManager = (InteractionManager as DekuInteractionManager)?.WindowTabManager;
		
		if (windowStateService == null || windowTabManager == null)
			return false;
		
		// Reads WindowId by reflection from the tab manager's runtime type. If that type has no
		// such property, the item simply reports unchecked.
		var windowIdProperty = windowTabManager.GetType().GetProperty("WindowId");
		if (windowIdProperty == null)
			return false;
		
		// The value is unboxed as an int, so the property must return an int.
		var windowId = (int)windowIdProperty.GetValue(windowTabManager)!;
		return windowStateService.IsAlwaysOnTop(windowId);
	}

	protected override async Task ExecuteAsync()
	{
		await DekuBridge.ToggleAlwaysOnTopAsync();
		// Tells listeners that this command's status may have changed, so they can re-query
		// IsChecked after the toggle.
		CommandStatusHub?.NotifyStatusChanged(Id);
	}
}
