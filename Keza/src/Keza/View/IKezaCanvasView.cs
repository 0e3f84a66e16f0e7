using Keza.Model;
using SkiaSharp;

namespace Keza.View
{
	/// <summary>
	/// Needed to abstract away the native code.
	/// </summary>
	public interface IKezaCanvasView
	{
		IKezaSheet KezaSheet { set; }

		// Basic drawing methods...
		//
		void SetNeedsDisplay(SKRect dirtyRect);

		string DebugInfo { set; get; }

		SKRect RequestedLocation { get; }

		SKRect Location { get; set; }
	}
}
