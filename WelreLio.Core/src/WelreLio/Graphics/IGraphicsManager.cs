/*
 * Creates stages and offscreen renderers of a given width and height, and exposes an image
 * manager.
 */
using WelreLio.Graphics.Imaging;
using WelreLio.OffscreenStage;

namespace WelreLio.Graphics
{
	public interface IGraphicsManager
	{
		Stage CreateStage();

		IImageManager ImageManager { get; }

		IOffscreenStageRenderer CreateOffscreenStageRenderer(IStageController controller, int width, int height);
	}
}
