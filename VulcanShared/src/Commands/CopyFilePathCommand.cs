/*
 * Puts the full resolved location of an attachment on the clipboard as text. The command appears
 * only on the Deku desktop platform while alternate commands are shown, and it runs only for an
 * available attachment that is not an inbox item. On execution the stored location is resolved by
 * a path resolver built from the brain's access context, and the resulting string is passed to the
 * clipboard service.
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
    public class CopyFilePathCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CopyFilePathCommand");

        public CopyFilePathCommand(VulcanInteractionManager interactionManager) 
            : base(interactionManager)
        {
        }

        static CopyFilePathCommand()
        {
            Venus.CommandBase.Ids[typeof(CopyFilePathCommand)] = "Attachment.CopyFilePath";
        }

        public override Task<bool> IsVisibleAsync()
        {
            // Both conditions must hold, so on other platforms the command stays hidden even while
            // alternate commands are shown.
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && ShowAlternateCommands);
        }

        public override Task<string> TitleAsync()
        {
            // For web addresses the title reads as copying the address.
            if (Attachment?.Type == WelreLio.Core.Model.AttachmentType.ExternalUrl)
            {
                return Task.FromResult(Localizer["Commands.Attachment.CopyUrlAddress"]);
            }

            return base.TitleAsync();
        }

        public override bool IsAlternativeShowing()
        {
            // Returns the same flag that visibility uses, so the command counts as alternative
            // exactly while it can be visible on desktop.
            return ShowAlternateCommands;
        }

        public override Task<bool> CanExecuteAsync()
        {
            // Inbox items are excluded.
            return Task.FromResult(Attachment != null && IsActionItemAvailable && !IsBrainBoxItem);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // The resolver factory is fetched with GetService, so a missing registration
                // yields null and throws at the null-forgiving call below rather than here; the
                // clipboard service uses GetRequiredService instead.
                var filePathResolver = InteractionManager.ServiceProvider.GetService<WelreLio.Core.FileSystem.IBrainFilePathResolverFactory>();
                // Resolves to the full location, the same resolver the copy command uses for
                // files.
                var fullPath = filePathResolver!.CreateWithAccessContext(BrainContext!.Brain.AccessContext).ResolveFullAttachmentLocation(Attachment);
                var clipboardService = InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>();
                // The clipboard is written only after the path has resolved without throwing.
                await clipboardService.SetTextAsync(fullPath);
            }
            catch (Exception ex)
            {
                // Failures, a missing service included, are logged and swallowed.
                Logger.Error(LogMessage.Create($"Failed to copy attachment path '{Attachment.Location}' to clipboard: {ex.Message}"));
            }
        }
    }
}
