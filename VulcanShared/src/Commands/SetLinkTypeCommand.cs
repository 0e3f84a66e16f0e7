/*
 * Acts as a menu section for choosing a link's type. It is shown whenever a link is in context and
 * enabled only after the brain confirms the link can be edited.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to set the link type of the selected link.
/// </summary>
public class SetLinkTypeCommand : MenuSectionCommandBaseFullyAsync
{
	static SetLinkTypeCommand()
	{
		Ids[typeof(SetLinkTypeCommand)] = "Link.SetType";
	}

	public SetLinkTypeCommand(VulcanInteractionManager interactionManager)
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
}
