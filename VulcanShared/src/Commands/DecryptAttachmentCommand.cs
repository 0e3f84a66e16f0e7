/*
 * Offers a decrypt entry for attachments whose name ends in .brenc, on the IsDekuDesktop platform.
 * It carries out the action by passing the attachment to AttachmentOpener.ViewAsync. Visibility
 * depends only on the platform and the extension. Execution also needs an available action item,
 * an entry that is not IsBrainBoxItem, and a type of InternalFile or FileDeleted.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class DecryptAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static DecryptAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.DecryptAttachmentCommand");
            Ids[typeof(DecryptAttachmentCommand)] = "Attachment.Decrypt";
        }

        public DecryptAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            // Attachment is null-checked before Name is read, and the extension test ignores case,
            // so FILE.BRENC also qualifies.
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop &&
                                  Attachment != null &&
                                  Attachment.Name.EndsWith(".brenc", StringComparison.OrdinalIgnoreCase));
        }

        public override Task<bool> CanExecuteAsync()
        {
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
                await InteractionManager.AttachmentOpener.ViewAsync(Attachment);
            }
            catch (Exception ex)
            {
                // The failure is only logged, so the user sees no alert from this command.
                Logger.Error(LogMessage.Create($"Failed to preview encrypted attachment: {ex.Message}"));
            }
        }
    }
}
