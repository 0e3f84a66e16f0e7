/*
 * Opens the link type editor, preselecting the current link's type when a link is in context.
 */
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to edit link types.
/// </summary>
public class EditLinkTypesCommand : VulcanCommandBase
{
	static EditLinkTypesCommand()
	{
		Ids[typeof(EditLinkTypesCommand)] = "Link.EditLinkTypes";
	}

	public EditLinkTypesCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool CanExecute()
	{
		// A missing interaction context counts as not allowed.
		return this.InteractionManager.InteractionContext?.AllowPro ?? false;
	}

	protected override void Execute()
	{
		// Null when no link is in context, and Show then receives null.
		var linkType = this.Link?.TypeId;
		var dialog = this.InteractionManager.ActiveBrainDialogs?.EditLinkTypesDialog;
		// With no active brain dialogs, the command returns without doing anything.
		if (dialog == null)
		{
			return;
		}

		dialog.Show(linkType);
	}
}
