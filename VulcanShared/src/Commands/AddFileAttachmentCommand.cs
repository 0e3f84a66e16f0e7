/*
 * Opens the attachment upload dialog for the current action item, enabled only with write access
 * and an available action item; the static constructor registers the command id once per type.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AddFileAttachmentCommand : VulcanCommandBase
{
    static AddFileAttachmentCommand()
    {
        CommandBase.Ids[typeof(AddFileAttachmentCommand)] = "Attachment.AddFileAttachment";
    }

    public AddFileAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        return CanWrite && IsActionItemAvailable;
    }

    protected override void Execute()
    {
        InteractionManager.InteractionContext.ActiveBrainDialogs.ShowAttachmentUploadDialog(ActionItem);
    }
}
