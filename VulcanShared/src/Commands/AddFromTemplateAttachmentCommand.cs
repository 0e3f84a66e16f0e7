/*
 * Opens the add-from-template dialog for the current action item. Visibility needs a Deku backend
 * that is not mobile before the base rule applies, and execution needs write access plus an
 * interaction context whose AllowPro is true.
 */
using Venus;
using WelreLio.Client;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AddFromTemplateAttachmentCommand : VulcanCommandBase
{
    static AddFromTemplateAttachmentCommand()
    {
        CommandBase.Ids[typeof(AddFromTemplateAttachmentCommand)] = "Attachment.AddFromTemplateAttachment";
    }

    public AddFromTemplateAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        if (InteractionManager.BackendPlatformInfo.IsDekuMobile || 
            !InteractionManager.BackendPlatformInfo.IsDeku)
        {
            return false;
        }

        return base.IsVisible();
    }
    
    public override bool CanExecute()
    {
        return CanWrite && InteractionManager.InteractionContext?.AllowPro == true;
    }

    protected override void Execute()
    {
        // CanExecute does not test for an action item, so this guard makes the command do nothing
        // when none is selected.
        if (ActionItem is not null)
        {
            InteractionManager.InteractionContext.ActiveBrainDialogs.ShowAddFromTemplateDialog(ActionItem);
        }
    }
}
