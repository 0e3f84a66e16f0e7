/*
 * Implements the native image loader without file type icons: every lookup returns null.
 */
using SkiaSharp;

namespace WelreLio.Drawing.SkiaSharp
{
    public class DefaultSkiaNativeImageLoader : ISkiaNativeImageLoader
    {
        public SKBitmap LoadTypeIconForFile(string filePath)
        {
            return null;
        }
    }
}
