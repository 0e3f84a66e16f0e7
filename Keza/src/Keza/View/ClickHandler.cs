/*
 * Callback for a click, given view coordinates and the text position.
 */
using SkiaSharp;
using Keza.Model;
using Ixlerio.Model;

namespace Keza.View
{
	public delegate void ClickHandler(float x, float y, TextPosition textPosition);

}
