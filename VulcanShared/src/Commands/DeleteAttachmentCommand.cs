/*
 * Removes attachments from the brain, either the current selection or one taken from the current
 * thought's displayed attachments. A selection is deleted with no confirmation prompt. When
 * several are selected, each id in AttachmentIds is removed in turn and a single alert gives the
 * number that failed. Without a selection, one attachment goes straight to a confirm alert.
 * Several open a picker whose callback raises the same confirm alert. Every path ends in
 * BrainContext.RemoveAttachmentAsync with true as its second argument.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class DeleteAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        static DeleteAttachmentCommand()
        {
            Ids[typeof(DeleteAttachmentCommand)] = "Attachment.DeleteAttachment";
        }

        public DeleteAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override async Task<bool> CanExecuteAsync()
        {
            // Write access is tested first, so a read-only brain never triggers the attachment
            // lookup below.
            if (!IsBrainWriteable)
            {
                return false;
            }
            if (Attachment != null)
            {
                return true;
            }
            var thought = Thought;
            if (thought == null)
            {
                return false;
            }
            // The list is fetched here only to test for any entries; ExecuteAsync fetches it
            // again, so the two results can differ.
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            return attachments.Count > 0;
        }

        protected override async Task ExecuteAsync()
        {
            if (Attachment != null)
            {
                // Each id is removed on its own, and a failure does not stop later removals.
                // Failed ids are counted but not named: for example, two failures out of five give
                // one alert carrying the number 2.
                if (IsMultipleAttachments)
                {
                    var errorIds = new List<Guid>();
                    foreach (var attachmentId in AttachmentIds)
                    {
                        var setResponse = await BrainContext.RemoveAttachmentAsync(attachmentId, true);
                        if (setResponse.HasErrors())
                        {
                            errorIds.Add(attachmentId);
                        }
                    }

                    if (errorIds.Count > 0)
                    {
                        InteractionManager.VenusSession.DisplayAlert(Localizer.Format("UserAlert.ErrorDeletingAttachments", errorIds.Count));
                    }
                }
                else
                {
                    await DeleteAsync(Attachment);
                }
                return;
            }

            var thought = Thought;
            if (thought == null)
            {
                return;
            }
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            // Nothing happens when the list is empty, or when it has several entries but
            // ActiveBrainDialogs is null.
            if (attachments.Count == 1)
            {
                ConfirmAndDelete(attachments[0]);
            }
            else if (attachments.Count > 1 && ActiveBrainDialogs != null)
            {
                await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync(attachments, thought.Id,
                    attachment =>
                    {
                        // Picking an attachment still goes through the confirmation, so the picker
                        // never deletes directly.
                        ConfirmAndDelete(attachment);
                        return Task.CompletedTask;
                    },
                    Localizer["AttachmentPicker.DeleteTitle"]);
            }
        }

        /// <summary>
        /// Buttons and actions pair by index: Delete runs DeleteAsync for this attachment and
        /// Cancel has a null action. The removal lives inside the button's action, so this method
        /// itself changes nothing.
        /// </summary>
        private void ConfirmAndDelete(Attachment attachment)
        {
            InteractionManager.VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.ConfirmDeleteAttachment", attachment.Name),
                null,
                new[] { Localizer["Button.Delete"], Localizer["Button.Cancel"] },
                new Func<Task>[] { () => DeleteAsync(attachment), null });
        }

        private async Task DeleteAsync(Attachment attachment)
        {
            var removeAttachmentResponse = await BrainContext.RemoveAttachmentAsync(attachment.Id, true);
            if (removeAttachmentResponse.HasErrors())
            {
                // Only the first error in the response is shown, appended to the localized message
                // after a colon.
                InteractionManager.VenusSession.DisplayAlert(Localizer["UserAlert.ErrorDeletingAttachment"] + ": " + removeAttachmentResponse.Errors[0]);
            }
        }
    }
}
