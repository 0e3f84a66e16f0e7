/*
 * Links one user-picked folder in place to the current item. The command is visible on desktop
 * outside brain box items and enabled by write access alone. Execution asks the platform picker
 * for a folder, stops when nothing comes back, and passes the first path to the brain context as
 * an External disposition, leaving conflicts to the user. A failure anywhere in that path is
 * logged and not rethrown.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Links a single folder picked by the user in place to the current item.
    /// </summary>
    public class LinkToFolderAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static LinkToFolderAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.LinkToFolderAttachmentCommand");
            Ids[typeof(LinkToFolderAttachmentCommand)] = "Attachment.LinkToFolderAttachment";
        }

        public LinkToFolderAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && !IsBrainBoxItem);
        }

        public override Task<bool> CanExecuteAsync()
        {
            // Only CanWrite is checked here, so the platform and brain box conditions affect
            // visibility but not whether the command can execute.
            return Task.FromResult(CanWrite);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                var platformUtilities = InteractionManager.ServiceProvider.GetRequiredService<IPlatformUtilities>();
                // This call requests a folder picker without multiple selection, and an empty
                // result means cancelled.
                var selectedPaths = await platformUtilities.HandleOpenFileFolderPickerAsync(null, true, false);

                if (selectedPaths.Length == 0)
                {
                    return;
                }

                // Only the first path is used, even if the picker returns more than one.
                var folderPath = selectedPaths.First();

                // The single path is passed twice, once inside the External disposition map and
                // once as the trailing path array. The user's ActivateLastCreatedThought setting
                // is passed along unchanged.
                await BrainContext.AttachPathsToExistingEntityAsync(
                    ActionItem,
                    BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.External, new[] { folderPath }),
                    AttachmentConflictResolution.AskUser,
                    false,
                    InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought,
                    new[] { folderPath });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, so the stack trace is not recorded.
                Logger.Error(LogMessage.Create($"Failed to link folder attachment: {ex.Message}"));
            }
        }
    }
}
