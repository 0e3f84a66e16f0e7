/*
 * Sets the brain's wallpaper from a clipboard image. The image bytes are written to a temporary
 * PNG file, that path is handed to the brain context, and the file is then deleted. The command is
 * visible and enabled only when the clipboard holds an image and the action thought is writeable.
 */
using System.Threading.Tasks;
using System.IO;
using Microsoft.Extensions.Localization;
using Venus;
using Venus.Model;
using VulcanShared.Pages;
using WelreLio.Core.FileSystem;

namespace VulcanShared.Commands
{
    public class PasteWallpaperCommand : VulcanCommandBaseFullyAsync
    {
        static PasteWallpaperCommand()
        {
            Ids[typeof(PasteWallpaperCommand)] = "View.PasteWallpaper";
        }

        public PasteWallpaperCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        public override async Task<bool> CanExecuteAsync() => await IsVisibleAsync();
        public override async Task<bool> IsVisibleAsync() => await DekuBridge.HasImageInClipboardAsync() && IsActionThoughtWriteable;

        protected override async Task ExecuteAsync()
        {
            // A fixed name, so every paste uses the same temp path, and any file left there is
            // overwritten.
            string Filename = "Pasted Wallpaper.png";

            CoreFilePathResolver Resolver = InteractionManager.DependencyResolver.Resolve<CoreFilePathResolver>();
            string tempPath = Resolver.ResolveTempFilePath(Filename);

            byte[] bytes = await DekuBridge.GetClipboardImageAsync();
            // A null or zero-length image shows an error notification and leaves the wallpaper
            // unchanged.
            if (bytes == null || bytes.Length == 0)
            {
                await ShowPasteFailedNotificationAsync();
                return;
            }

            await File.WriteAllBytesAsync(tempPath, bytes);

            await BrainContext.SetOrChangeWallpaperAsync(tempPath);
            // The temp file is removed only after the awaited wallpaper call has completed.
            File.Delete(tempPath);
        }

        private async Task ShowPasteFailedNotificationAsync()
        {
            VenusNotification notif = new VenusNotification(NotificationType.Error)
            {
                Title = Localizer["PlexContextMenu.PasteFailed"],
                Description = Localizer["PlexContextMenu.PasteFailedDesc"]
            };
            // Shown with an auto-dismiss argument of 3000.
            await InteractionManager.ClientInfo.ShowNotificationAndAutoDismissAsync(notif, 3000);
        }
    }
}
