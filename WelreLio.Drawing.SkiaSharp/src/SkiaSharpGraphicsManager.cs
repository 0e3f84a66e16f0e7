/*
 * Builds the SkiaSharp graphics objects. A single image manager, made from the given native
 * loader, is shared by every Stage this creates, and each Stage gets its own SkiaSharpGraphics.
 * Offscreen renderers are created separately from the controller and size.
 */
using WelreLio.Graphics;
using WelreLio.Graphics.Imaging;
using WelreLio.OffscreenStage;
using WelreLio.SkiaCommon;

namespace WelreLio.Drawing.SkiaSharp
{
    public sealed class SkiaSharpGraphicsManager : IGraphicsManager
    {
        private readonly SkiaSharpImageManager imageManager;
        private readonly ISkiaTypefaceManager skiaTypefaceManager;

        public IImageManager ImageManager => imageManager;

        public IOffscreenStageRenderer CreateOffscreenStageRenderer(IStageController controller, int width, int height)
        {
            return new SkiaSharpOffscreenStageRenderer(controller, width, height);
        }

        public SkiaSharpGraphicsManager(ISkiaNativeImageLoader skiaNativeImageLoader, ISkiaTypefaceManager skiaTypefaceManager)
        {
            // Built once here, so each stage sees the images that any other stage has loaded.
            imageManager = new SkiaSharpImageManager(skiaNativeImageLoader);
            this.skiaTypefaceManager = skiaTypefaceManager;
        }

        public Stage CreateStage()
        {
            return new Stage(new SkiaSharpGraphics(imageManager, skiaTypefaceManager), 0.0f);
        }
    }
}
