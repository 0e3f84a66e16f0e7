/*
 * Opens the settings dialog through the page container, and is always visible and enabled
 * regardless of selection or platform.
 */
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to open the settings dialog.
/// </summary>
public class SettingsCommand : VulcanCommandBase
{
	static SettingsCommand()
	{
		Ids[typeof(SettingsCommand)] = "MainMenu.Settings";
	}

	public SettingsCommand(VulcanInteractionManager interactionManager) 
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return true;
	}

	public override bool CanExecute()
	{
		return true;
	}

	protected override void Execute()
	{
		this.InteractionManager.PageContainer.ShowSettingsDialog();
	}
}
