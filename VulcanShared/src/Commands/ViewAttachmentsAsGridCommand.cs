/*
 * Switches the attachments view to grid by storing the mode's name in the brain settings. The
 * command is shown only when a brain context exists, the mode is not already Grid, and the item is
 * outside the brain box.
 */
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ViewAttachmentsAsGridCommand : AttachmentCommandBaseFullyAsync
{
    static ViewAttachmentsAsGridCommand() => CommandBase.Ids[typeof(ViewAttachmentsAsGridCommand)] = "Attachment.ViewAttachmentsAsGrid";

    public ViewAttachmentsAsGridCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override Task <bool> IsVisibleAsync ()
    {
        if ( !IsBrainContextAvailable )
        {
            return Task.FromResult ( false );
        }

        var isNotGridView = BrainSettings.AttachmentsViewMode != AttachmentsViewMode.Grid;

        return Task.FromResult ( isNotGridView && !IsBrainBoxItem );
    }

    public override async Task <bool> CanExecuteAsync ()
    {
        return await IsVisibleAsync ();
    }

    protected override async Task ExecuteAsync ()
    {
        // This stores the text "Grid". From then on, this command is hidden, and the list
        // command's mode test passes instead.
        await InteractionManager.SetBrainSettingAsync ( BrainSettingKey.AttachmentsViewMode , AttachmentsViewMode.Grid.ToString () );
    }
}
