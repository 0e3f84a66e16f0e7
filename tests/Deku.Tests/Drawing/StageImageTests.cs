using SkiaSharp;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Drawing.SkiaSharp;
using WelreLio.Graphics;
using WelreLio.OffscreenStage;
using Xunit;
using Color = WelreLio.Graphics.Color;

namespace Deku.Tests.Drawing;

public class StageImageTests
{
    [Theory]
    [InlineData(".png", SKEncodedImageFormat.Png)]
    [InlineData(".webp", SKEncodedImageFormat.Webp)]
    public async Task TextIcon_IsRenderedOffscreenToAFileOfTheAskedSizeAndFormat(string extension, SKEncodedImageFormat format)
    {
        var configuration = TestEnvironment.CreateConfiguration();
        var platform = TestEnvironment.Platform;
        var graphics = new SkiaSharpGraphicsManager(new DefaultSkiaNativeImageLoader(), new SkiaSystemTypefaceManager());
        var maker = new EmojiPngMaker("W", Color.FromArgb(255, 0, 0), Color.Black, "DejaVu Sans", graphics.CreateStage());

        var path = await new StageDiskImageGenerator(graphics, new CoreFilePathResolver(platform, configuration))
            .GetOnDiskIconFromTextAsync(maker, extension, 256, 256);

        using var codec = SKCodec.Create(path);
        Assert.Equal(format, codec.EncodedFormat);
        Assert.Equal(new SKSizeI(256, 256), codec.Info.Size);
        using var bitmap = SKBitmap.Decode(path);
        Assert.Contains(Enumerable.Range(0, 256 * 256), i => bitmap.GetPixel(i % 256, i / 256) is { Red: > 200, Green: < 50, Alpha: 255 });
    }
}
