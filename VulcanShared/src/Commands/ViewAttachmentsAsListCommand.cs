/*
 * Switches the attachments view to list by storing the mode's name in the brain settings. The
 * command is shown only when a brain context exists, the mode is not already List, and the item is
 * outside the brain box.
 */
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class ViewAttachmentsAsListCommand : AttachmentCommandBaseFullyAsync
{
    static ViewAttachmentsAsListCommand() => CommandBase.Ids[typeof(ViewAttachmentsAsListCommand)] = "Attachment.ViewAttachmentsAsList";

    public ViewAttachmentsAsListCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    public override Task <bool> IsVisibleAsync ()
    {
        if ( !IsBrainContextAvailable )
        {
            return Task.FromResult ( false );
        }

        var isNotListView = BrainSettings.AttachmentsViewMode != AttachmentsViewMode.List;

        return Task.FromResult ( isNotListView && !IsBrainBoxItem );
    }

    public override async Task <bool> CanExecuteAsync ()
    {
        return await IsVisibleAsync ();
    }

    protected override async Task ExecuteAsync ()
    {
        // This stores the text "List". From then on, this command is hidden, and the grid
        // command's mode test passes instead.
        await InteractionManager.SetBrainSettingAsync ( BrainSettingKey.AttachmentsViewMode , AttachmentsViewMode.List.ToString () );
    }
}
