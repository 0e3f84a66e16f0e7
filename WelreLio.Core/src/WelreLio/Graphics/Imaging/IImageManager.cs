using System;
using CoreFx.System.Drawing;

namespace WelreLio.Graphics.Imaging
{
	/// <summary>
	/// Tracks images by ImageKey. It answers presence and size queries, loads images queued or
	/// directly, removes them by file path, and raises ImageLoaded.
	/// </summary>
	public interface IImageManager
	{
		bool HasImage(ImageKey key);

		SizeF GetSize(ImageKey key);
		
		void EnqueueImage(ImageKey key);

		void LoadImage(ImageKey key);
		
		void RemoveImage(string filePath);

		event EventHandler<ImageLoadedEventArgs> ImageLoaded;
	}

	/// <summary>
	/// Scaling choices for an image; CoverRectangle is 0, the default.
	/// </summary>
	public enum ImageScaleStyle
	{
		CoverRectangle,
		FitInsideRectangle
	}
}
