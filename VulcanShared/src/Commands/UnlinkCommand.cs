/*
 * Removes the selected link and asks for confirmation first only when something is attached to it.
 * GetLinkContentDescriptionAsync reads the link's top-level attachments and turns the note and
 * attachment count into a localized phrase. A null phrase means nothing is attached, and the link
 * is deleted at once. Otherwise the phrase is placed in a Remove/Cancel alert whose Remove
 * callback performs the delete.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

/// <summary>
/// Command to unlink the selected link.
/// </summary>
public class UnlinkCommand : VulcanCommandBaseFullyAsync
{
	static UnlinkCommand()
	{
		Ids[typeof(UnlinkCommand)] = "Link.Unlink";
	}

	public UnlinkCommand(VulcanInteractionManager interactionManager)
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

	protected override async Task ExecuteAsync()
	{
		var contentDescription = await this.GetLinkContentDescriptionAsync(this.Link.Id);

		if (contentDescription != null)
		{
			this.InteractionManager.VenusSession.DisplayAlert(
				this.Localizer.Format("LinkContextMenu.ConfirmUnlinkHasContent", contentDescription),
				null,
				new[] { this.Localizer["Button.Remove"], this.Localizer["Button.Cancel"] },
				new Func<Task<BasicResponse>>[] { () => BrainContext.DeleteLinkAsync(Link.Id), null });
		}
		else
		{
			await this.BrainContext.DeleteLinkAsync(Link.Id);
		}
	}


	/// <summary>
	/// Gets a description of the content attached to the link, if any.
	/// </summary>
	private async Task<string?> GetLinkContentDescriptionAsync(Guid linkId)
	{
		// A null or empty item list means no content, and the link is deleted without asking.
		var response = await this.BrainContext.GetTopLevelAttachmentsAsync(linkId, Attachment.EntityType.Link, true);
		if (response.Item == null || response.Item.Count == 0)
		{
			return null;
		}

		// Check if there's a note
		var hasNote = response.Item.Any(a => a.IsNote);
		// Notes are counted apart from other attachments: one note and three files give hasNote
		// true and attachmentCount 3, which selects the note-and-attachments text with 3.
		var attachmentCount = response.Item.Count(a => !a.IsNote);

		if (hasNote && attachmentCount > 1)
		{
			return this.Localizer.Format("LinkContextMenu.UnlinkContentNoteAndAttachments", attachmentCount);
		}
		else if (hasNote && attachmentCount == 1)
		{
			return this.Localizer["LinkContextMenu.UnlinkContentNoteAndAttachment"];
		}
		else if (hasNote)
		{
			return this.Localizer["LinkContextMenu.UnlinkContentNote"];
		}
		else if (attachmentCount > 1)
		{
			return this.Localizer.Format("LinkContextMenu.UnlinkContentAttachments", attachmentCount);
		}
		else
		{
			// Reached only with no note and exactly one attachment, because the list was
			// non-empty.
			return this.Localizer["LinkContextMenu.UnlinkContentAttachment"];
		}
	}
}
