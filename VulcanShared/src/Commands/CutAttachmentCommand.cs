/*
 * Places an attachment's file or folder on the clipboard as a cut, and is offered only when
 * BackendPlatformInfo.IsDekuDesktop is true. CanExecuteAsync accepts six attachment types and
 * rejects notes and IsBrainBoxItem entries. ExecuteAsync resolves the attachment's full path with
 * a resolver built for the current brain's AccessContext. It then sends the same six types to
 * either the file or the folder clipboard call on IFileOpener. Any exception is logged and
 * swallowed, so a failed cut produces no alert.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;

namespace VulcanShared.Commands
{
    public class CutAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger;

        static CutAttachmentCommand()
        {
            Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CutAttachmentCommand");
            // Registers this type's command id in the shared Ids map; the static constructor runs
            // once, before the type is first used.
            Ids[typeof(CutAttachmentCommand)] = "Attachment.CutAttachment";
        }

        public CutAttachmentCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
        {
        }

        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop);
        }

        public override Task<bool> CanExecuteAsync()
        {
            // The accepted types must stay in step with the branches in ExecuteAsync: three are
            // cut as files and three as folders. A type added here without a matching branch only
            // reaches the warning log.
            var canExecute = Attachment != null && IsActionItemAvailable && !IsBrainBoxItem && !Attachment.IsNote &&
                             (Attachment.Type == AttachmentType.InternalFile || Attachment.Type == AttachmentType.NotesV9 ||
                              Attachment.Type == AttachmentType.InternalDirectory || Attachment.Type == AttachmentType.FolderContainer ||
                              Attachment.Type == AttachmentType.FileDeleted || Attachment.Type == AttachmentType.FolderDeleted);
            return Task.FromResult(canExecute);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // The resolver is created on each run from the current brain's AccessContext. If
                // GetService returns null, the chained call throws and the catch below handles it.
                var fullPath = InteractionManager.ServiceProvider
                    .GetService<IBrainFilePathResolverFactory>()
                    .CreateWithAccessContext(BrainContext.Brain.AccessContext)
                    .ResolveFullAttachmentLocation(Attachment);

                var fileOpener = InteractionManager.ServiceProvider.GetService<IFileOpener>();

                if (Attachment.Type == AttachmentType.InternalFile || Attachment.Type == AttachmentType.NotesV9 ||
                    Attachment.Type == AttachmentType.FileDeleted)
                {
                    await fileOpener.CutFileToClipboardAsync(fullPath);
                }
                else if (Attachment.Type == AttachmentType.InternalDirectory || Attachment.Type == AttachmentType.FolderContainer ||
                         Attachment.Type == AttachmentType.FolderDeleted)
                {
                    await fileOpener.CutFolderToClipboardAsync(fullPath);
                }
                else
                {
                    // Reached only for a type outside both branches, which CanExecuteAsync would
                    // normally have rejected.
                    Logger.Warn(LogMessage.Create($"Unsupported attachment type for cutting: {Attachment.Type}"));
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its stack trace, and nothing is
                // rethrown.
                Logger.Error(LogMessage.Create($"Failed to cut attachment {Attachment.Name} to clipboard: {ex.Message}"));
            }
        }
    }
}
