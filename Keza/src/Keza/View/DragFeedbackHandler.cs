/*
 * Callback during a drag; reports the drop action through its out parameter.
 */
using SkiaSharp;
using Keza.Model;
using Ixlerio.Model;

namespace Keza.View
{
	public delegate bool DragFeedbackHandler(object nativeDragInfo, TextPosition textPosition, float x, float y, out DragDropAction dragOperation);

}
