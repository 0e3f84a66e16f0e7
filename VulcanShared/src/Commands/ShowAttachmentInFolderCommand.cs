/*
 * Reveals an attachment's file or folder through the file opener on non-mobile Deku. Execution
 * prepares the attachment's directories, makes sure the attachment is downloaded, and then passes
 * the resulting path to ShowFileInFolderAsync. On Deku desktop it also reports the opened folder
 * to the source-directory verifier.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;
using CommandManager = Venus.CommandManager;

namespace VulcanShared.Commands;

[CommandManager.ModifierUpdate]
public class ShowAttachmentInFolderCommand : AttachmentCommandBaseFullyAsync
{
    static ShowAttachmentInFolderCommand() => CommandBase.Ids[typeof(ShowAttachmentInFolderCommand)] = "Attachment.ShowAttachmentInFolder";

    public ShowAttachmentInFolderCommand (VulcanInteractionManager interactionManager) : base (interactionManager)
    {
    }

    /// <summary>
    /// Used by both visibility and enabling. It requires non-mobile Deku, an item outside the brain
    /// box, a targeted attachment, and one of the six file or directory types; every other type,
    /// such as an icon, fails.
    /// </summary>
    private bool IsApplicable
    {
        get
        {
            if ( !InteractionManager.BackendPlatformInfo.IsDeku || InteractionManager.BackendPlatformInfo.IsDekuMobile )
            {
                return false;
            }

            if ( IsBrainBoxItem )
            {
                return false;
            }

            if ( Attachment is not { } attachment )
            {
                return false;
            }

            return attachment.Type is AttachmentType.InternalFile or AttachmentType.ExternalFile or AttachmentType.InternalDirectory or AttachmentType.ExternalDirectory or AttachmentType.SubFile or AttachmentType.SubDirectory;
        }
    }

    public override Task <bool> IsVisibleAsync ()
    {
        // The command is hidden while ShowAlternateCommands is set, yet it stays executable when
        // applicable and an action item exists.
        return Task.FromResult ( IsApplicable && !ShowAlternateCommands );
    }

    public override Task <bool> CanExecuteAsync ()
    {
        return Task.FromResult ( IsApplicable && IsActionItemAvailable );
    }

    protected override async Task ExecuteAsync ()
    {
        // The attachments directory for the source is resolved through a resolver bound to the
        // brain's access context. CreateDirectory does nothing if the directory already exists, so
        // repeated runs don't fail.
        Directory.CreateDirectory ( InteractionManager.ServiceProvider.GetRequiredService <IBrainFilePathResolverFactory>()
                                                                       .CreateWithAccessContext ( BrainContext.Brain!.AccessContext ) !
                                                                       .ResolveAttachmentsDirectory ( Attachment !.SourceId ) );

        await BrainContext.CreateSourceFolderSubDirectoriesIfNotExistsAsync ( Attachment!.SourceId );
        var clientLogic = InteractionManager.ServiceProvider.GetRequiredService <IClientLogic>();
        var downloadHelper = new AttachmentDownloadHelper ( InteractionManager.ServiceProvider , InteractionManager.ClientInfo , Localizer , InteractionManager.BackendPlatformInfo , clientLogic );
        // The path callback passes its result through EnableExceptionLogging, tagged with the
        // command name.
        await downloadHelper.EnsureAttachmentDownloadedAsync (
                Attachment ,
                BrainContext ,
                path => InteractionManager.ServiceProvider.GetRequiredService <IFileOpener>().ShowFileInFolderAsync ( path ).EnableExceptionLogging ( nameof ( ShowAttachmentInFolderCommand ) ) ,
                Localizer["AttachmentPopup.ShowInFolder"] );

        // Only Deku desktop notifies the verifier, passing the brain id and the action item's id.
        if ( IsDekuDesktop )
        {
            InteractionManager.ServiceProvider.GetRequiredService <IAttachmentSourceDirectoryVerifier>()
                              .AttachmentSourceFolderOpened ( BrainContext.Brain.Id , ActionItem!.Id );
        }
    }
}
