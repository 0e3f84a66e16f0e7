/*
 * Sends a type request to whichever surface is open. The create-thought dialog's type menu is
 * tried first, then the properties dialog's type field, and otherwise the types page is shown. The
 * command is enabled whenever a brain context exists.
 */
using WelreLio.Client;
using WelreLio.Sys;
using Venus;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivateTypeCommand : VulcanCommandBase
{
    static ActivateTypeCommand() => CommandBase.Ids[typeof(ActivateTypeCommand)] = "Brain.ActivateType";

    public ActivateTypeCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override bool CanExecute ()
    {
        return IsBrainContextAvailable;
    }

    protected override void Execute ()
    {
        // When the dialogs object is missing, the dialog counts as not showing.
        var isCreateThoughtDialogShowing = InteractionManager.GeneralBrainDialogs?.IsCreateThoughtDialogShowing ?? false;
        if ( isCreateThoughtDialogShowing )
        {
            // Execute is synchronous, so the menu call goes to EnableExceptionLogging under the
            // label "ActivateTypeCommand.Execute.ActivateTypeMenu" and is not awaited. If the
            // dialog or its selector is null, nothing runs, but the method still returns here.
            InteractionManager.GeneralBrainDialogs!.CreateThoughtDialog?.ThoughtSelector?.ActivateTypeMenu ().EnableExceptionLogging (nameof(ActivateTypeCommand) + "." + nameof(Execute) + "." + nameof(ThoughtSelector.ActivateTypeMenu) );
            return;
        }

        var isPropertiesDialogShowing = InteractionManager.ActiveBrainDialogs?.IsPropertiesDialogShowing ?? false;
        if ( isPropertiesDialogShowing )
        {
            InteractionManager.ActiveBrainDialogs!.PropertiesDialog!.ActivateType ();
            return;
        }

        InteractionManager.PageContainer.ShowTypes ();
    }

    public override string GetToolbarRenderFragmentId ()
    {
        return "TypesMenuCustomRenderFragment";
    }
}
