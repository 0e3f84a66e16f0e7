/*
 * Shows an alert about the templates folder with Open and Cancel buttons; Open opens that folder
 * through the template service. It is limited to non-mobile Deku, and enabling also needs write
 * access with Pro allowed.
 */
using Microsoft.Extensions.DependencyInjection;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class TemplateInfoCommand : VulcanCommandBase
{
    static TemplateInfoCommand() => CommandBase.Ids[typeof(TemplateInfoCommand)] = "Attachment.TemplateInfo";

    public TemplateInfoCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool IsVisible ()
    {
        // The platform check runs before the base rule, so on other platforms the base visibility
        // is never consulted.
        if ( InteractionManager.BackendPlatformInfo.IsDekuMobile || !InteractionManager.BackendPlatformInfo.IsDeku )
        {
            return false;
        }

        return base.IsVisible ();
    }

    public override bool CanExecute ()
    {
        // The property pattern also fails when InteractionContext is null.
        return CanWrite && InteractionManager.InteractionContext is { AllowPro: true } &&
               !InteractionManager.BackendPlatformInfo.IsDekuMobile && InteractionManager.BackendPlatformInfo.IsDeku;
    }

    protected override void Execute ()
    {
        // Both services are resolved before the alert is shown, so the Open action captures them.
        var fileOpener = InteractionManager.ServiceProvider.GetRequiredService <IFileOpener>();
        var templateService = InteractionManager.ServiceProvider.GetRequiredService <TemplateService>();

        // Actions pair with buttons by position: Open runs the folder task, and Cancel gets a null
        // action.
        InteractionManager.VenusSession.DisplayAlert ( InteractionManager.Localizer["AddFromTemplateDialog.TemplatesFolderInfo"] ,
                                                       InteractionManager.Localizer["AddFromTemplateDialog.TemplatesFolderInfoTitle"] ,
                                                       new[] { InteractionManager.Localizer["Button.Open"] , InteractionManager.Localizer["Button.Cancel"] } ,
                                                       new Func <Task>[] { async () => { await templateService.OpenTemplatesFolderAsync ( fileOpener ); } , null } ,
                                                       false ,
                                                       false );
    }
}
