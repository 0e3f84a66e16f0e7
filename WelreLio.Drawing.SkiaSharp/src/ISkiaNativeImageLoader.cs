/*
 * Contract for getting an SKBitmap icon for a file's type.
 */
using SkiaSharp;
using System;

namespace WelreLio.Drawing.SkiaSharp
{
    public interface ISkiaNativeImageLoader
    {
        SKBitmap LoadTypeIconForFile(String filePath);
    }
}
