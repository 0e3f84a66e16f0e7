/*
 * Moves inbox items straight onto the thought active on the page, without creating new thoughts.
 * ExecuteAsync either handles the single Attachment or loads every selected id, sorts the loaded
 * items by creation time and passes them one by one to AttachAttachmentAsync. That method makes
 * the file local where needed, attaches it as a URL or a file, and removes the box entry only on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Shares the attach and remove-on-success steps with the two add-as-child commands, but
    /// targets the active thought itself.
    /// </summary>
    public class BrainBoxAttachCommand : BrainBoxAttachmentCommandBaseFullyAsync
    {
        public BrainBoxAttachCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        static BrainBoxAttachCommand()
        {
            Venus.CommandBase.Ids[typeof(BrainBoxAttachCommand)] = "Attachment.BrainBoxAttach";
        }

        /// <summary>
        /// With several items selected the title uses the localization key plus "Plural".
        /// </summary>
        public override Task<string> TitleAsync()
        {
            if (IsMultipleAttachments)
            {
                return Task.FromResult(Localizer[LocalizationId + "Plural"]);
            }

            return base.TitleAsync();
        }

        /// <summary>
        /// Awaits the background work, so the command finishes only after every attachment has been
        /// handled.
        /// </summary>
        protected override async Task ExecuteAsync()
        {
            await Task.Run(async () =>
            {
                // Handle both single and multiple attachments
                if (IsMultipleAttachments)
                {
                    // Get all attachments for batch processing
                    var attachments = new List<Attachment>();
                    // Ids that resolve to null are left out without notice.
                    foreach (var attachmentId in AttachmentIds)
                    {
                        var attachment = await AttachmentBrainContext.GetAttachmentAsync(attachmentId);
                        if (attachment != null)
                        {
                            attachments.Add(attachment);
                        }
                    }
                    
                    // Sort attachments by creation date (oldest first)
                    attachments.Sort((x, y) => x.CreationDateTime.CompareTo(y.CreationDateTime));
                    
                    // Process attachments sequentially in order
                    foreach (var attachment in attachments)
                    {
                         // Each item is awaited before the next, so any duplicate dialog blocks
                         // the remaining items until the user answers it.
                         await AttachAttachmentAsync(attachment);
                    }
                }
                else
                {
                    await AttachAttachmentAsync(Attachment);
                }
            });
        }

        /// <summary>
        /// On failure the box item stays where it is; a failed file attach is not logged.
        /// </summary>
        private async Task AttachAttachmentAsync(Attachment attachment)
        {
            // Items that cannot be made local are skipped with no attach and no removal.
            if (!await EnsureFileIsLocalAsync(attachment))
            {
                return;
            }
            
            if (attachment.Type == AttachmentType.ExternalUrl)
            {
                // ActiveThought is read again for each item, so items follow any change in the
                // active thought during the loop.
                var attachPathResponse = await PageBrainContext.AttachExternalUrlPathAndGetAttachPathResponseAsync(
                    PageBrainContext.ActiveThought.Id,
                    Attachment.EntityType.Thought,
                    attachment.Name,
                    attachment.Location);

                if (attachPathResponse.IsSuccess())
                {
                    await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                }
                else if (attachPathResponse.Data.AttachmentPathExistsInBrain || attachPathResponse.Data.AttachmentPathExistsOnSource)
                {
                    InteractionManager.ActiveBrainDialogs.HideBrainBox();
                    // No cancel callback is passed, since no thought was created here that would
                    // need deleting.
                    await InteractionManager.GeneralBrainDialogs.ShowAttachmentAlreadyExistsDialogAsync(
                        attachPathResponse.Data,
                        attachment,
                        PageBrainContext,
                        AttachmentBrainContext,
                        PageBrainContext.ActiveThought.Id);
                }
            }
            else
            {
                // Resolves the file location through the brain that holds the attachment.
                var filename = BrainFilePathResolverFactory.CreateWithAccessContext(AttachmentBrainContext.Brain.AccessContext).ResolveFullAttachmentLocation(attachment);
                var activateLastCreatedThought = InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought;
                var response = await PageBrainContext.AttachPathsToExistingEntityAsync(
                    PageBrainContext.ActiveThought,
                    BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndRemoveSource, filename),
                    AttachmentConflictResolution.Replace,
                    false,
                    activateLastCreatedThought,
                    filename);

                // Removal after success makes this a move rather than a copy.
                if (response.IsSuccess())
                {
                    await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                }
            }
        }

    }
}
