/*
 * Opens the URL input dialog for the current action item, enabled only when writing is allowed and
 * an action item is available.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AddUrlAttachmentCommand : VulcanCommandBase
{
    static AddUrlAttachmentCommand()
    {
        CommandBase.Ids[typeof(AddUrlAttachmentCommand)] = "Attachment.AddUrlAttachment";
    }

    public AddUrlAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        return CanWrite && IsActionItemAvailable;
    }

    protected override void Execute()
    {
        InteractionManager.InteractionContext.ActiveBrainDialogs.ShowAddUrlInputDialog(ActionItem);
    }
}
