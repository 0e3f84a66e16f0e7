/*
 * Opens attachments in the viewer. A targeted attachment is viewed directly. Otherwise the
 * thought's display attachments are filtered by CanViewAttachment: a single result opens at once,
 * and several go through a picker. Visibility and enabling use the same test.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ViewAttachmentCommand : AttachmentCommandBaseFullyAsync
{
    static ViewAttachmentCommand() => CommandBase.Ids[typeof(ViewAttachmentCommand)] = "Attachment.ViewAttachment";

    public ViewAttachmentCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override async Task <bool> IsVisibleAsync ()
    {
        if ( Attachment != null )
        {
            return CanViewAttachment ( Attachment );
        }

        var thought = Thought;
        if ( thought == null )
        {
            return false;
        }

        // With neither a targeted attachment nor a thought, the command is hidden; with a thought,
        // it is visible when any attachment can be viewed.
        var attachments = await BrainContext.GetAttachmentsForDisplayAsync ( thought.Id , thought.SourceType );
        return attachments.Any ( CanViewAttachment );
    }

    public override async Task <bool> CanExecuteAsync ()
    {
        // Enabling reuses the visibility check, so the attachment list may be loaded for each
        // check.
        return await IsVisibleAsync ();
    }

    protected override async Task ExecuteAsync ()
    {
        if ( Attachment != null )
        {
            await InteractionManager.AttachmentOpener.ViewAsync ( Attachment );
            return;
        }

        var thought = Thought;
        if ( thought == null )
        {
            return;
        }

        var attachments = await BrainContext.GetAttachmentsForDisplayAsync ( thought.Id , thought.SourceType );
        var filteredAttachments = attachments.Where ( CanViewAttachment ).ToList ();

        // If no attachment is viewable, or several are but there are no active dialogs, the
        // command does nothing.
        if ( filteredAttachments.Count == 1 )
        {
            await InteractionManager.AttachmentOpener.ViewAsync ( filteredAttachments[ 0 ] );
        }
        else if ( filteredAttachments.Count > 1 && ActiveBrainDialogs != null )
        {
            await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync (
                    filteredAttachments ,
                    thought.Id ,
                    attachment => InteractionManager.AttachmentOpener.ViewAsync ( attachment ) ,
                    Localizer["AttachmentPicker.ViewTitle"] );
        }
    }

    private bool CanViewAttachment ( WelreLio.Core.Model.Attachment attachment )
    {
        // Viewability comes from AttachmentCapabilities for the current client user, with the
        // third argument fixed to false.
        return AttachmentCapabilities.CanViewInside ( attachment , InteractionManager.ClientInfo.UserId , false );
    }
}
