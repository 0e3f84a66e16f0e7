/*
 * Offers permanent decryption of ".brenc" attachments on the desktop platform. Visibility depends
 * only on the platform and the extension, while execution also needs the action item, excludes
 * brain box items, and limits the type to InternalFile or FileDeleted. Running the command passes
 * the attachment to the general dialogs and logs any exception instead of rethrowing it.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Hands the encrypted attachment to a dialog that removes its encryption for good, as opposed
    /// to the view-only DecryptAttachmentCommand.
    /// </summary>
    public class DecryptPermanentlyAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static DecryptPermanentlyAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.DecryptPermanentlyAttachmentCommand");
            Ids[typeof(DecryptPermanentlyAttachmentCommand)] = "Attachment.DecryptPermanently";
        }

        public DecryptPermanentlyAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            // The null check comes before the Name test, so short-circuiting keeps Name from being
            // read when there is no attachment.
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop &&
                                  Attachment != null &&
                                  Attachment.Name.EndsWith(".brenc", StringComparison.OrdinalIgnoreCase));
        }

        public override Task<bool> CanExecuteAsync()
        {
            // The extension test matches the visibility check, and the type test is added on top
            // of it. An attachment of another type whose name ends in ".brenc" is shown but cannot
            // run.
            var canExecute = Attachment != null &&
                             IsActionItemAvailable &&
                             !IsBrainBoxItem &&
                             Attachment.Name.EndsWith(".brenc", StringComparison.OrdinalIgnoreCase) &&
                             (Attachment.Type == AttachmentType.InternalFile || Attachment.Type == AttachmentType.FileDeleted);
            return Task.FromResult(canExecute);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // An exception from the dialog is caught below, so callers see the command finish
                // normally.
                await InteractionManager.GeneralBrainDialogs.ShowDecryptAttachmentPermanentlyAsync(Attachment);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to decrypt attachment permanently: {ex.Message}"));
            }
        }
    }
}
