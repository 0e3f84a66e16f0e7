/*
 * Starts a browser download of file attachments on the IsVulcan platform. Only the InternalFile
 * and FileDeleted types qualify. Without a selected attachment, the thought's attachments are
 * filtered to those types. One match downloads at once, and several open a picker that calls
 * DownloadAsync. A download gets a request id from FileDownloadManager for the client and user,
 * then asks the browser to open a file-download URL built on ResourcePrefix in a new tab.
 */
using System.Linq;
using Microsoft.JSInterop;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands
{
    public class DownloadAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        static DownloadAttachmentCommand()
        {
            Ids[typeof(DownloadAttachmentCommand)] = "Attachment.DownloadAttachment";
        }

        public DownloadAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override async Task<bool> IsVisibleAsync()
        {
            // On any other platform the command is hidden even if a downloadable attachment is
            // selected.
            if (!InteractionManager.BackendPlatformInfo.IsVulcan)
            {
                return false;
            }
            if (Attachment != null)
            {
                return CanDownloadAttachment(Attachment);
            }
            var thought = Thought;
            if (thought == null)
            {
                return false;
            }
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType);
            return attachments.Any(CanDownloadAttachment);
        }

        public override async Task<bool> CanExecuteAsync()
        {
            // The platform and type checks come from IsVisibleAsync; execution also needs an
            // available action item. The visibility check runs first, so the thought's attachments
            // may be fetched even when no action item is available.
            return await IsVisibleAsync() && IsActionItemAvailable;
        }

        protected override async Task ExecuteAsync()
        {
            if (Attachment != null)
            {
                await DownloadAsync(Attachment);
                return;
            }

            var thought = Thought;
            if (thought == null)
            {
                return;
            }
            // The filter is the same as in IsVisibleAsync, and the count is taken after filtering.
            // For example, three attachments of which only one is a file give a direct download
            // with no picker.
            var attachments = (await BrainContext.GetAttachmentsForDisplayAsync(thought.Id, thought.SourceType))
                .Where(CanDownloadAttachment)
                .ToList();
            if (attachments.Count == 1)
            {
                await DownloadAsync(attachments[0]);
            }
            else if (attachments.Count > 1 && ActiveBrainDialogs != null)
            {
                await ActiveBrainDialogs.ShowAttachmentPickerForThoughtAsync(attachments, thought.Id, DownloadAsync,
                    Localizer["AttachmentPicker.DownloadTitle"]);
            }
        }

        private bool CanDownloadAttachment(Attachment attachment)
        {
            return attachment.Type == AttachmentType.InternalFile || attachment.Type == AttachmentType.FileDeleted;
        }

        private async Task DownloadAsync(Attachment attachment)
        {
            // The request id is derived from the client id, the attachment and the user id; only
            // the id appears in the URL below.
            var requestId = InteractionManager.FileDownloadManager.GetFileRequestId(
                InteractionManager.ClientInfo.ClientId, attachment, InteractionManager.ClientInfo.UserId);
            // Calls the browser's open function through JS interop with target _blank. The path is
            // ResourcePrefix followed by /file-download/ and the request id.
            await InteractionManager.JSRuntime.InvokeVoidAsync("open",
                $"{InteractionManager.VulcanConfiguration.ResourcePrefix}/file-download/{requestId}", "_blank");
        }
    }
}
