/*
 * Renders a controller's stage off screen into a fixed-size Skia surface and encodes it as WebP or
 * PNG into a stream. The constructor binds the stage to this renderer and its size. Drawing then
 * happens only when RenderToStreamAsync is called.
 */
using WelreLio.Graphics;
using SkiaSharp;
using System.Threading.Tasks;
using WelreLio.OffscreenStage;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Drawing.SkiaSharp
{
    public sealed class SkiaSharpOffscreenStageRenderer 
        : IOffscreenStageRenderer
    {
        private const int WEBP_QUALITY = 70;

        readonly Stage stage;
        readonly IStageController controller;

        readonly int width;
        readonly int height;

        public SkiaSharpOffscreenStageRenderer(
            IStageController controller,
            int width,
            int height)
        {
            this.controller = controller;
            this.width = width;
            this.height = height;

            stage = controller.GetStage();

            stage.PlatformSpecificView = this;
            stage.Resize(width, height);

            // Replaces redraw requests with a no-op, since frames are produced only on demand by
            // RenderToStreamAsync.
            controller.NeedsRedraw_Raw = () => { };
        }

        public async Task RenderToStreamAsync(
            System.IO.Stream stream,
            bool useWebp)
        {
            SKImage image;
            using (SKSurface surface = SKSurface.Create(
                new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul)))
            {
                // Awaited inside the surface scope, before drawing, so the stage content is in
                // place when Draw runs.
                await controller.AddToStageIfNeededAsync();

                stage.PlatformGraphics.SetNativeDrawingContext(surface);

                stage.Draw();
                // The snapshot is taken before the surface is disposed at the end of the using
                // block.
                image = surface.Snapshot();
            }


            SKEncodedImageFormat format = useWebp
                ? SKEncodedImageFormat.Webp
                : SKEncodedImageFormat.Png;

            using SKImage snapshot = image;
            using SKData data = image.Encode(format, WEBP_QUALITY);
            // WEBP_QUALITY is passed for both formats.
            data.SaveTo(stream);

        }
    }
}
