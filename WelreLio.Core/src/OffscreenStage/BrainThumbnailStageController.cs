/*
 * Lays out a brain thumbnail on an offscreen stage: a wallpaper image if one was given, a
 * background gradient from the brain settings and, unless the image is the brain icon, the brain
 * name near the bottom. RelayoutAsync computes the wallpaper key and the name's line breaks and
 * font size into a private view model, then sets needsAddToStage. AddToStageIfNeededAsync then
 * clears the stage and draws the scene in three layers: gradient bands in layer 1, text halo in
 * layer 2 and the name in layer 3. The controller never reports itself as active or animating, and
 * it ignores input.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Graphics;
using WelreLio.Core.Model;
using WelreLio.Graphics.Imaging;
using CoreFx.System.Drawing;
using Color = WelreLio.Graphics.Color;

namespace WelreLio.Core.OffscreenStage
{
	public class BrainThumbnailStageController : IStageController
	{
		private readonly BrainSettings brainSettings;
		private readonly bool isBrainIcon;
		private readonly string imageFilePath;
		/// <summary>
		/// Set by RelayoutAsync and cleared after drawing, so each relayout produces one draw.
		/// </summary>
		private bool needsAddToStage = false;
		private bool needsRelayout = false;
		private readonly Stage stage;

		public Stage GetStage() => stage;

		private class ViewModel
		{
			public string BrainName { get; set; }
			public string FontName { get; set; }
			public float FontSize { get; set; }

			public ViewModel()
			{
				Reset();
			}

			public void Reset()
			{
				BrainName = "";
				FontName = "";
				FontSize = 0;
			}
		}

		/// <summary>
		/// Invoked, if set, at the end of RelayoutAsync to ask the host for a redraw.
		/// </summary>
		public Action? NeedsRedraw_Raw { get; set; }
		/// <summary>
		/// Reference size for a 150-unit-wide stage; the font scales with width, so 512 gives 24 ×
		/// 512 / 150 ≈ 81.9.
		/// </summary>
		private const float DEFAULT_FONT_SIZE = 24;

		private ViewModel viewModel = new ViewModel();

		public BrainThumbnailStageController(BrainSettings brainSettings, bool isBrainIcon, string imageFilePath,  Stage stage)
		{
			this.stage = stage;

			this.brainSettings = brainSettings;
			this.isBrainIcon = isBrainIcon;
			this.imageFilePath = imageFilePath;
		}

		public bool IsActive()
		{
			return false;
		}

		public bool ProcessAnimation()
		{
			return false;
		}

		public void RegisterRawInputEvent(StageInputEvent sie, bool noRecurse) { }

		public Task RelayoutAsync()
		{
			viewModel.Reset();
			viewModel.BrainName = brainSettings.BrainName;
			if (!String.IsNullOrEmpty(imageFilePath))
			{
				stage.WallpaperImageKey = new ImageKey()
				{
					ImageRequest = ImageRequest.ForFile(imageFilePath),
					MaxSize = new SizeF(float.PositiveInfinity, float.PositiveInfinity),
					ScaleStyle = ImageScaleStyle.CoverRectangle,
					SourceId = Guid.Empty,
				};
				stage.WallpaperImageLocation = brainSettings.WallpaperImageLocation;
				stage.PlatformGraphics.ImageManager.LoadImage(stage.WallpaperImageKey);
			}
			else
			{
				stage.WallpaperImageKey = ImageKey.Empty;
			}

			stage.BackgroundGradientEdgeColor = brainSettings.Colors.PlexBackgroundTopBottom;
			stage.BackgroundGradientCenterColor = brainSettings.Colors.PlexBackgroundCenter;
			stage.BackgroundGradientStyle = brainSettings.PlexBackgroundGradientStyle;

			viewModel.FontName = ResolvePlexFontName(brainSettings);
			viewModel.FontSize = DEFAULT_FONT_SIZE * (stage.Width / 150f);

			// Scale the font down it it does not fit; otherwise it gets clipped on the right edge.
			var sizedBrainName = stage.PlatformGraphics.MeasureText(viewModel.BrainName, viewModel.FontName, viewModel.FontSize);
			// At width 512 this allows 435.2 units for the name.
			var maxNameWidth = stage.Width * 0.85f;	// leave ~7.5% padding each side
			if (sizedBrainName.Width > maxNameWidth)
			{
				// The font shrinks only when even the two-line split is too wide. For example, a
				// widest line of 600 at font 81.9 gives a factor of 435.2 / 600 ≈ 0.725 and a font
				// size of about 59.4. If the name could not be split, the single-line width is
				// used as widestLine.
				viewModel.BrainName = BreakIntoLines(viewModel.BrainName);
				var widestLine = sizedBrainName.Width;
				var lineBreak = true;
				// if the string IS artificially split, recalculate the width for the longest line
				if (viewModel.BrainName.Contains("\n"))
				{
					var brainNameLines = viewModel.BrainName.Split('\n');
					widestLine = 0;
					foreach (var line in brainNameLines)
					{
						sizedBrainName = stage.PlatformGraphics.MeasureText(line, viewModel.FontName, viewModel.FontSize);
						widestLine = Math.Max(widestLine, sizedBrainName.Width);
					}
					if (widestLine <= maxNameWidth) lineBreak = false;
				}
				if (lineBreak)
				{
					var factor = maxNameWidth / widestLine;
					viewModel.FontSize = viewModel.FontSize * factor;
				}
			}

			needsAddToStage = true;
			NeedsRedraw_Raw?.Invoke();

			return Task.CompletedTask;
		}

		/// <summary>
		/// A local font choice wins unless it is blank or the default, then the brain font under
		/// the same rule. The method returns "" when both are blank or default.
		/// </summary>
		private static string ResolvePlexFontName(BrainSettings brainSettings)
		{
			var fontSelection = brainSettings.LocalFontName;
			if (string.IsNullOrWhiteSpace(fontSelection) || fontSelection == BrainSettings.DefaultFontName)
				fontSelection = brainSettings.FontName;
			if (string.IsNullOrWhiteSpace(fontSelection) || fontSelection == BrainSettings.DefaultFontName)
				return "";
			return fontSelection;
		}

		/// <summary>
		/// Splits the name into two lines at the space or dash nearest its middle. Spaces are
		/// scanned first, and dashes only once no further space follows. On a tie the earlier break
		/// is kept. For example, "My Big Brain" (length 12, target 6) breaks at index 6, giving "My
		/// Big" and "Brain". "Alpha-Beta" breaks after the dash, giving "Alpha-" and "Beta".
		/// </summary>
		private string BreakIntoLines(string line)
		{
			// find the first space or dash character
			int breakPoint = line.IndexOf(' ');
			if (breakPoint == -1)
			{
				breakPoint = line.IndexOf('-');
			}
			if (breakPoint == -1)
			{
				return line;
			}
			// pick the break point closest to the middle of the line
			float targetBreak = line.Length / 2f;
			float currentBreak;
			var firstBreak = breakPoint;
			var prevBreak = breakPoint;
			currentBreak = Math.Abs(targetBreak - firstBreak);

			while (true)
			{
				breakPoint = line.IndexOf(' ', prevBreak + 1);
				if (breakPoint == -1)
				{
					breakPoint = line.IndexOf('-', prevBreak + 1);
				}
				if (breakPoint == -1)
				{
					break;
				}
				if (currentBreak > Math.Abs(targetBreak - breakPoint))
				{
					currentBreak = Math.Abs(targetBreak - breakPoint);
					firstBreak = breakPoint;
				}
				prevBreak = breakPoint;
			}

			// if "-" move to the upper line (don't remove it)
			bool isDash = line.Substring(firstBreak, 1) == "-";
			if (isDash)
			{
				firstBreak++;
			}

			// if break is too close to the beginning or the end, return the original line
			if (firstBreak < 3 || firstBreak > line.Length - 4)
			{
				return line;
			}
			else
			{
				var firstString = line.Substring(0, firstBreak);
				firstString = firstString.Trim();
				var secondString = line.Substring(isDash ? firstBreak : firstBreak + 1);
				secondString = secondString.Trim();
				return firstString + '\n' + secondString;
			}
		}

		public Task AddToStageIfNeededAsync()
		{
			if (needsAddToStage)
			{
				AddToStage();
			}
			return Task.CompletedTask;
		}

		private void AddToStage()
		{
			// While needsRelayout is set, only the stage font size is set and drawing waits for a
			// later call.
			if (needsRelayout)
			{
				stage.DeviceIndependentFontSize = 12;
				needsRelayout = false;
			}
			else
			{
				AddToStage(1);
				needsAddToStage = false;
			}
		}

		private void AddToStage(float time)
		{
			// Clearing first keeps repeated draws from stacking shapes on top of earlier ones.
			stage.Clear();

			// Brain icon: nothing is drawn over it.
			if (isBrainIcon)
			{
				needsAddToStage = false;
				return;
			}

			{
				// Darker backgrounds get white text over a black gradient; lighter ones the reverse.
				var avg = stage.AverageBackgroundColor;
				// Rec. 601 luma weights scaled to 0–1. An average of (40,40,40) gives about 0.157,
				// so isLightBg is true and the name is drawn white over black bands at up to 35%
				// intensity.
				var lum = (avg.R * 0.299f + avg.G * 0.587f + avg.B * 0.114f) / 255f;
				var isLightBg = lum < 0.5f;
				var maskPrimary = isLightBg ? Color.White : Color.Black;
				var adornColor  = isLightBg ? Color.Black : Color.White;
				var gradientIntensity = isLightBg ? 0.35f : 0.85f;

				// 48 bands cover the area from 20% of the height down to the bottom. Each band's
				// alpha follows its midpoint, so the bands get steadily more opaque toward the
				// bottom. At intensity 0.35 the first band gets alpha 1 and the last about 88.
				const int gradientBands = 48;
				var bandStart = stage.Height * 0.20f;
				var bandHeight = stage.Height - bandStart;
				for (int i = 0; i < gradientBands; i++)
				{
					var p0 = i / (float)gradientBands;
					var p1 = (i + 1) / (float)gradientBands;
					var y0 = bandStart + p0 * bandHeight;
					var y1 = bandStart + p1 * bandHeight;
					var alpha = (int)Math.Round(gradientIntensity * (p0 + p1) * 0.5f * 255);
					stage.FillColor = Color.FromArgb(alpha, adornColor);
					var band = stage.CreateRectangle(new RectangleF(0, y0, stage.Width, y1 - y0), 0, 0);
					band.AddToLayer(1);
				}

				var lines = viewModel.BrainName.Split('\n');
				var x = stage.Width * 0.06f;
				var margin = stage.Height * 0.06f;
				float totalHeight = 0f;
				foreach (var line in lines)
					totalHeight += stage.PlatformGraphics.MeasureText(line, viewModel.FontName, viewModel.FontSize).Height;
				var fontSize = viewModel.FontSize;
				var haloSigma = fontSize * 0.09f;
				// Lines are stacked downward from this point, so the last line ends 6% of the
				// height above the bottom; x sits 6% in from the left.
				var y = stage.Height - margin - totalHeight;
				foreach (var line in lines)
				{
					var size = stage.PlatformGraphics.MeasureText(line, viewModel.FontName, viewModel.FontSize);

					// Soft halo in the adorn color, drawn beneath the text.
					var lineX = x;
					// With a peak of 1, an offset copy gets a visible alpha only where the
					// Gaussian weight rounds to 1, which keeps that halo close to the glyphs.
					var haloPeakAlpha = isLightBg ? 1 : 14;
					DrawGaussianHalo(line, lineX, y, haloSigma, haloPeakAlpha, adornColor);

					stage.FillColor = maskPrimary;
					var brainName = stage.CreateText(new PointF(lineX, y), viewModel.FontName, viewModel.FontSize, line);
					brainName.AddToLayer(3);
					y += size.Height;
				}
			}
			needsAddToStage = false;
		}

		/// <summary>
		/// Draw a gaussian alpha halo around a line of text by stamping faint offset copies of it.
		/// </summary>
		private void DrawGaussianHalo(string line, float x, float y, float sigma, int peakAlpha, Color color)
		{
			if (sigma <= 0.01f) return;
			// The radius is twice sigma, rounded up and at least 1, so the method tries (2r+1)² −
			// 1 offsets. For example, sigma 7.37 (9% of an 81.9 font) gives r = 15 and up to 960
			// text copies per line. Offsets whose rounded alpha is below 1 are skipped.
			int radius = Math.Max(1, (int)Math.Ceiling(sigma * 2f));
			float denom = 2f * sigma * sigma;
			for (int dy = -radius; dy <= radius; dy++)
			{
				for (int dx = -radius; dx <= radius; dx++)
				{
					if (dx == 0 && dy == 0) continue; // the text itself covers the center
					var gauss = (float)Math.Exp(-(dx * dx + dy * dy) / denom);
					var a = (int)Math.Round(peakAlpha * gauss);
					if (a < 1) continue;
					stage.FillColor = Color.FromArgb(Math.Min(255, a), color);
					var haloText = stage.CreateText(new PointF(x + dx, y + dy), viewModel.FontName, viewModel.FontSize, line);
					haloText.AddToLayer(2);
				}
			}
		}
	}
}
