/*
 * Decides whether an attachment can be renamed and opens the rename dialog for it. A directly
 * targeted attachment is used as is. Otherwise the thought's display attachments are loaded and
 * filtered by CanRenameAttachment: a single match goes straight to the dialog, while several go
 * through a picker. Enabling always requires a writeable brain.
 */
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class RenameAttachmentCommand : AttachmentCommandBaseFullyAsync
{
    static RenameAttachmentCommand() => CommandBase.Ids[typeof(RenameAttachmentCommand)] = "Attachment.RenameAttachment";

    public RenameAttachmentCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override async Task <bool> CanExecuteAsync ()
    {
        if ( !IsBrainWriteable )
        {
            return false;
        }

        // With no single targeted attachment, enabling falls back to whether the current thought
        // has any renameable attachment.
        if ( Attachment == null )
        {
            var thought = Thought;
            if ( thought == null )
            {
                return false;
            }

            var attachments = await BrainContext.GetAttachmentsForDisplayAsync ( thought.Id , thought.SourceType );
            return attachments.Any ( CanRenameAttachment );
        }

        // Selecting several attachments disables the command, even if each of them could be
        // renamed.
        return !IsMultipleAttachments && CanRenameAttachment ( Attachment );
    }

    protected override async Task ExecuteAsync ()
    {
        if ( Attachment != null )
        {
            InteractionManager.ActiveBrainDialogs.ShowRenameDialog ( Attachment );
            return;
        }

        var thought = Thought;
        if ( thought == null )
        {
            return;
        }

        var attachments = await BrainContext.GetAttachmentsForDisplayAsync ( thought.Id , thought.SourceType );
        var filteredAttachments = attachments.Where ( CanRenameAttachment ).ToList ();

        // If nothing matches, or several match but there are no active dialogs, the command does
        // nothing.
        if ( filteredAttachments.Count == 1 )
        {
            InteractionManager.ActiveBrainDialogs.ShowRenameDialog ( filteredAttachments[ 0 ] );
        }
        else if ( filteredAttachments.Count > 1 && ActiveBrainDialogs != null )
        {
            await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync (
                    filteredAttachments ,
                    thought.Id ,
                    attachment =>
                    {
                        // The picker callback opens the rename dialog synchronously and returns a
                        // completed task.
                        InteractionManager.ActiveBrainDialogs.ShowRenameDialog ( attachment );
                        return Task.CompletedTask;
                    } ,
                    Localizer["AttachmentPicker.RenameTitle"] );
        }
    }

    private bool CanRenameAttachment ( Attachment attachment )
    {
        // Icons, markdown images and notes assets are never renameable, on any platform.
        if ( attachment.Type is AttachmentType.Icon or AttachmentType.MarkdownImage or AttachmentType.NotesAsset )
        {
            return false;
        }

        // On Vulcan, external files and directories, internal directories and subdirectories are
        // also rejected. For example, an ExternalFile returns false there but true on other
        // platforms.
        if ( InteractionManager.BackendPlatformInfo.IsVulcan && ( attachment.Type is AttachmentType.ExternalFile or AttachmentType.ExternalDirectory ) )
        {
            return false;
        }

        if ( InteractionManager.BackendPlatformInfo.IsVulcan && ( attachment.Type is AttachmentType.InternalDirectory or AttachmentType.SubDirectory ) )
        {
            return false;
        }

        return true;
    }
}
