/*
 * Sends a tag request to whichever surface is open. The create-thought dialog's tag menu is tried
 * first, then the properties dialog's tag field, and otherwise the tags page is shown. The command
 * is enabled whenever a brain context exists.
 */
using WelreLio.Client;
using WelreLio.Sys;
using Venus;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ActivateTagCommand : VulcanCommandBase
{
    static ActivateTagCommand() => CommandBase.Ids[typeof(ActivateTagCommand)] = "Brain.ActivateTag";

    public ActivateTagCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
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
            // label "ActivateTagCommand.Execute.ActivateTagMenu" and is not awaited. If the dialog
            // or its selector is null, nothing runs, but the method still returns here.
            InteractionManager.GeneralBrainDialogs!.CreateThoughtDialog?.ThoughtSelector?.ActivateTagMenu ().EnableExceptionLogging (nameof(ActivateTagCommand) + "." + nameof(Execute) + "." + nameof(ThoughtSelector.ActivateTagMenu) );
            return;
        }

        var isPropertiesDialogShowing = InteractionManager.ActiveBrainDialogs?.IsPropertiesDialogShowing ?? false;
        if ( isPropertiesDialogShowing )
        {
            InteractionManager.ActiveBrainDialogs!.PropertiesDialog!.ActivateTag ();
            return;
        }

        InteractionManager.PageContainer.ShowTags ();
    }

    public override string GetToolbarRenderFragmentId ()
    {
        return "TagsMenuCustomRenderFragment";
    }
}
