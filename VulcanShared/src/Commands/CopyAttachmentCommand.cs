/*
 * Copies an attachment to the system clipboard from desktop. URL attachments copy their location
 * as text, while file-like attachments resolve to a path on disk and hand it to the file opener as
 * either a file or a folder copy, depending on the type. Any exception while copying is logged and
 * not rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands
{
    public class CopyAttachmentCommand : AttachmentCommandBaseFullyAsync
    {
        /// <summary>
        /// The logger name includes an "Attachment" segment that is not in the namespace.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CopyAttachmentCommand");

        public CopyAttachmentCommand(VulcanInteractionManager interactionManager) 
            : base(interactionManager)
        {
        }

        static CopyAttachmentCommand()
        {
            Venus.CommandBase.Ids[typeof(CopyAttachmentCommand)] = "Attachment.CopyAttachment";
        }

        /// <summary>
        /// Visibility depends only on the platform; whether it applies to the item is decided in
        /// CanExecuteAsync.
        /// </summary>
        public override Task<bool> IsVisibleAsync()
        {
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop);
        }

        /// <summary>
        /// Requires an attachment that is not an inbox item and is one of seven listed types;
        /// anything else cannot run.
        /// </summary>
        public override Task<bool> CanExecuteAsync()
        {
            var applicable = Attachment != null
                           && IsActionItemAvailable
                           && !IsBrainBoxItem
                           && Attachment.Type is AttachmentType.InternalFile or AttachmentType.NotesV9 or AttachmentType.Image
                               or AttachmentType.InternalDirectory or AttachmentType.Archive or AttachmentType.Markdown
                               or AttachmentType.ExternalUrl;
            return Task.FromResult(applicable);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // The null-forgiving operator relies on CanExecuteAsync having checked that
                // Attachment is not null.
                if (Attachment!.Type == AttachmentType.ExternalUrl)
                {
                    var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
                    await clipboardService.SetTextAsync(Attachment.Location);
                }
                else
                {
                    // GetService returns null when the service is missing; the following
                    // dereference then throws and is caught below.
                    var filePathResolver = InteractionManager.ServiceProvider.GetService<IBrainFilePathResolverFactory>();
                    var fileSystemPath = filePathResolver!.CreateWithAccessContext(BrainContext!.Brain.AccessContext).ResolveFullAttachmentLocation(Attachment);
                    var fileOpener = InteractionManager.ServiceProvider.GetService<IFileOpener>();
                    // Single-file types are copied as a file.
                    if (Attachment.Type is AttachmentType.InternalFile or AttachmentType.Markdown or AttachmentType.Image)
                    {
                        await fileOpener!.CopyFileToClipboardAsync(fileSystemPath);
                    }
                    else if (Attachment.Type is AttachmentType.InternalDirectory or AttachmentType.Archive or AttachmentType.NotesV9)
                    {
                        // Directory-like types, including archives and NotesV9, are copied as a
                        // folder.
                        await fileOpener!.CopyFolderToClipboardAsync(fileSystemPath);
                    }
                    else
                    {
                        // Any other type is only logged as a warning, and nothing is put on the
                        // clipboard.
                        Logger.Warn(LogMessage.Create($"Unsupported attachment type for copying: {Attachment.Type}"));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged with the message only; the user is not told.
                Logger.Error(LogMessage.Create($"Failed to copy attachment {Attachment.Name} to clipboard: {ex.Message}"));
            }
        }
    }
}
