using SkiaSharp;

namespace Keza.View
{
	/// <summary>
	/// Callback returning a link preview string and optionally a background color.
	/// </summary>
	public delegate string GetLinkPreviewHandler(out SKColor? backgroundColor);
}
