/*
 * Sets a node's icon from one of its image attachments. The command is visible on the Deku desktop
 * platform for any attachment that is not an inbox item. It runs only when the attachment is
 * available, is of the Image, InternalFile or Markdown type, and its location passes the image
 * check. On execution the location is resolved to a local path and handed, with the node id, to
 * the brain context.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    /// <summary>
    /// Sets an image attachment as the icon of its node.
    /// </summary>
    public class CopyToIconCommand : AttachmentCommandBaseFullyAsync
    {
        private static readonly ILogger Logger = LogManager.GetLogger("VulcanShared.Commands.Attachment.CopyToIconCommand");

        public CopyToIconCommand(VulcanInteractionManager interactionManager) 
            : base(interactionManager)
        {
        }

        static CopyToIconCommand()
        {
            Venus.CommandBase.Ids[typeof(CopyToIconCommand)] = "Attachment.CopyToIcon";
        }

        public override Task<bool> IsVisibleAsync()
        {
            // Visibility does not check the type, so a non-image attachment still shows the
            // command while CanExecuteAsync keeps it disabled.
            return Task.FromResult(InteractionManager.BackendPlatformInfo.IsDekuDesktop && Attachment != null && !IsBrainBoxItem);
        }

        public override Task<bool> CanExecuteAsync()
        {
            // The type test and the image check must both pass; an InternalFile or Markdown item
            // qualifies only when UrlOrPathLooksLikeImage accepts its location.
            var applicable = Attachment != null
                           && IsActionItemAvailable
                           && !IsBrainBoxItem
                           && Attachment.Type is AttachmentType.Image or AttachmentType.InternalFile or AttachmentType.Markdown
                           && AttachmentPreviewHelper.UrlOrPathLooksLikeImage(Attachment.Location);
            return Task.FromResult(applicable);
        }

        protected override async Task ExecuteAsync()
        {
            try
            {
                // A missing resolver factory gives null here and throws at the null-forgiving call
                // on the next line, which the catch then logs.
                var filePathResolver = InteractionManager.ServiceProvider.GetService<WelreLio.Core.FileSystem.IBrainFilePathResolverFactory>();
                var fileSystemPath = filePathResolver!.CreateWithAccessContext(BrainContext!.Brain.AccessContext).ResolveFullAttachmentLocation(Attachment);
                // The icon is set from the resolved local path of the attachment.
                await BrainContext!.SetThoughtIconAsync(Thought!.Id, fileSystemPath);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed; the icon stays as it was.
                Logger.Error(LogMessage.Create($"Failed to assign image {Attachment.Name} as thought icon: {ex.Message}"));
            }
        }
    }
}
