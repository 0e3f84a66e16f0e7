/*
 * Opens the edit-URL dialog for attachments whose Location passes Utils.IsValidURL with false as
 * its second argument. With a selected attachment, the dialog opens at once. Otherwise the
 * thought's attachments are filtered by the same test: one match opens the dialog directly and
 * several show a picker first. Execution is refused on a read-only brain or when several
 * attachments are selected, but visibility ignores both conditions.
 */
using System.Linq;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class EditAttachmentLocationCommand : AttachmentCommandBaseFullyAsync
    {
        static EditAttachmentLocationCommand()
        {
            Ids[typeof(EditAttachmentLocationCommand)] = "Attachment.EditAttachmentLocation";
        }

        public EditAttachmentLocationCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override async Task<bool> IsVisibleAsync()
        {
            if (Attachment != null)
            {
                return CanEditAttachmentLocation(Attachment);
            }
            var thought = Thought;
            if (thought == null)
            {
                return false;
            }
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            return attachments.Any(CanEditAttachmentLocation);
        }

        public override async Task<bool> CanExecuteAsync()
        {
            // These checks need no lookup, so running them first avoids fetching attachments when
            // the answer is already no.
            if (!IsBrainWriteable || IsMultipleAttachments)
            {
                return false;
            }
            return await IsVisibleAsync();
        }

        protected override async Task ExecuteAsync()
        {
            if (Attachment != null)
            {
                // The selected attachment is not tested again here; rejecting one whose URL is not
                // valid is left to CanExecuteAsync.
                InteractionManager.ActiveBrainDialogs.ShowEditAttachmentUrlDialog(Attachment);
                return;
            }
            var thought = Thought;
            if (thought == null)
            {
                return;
            }
            var attachments = (await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType))
                .Where(CanEditAttachmentLocation)
                .ToList();
            // A single qualifying attachment skips the picker; with none, nothing happens.
            if (attachments.Count == 1)
            {
                InteractionManager.ActiveBrainDialogs.ShowEditAttachmentUrlDialog(attachments[0]);
            }
            else if (attachments.Count > 1 && ActiveBrainDialogs != null)
            {
                await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync(attachments, thought.Id,
                    attachment =>
                    {
                        InteractionManager.ActiveBrainDialogs.ShowEditAttachmentUrlDialog(attachment);
                        return Task.CompletedTask;
                    },
                    Localizer["AttachmentPicker.EditLocationTitle"]);
            }
        }

        private bool CanEditAttachmentLocation(Attachment attachment)
        {
            // The false argument is passed to Utils.IsValidURL as given; an attachment whose
            // Location fails this test is never offered for editing.
            return Utils.IsValidURL(attachment.Location, false);
        }
    }
}
