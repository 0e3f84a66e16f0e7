/*
 * Lets the user pick files or folders with the platform picker and attaches the chosen paths to
 * the current action item with External disposition. Visibility needs the IsDekuDesktop platform
 * and an item that is not IsBrainBoxItem; execution needs only CanWrite. An empty selection ends
 * the command with no change. An exception from the picker or from the attach call is logged and
 * swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class LinkToFileAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static LinkToFileAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.LinkToFileAttachmentCommand");
            Ids[typeof(LinkToFileAttachmentCommand)] = "Attachment.LinkToFileAttachment";
        }

        public LinkToFileAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && !IsBrainBoxItem);
        }

        public override Task<bool> CanExecuteAsync()
        {
            return Task.FromResult(CanWrite);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                var platformUtilities = InteractionManager.ServiceProvider.GetRequiredService<IPlatformUtilities>();
                // The arguments null, false and true are passed to the picker as given; the result
                // is a collection of the selected paths.
                var selectedPaths = await platformUtilities.HandleOpenFileFolderPickerAsync(null, false, true);

                if (selectedPaths.Length == 0)
                {
                    return;
                }

                // selectedPaths is passed twice: once mapped to External in the disposition
                // dictionary, and once as the plain path list. Name conflicts go to the user
                // through AskUser. Whether the newest thought is activated follows the user
                // setting.
                await BrainContext.AttachPathsToExistingEntityAsync(
                    ActionItem,
                    BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.External, selectedPaths),
                    AttachmentConflictResolution.AskUser,
                    false,
                    InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought,
                    selectedPaths);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to link file attachment: {ex.Message}"));
            }
        }
    }
}
