/*
 * Offers encryption on the IsDekuDesktop platform for attachments that are not notes, not
 * IsBrainBoxItem entries, and not already named .brenc, the extension the decrypt command looks
 * for. Running it closes any content-area attachment preview and then shows the encrypt dialog.
 * The dialog does the actual encryption. Failures while closing the preview or opening the dialog
 * are logged and swallowed.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class EncryptAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static EncryptAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.EncryptAttachmentCommand");
            Ids[typeof(EncryptAttachmentCommand)] = "Attachment.Encrypt";
        }

        public EncryptAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop &&
                                  Attachment != null &&
                                  !Attachment.IsNote &&
                                  !Attachment.Name.EndsWith(".brenc", StringComparison.OrdinalIgnoreCase) &&
                                  !IsBrainBoxItem);
        }

        public override Task<bool> CanExecuteAsync()
        {
            // Compared with IsVisibleAsync, this also limits the type to InternalFile or
            // FileDeleted and needs an available action item. So a folder attachment can be
            // visible without being executable.
            var canExecute = Attachment != null &&
                             IsActionItemAvailable &&
                             !IsBrainBoxItem &&
                             !Attachment.IsNote &&
                             !Attachment.Name.EndsWith(".brenc", StringComparison.OrdinalIgnoreCase) &&
                             (Attachment.Type == AttachmentType.InternalFile || Attachment.Type == AttachmentType.FileDeleted);
            return Task.FromResult(canExecute);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // Awaited so that the preview is closed before the dialog is shown.
                await InteractionManager.InteractionContext.CloseContentAreaAttachmentPreviewAsync();
                InteractionManager.GeneralBrainDialogs.ShowEncryptAttachmentDialog(Attachment);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the user gets no alert.
                Logger.Error(LogMessage.Create($"Failed to show encrypt attachment dialog: {ex.Message}"));
            }
        }
    }
}
