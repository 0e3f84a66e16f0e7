/*
 * Deletes the type of the selected link, and only for links whose Kind is Type.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to delete the selected link type.
/// </summary>
public class DeleteLinkTypeCommand : VulcanCommandBaseFullyAsync
{
	static DeleteLinkTypeCommand()
	{
		Ids[typeof(DeleteLinkTypeCommand)] = "Link.DeleteLinkType";
	}

	public DeleteLinkTypeCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsKeyboardBindable => false;

	public override async Task<bool> CanExecuteAsync()
	{
		// The awaited edit-permission query runs only after the cheaper local checks pass.
		var canExecute = this.IsLinkAvailable && this.Link.Kind == LinkKind.Type;

		if (canExecute)
		{
			canExecute = await this.BrainContext.CanEditLinkAsync(this.ActionItem.Id);
		}

		return canExecute;
	}

	protected override async Task ExecuteAsync()
	{
		await BrainContext.DeleteLinkTypeAsync(Link.Id);
	}
}
