/*
 * Moves items out of the brain box by creating a new child thought under the thought active on the
 * page and attaching the selected item or items to it. ExecuteAsync creates the thought first,
 * then passes each attachment to AddAttachmentAsChildAsync one at a time. For several attachments
 * it loads them by id and sorts them by creation time, so they all land on the one new thought in
 * that order. The created thought is kept in _destinationThought, which the "already exists"
 * dialog's cancel callback reads later to remove that thought.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus.CommandManager;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    /// <summary>
    /// A single-thought variant of moving inbox items: one new child thought receives every
    /// selected attachment, unlike the per-item thoughts of BrainBoxAddAsChildrenCommand.
    /// </summary>
    public class BrainBoxAddAsChildCommand : BrainBoxAttachmentCommandBaseFullyAsync
    {
        /// <summary>
        /// Null until CreateThoughtAsync succeeds; the duplicate dialog and OnCancelCallbackAsync
        /// both rely on it holding the thought made by the latest ExecuteAsync.
        /// </summary>
        private Thought? _destinationThought;
        private static readonly ILogger logger = LogManager.GetLogger($"VulcanShared.Commands.BrainBoxAddAsChildCommand");

        public BrainBoxAddAsChildCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        /// <summary>
        /// Registers the command id once per type, before any instance is used, so the command
        /// framework can look this command up by that key.
        /// </summary>
        static BrainBoxAddAsChildCommand()
        {
            Venus.CommandBase.Ids[typeof(BrainBoxAddAsChildCommand)] = "Attachment.BrainBoxAddAsChild";
        }

        /// <summary>
        /// With several items selected the title comes from the localization key with "Plural"
        /// appended; otherwise the base title is used.
        /// </summary>
        public override Task<string> TitleAsync()
        {
            if (IsMultipleAttachments)
            {
                return Task.FromResult(Localizer[LocalizationId + "Plural"]);
            }

            return base.TitleAsync();
        }

        protected override async Task ExecuteAsync()
        {
            await Task.Run(async () =>
            {
                // The type id is passed only when the active thought is itself a Type; for any
                // other kind null goes in its place.
                var parentThoughtId = PageBrainContext.ActiveThought.Kind == ThoughtKind.Type ? PageBrainContext.ActiveThought.Id : (Guid?)null;

                // Files lose their extension ("report.pdf" becomes "report") while URLs keep their
                // full name; with several items selected the name still comes from the single
                // Attachment property.
                var name = Attachment.Type == AttachmentType.ExternalUrl ? Attachment.Name : Path.GetFileNameWithoutExtension(Attachment.Name);
                // The new thought is linked as a Child of the active thought, and whether it
                // becomes active follows the user's ActivateLastCreatedThought setting.
                var responseCreatedThought = await PageBrainContext.CreateThoughtAsync(PageBrainContext.ActiveThought.Id,
                    LinkRelation.Child,
                    name,
                    ThoughtKind.Normal,
                    parentThoughtId,
                    autoCapitalize: false,
                    processForMultiplesAndLabels: false,
                    activate: InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought);

                // Both a success status and at least one returned thought are required; otherwise
                // nothing is attached and the failure is only logged.
                if (responseCreatedThought.IsSuccess() && responseCreatedThought.Thoughts is { Count: > 0 })
                {
                    // Only the first returned thought is used as the destination.
                    _destinationThought = responseCreatedThought.Thoughts[0];
                    
                    // Handle both single and multiple attachments
                    if (IsMultipleAttachments)
                    {
                        // Get all attachments for batch processing
                        var attachments = new List<Attachment>();
                        // Ids whose lookup returns null are skipped silently, so fewer items than
                        // were selected may be moved.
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
                        
                        // Process attachments as children of the newly created thought sequentially in order
                        foreach (var attachment in attachments)
                        {
                            // Awaited one by one so the attachments are added in the sorted order;
                            // a failure on one item does not stop the loop.
                            await AddAttachmentAsChildAsync(_destinationThought, attachment);
                        }
                    }
                    else
                    {
                        // With one item, the Attachment property is used directly with no id
                        // lookup.
                        await AddAttachmentAsChildAsync(_destinationThought, Attachment);
                    }
                }
                else
                {
                    // Logged only; no dialog is shown and no attachment is touched.
                    logger.Error(LogMessage.Create($"Failed to create new thought to add attachment as child. Response: {responseCreatedThought}"));
                }
            });
        }

        /// <summary>
        /// Attaches one item to childThought and removes it from the box only when the attach call
        /// reports success, so a failed item stays in the box.
        /// </summary>
        private async Task AddAttachmentAsChildAsync(Thought childThought, Attachment attachment)
        {
            // Returns without attaching if the file could not be made available locally; the new
            // thought then stays without this attachment.
            if (!await EnsureFileIsLocalAsync(attachment))
            {
                return;
            }

            // URLs are attached by name and location instead of by a file path on disk.
            if (attachment.Type == AttachmentType.ExternalUrl)
            {
                var attachPathResponse = await PageBrainContext.AttachExternalUrlPathAndGetAttachPathResponseAsync(
                    childThought.Id,
                    Attachment.EntityType.Thought,
                    attachment.Name,
                    attachment.Location);

                if (attachPathResponse.IsSuccess())
                {
                    // Removing from the box after success is what turns the attach into a move.
                    await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                }
                else if (attachPathResponse.Data.AttachmentPathExistsInBrain || attachPathResponse.Data.AttachmentPathExistsOnSource)
                {
                    // The box is hidden before the modal dialog; for multiple items this happens
                    // again for each duplicate found.
                    InteractionManager.ActiveBrainDialogs.HideBrainBox();
                    await InteractionManager.GeneralBrainDialogs.ShowAttachmentAlreadyExistsDialogAsync(
                        attachPathResponse.Data,
                        attachment,
                        PageBrainContext,
                        AttachmentBrainContext,
                        _destinationThought.Id,
                        OnCancelCallbackAsync);
                }
            }
            else
            {
                // Resolves where the box item's file sits on disk, using the access context of the
                // brain that holds the attachment.
                var filename = BrainFilePathResolverFactory.CreateWithAccessContext(AttachmentBrainContext.Brain.AccessContext).ResolveFullAttachmentLocation(attachment);
                var activateLastCreatedThought = InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought;
                // InternalAndRemoveSource with Replace copies the file into the thought, replacing
                // any same-named attachment.
                var response = await PageBrainContext.AttachPathsToExistingEntityAsync(
                    childThought,
                    BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndRemoveSource, filename),
                    AttachmentConflictResolution.Replace,
                    false,
                    activateLastCreatedThought,
                    filename);

                // On failure the box item is kept and nothing is logged here.
                if (response.IsSuccess())
                {
                    await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                }
            }
        }

        /// <summary>
        /// Runs when the user cancels the duplicate dialog: the freshly created thought is deleted
        /// so no empty child is left.
        /// </summary>
        private async Task OnCancelCallbackAsync()
        {
            // With several items the thought is kept, because other attachments may already have
            // been added to it.
            if (_destinationThought != null && !IsMultipleAttachments)
            {
                await PageBrainContext.DeleteThoughtAsync(_destinationThought.Id);
            }
        }
    }
}
