/*
 * Menu section that groups the add-from-template entries. It is shown only on a non-mobile Deku
 * backend with an action item selected, and enabled only with write access and an interaction
 * context whose AllowPro is true; a null context counts as false.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class AddFromTemplatesMenuCommand : MenuSectionCommandBase
{
    static AddFromTemplatesMenuCommand()
    {
        CommandBase.Ids[typeof(AddFromTemplatesMenuCommand)] = "Attachment.AddFromTemplatesMenu";
    }

    public AddFromTemplatesMenuCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }
    
    public override bool IsVisible()
    {
        if (InteractionManager.BackendPlatformInfo.IsDekuMobile || 
            !InteractionManager.BackendPlatformInfo.IsDeku)
        {
            return false;
        }

        return InteractionManager.ActionItem is not null;
    }

    public override bool CanExecute()
    {
        return CanWrite && InteractionManager.InteractionContext?.AllowPro == true;
    }
}
