/*
 * Declares the platform drawing surface. It measures text and draws circles, rectangles, cubics,
 * paths, text, images and the background, using colors and geometry from CoreFx.System.Drawing. It
 * also has the paired members BeforeDraw and AfterDraw, and PreClip and PostClip.
 */
using System.Collections.Generic;
using CoreFx.System.Drawing;
using WelreLio.Core.Model;
using WelreLio.Graphics.Imaging;
using WelreLio.Graphics.Primitives;

namespace WelreLio.Graphics
{
	public interface IPlatformGraphics
	{
		IImageManager ImageManager { get; }

		object PlatformSpecificView { get; set; }

		void SetNativeDrawingContext(object nativeDrawingContext);

		SizeF MeasureText(string text, string fontName, float fontSize);

		int ValidateCutPoint(string text, int cut);

		void DrawCircle(Color fillColor, Color strokeColor, float strokeWidth, PointF center, float radius);

		/// <summary>
		/// Rectangles take an angle, a corner radius, a StrokeDashStyle and a dash phase.
		/// </summary>
		void DrawRectangle(Color fillColor, Color strokeColor, float strokeWidth, RectangleF rectangle, float angle, float cornerRadius, StrokeDashStyle style, float dashPhase);

		/// <summary>
		/// Unlike DrawRectangle and DrawPath, this call takes a bool for dashing rather than a
		/// StrokeDashStyle.
		/// </summary>
		void DrawCubic(Color strokeColor, float strokeWidth, PointF[] points, bool isDashed, float dashPhase);

        /// <summary>
        /// Style defaults to None and dashPhase to 0, so callers can omit both for a solid path.
        /// </summary>
        void DrawPath(Color fillColor, Color strokeColor, float strokeWidth, List<PathBuilder.IPathCommand> pathCommands, StrokeDashStyle style = StrokeDashStyle.None, float dashPhase = 0);

        void DrawText(Color fillColor, string text, string fontName, float fontSize, PointF location, float angle);

		void DrawImage(ImageKey key, RectangleF frame, float opacity, bool animatingUseFastResample);

		Color GetImageColor(ImageKey key);

		void BeforeDraw();

		void AfterDraw();

		void PreClip(RectangleF clipRectangle);

		void PostClip();

		void ClearToTransparent();

		/// <summary>
		/// Takes logical bounds and pixel bounds separately, plus edge and center colors and a
		/// PlexBackgroundGradientStyle.
		/// </summary>
		void DrawBackground(
			ImageKey wallpaperFileImageKey,
			Color edgeColor,
			Color centerColor,
			RectangleF bounds,
			RectangleF pixelBounds,
			ImageLocation imageLocation,
			PlexBackgroundGradientStyle gradientStyle);
	}

	/// <summary>
	/// Dash styles for strokes; None is 0, the default.
	/// </summary>
	public enum StrokeDashStyle
	{
		None,
		Wide,
		Tiny,
	}
}
