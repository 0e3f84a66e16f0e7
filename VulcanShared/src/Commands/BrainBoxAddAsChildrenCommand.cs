/*
 * Moves each selected inbox item into its own new child thought under the page's active thought.
 * ExecuteAsync loads the selected attachments by id, sorts them by creation time and, for each one
 * that can be made local, creates a thought named after it and attaches the item there. Successful
 * attaches remove the item from the box; duplicate URLs open a dialog whose cancel deletes that
 * item's thought. All work runs on a background task that the returned Task does not wait for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus.CommandManager;
using VulcanShared.Pages;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Shown only for multi-selection, in contrast to BrainBoxAddAsChildCommand, which handles one
    /// or many items on a single new thought.
    /// </summary>
    public class BrainBoxAddAsChildrenCommand : BrainBoxAttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger logger = LogManager.GetLogger($"VulcanShared.Commands.BrainBoxAddAsChildrenCommand");

        public BrainBoxAddAsChildrenCommand(VulcanInteractionManager interactionManager) 
            : base(interactionManager)
        {
        }

        static BrainBoxAddAsChildrenCommand()
        {
            Venus.CommandBase.Ids[typeof(BrainBoxAddAsChildrenCommand)] = "Attachment.BrainBoxAddAsChildren";
        }

        /// <summary>
        /// The local checks run first, so the base checks only run when several items are selected
        /// and the brain is writeable.
        /// </summary>
        public override async Task<bool> IsVisibleAsync()
        {
            // Shown only when several items are selected and welrelio can be written, and then
            // only if the base checks pass as well.
            var result = IsBrainWriteable && IsMultipleAttachments;
            if (result)
            {
                result = await base.IsVisibleAsync();
            }
            
            return result;
        }

        /// <summary>
        /// Execution uses the same test as visibility, so the base CanExecuteAsync check on
        /// CanEditBrain is not applied here; IsBrainWriteable gates instead.
        /// </summary>
        public override Task<bool> CanExecuteAsync()
        {
            return IsVisibleAsync();
        }

        /// <summary>
        /// Returns a completed task at once; callers awaiting the command finish before any thought
        /// is created.
        /// </summary>
        protected override Task ExecuteAsync()
        {
            // EnableExceptionLogging makes exceptions thrown inside the background work get logged
            // instead of being lost.
            Task.Run(async () =>
            {
                // Get the current active thought to use as the parent
                var activeThought = PageBrainContext.ActiveThought;
                
                // Convert AttachmentIds to a list and sort by creation date (oldest first)
                var attachments = new List<Attachment>();
                // Null lookups are skipped; if every lookup fails the loop below runs zero times
                // and nothing changes.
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
                
                // Track whether welrelio box has been hidden
                bool brainBoxHidden = false;
                
                // Items are processed one by one in creation order, each getting a new thought
                // that is created and filled before the next item starts.
                foreach (var attachment in attachments)
                {
                    // An item that cannot be made local is skipped before its thought is created,
                    // so no empty thought is left for it.
                    if (!await EnsureFileIsLocalAsync(attachment))
                    {
                        continue;
                    }

                    // Create a new child thought under the current active thought
                    var parentThoughtId = activeThought.Kind == ThoughtKind.Type ? activeThought.Id : (Guid?)null;
                    
                    // For example "notes.txt" gives a thought named "notes", while a URL item
                    // keeps its full name.
                    var name = attachment.Type == AttachmentType.ExternalUrl ? attachment.Name : Path.GetFileNameWithoutExtension(attachment.Name);
                    // A failure here is logged and the loop moves on to the next attachment.
                    var responseCreatedThought = await PageBrainContext.CreateThoughtAsync(activeThought.Id,
                        LinkRelation.Child,
                        name,
                        ThoughtKind.Normal,
                        parentThoughtId,
                        autoCapitalize: false,
                        processForMultiplesAndLabels: false,
                        activate: InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought);

                    // Only a success status with at least one thought counts; the first thought
                    // returned becomes this item's target.
                    if (responseCreatedThought.IsSuccess() && responseCreatedThought.Thoughts is { Count: > 0 })
                    {
                        var childThought = responseCreatedThought.Thoughts[0];
                        
                        // Add the attachment to the newly created child thought
                        if (attachment.Type == AttachmentType.ExternalUrl)
                        {
                            // URLs attach by name and location; on success the box entry is
                            // removed, making this a move.
                            var attachPathResponse = await PageBrainContext.AttachExternalUrlPathAndGetAttachPathResponseAsync(
                                childThought.Id,
                                Attachment.EntityType.Thought,
                                attachment.Name,
                                attachment.Location);

                            if (attachPathResponse.IsSuccess())
                            {
                                await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                            }
                            else if (attachPathResponse.Data.AttachmentPathExistsInBrain || attachPathResponse.Data.AttachmentPathExistsOnSource)
                            {
                                // The box is hidden before the first duplicate dialog only;
                                // brainBoxHidden keeps later dialogs from hiding it again.
                                if (!brainBoxHidden)
                                {
                                    InteractionManager.ActiveBrainDialogs.HideBrainBox();
                                    brainBoxHidden = true;
                                }
                                // The dialog is awaited, so the loop waits for the user's answer
                                // before handling the next item.
                                await InteractionManager.GeneralBrainDialogs.ShowAttachmentAlreadyExistsDialogAsync(
                                    attachPathResponse.Data,
                                    attachment,
                                    PageBrainContext,
                                    AttachmentBrainContext,
                                    childThought.Id,
                                    async () =>
                                    {
                                        // Cancel removes just this item's thought, which was
                                        // created only for it, leaving children for other items
                                        // untouched.
                                        await PageBrainContext.DeleteThoughtAsync(childThought.Id);
                                    });
                            }
                        }
                        else
                        {
                            // The file path is resolved through the brain that holds the
                            // attachment, not the page's brain.
                            var filename = BrainFilePathResolverFactory.CreateWithAccessContext(AttachmentBrainContext.Brain.AccessContext).ResolveFullAttachmentLocation(attachment);
                            var activateLastCreatedThought = InteractionManager.ClientInfo.UserSettings.ActivateLastCreatedThought;
                            var response = await PageBrainContext.AttachPathsToExistingEntityAsync(
                                childThought,
                                BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndRemoveSource, filename),
                                AttachmentConflictResolution.Replace,
                                false,
                                activateLastCreatedThought,
                                filename);

                            // A failed file attach keeps the box item and leaves the new child
                            // thought in place with no attachment.
                            if (response.IsSuccess())
                            {
                                await AttachmentBrainContext.RemoveAttachmentAsync(attachment.Id);
                            }
                        }
                    }
                    else
                    {
                        // The message is the same as in the single-child command, so log lines
                        // from the two cannot be told apart by text.
                        logger.Error(LogMessage.Create($"Failed to create new thought to add attachment as child. Response: {responseCreatedThought}"));
                    }
                }
            }).EnableExceptionLogging();

            // Completes immediately; progress and errors of the background work are not reported
            // through this task.
            return Task.CompletedTask;
        }
    }
}
