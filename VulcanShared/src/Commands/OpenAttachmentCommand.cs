/*
 * Opens attachments outside the app through InteractionManager.AttachmentOpener. A selected
 * attachment must pass AttachmentCapabilities.CanOpenExternally and must be the only one selected.
 * Without a selection, any thought with at least one displayed attachment qualifies. One
 * attachment opens directly, and several show a picker. The thought path does not apply the
 * CanOpenExternally test.
 */
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class OpenAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger logger;

        static OpenAttachmentCommand()
        {
            // The logger uses the base class's name, so this command's entries are filed under
            // AttachmentCommandBaseFullyAsync.
            logger = LogManager.GetLogger("VulcanShared.Commands.AttachmentCommandBaseFullyAsync");
            Ids[typeof(OpenAttachmentCommand)] = "Attachment.OpenAttachment";
        }

        public OpenAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override async Task<bool> CanExecuteAsync()
        {
            if (Attachment != null)
            {
                // Multiple selections are refused because ExecuteAsync opens only Attachment
                // itself.
                return AttachmentCapabilities.CanOpenExternally(Attachment) && !IsMultipleAttachments;
            }
            var thought = Thought;
            if (thought == null)
            {
                return false;
            }
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            return attachments.Count > 0;
        }

        protected override async Task ExecuteAsync()
        {
            // The null-conditional check covers both a null InteractionManager and a null opener;
            // in either case the command only logs a warning.
            if (InteractionManager?.AttachmentOpener == null)
            {
                logger.Warn(LogMessage.Create("Cannot open attachment - attachment opener is null"));
                return;
            }
            if (Attachment != null)
            {
                await InteractionManager.AttachmentOpener.OpenExternallyAsync(Attachment);
                return;
            }

            var thought = Thought;
            if (thought == null)
            {
                return;
            }

            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            if (attachments.Count == 1)
            {
                await InteractionManager.AttachmentOpener.OpenExternallyAsync(attachments[0]);
            }
            else if (attachments.Count > 1 && ActiveBrainDialogs != null)
            {
                // Unlike the other attachment commands, this picker gets no callback and no title,
                // so what happens on a pick is left to the picker.
                await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync(attachments, thought.Id, null, null);
            }
        }
    }
}
