/*
 * Shows file properties for an attachment through the file opener after resolving the attachment's
 * full location; the command is visible only on Deku desktop.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands;

public class ShowPropertiesCommand : AttachmentCommandBaseFullyAsync
{
    static ShowPropertiesCommand() => CommandBase.Ids[typeof(ShowPropertiesCommand)] = "Attachment.ShowProperties";

    public ShowPropertiesCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    /// <summary>
    /// Visibility depends only on the platform, so on Deku desktop the item appears even when it is
    /// disabled.
    /// </summary>
    public override Task <bool> IsVisibleAsync ()
    {
        return Task.FromResult ( InteractionManager.BackendPlatformInfo.IsDekuDesktop );
    }

    public override Task <bool> CanExecuteAsync ()
    {
        // The null check runs first, so Type is never read on a null attachment. The "is ... or
        // ..." is a single pattern, so it does not split the && chain. The item must be available,
        // outside the brain box, and of a file or directory type.
        var canExecute = Attachment != null && IsActionItemAvailable && !IsBrainBoxItem && Attachment.Type is AttachmentType.InternalFile or AttachmentType.ExternalFile or AttachmentType.InternalDirectory or AttachmentType.ExternalDirectory or AttachmentType.SubFile or AttachmentType.SubDirectory;
        return Task.FromResult ( canExecute );
    }

    protected override async Task ExecuteAsync ()
    {
        // The full location is resolved with welrelio's access context, and Brain must be
        // non-null here.
        var filePath = InteractionManager.ServiceProvider.GetRequiredService <IBrainFilePathResolverFactory>()
                                         .CreateWithAccessContext ( BrainContext.Brain!.AccessContext ) !
                                         .ResolveFullAttachmentLocation ( Attachment! );

        await InteractionManager.ServiceProvider.GetRequiredService <IFileOpener>().ShowFilePropertiesAsync ( filePath );
    }
}
