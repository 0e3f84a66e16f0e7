/*
 * Opens the properties dialog for the link in context. It is visible whenever a link is available,
 * but enabled only after the brain confirms the link can be edited.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to show properties for the selected link.
/// </summary>
public class ShowLinkPropertiesCommand : VulcanCommandBaseFullyAsync
{
	static ShowLinkPropertiesCommand()
	{
		Ids[typeof(ShowLinkPropertiesCommand)] = "Link.ShowProperties";
	}

	public ShowLinkPropertiesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override Task<bool> IsVisibleAsync()
	{
		var isVisible = this.IsLinkAvailable;

		return Task.FromResult(isVisible);
	}

	public override async Task<bool> CanExecuteAsync()
	{
		var canExecute = this.IsLinkAvailable;

		if (canExecute)
		{
			canExecute = await this.BrainContext.CanEditLinkAsync(this.ActionItem.Id);
		}

		return canExecute;
	}

	protected override Task ExecuteAsync()
	{
		// Passes the action item's id and its SourceType cast to EntityType, and returns a
		// completed task straight after the call; nothing is written here.
		this.InteractionManager.ActiveBrainDialogs.ShowPropertiesDialog(this.ActionItem.Id, (EntityType)this.ActionItem.SourceType);

		return Task.CompletedTask;
	}
}
