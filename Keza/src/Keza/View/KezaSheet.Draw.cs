/*
 * Renders one frame of the sheet onto a Skia canvas in fixed layers. Draw first lays out the lines
 * inside the dirty rect, then paints the page and background areas, search and selection
 * highlights, text sequences, table drag overlays, cursor animations and image-resize feedback,
 * and last the math or link preview bubbles. Along the way it writes shared fields such as the
 * cursor midpoints, ideal cursor X, redraw timestamps and the bubble rects. Both bubble kinds go
 * through one layout routine that takes a callback returning a picture and an optional background
 * colour. The remaining helpers look up colour, font and em size at a text position through the
 * view info cache, or strip system, symbol and link sequences from the whole document as one
 * grouped action.
 */
using System;
using System.Diagnostics;
using System.Linq;
using WelreLio.Sys;
using CSharpMath.Rendering;
using CSharpMath.Rendering.FrontEnd;
using CSharpMath.Atom;
using CSharpMath.Structures;
using CSharpMath.SkiaSharp;
using SkiaSharp;
using Svg.Skia;
using WelreLio.SkiaCommon;
using static WelreLio.SkiaCommon.SkiaUtilities;
using Keza.Model;
using Keza.Type;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View {
	public partial class KezaSheet : IKezaSheet, IDisposable {

		//Reveal the canvas for sheet to draw one or more pages, from its current position.
		//Returns total height.

		//If widowAndOrphanProtection is set, document pages will attempt to avoid having 1 text line on one page and the rest on the next.
		public float Draw(SKCanvas canvas, SKRect dirtyRect, bool applyMarginsToRect, bool widowAndOrphanProtection, bool orphanHeaderProtection, out bool? reachedEndOfDocument, bool transparentBackground = false) {
			var sw = new Stopwatch();
			sw.Start();
			// Paint colours are refreshed before anything is drawn, so every layer below uses the
			// current colours.
			UpdatePaintColors();
			// The dirty rect is replaced here, so layout and every later fill and hit test share
			// the same adjusted bounds.
			dirtyRect = dirtyRect.ExpandRectToNearestInts();
			// Layout must run before any drawing, because it supplies the logical line range used
			// by the search loop and the height returned at the end.
			var totalHeight = LayoutLines(dirtyRect, applyMarginsToRect, widowAndOrphanProtection, orphanHeaderProtection, out var firstLogicalLineNumber, out var lastLogicalLineNumber, out reachedEndOfDocument); //Otherwise not all TextSequences get measured, KSC-868.

			// A null result from layout stays null. Otherwise the end counts as reached only if
			// layout said so and the last laid-out line is the document's last line. For example,
			// with LineCount 50 and lastLogicalLineNumber 48, the result becomes false.
			if (reachedEndOfDocument != null) reachedEndOfDocument = (bool)reachedEndOfDocument && lastLogicalLineNumber >= (Document.LineCount - 1);

			// With a transparent background the page fill is skipped, so whatever the caller
			// already drew under the sheet stays visible.
			if (!transparentBackground) canvas.DrawRect(dirtyRect, pagePaint);
			// The final argument hides system text only while the preference is on and the wrapper
			// view lacks keyboard focus.
			backgroundAreaManager.Draw(canvas, dirtyRect, HideSystemText && !KezaWrapperView.HasKeyboardFocus);

			if (!HideSheetEdges) DrawSheetEdges(canvas, dirtyRect);

			// The last line number is inclusive here, so search hits on lastLogicalLineNumber
			// itself are also highlighted by this loop.
			for (int i = firstLogicalLineNumber; i <= lastLogicalLineNumber; i++) {
				//Highlight search results.
				if (searchResults.ContainsKey(i)) {
					foreach (var item in searchResults[i]) {
						HighlightText(canvas, dirtyRect, new TextPosition(i, item.Item1), new TextPosition(i, item.Item2 + 1), searchResultPaint, false /*Don't highlight newline after last character, would not look nice for search results*/);
					}
				}
			}

			// These rects stay Empty while the cursor is hidden. They are compared and drawn later
			// only inside branches that also require the cursor to be shown.
			var rectLeft = SKRect.Empty;
			var rectRight = SKRect.Empty;

			if (!HideCursor) {
				// The rect midpoints are kept in fields, so they outlive this call.
				rectLeft = GetCursorRectFromTextPosition(CursorInfo.Left);
				cursorPointLeft.X = rectLeft.MidX;
				cursorPointLeft.Y = rectLeft.MidY;
				rectRight = GetCursorRectFromTextPosition(CursorInfo.Right);
				cursorPointRight.X = rectRight.MidX;
				cursorPointRight.Y = rectRight.MidY;
				// The ideal X values are captured once per request, from the freshly computed
				// rects, and the flag is then cleared.
				if (ExtraCursorInfo.isIdealCursorXUpdateNeeded) {
					ExtraCursorInfo.isIdealCursorXUpdateNeeded = false;
					ExtraCursorInfo.idealCursorXLeft = cursorPointLeft.X;
					ExtraCursorInfo.idealCursorXRight = cursorPointRight.X;
				}

				// Marked text is underlined or highlighted depending on the preference. Neither
				// path extends the highlight over the trailing newline.
				if (CursorInfo.MarkedTextExists) {
					if (KezaPreferences.ShowMarkedTextWithUnderline) {
						UnderlineText(canvas, dirtyRect, CursorInfo.MarkStart, CursorInfo.MarkEnd, markedTextUnderlinePaint, false);
					}
					else {
						HighlightText(canvas, dirtyRect, CursorInfo.MarkStart, CursorInfo.MarkEnd, markedTextPaint, false /*IME does not highlight the newline character, SourceCodeControl2 KSC-923*/);
					}
				}

				// The selection colour follows keyboard focus. Passing true with newlinePaint also
				// marks newlines inside the selection.
				if (CursorInfo.SelectionExists) {
					if (KezaWrapperView.HasKeyboardFocus)
						selectionPaint.Color = KezaColors.Selection;
					else
						selectionPaint.Color = KezaColors.SelectionNotFocussed;
					HighlightText(canvas, dirtyRect, CursorInfo.SelectionStart, CursorInfo.SelectionEnd, selectionPaint, true, newlinePaint);
				}
			}

			// The line highlight fades linearly: alpha = base alpha × (1 − elapsed /
			// LineHighlightTime). With a 1000 ms duration and 250 ms elapsed, progress is 0.25 and
			// the alpha is 75% of the base. The redraw time is stamped on each frame that still
			// draws it.
			if (highlightLineTime != DateTime.MinValue) {
				var diff = DateTime.UtcNow - highlightLineTime;
				var totalMilliseconds = (float)diff.TotalMilliseconds;
				if (totalMilliseconds < KezaViewConstants.LineHighlightTime) {
					float progress = totalMilliseconds / KezaViewConstants.LineHighlightTime;
					var highlightRect = GetLineHighlightRect(highlightLogicalLineNumber);
					lineHighlightPaint.Color = KezaColors.LineHighlight.WithAlpha((byte)(KezaColors.LineHighlight.Alpha * (1 - progress)));
					canvas.DrawRect(highlightRect, lineHighlightPaint);

					highlightLineRedrawTime = DateTime.UtcNow;
				}
			}

			// Text sequences are drawn in two passes: this one with false beneath the cursor and
			// overlays, and a second with true after the image-resize preview.
			visibleTextSequenceManager.Draw(canvas, dirtyRect, false, CursorState, imageResizingState);

			// While a column is being resized, the full table height is tinted.
			if (tableControlDraggingState.IsResizingColumn) {
				canvas.DrawRect(tableControlDraggingState.GetFullTableHeightRect(), interactionControlsManager.tableControlFillPaint);
			}

			// A row or column drag draws its source area and dragged area. The destination area is
			// added only when the drop would actually move it.
			if (tableControlDraggingState.IsDraggingColumnOrRow) {
				canvas.DrawRect(tableControlDraggingState.GetFullRectForRowOrColumn(false), interactionControlsManager.movingAreaSrcFillPaint);
				canvas.DrawRect(tableControlDraggingState.GetFullRectForRowOrColumn(true), interactionControlsManager.movingAreaDragFillPaint);
				if (tableControlDraggingState.IsDragGoingToMoveColumnOrRow()) {
					canvas.DrawRect(tableControlDraggingState.GetDestinationRectForDraggedRowOrColumn(), interactionControlsManager.movingAreaDestFillPaint);
				}
			}

			//Dragged selection part.
			if (IsDraggingSelection) {
				// The shared selectionPaint is recoloured here, overriding the focus-based colour
				// set above, so the dragged selection shows faded.
				selectionPaint.Color = KezaColors.Fade;
				HighlightText(canvas, dirtyRect, CursorInfo.SelectionStart, CursorInfo.SelectionEnd, selectionPaint, true, newlinePaint);
			}

			// While a drag has a destination position, only that cursor is drawn, and all normal
			// cursor and animation drawing is skipped.
			if (DragDestination != null) {
				var blinkRect = GetCursorRectFromTextPosition(DragDestination);
				DrawCursor(canvas, blinkRect, cursorPaint);
			}
			else {
				// The cursor highlight draws two vertical lines that close in on the cursor: each
				// offset is MaxExtra × (1 − progress). With MaxCursorHighlightExtraWidth 10 and
				// progress 0.3, each line sits 7 units outside the cursor.
				if (!HideCursor && highlightCursorTime != DateTime.MinValue) {
					var diff = DateTime.UtcNow - highlightCursorTime;
					var totalMilliseconds = (float)diff.TotalMilliseconds;
					if (totalMilliseconds < KezaViewConstants.CursorHighlightTime) {
						// The cursor is forced visible for as long as the highlight runs.
						isCursorHidden = false;
						float progress = totalMilliseconds / KezaViewConstants.CursorHighlightTime;
						var highlightRect = GetCursorRectFromTextPosition(CursorInfo.Left);
						var inverseProgress = 1 - progress;
						canvas.DrawLine(highlightRect.Left - KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress, highlightRect.Top - KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress, highlightRect.Left - KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress, highlightRect.Bottom + KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress, cursorHighlightPaint);
						canvas.DrawLine(highlightRect.Right + KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress, highlightRect.Top - KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress, highlightRect.Right + KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress, highlightRect.Bottom + KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress, cursorHighlightPaint);
						// The invalidated rect covers both lines plus one cursor width on each
						// side, so the next frame repaints the animation area.
						var rect = new SKRect(highlightRect.Left - KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress - KezaViewConstants.CursorWidth, highlightRect.Top - KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress, highlightRect.Right + KezaViewConstants.MaxCursorHighlightExtraWidth * inverseProgress + KezaViewConstants.CursorWidth, highlightRect.Bottom + KezaViewConstants.MaxCursorHighlightExtraHeight * inverseProgress);
						SetNeedsDisplay(rect);
					}
				}

				if (!HideCursor && (KezaWrapperView.HasKeyboardFocus || KezaWrapperView.ShowCursorWhenNotFocussed)) {
					if (DragDestinationRange == null) {
						// While the cursor animation is still running, it is drawn at the
						// interpolated aniCursorRect instead of its real position.
						if (endAniCursorTime > DateTime.UtcNow) {
							DrawCursor(canvas, aniCursorRect, cursorPaint);

							if (blockOutAppearingCharacter) {
								backgroundPaint.Color = GetBackgroundColorAtPosition(CursorInfo.Left);
								// The block-out rect is filled with the background colour at the
								// cursor, hiding a character that will appear once the animation
								// ends.
								canvas.DrawRect(GetBlockOutRect(aniCursorRect, destAniCursorRect), backgroundPaint); //To remove the character that will appear at destAniCursorRect soon.
							}
							// Trail alpha starts at 14 and drops 2% per rect: 13.72, 13.45 and so
							// on, truncated to a byte. ToArray iterates over a snapshot of the
							// trail list.
							float alpha = 14;
							foreach (var trailRect in aniCursorTrailRects.ToArray()) {
								alpha *= 0.98f;
								cursorTrailPaint.Color = KezaColors.Cursor.WithAlpha((byte)alpha);
								canvas.DrawRect(trailRect, cursorTrailPaint);
							}
						}
						else {
							// Once the animation has ended, AnimateCursorTo runs with the current
							// cursor state on every such frame before the normal cursor drawing.
							AnimateCursorTo(CursorState, true, false);

							if (!isCursorHidden) {
								//Normal cursor(s) part.
								if (didDragToAdjustSelection) {
									var cursorRectSelectionToAdjust = GetCursorRectFromTextPosition(CursorInfo.Select); //So the user can see which part of the selection they are adjusting.
									DrawCursor(canvas, cursorRectSelectionToAdjust, cursorPaint);
								}
								else if (rectLeft == rectRight) {
									DrawCursor(canvas, rectLeft, cursorPaint);
								}
								else {
									// Each split cursor loses half a cursor width on its inner
									// edge, but only when CursorWidth is at least 2.
									if (KezaViewConstants.CursorWidth >= 2) {
										//Make space between cursors, so they look separate for bidi documents.
										rectLeft.Right -= KezaViewConstants.CursorWidth / 2;
										rectRight.Left += KezaViewConstants.CursorWidth / 2;
									}
									DrawCursor(canvas, rectLeft, cursorPaint);
									DrawCursor(canvas, rectRight, cursorPaint);
								}
							}
						}
					}
				}
			}

			if (DragDestinationRange != null) {
				// The drop range spans whole lines, from the top of its start line to the bottom
				// of its end line, across the full available width. The cached line Y values
				// exclude the top margin, so MarginTop is added.
				var top = ViewInfoCache.GetLineY(DragDestinationRange.Start.LogicalLineNumber);
				var bottom = ViewInfoCache.GetLineBottom(DragDestinationRange.End.LogicalLineNumber);
				var rect = new SKRect(MarginLeft + XOffset, MarginTop + top, MarginLeft + XOffset + AvailableWidth, MarginTop + bottom);
				canvas.DrawRect(rect, dragDestinationPaint);
			}

			if (IsAnalogCursorVisible) {
				canvas.DrawRect(AnalogCursorRect, analogCursorPaint);
			}

			// The resize preview is drawn only when its rect touches the dirty area.
			if (imageResizingState.IsResizing && dirtyRect.IntersectsWith(imageResizingState.Rect)) {
				//Cache for KSC-860.
				float t = KezaWrapperView.SkiaToLogicalScale;
				var image = imageResizingState.SourceHandle.TextSequence.Image;
				if (image.IsLoaded) {
					if (image.IsSvg) {
						SKSvg svg = image.GetSvg();
						// The SVG is scaled uniformly by the width ratio alone. A rect 200 wide
						// over a cull rect 100 wide gives scale 2 on both axes, whatever the
						// rect's height.
						var scale = imageResizingState.Rect.Width / svg.Picture.CullRect.Width;
						var svgTransformMatrix = SKMatrix.CreateScale(scale, scale);
						svgTransformMatrix.TransX = imageResizingState.Rect.Left;
						svgTransformMatrix.TransY = imageResizingState.Rect.Top;
						canvas.DrawPicture(svg.Picture, ref svgTransformMatrix);
					}
					else {
						// The bitmap is requested at the rect size times SkiaToLogicalScale, then
						// drawn into the logical rect. It is disposed right after drawing.
						using (var cachedBitmap = image.GetScaledBitmap(imageResizingState.Rect.Width * t, imageResizingState.Rect.Height * t)) {
							if (cachedBitmap != null) {
								canvas.DrawBitmap(cachedBitmap, imageResizingState.Rect);
							}
						}
					}
				}

				var textPaint = new SKPaint { IsAntialias = true, Typeface = TypefaceManager.Instance.GetTypeface(imageResizingState.SourceHandle.TextSequence, UseFixedWidthFont, out var isBold, out var isItalic, out var isSuperOrSubscript) };
				// The scaling info goes on a half-transparent page-coloured background, with
				// normal text colour on top, followed by two outlines of the resize rect.
				textPaint.Color = KezaColors.Page.WithAlpha(128);
				KezaImageOverlays.DrawScalingInfoBackground(canvas, textPaint, imageResizingState.SourceHandle.TextSequence, imageResizingState.Rect, imageResizingState.SizeRatio);
				textPaint.Color = KezaColors.NormalText;
				KezaImageOverlays.DrawScalingInfo(canvas, textPaint, imageResizingState.SourceHandle.TextSequence, imageResizingState.Rect, imageResizingState.SizeRatio);
				canvas.DrawRect(imageResizingState.Rect, resizingRectAltPaint);
				canvas.DrawRect(imageResizingState.Rect, resizingRectPaint);
			}

			visibleTextSequenceManager.Draw(canvas, dirtyRect, true, CursorState, imageResizingState);
			interactionControlsManager.Draw(canvas, dirtyRect);

			if (hiddenAreaAlpha > 0) {
				// hiddenAreaAlpha is a fraction mapped onto a byte. For example, 0.5 gives 127.
				noPagePaint.Color = noPagePaint.Color.WithAlpha((byte)(hiddenAreaAlpha * 255)); //Annoying, but works. Paints should be immutable.
				canvas.DrawRect(dirtyRect, noPagePaint);
			}

			if (overlayImage != null && !overlayImageRect.IsEmpty) {
				canvas.DrawImage(overlayImage, overlayImageRect);
			}

			// The bubble rects are reset every frame and stay Empty unless a bubble is actually
			// drawn below.
			mathPreviewRect = SKRect.Empty;
			linkTargetPopupRect = SKRect.Empty;
			previewBubbleRect = SKRect.Empty;

			if (!HideCursor && (KezaWrapperView.HasKeyboardFocus || KezaWrapperView.ShowCursorWhenNotFocussed)) {
				// A math preview appears only when the position lies inside non-empty math source.
				if (mathPreviewPosition != TextPosition.Undefined) {
					var mathSource = GetMathAt(mathPreviewPosition);
					if (!String.IsNullOrEmpty(mathSource)) {
						mathPreviewRect = DrawMathPreview(canvas, mathSource, mathPreviewPosition);
					}
				}
				// A link popup needs both the preference and a non-empty address.
				if (linkTargetPopupPosition != TextPosition.Undefined && KezaPreferences.ShowLinkTargetPopupWindow) {
					GetLinkAt(linkTargetPopupPosition, out var completeLink, out var address, out var startLinkPosition, out var endLinkPosition, out var isPreview);
					if (!String.IsNullOrEmpty(address)) {
						linkTargetPopupRect = DrawLinkTargetPopupWindow(canvas, address, startLinkPosition, endLinkPosition);
					}
				}
			}

			sw.Stop();

			return totalHeight;
		}

		/// <summary>
		/// Returns the text of the math source range containing pos, or null when pos is outside
		/// math.
		/// </summary>
		private string? GetMathAt(TextPosition pos) {
			if (Document.IsInMathSource(pos, out var range)) {
				return Document.GetTextRange(range.Start, range.End, false);
			}
			return null;
		}

		private SKRect DrawLinkTargetPopupWindow(SKCanvas canvas, string address, TextPosition startLinkPosition, TextPosition endLinkPosition) {
			// The popup content is rendered by a separate offscreen organizer with the current
			// theme, so it never touches this sheet's document.
			return DrawPreviewBubble(canvas, address, startLinkPosition, endLinkPosition, false, data => {
				var organizer = new OffscreenKezaOrganizer(new OffscreenKezaWrapperView());
				organizer.SetTheme(KezaOrganizer.CurrentTheme, false);
				string text;
				SKColor? backGroundColor = null;
				// The override hook supplies both the text and an optional bubble background.
				// Otherwise the address is escaped, so any markdown characters in it show
				// literally.
				if (KezaOrganizer.OverrideGetLinkPreview != null) {
					text = KezaOrganizer.OverrideGetLinkPreview?.Invoke(out backGroundColor);
				}
				else {
					text = address.EscapeMarkdownCharacters() + "";
				}
				organizer.Document.SetSectionText(organizer.Document.FirstSectionId, text);
				// The preview zoom is 90% of the main zoom, truncated to an integer. For example,
				// 100 becomes 90 and 55 becomes 49.
				organizer.ZoomLevel = (int)(KezaOrganizer.ZoomLevel * 0.9f);
				organizer.HideSystemText = true;
				// The picture width is limited to the available width minus three normal text
				// sizes.
				return new Tuple<SKPicture, SKColor?>(organizer.GetPicture(AvailableWidth - NormalTextSize * 3, AvailableWidth / 2, 0, 0, 0, true), backGroundColor); // AvailableWidth, NormalTextSize * 2 + 1, 4, 4, for some reason NormalTextSize is set to 1 here, KSCS error.
			});
		}

		private SKRect DrawMathPreview(SKCanvas canvas, string mathSource, TextPosition mathStartPosition) {
			// The end position is the start moved forward by the source length.
			var mathEndPosition = TextPosition.FromPosition(mathStartPosition, mathSource.Length);
			// A tab in the source makes the bubble use multi-line tail placement.
			var contains = mathSource.Contains('\t');
			return DrawPreviewBubble(canvas, mathSource, mathStartPosition, mathEndPosition, contains, data => { //contains = analog result.
				var painter = new MathPainter { LaTeX = data, //Is empty if new source has '/n' in it, KSCS-1541
					TextColor = KezaColors.NormalText, ErrorColor = KezaColors.Cursor,
					AntiAlias = true };
				// The formula is measured first. If it is wider than AvailableWidth, it is shrunk
				// to fit: width 800 with 600 available gives magnification 0.75, and the height is
				// scaled by the same factor.
				var bounds = painter.Measure(2000).Size; //Or just pass 0.
				float magnification = 1;
				if (bounds.Width > AvailableWidth) magnification = AvailableWidth / bounds.Width;
				bounds.Width *= magnification;
				bounds.Height *= magnification;
				//From TestPlot in CSharpMath Xamarin platform directory.
				using (var recorder = new SKPictureRecorder())
				using (var canvas2 = recorder.BeginRecording(new SKRect(0, 0, bounds.Width, bounds.Height))) {
					painter.Magnification = magnification;
					// The recording area is the magnified size, so the picture's cull rect matches
					// the bounds used for the bubble layout.
					painter.Draw(canvas2, TextAlignment.TopLeft);
					return new Tuple<SKPicture, SKColor?>(recorder.EndRecording(), null);
				}
			});
		}

		/// <summary>
		/// The bubble is placed vsep above the start character. If that puts it above the visible
		/// top, it flips to vsep below the end character. If it would then run past the content
		/// height plus margins, Empty is returned and nothing is drawn.
		/// </summary>
		private SKRect DrawPreviewBubble(SKCanvas canvas, string data, TextPosition start, TextPosition end, bool isMultiLine, Func<string, Tuple<SKPicture, SKColor?>> GetPictureAndColor) {
			var startPoint = sheetGeometry.GetCharacterRect(start);
			var endPoint = sheetGeometry.GetCharacterRect(end);

			// The picture callback runs before the canvas null check, so its content is built even
			// when only geometry is wanted.
			var pic = GetPictureAndColor(data);

			// All spacing scales with NormalTextSize. At 20, padding is 8, vsep is 10 and the tail
			// length is 5.
			var padding = NormalTextSize * 0.4f;
			var vsep = NormalTextSize * 0.5f; //Original vsep of 0.2 was too big for AsciiMath images taking up whole screen, KSCS-1800.
			var tailLength = vsep * 0.5f;
			var width = pic.Item1.CullRect.Width + padding * 2;
			var height = pic.Item1.CullRect.Height + padding * 2;
			var top = startPoint.Top - vsep - height;
			float tailPosition;
			var direction = SpeechBubbleTailDirection.Down;
			var topVisibleInView = KezaWrapperView.GetVisibleRect().Top;
			if (top < topVisibleInView) {
				top = endPoint.Bottom + vsep;
				direction = SpeechBubbleTailDirection.Up;
				if (top + height > (ViewInfoCache.TotalHeight + MarginTop + MarginBottom)) {
					return SKRect.Empty; //Used for cursor left/right. Avoid subsequent GetLinkAt call. Null an option, but KSC-1541.
				}
			}
			if (isMultiLine) {
				// For multi-line content the tail points at where the line's justification places
				// text: left margin, centre or right edge.
				var justification = Document.GetLogicalLine(start.LogicalLineNumber).GetJustification(out var _); 
				if (justification == Justification.Center) {
					tailPosition = AvailableWidth / 2 + MarginLeft;
				}
				else if (justification == Justification.Right) {
					tailPosition = MarginLeft + AvailableWidth;
				}
				else {
					tailPosition = MarginLeft;
				}
			}
			else if (startPoint.Top == endPoint.Top) { //Same line.
				// On a single line the tail sits midway between the start character's right edge
				// and the end character's left edge.
				tailPosition = (startPoint.Right + endPoint.Left) / 2;
			}
			else if (direction == SpeechBubbleTailDirection.Down) {
				tailPosition = (startPoint.Left + AvailableWidth + MarginLeft) / 2; //Not perfect, but will do.
			}
			else {
				tailPosition = (endPoint.Right + MarginLeft) / 2; //Not perfect, but will do.
			}
			//Make sure nothing falls off left or right.
			var left = tailPosition;
			// The bubble centre is clamped inside the margins while the tail keeps its position.
			// With MarginLeft 20, AvailableWidth 600 and width 200, the centre stays between 120
			// and 520.
			left = Math.Max(left, MarginLeft + width / 2);
			left = Math.Min(left, AvailableWidth + MarginLeft - width / 2);
			previewBubbleRect = new SKRect(left - width * 0.5f, top, left + width * 0.5f, top + height);
			var path = previewBubbleRect.GetSpeechBubble(padding / 2, vsep, tailLength, tailPosition, direction);
			// With a null canvas, only previewBubbleRect and the returned bounds are computed.
			if (canvas != null) {
				if (pic.Item2 != null) {
					previewBubblePaint.Color = pic.Item2.Value;
				}
				else {
					previewBubblePaint.Color = KezaColors.PreviewBubbleBackground;
				}
				canvas.DrawPath(path, previewBubblePaint);
				canvas.DrawPath(path, previewBubbleOutlinePaint);
				canvas.DrawPicture(pic.Item1, new SKPoint(left - width * 0.5f + padding, top + padding));
			}
			// The returned bounds come from the path, so they include the tail as well as the
			// bubble body.
			return path.Bounds;
		}

		internal void RemoveAllMarkdown(bool ignoreBrainLinks) {
			// All deletions form one grouped action, closed by the matching stop call at the end.
			StartGroupingActions("RemoveAllMarkdown");
			var firstLogicalLineNumber = 0;
			var lastLogicalLineNumber = Document.LineCount - 1;

			var first = new TextPosition(firstLogicalLineNumber, 0);
			var last = new TextPosition(lastLogicalLineNumber, Document.GetLogicalLine(lastLogicalLineNumber).Length);

			for (int i = firstLogicalLineNumber; i <= lastLogicalLineNumber; i++) { //Unlike IsAfterText, normal drawing does not draw whole of hidden section, skip as a result, this is different form GetText.
				// Sequence positions were read before any deletion, so each delete is shifted left
				// by what this line has already lost. The count restarts per line because
				// deletions only shift offsets within their own line. Example: after removing 2
				// characters at offset 0, a sequence at offset 5 is deleted at offset 3.
				int removedSoFar = 0;
				foreach (var list in GetTextLineGroups(i, true)) {
					foreach (TextLine line in list) {
						foreach (TextSequence seq in line.GetTextSequences()) {
							if (seq.Text.Length > 0 && seq.PositionEnd >= first && seq.Position <= last) { //Huh, disposed AutoDisposingList, means added to Document, because AutoDisposing happens there (ScheduleDeletion).
								// && binds tighter than ||, so brain links are kept only when
								// ignoreBrainLinks is true. System, symbol, horizontal rule and
								// link sequences are always removed.
								if (seq.IsSystem || seq.IsSymbols || seq.IsHorizontalRule || seq.IsBrainLink && !ignoreBrainLinks || seq.IsLink) { //So we don't remove real markdown everywhere, which is a pain.
									int amount = seq.Text.Length;
									// A one-character symbol sequence at the start of a line
									// deletes two characters instead of one.
									if (seq.IsSymbols && amount == 1 && seq.Position.Offset == 0) {
										amount++; //Not sure why this is needed, but it works. KSC-1489.
									}
									Document.DeleteText(TextPosition.FromPosition(seq.Position, -removedSoFar), amount, CursorState, out var _);
									removedSoFar += amount;
								}
							}
						}
					}
				}
			}
			StopGroupingActions("RemoveAllMarkdown");
		}

		internal TableInfo GetTableInfo(int logicalLineNumber) {
			return ViewInfoCache.GetTableInfo(logicalLineNumber);
		}

		/// <summary>
		/// The cursor is built from bands with extra = 2 × Scale. For example, with Scale 1 and a
		/// rect from 0 to 20, the top band is 0–2, the bottom band 18–20 and the middle 4–16, with
		/// the whole rect then drawn over them in the second cursor paint.
		/// </summary>
		private void DrawCursor(SKCanvas canvas, SKRect rect, SKPaint paint) {
			var thinRect = rect;
			var threeQuartersRect = rect;
			var topAndBottom = rect;
			var extra = Scale * 2;
			thinRect.Top += extra * 2;
			thinRect.Bottom -= extra * 2;
			topAndBottom.Bottom = topAndBottom.Top + extra;
			threeQuartersRect.Top = threeQuartersRect.Bottom - extra;

			canvas.DrawRect(topAndBottom, cursorPaint);
			canvas.DrawRect(thinRect, cursorPaint);
			canvas.DrawRect(threeQuartersRect, cursorPaint);
			canvas.DrawRect(rect, cursorPaint2);
		}

		/// <summary>
		/// Code lines always use the code background. Otherwise a sequence's background counts only
		/// when its alpha is non-zero, and the page colour is the fallback.
		/// </summary>
		public SKColor GetBackgroundColorAtPosition(TextPosition pos) {
			if (Document.IsCode(pos.LogicalLineNumber)) {
				return KezaColors.CodeTextBackground;
			}
			var seq = GetTextSequenceAtPosition(pos);
			if (seq == null) return KezaColors.Page;
			if (seq.BackgroundColor.Alpha != 0) return seq.BackgroundColor;
			return KezaColors.Page;
		}

		/// <summary>
		/// Code lines always use the code text colour. A sequence colour with zero alpha, or no
		/// sequence at all, falls back to normal text.
		/// </summary>
		public SKColor GetColorAtPosition(TextPosition pos) {
			if (Document.IsCode(pos.LogicalLineNumber)) {
				return KezaColors.CodeText;
			}
			var seq = GetTextSequenceAtPosition(pos);
			if (seq == null) return KezaColors.NormalText; //Maybe Highlighted, KSCP-455.
			if (seq.TextColor.Alpha != 0) return seq.TextColor;
			return KezaColors.NormalText;
		}

		/// <summary>
		/// Code lines, and positions without a sequence, report an em size of 1.
		/// </summary>
		public float GetTextEmSizeAtPosition(TextPosition pos) {
			if (Document.IsCode(pos.LogicalLineNumber)) return 1;
			var seq = GetTextSequenceAtPosition(pos);
			if (seq == null) return 1;
			return seq.EmSize;
		}

		/// <summary>
		/// Code lines and fixed-width sequences get the fixed-width family. A null sequence family
		/// falls back to the default variable-width family.
		/// </summary>
		public string GetFontFamilyAtPosition(TextPosition pos) {
			if (Document.IsCode(pos.LogicalLineNumber)) {
				return TypefaceManager.Instance.FixedWidthFontFamily;
			}
			var seq = GetTextSequenceAtPosition(pos);
			if (seq == null) return TypefaceManager.Instance.DefaultVariableWidthFontFamily;
			var fontFamily = seq.FontFamily == null ? TypefaceManager.Instance.DefaultVariableWidthFontFamily : seq.FontFamily;
			if (seq.IsFixedWidth) fontFamily = TypefaceManager.Instance.FixedWidthFontFamily;
			return fontFamily;
		}

		/// <summary>
		/// Returns the first sequence whose span contains pos, with both ends inclusive, so a
		/// boundary position matches the earlier sequence. With A at offset 0, length 4, and B at
		/// offset 4, position 4 returns A. Null is returned before the cache is ready.
		/// </summary>
		private TextSequence GetTextSequenceAtPosition(TextPosition pos) {
			if (!IsViewInfoCacheReady) return null; //During LoadDocument, GetActions calls this with null ViewInfoCache.
			var groups = ViewInfoCache.GetTextLineGroups(pos.LogicalLineNumber, false);
			foreach (var list in groups) {
				foreach (TextLine line in list) {
					foreach (TextSequence seq in line.GetTextSequences()) {
						if (seq.Position.Offset <= pos.Offset && seq.Position.Offset + seq.Text.Length >= pos.Offset) return seq;
					}
				}
			}
			return null;
		}
	}
}
