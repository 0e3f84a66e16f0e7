/*
 * Opens the current action item's attachments directory with the file opener, on the IsDeku
 * platform but not IsDekuMobile. Before opening, it ensures the directory and its source-folder
 * subdirectories exist. If the item has top-level attachments, AttachmentDownloadHelper downloads
 * the non-local ones. After the folder opens on IsDekuDesktop, the opening is reported to
 * IAttachmentSourceDirectoryVerifier. Unlike the other attachment commands here, it uses the
 * synchronous IsVisible and CanExecute of VulcanCommandBaseAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;
using CommandManager = Venus.CommandManager;

namespace VulcanShared.Commands
{
    [CommandManager.ModifierUpdate]
    public class OpenAttachmentSourceFolderCommand : VulcanCommandBaseAsync
    {
        static OpenAttachmentSourceFolderCommand()
        {
            Ids[typeof(OpenAttachmentSourceFolderCommand)] = "Attachment.OpenAttachmentSourceFolder";
        }

        public OpenAttachmentSourceFolderCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override bool IsVisible()
        {
            // Hidden while ShowAlternateCommands is true, though CanExecute does not look at that
            // flag.
            return InteractionManager.BackendPlatformInfo.IsDeku
                && !InteractionManager.BackendPlatformInfo.IsDekuMobile
                && !ShowAlternateCommands;
        }

        public override bool CanExecute()
        {
            // Beyond the platform test, execution needs AllowPro and an available brain context,
            // which ExecuteAsync relies on throughout.
            return InteractionManager.BackendPlatformInfo.IsDeku
                && !InteractionManager.BackendPlatformInfo.IsDekuMobile
                && AllowPro
                && IsBrainContextAvailable;
        }

        /// <summary>
        /// The label follows IsThoughtAvailable: true gives Commands.Attachment.OpenThoughtFolder
        /// and false gives Commands.Attachment.OpenLinkFolder. The keyboard map always uses a
        /// single fixed id.
        /// </summary>
        public override string LocalizationId => "Commands.Attachment.Open" + (IsThoughtAvailable ? "ThoughtFolder" : "LinkFolder");

        public override string LocalizationIdForKeyboardMap => "Commands.Attachment.OpenAttachmentSourceFolder";

        protected override async Task ExecuteAsync()
        {
            var resolver = InteractionManager.ServiceProvider.GetRequiredService<IBrainFilePathResolverFactory>()
                .CreateWithAccessContext(BrainContext.Brain.AccessContext);
            var attachmentDirectory = resolver.ResolveAttachmentsDirectory(ActionItem.Id);
            // Directory.CreateDirectory does nothing if the directory already exists, so repeated
            // runs are harmless and the opener later gets an existing path.
            Directory.CreateDirectory(attachmentDirectory);
            await BrainContext.CreateSourceFolderSubDirectoriesIfNotExistsAsync(ActionItem.Id);

            var topLevelResponse = await BrainContext.GetTopLevelAttachmentsAsync(ActionItem.Id, ActionItem.SourceType, false);
            // The download step is skipped when the lookup fails, returns null or finds no
            // attachments; the folder is still opened.
            if (topLevelResponse.IsSuccess() && topLevelResponse.Item != null && topLevelResponse.Item.Count > 0)
            {
                var clientLogic = InteractionManager.ServiceProvider.GetRequiredService<IClientLogic>();
                var downloadHelper = new AttachmentDownloadHelper(
                    InteractionManager.ServiceProvider,
                    InteractionManager.ClientInfo,
                    Localizer,
                    InteractionManager.BackendPlatformInfo,
                    clientLogic);
                // BrainContext, the true flag and the Button.Ignore localization key are passed to
                // the helper as given.
                await downloadHelper.DownloadNonLocalAttachmentsAsync(
                    topLevelResponse.Item,
                    BrainContext,
                    true,
                    "Button.Ignore");
            }
            // Every earlier step is awaited, so the folder opens only after the directories exist
            // and any downloads have finished.
            await InteractionManager.ServiceProvider.GetRequiredService<IFileOpener>().OpenFileAsync(attachmentDirectory);
            if (IsDekuDesktop)
            {
                // The brain id and action item id identify which source folder was opened.
                InteractionManager.ServiceProvider.GetRequiredService<IAttachmentSourceDirectoryVerifier>().
                    AttachmentSourceFolderOpened(BrainContext.Brain.Id, ActionItem.Id);
            }
        }
    }
}
