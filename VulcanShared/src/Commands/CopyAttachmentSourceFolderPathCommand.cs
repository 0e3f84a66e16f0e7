/*
 * Copies to the clipboard the folder path where the current item's attachments are stored, on
 * desktop only. It is an alternate command, shown only when ShowAlternateCommands is set, and it
 * uses the synchronous visibility and execution checks of the command base. Errors while resolving
 * or copying are logged and swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;
using Venus.CommandManager;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Commands
{
    [ModifierUpdate]
    public class CopyAttachmentSourceFolderPathCommand : VulcanCommandBaseAsync
    {
        private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CopyAttachmentSourceFolderPathCommand");

        public CopyAttachmentSourceFolderPathCommand(VulcanInteractionManager interactionManager) 
            : base(interactionManager)
        {
        }

        static CopyAttachmentSourceFolderPathCommand()
        {
            Venus.CommandBase.Ids[typeof(CopyAttachmentSourceFolderPathCommand)] = "Attachment.CopyAttachmentSourceFolderPath";
        }

        /// <summary>
        /// Needs both the desktop platform and the alternate-commands mode to appear.
        /// </summary>
        public override bool IsVisible()
        {
            return InteractionManager.BackendPlatformInfo.IsDekuDesktop && ShowAlternateCommands;
        }

        /// <summary>
        /// Marks the command as alternative exactly while alternate commands are showing.
        /// </summary>
        public override bool IsAlternativeShowing()
        {
            return ShowAlternateCommands;
        }

        /// <summary>
        /// Execution also requires AllowPro, which visibility does not check.
        /// </summary>
        public override bool CanExecute()
        {
            return InteractionManager.BackendPlatformInfo.IsDekuDesktop && AllowPro;
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                var filePathResolver = InteractionManager.ServiceProvider.GetService<WelreLio.Core.FileSystem.IBrainFilePathResolverFactory>();
                // Resolves the attachments folder for the action item's id, not the path of one
                // attachment; both BrainContext and ActionItem are assumed non-null here.
                var fileSystemPath = filePathResolver!.CreateWithAccessContext(BrainContext!.Brain.AccessContext).ResolveAttachmentsDirectory(ActionItem!.Id);
                var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
                await clipboardService.SetTextAsync(fileSystemPath);
            }
            catch (Exception ex)
            {
                // The exception message is logged and the clipboard is left unchanged.
                Logger.Error(LogMessage.Create($"Failed to copy attachment source folder path to clipboard: {ex.Message}"));
            }
        }
    }
}
