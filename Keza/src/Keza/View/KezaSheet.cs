/*
 * Holds part of the sheet's view state: the paints and their colors, the layout settings, the
 * scroll anchoring around relayouts, the pending scroll corrections, line-height measurement and
 * line breaking of text sequences. Setters for layout settings such as Width, ZoomLevel,
 * UseFixedWidthFont, ViewTypefaceInfo and HideSystemText return early when the value is unchanged
 * and otherwise go through CalculateWrappingAndHeight. That method releases the current
 * ViewInfoCache to ViewInfoCacheManager and obtains a new one for the new settings. Most of these
 * setters bracket the recalculation with SetupToReturnToCurrentScrollPosition and
 * ReturnToScrollPosition, so the same text stays at the same place on screen. The resulting
 * correction is queued by SetOffsetNeededAfterResize and applied later by ScrollAfterResize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using CSharpMath.Rendering;
using CSharpMath.SkiaSharp;
using DiffPlex;
using HtmlAgilityPack;
using Keza.Model;
using ReverseMarkdown;
using Svg.Skia;
using WelreLio.Sys.Logging;
using SkiaSharp;
using Color = System.Drawing.Color;
using WelreLio.SkiaCommon;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Size = System.Drawing.Size;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
	public partial class KezaSheet : IKezaSheet, IDisposable
	{
		private readonly SpellChecker spellChecker;
		private readonly bool isMaster;
		private bool wasSearchDoneWithSearchTags;
		private string SearchRxString;
		private Regex SearchRx;
		private bool SearchTags;
		private bool SearchWholeWordsOnly;

		/// <summary>
		/// When Width equals this value, IsForDisplay is false.
		/// </summary>
		public const int InfiniteWidth = 99999;
		private const bool CalculateWidthsUsingFixedWidths = false;

		private SheetGeometry sheetGeometry;

		public TextRecognizer TextRecognizer { get; set; }

		public float Scale { get; set; }

		public Document Document { get; private set; }

		public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType) => KezaOrganizer.GetHeadingLinesType(paragraphType);

		public ViewInfoCache ViewInfoCache { get; private set; }

		/// <summary>
		/// False both when no cache exists yet and when one exists but is not initialized.
		/// HideSystemText and RefreshVisibleLines check it before touching the cache.
		/// </summary>
		private bool IsViewInfoCacheReady => ViewInfoCache is { IsInitialized: true };

		private TableControlDraggingState tableControlDraggingState;
		private SelectionHandle selectionHandleBeingDragged;
		private TextPosition positionOfPressedCheckbox;

		private SKRect aniCursorRect;
		private bool aniCursorRectNeedsErasing;

		private bool isCursorHidden;
		private DateTime lastCursorMoveTime;

		private SKRect faderRect;
		private bool isFadeInPending;
		private bool isFadeOutPending;
		private DateTime hiddenAreaAlphaStartTime;

		private DateTime hiddenAreaAlphaEndTime;

		private SKImage overlayImage;
		private SKRect overlayImageRect, srcOverlayImageRect, destOverlayImageRect;
		private DateTime startOverlayImageRectTime;
		private DateTime endOverlayImageRectTime;
		public bool IsPointerPressing { get; private set; }

        private SKPoint PointerDownPoint;
		private float maxMoveDistanceWhilePointerDown;
		private bool isActionableIfClick;
		private bool isControlWhenPointerDowned;
		private bool isCmdWhenPointerDowned;
        public bool IsShiftDownAtPointerDown { get; private set; }
        public PointerSelectMode PointerSelectMode { get; private set; }
		private bool IsDragStartedWithinSelection;

		public event EventHandler PastedUrlChangedToPageTitle;

        /// <summary>
        /// Requires both that the press began inside the selection and that the pointer has passed
        /// the drag threshold.
        /// </summary>
        public bool IsDraggingSelection => IsDragStartedWithinSelection && IsDragging;

        /// <summary>
        /// The pointer counts as dragging only after its largest distance from the press point
        /// exceeds 6; smaller jitter still counts as a click.
        /// </summary>
        private bool IsDragging => maxMoveDistanceWhilePointerDown > 6f;

		private TextRange PressedOnDraggableRange;
		private CursorState cursorStateBeforePointerDown;
		private TextPosition dragDestination;
		/// <summary>
		/// The setter invalidates the old line and then the new one, so the old drop cursor is
		/// erased and the new one drawn. An unchanged value causes no repaint.
		/// </summary>
		private TextPosition DragDestination
		{
			get => dragDestination;
			set
			{
				if (dragDestination == value)
				{
					return;
				}
				if (dragDestination != null)
				{
					SetNeedsDisplay(dragDestination.LogicalLineNumber, dragDestination.LogicalLineNumber);
				}
				dragDestination = value;
				if (dragDestination != null)
				{
					SetNeedsDisplay(dragDestination.LogicalLineNumber, dragDestination.LogicalLineNumber);
				}
			}
		}

		private TextRange dragDestinationRange;
		/// <summary>
		/// Same invalidation pattern as DragDestination, covering every logical line from the
		/// range's start line to its end line.
		/// </summary>
		private TextRange DragDestinationRange
		{
			get => dragDestinationRange;
			set
			{
				if (dragDestinationRange == value)
				{
					return;
				}
				if (dragDestinationRange != null)
				{
					SetNeedsDisplay(dragDestinationRange.Start.LogicalLineNumber, dragDestinationRange.End.LogicalLineNumber);
				}
				dragDestinationRange = value;
				if (dragDestinationRange != null)
				{
					SetNeedsDisplay(dragDestinationRange.Start.LogicalLineNumber, dragDestinationRange.End.LogicalLineNumber);
				}
			}
		}
		/// <summary>
		/// Passing null for either argument clears that indicator, because the setter still
		/// invalidates the lines of the previous value.
		/// </summary>
		public void SetDragFeedback(TextPosition showCursorAt, TextRange highlightRange)
		{
			DragDestination = showCursorAt;
			DragDestinationRange = highlightRange;
		}

		private DateTime highlightCursorTime;
		private TextPosition lastPointerTextPosition;
		private DateTime highlightLineTime;
		private DateTime highlightLineRedrawTime;
		private int highlightLogicalLineNumber;
		private TableControl lastHoveredTableControl;

		private SKRect previewBubbleRect;

		private SKPoint AnalogCursorPoint;
		private const int NewlinePictureHeight = 40;
		private SKPicture newlinePicture;
		private TextPosition lastDragPosition;
		private DateTime? showContextMenuTime;
		private SKPoint PendingContextMenuPoint;
		private TextPosition PendingContextMenuTextPosition;
		private RecognizedTextInfo PendingContextMenuRecognizedTextInfo;
		private string PendingContextMenuLinkText;
		private bool didDragToAdjustSelection;
		private float lastPointerX;
		private float lastPointerY;
		private bool showCollapseButtons;
		private int lastLineHeightChangeLineNum;
		private float lastLineHeightChangeDelta;
		private SKRect destAniCursorRect;
		private SKRect srcAniCursorRect;
		private DateTime startAniCursorTime;
		private DateTime endAniCursorTime;
		private bool showCursorTrail;
		private bool blockOutAppearingCharacter;
		private float inflateCursorTrailWidth;
		private float inflateCursorTrailHeight;

		/// <summary>
		/// Matches an HTML math image and captures the srcset value that precedes " 2x".
		/// </summary>
		private const string HtmlMathRxString = "<img class=\"math\" srcset=\"([^\"]*) 2x\" onclick=\"markdownEditor\\.editMath\\([^)]*\\)\">";
		/// <summary>
		/// Matches a Markdown image with empty alt text whose path starts with /render-math/, and
		/// captures the remainder of the path.
		/// </summary>
		private const string MdMathRxString = "!\\[\\]\\(\\/render-math\\/([^\\)]*)\\)";
		/// <summary>
		/// Matches a fenced block from an opening ``` line to a closing ``` line; the lazy group
		/// captures the body lines, ending at the first closing fence.
		/// </summary>
		private const string CodeRegionRxString = "^```.*\\n((?>.*\\n)*?)```$";
		private const string CodeDoubleNewlinePlaceholder = "[&*$#DoNotReplaceThisDoubleNewline@#.!]";

		public KezaColors KezaColors => KezaOrganizer.KezaColors;

		private SKPaint pagePaint;
		private SKPaint noPagePaint;
		private SKPaint cursorPaint;
		private SKPaint cursorPaint2;
		private SKPaint cursorTrailPaint;
		private SKPaint analogCursorPaint;
		private SKPaint markedTextPaint;
		private SKPaint markedTextUnderlinePaint;
		private SKPaint searchResultPaint;
		private SKPaint cursorHighlightPaint;
		private SKPaint lineHighlightPaint;
		private SKPaint measurePaint;
		private SKPaint leftEdgePaint, rightEdgePaint, topBottomEdgePaint;
		private SKPaint desktopPaint, backgroundPaint;
		private SKPaint debugPaint;
		private SKPaint debugFillPaint;

		SKPaint selectionPaint;
		public SKPaint SelectionPaint => selectionPaint;
		private SKPaint newlinePaint;
		private SKPaint resizingRectPaint;
		private SKPaint resizingRectAltPaint;
		private SKPaint dragDestinationPaint;
		private SKPaint previewBubblePaint;
		private SKPaint previewBubbleOutlinePaint;
		private SKColor[] edgeGradientColors;

		/// <summary>
		/// Every paint must exist before UpdatePaintColors runs, because that method assigns colors
		/// to them without null checks. The paints built here carry only style; colors come from
		/// UpdatePaintColors.
		/// </summary>
		private void SetupPaints()
		{
			pagePaint = new SKPaint();
			noPagePaint = new SKPaint();
			cursorPaint = new SKPaint();
			cursorPaint2 = new SKPaint();
			cursorTrailPaint = new SKPaint();
			selectionPaint = new SKPaint();
			analogCursorPaint = new SKPaint();
			newlinePaint = new SKPaint();
			resizingRectPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				PathEffect = SKPathEffect.CreateDash(new[] {5f, 5f}, 0f),
				StrokeWidth = KezaViewConstants.ResizingStrokeWidth
			};
			// Same dash pattern as resizingRectPaint, but with a phase of 5, which shifts it by
			// one dash length; drawn over the other outline, its dashes fall in the other's gaps.
			resizingRectAltPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				PathEffect = SKPathEffect.CreateDash(new[] {5f, 5f}, 5f),
				StrokeWidth = KezaViewConstants.ResizingStrokeWidth
			};
			markedTextPaint = new SKPaint();
			markedTextUnderlinePaint = new SKPaint();
			searchResultPaint = new SKPaint();
			cursorHighlightPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				StrokeWidth = KezaViewConstants.CursorWidth
			};
			lineHighlightPaint = new SKPaint
			{
				Style = SKPaintStyle.Fill
			};
			desktopPaint = new SKPaint();
			backgroundPaint = new SKPaint();
			measurePaint = new SKPaint
			{
				SubpixelText = true,
				IsAntialias = true
			};
			leftEdgePaint = new SKPaint();
			rightEdgePaint = new SKPaint();
			topBottomEdgePaint = new SKPaint();
			debugPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				StrokeWidth = .5f,
				Color = new SKColor(255, 0, 0, 128),
			};
			debugFillPaint = new SKPaint
			{
				Color = new SKColor(255, 0, 0, 64),
			};
			dragDestinationPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				PathEffect = SKPathEffect.CreateDash(new[] {5f, 5f}, 5f),
				StrokeWidth = KezaViewConstants.CursorWidth
			};
			previewBubblePaint = new SKPaint { IsAntialias = true };
			previewBubbleOutlinePaint = new SKPaint { IsAntialias = true, IsStroke = true, StrokeWidth = 1f };

			UpdatePaintColors();
		}

		internal float GetStartingXForTextLine(TextLine textLine, bool includeTextLineMarginAndJustfication)
		{
			return sheetGeometry.GetStartingXForTextLine(textLine, includeTextLineMarginAndJustfication);
		}

		/// <summary>
		/// Copies the current KezaColors into every paint and pushes them to the background and
		/// interaction-control managers. It also rebuilds the edge gradient and drops cached
		/// pictures whose colors are baked in. Call it again after the theme colors change.
		/// </summary>
		private void UpdatePaintColors()
		{
			pagePaint.Color = KezaColors.Page;
			noPagePaint.Color = KezaColors.Desktop;
			cursorPaint.Color = KezaColors.Cursor;
			cursorPaint2.Color = KezaColors.Cursor2;
			analogCursorPaint.Color = KezaColors.AnalogCursor;
			selectionPaint.Color = KezaColors.Selection;
			newlinePaint.Color = KezaColors.Newline;
			resizingRectPaint.Color = KezaColors.Resizing;
			resizingRectAltPaint.Color = KezaColors.ResizingAlt;
			markedTextPaint.Color = KezaColors.MarkedText;
			markedTextUnderlinePaint.Color = KezaColors.MarkedTextUnderline;
			searchResultPaint.Color = KezaColors.SearchResultHighlight;
			cursorHighlightPaint.Color = KezaColors.CursorHighlight;
			lineHighlightPaint.Color = KezaColors.CursorHighlight;
			desktopPaint.Color = KezaColors.Desktop;
			dragDestinationPaint.Color = KezaColors.Cursor;
			previewBubblePaint.Color = KezaColors.PreviewBubbleBackground;
			previewBubbleOutlinePaint.Color = KezaColors.PreviewBubbleOutline;
			backgroundAreaManager.kezaColors = KezaColors;
			interactionControlsManager.UpdatePaintColors(KezaColors);

			edgeGradientColors = new[] { KezaColors.PaperEdge, KezaColors.Desktop };
			// The previous gradient shader is disposed before a new one replaces it.
			leftEdgePaint.Shader?.Dispose();
			// The gradient runs from PaperEdge at x = EdgeWidth to Desktop at x = 0. Clamp mode
			// extends the end colors beyond that span.
			leftEdgePaint.Shader = SKShader.CreateLinearGradient(new SKPoint(KezaViewConstants.EdgeWidth, 0),
				new SKPoint(0, 0), edgeGradientColors, null, SKShaderTileMode.Clamp);
			SetWidth(Width);

			// HavePictureColorsChanged records the colors it compares, so a second call with no
			// color change in between returns false.
			if (HavePictureColorsChanged())
			{
				// Nulling the picture lets it be rebuilt with the new colors the next time it is
				// needed.
				newlinePicture?.Dispose();
				newlinePicture = null;
				
				visibleTextSequenceManager.UpdatePaintColors();
			}
		}

		/// <summary>
		/// Applies the attributes to the table that holds the selection start. If that line has no
		/// table info, it logs a warning and changes nothing.
		/// </summary>
		internal void SetTableAttributes(TableAttributes tableAttributes)
		{
			var lineNumber = CursorInfo.SelectionStart.LogicalLineNumber;
			var tableInfo = ViewInfoCache.GetTableInfo(lineNumber);
			if (tableInfo == null)
			{
				logger.Warn(LogMessage.Create($"Failed to get table info for line {lineNumber}"));
				return;
			}

			tableAttributes.Apply(KezaOrganizer, CursorState, tableInfo.StartLine);
		}

		private SKColor oldNewline, oldNormalText, oldPage,
			oldVideoOverlayFill, oldVideoOverlayStroke, oldLinkIcon;

		/// <summary>
		/// Compares the six colors used in cached pictures with the snapshot from the previous
		/// call, then stores the current values. On the first call the snapshot holds default
		/// SKColor values, so any non-default color reports a change.
		/// </summary>
		private bool HavePictureColorsChanged()
		{
			var haveColorsChanged = oldNewline != KezaColors.Newline ||
			                        oldNormalText != KezaColors.NormalText ||
			                        oldPage != KezaColors.Page ||
			                        oldVideoOverlayFill != KezaColors.VideoOverlayFill ||
			                        oldVideoOverlayStroke != KezaColors.VideoOverlayStroke ||
			                        oldLinkIcon != KezaColors.LinkIcon;

			oldNewline = KezaColors.Newline;
			oldNormalText = KezaColors.NormalText;
			oldPage = KezaColors.Page;
			oldVideoOverlayFill = KezaColors.VideoOverlayFill;
			oldVideoOverlayStroke = KezaColors.VideoOverlayStroke;
			oldLinkIcon = KezaColors.LinkIcon;
			return haveColorsChanged;
		}

		private int viewWidth;
		/// <summary>
		/// Example: viewWidth 800 with margins 40 and 40 gives 720.
		/// </summary>
		public int AvailableWidth => viewWidth - MarginLeft - MarginRight;
		public int MarginLeft => marginLeft;
		public int MarginRight => marginRight;
		public int MarginTop => marginTop;
		public int MarginBottom => marginBottom;
		/// <summary>
		/// Each access builds a new CursorState from the current CursorInfo.
		/// </summary>
		public CursorState CursorState => new(CursorInfo);

		public float YOffsetFromView { get; set; }

		private float xOffset;
		public float XOffset
		{
			get => xOffset;
			set
			{
				if (xOffset == value)
				{
					return;
				}

				xOffset = value;
				SetNeedsDisplay(0, true);
			}
		}

		/// <summary>
		/// Sums the widths of the line's sequences; a line with no sequences measures 0.
		/// </summary>
		internal float MeasureText(TextLine line)
		{
			var width = 0f;
			foreach (var sequence in line.GetTextSequences())
			{
				width += MeasureText(sequence, line);
			}

			return width;
		}

		/// <summary>
		/// Integer truncation applies to the half spacing. Example: MarginTop 20 and
		/// NormalLineSpacing 7 give 20 - (int)3.5 = 17.
		/// </summary>
		public float YOffset => MarginTop - (int)(NormalLineSpacing / 2f);

		public IKezaWrapperView KezaWrapperView { get; set; }
		public IKezaOrganizer KezaOrganizer { get; set; }

		/// <summary>
		/// A change recalculates wrapping and height but does not preserve the scroll position and
		/// does not request a redisplay here.
		/// </summary>
		public int Width
		{
			get => viewWidth;
			set
			{
				if (viewWidth == value)
				{
					return;
				}

				viewWidth = value;
				CalculateWrappingAndHeight();
			}
		}

		/// <summary>
		/// Besides recomputing layout, it invalidates the whole document plus extra height, because
		/// a zoom changes every line's size.
		/// </summary>
		public int ZoomLevel
		{
			get => zoomLevel;
			set
			{
				if (zoomLevel == value)
				{
					return;
				}

				zoomLevel = value;
				CalculateWrappingAndHeight();
				SetNeedsDisplay(0, true,
					KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
			}
		}

		public void SetInitialDocumentHeight()
		{
			KezaOrganizer.SetInitialDocumentHeight();
		}

		/// <summary>
		/// Afterwards this sheet holds the other sheet's CursorInfo and ExtraCursorInfo values.
		/// </summary>
		public void ShareCursorInfo(KezaSheet kezaSheet)
		{
			CursorInfo = kezaSheet.CursorInfo;
			ExtraCursorInfo = kezaSheet.ExtraCursorInfo;
		}

		private bool useFixedWidthFont;

		public bool UseFixedWidthFont
		{
			get => useFixedWidthFont;
			set
			{
				if (useFixedWidthFont == value)
				{
					return;
				}

				// The anchor must be captured before the flag changes, while the old layout still
				// maps text positions to points.
				SetupToReturnToCurrentScrollPosition(out var referencePoint, out var referencePosition);

				useFixedWidthFont = value;
				CalculateWrappingAndHeight();

				ReturnToScrollPosition(referencePoint, referencePosition);

				SetNeedsDisplay(0, true,
					KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
			}
		}

		private bool hideSystemText;

		private VisibleTextSequenceManager visibleTextSequenceManager;
		private InteractionControlsManager interactionControlsManager;
		private BackgroundAreaManager backgroundAreaManager;

		private ViewTypefaceInfo viewTypefaceInfo;

		public ViewTypefaceInfo ViewTypefaceInfo
		{
			get => viewTypefaceInfo;
			set
			{
				if (viewTypefaceInfo == value)
				{
					return;
				}

				SetupToReturnToCurrentScrollPosition(out var referencePoint, out var referencePosition);

				viewTypefaceInfo = value;
				CalculateWrappingAndHeight();

				ReturnToScrollPosition(referencePoint, referencePosition);

				SetNeedsDisplay(0, true,
					KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
			}
		}

		/// <summary>
		/// On a non-master sheet it returns SKPoint.Empty and TextPosition.Undefined, and
		/// ReturnToScrollPosition then does nothing. On the master it anchors on the selection
		/// start if that point lies inside the visible rectangle. Otherwise it anchors on the text
		/// position at the center of the visible rectangle.
		/// </summary>
		private void SetupToReturnToCurrentScrollPosition(out SKPoint referencePoint, out TextPosition referencePosition)
		{
			if (!isMaster)
			{
				referencePoint = SKPoint.Empty;
				referencePosition = TextPosition.Undefined;
				return;
			}
			//get the choice point on the visible rectangle that we want to keep in the same place
			var oldVisibleRect = KezaWrapperView.GetVisibleRect();

			//first try the top selection
			referencePosition = CursorInfo.SelectionStart;
			referencePoint = sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out _);
			//make sure it's on screen
			if (!oldVisibleRect.Contains(referencePoint))
			{
				//fall back on the middle of the screen
				referencePosition = sheetGeometry.GetTextPositionFromPoint(oldVisibleRect.MidX, oldVisibleRect.MidY);
				referencePoint = sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out _);
			}
		}

		/// <summary>
		/// Finds where the anchored text position lands in the new layout and queues a scroll by
		/// the vertical difference. Example: an old Y of 500 and a new Y of 540 give offsetNeeded
		/// -40, so the visible rect is queued to move down 40.
		/// </summary>
		private void ReturnToScrollPosition(SKPoint referencePoint, TextPosition referencePosition)
		{
			if (!isMaster)
			{
				return;
			}

			//return to desired scroll position
			var referencePoint2 = sheetGeometry.GetPointFromTextPosition(referencePosition, out _, out _, out _, out _, out _);
			var offsetNeeded = referencePoint.Y - referencePoint2.Y;
			SetOffsetNeededAfterResize(-offsetNeeded);
		}


		public bool HideSystemText
		{
			get => hideSystemText;
			set
			{
				if (hideSystemText == value)
				{
					return;
				}

				// With no ready cache there is no layout to anchor on, so only the flag is stored.
				// It takes effect at the next CalculateWrappingAndHeight, which passes
				// hideSystemText to the cache.
				if (IsViewInfoCacheReady)
				{
					SetupToReturnToCurrentScrollPosition(out var referencePoint, out var referencePosition);

					hideSystemText = value;
					CalculateWrappingAndHeight();

					ReturnToScrollPosition(referencePoint, referencePosition);

					KezaOrganizer.SetNeedsDisplay();
				}
				else
				{
					hideSystemText = value;
				}
			}
		}

		/// <summary>
		/// This destroys any cached height information for their lines, which could be expensive.
		/// This is to be called after switching to maximum zoom, which might change the list indicator size.
		/// </summary>
		public void RefreshVisibleLines()
		{
			// Invalidates the cached text-line groups, then refreshes each logical line from the
			// first to the last visible line inclusive.
			if (!IsViewInfoCacheReady)
			{
				return;
			}

			GetVisibleLines(out var firstLine, out var lastLine);

			ViewInfoCache.ClearTextLineGroupsCache();
			for (int logicalLineIndex = firstLine; logicalLineIndex <= lastLine; logicalLineIndex++)
			{
				ViewInfoCache.RefreshLine(logicalLineIndex);
			}

			KezaOrganizer.SetNeedsDisplay();
		}

		/// <summary>
		/// Returns the height breakdown of the tallest text-line group in the logical line.
		/// Example: groups totalling 30 and 45 yield the second group's info; on a tie the earlier
		/// group is kept. With no groups, or only empty groups, the result is an empty info.
		/// </summary>
		internal LogicalLineHeightInfo GetLogicalLineHeightInfo(int logicalLineNumber)
		{
			var logicalLineInfo = new LogicalLineHeightInfo();

			//if there is no width, we can't do any wrapping and the line's height will be the normal row height
			if (viewWidth <= 0)
			{
				logicalLineInfo.AddTextLineHeight(NormalRowHeight);
				return logicalLineInfo;
			}

			var tallestHeight = 0f;
			var textLineGroups = ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
			for (int textLineGroupIndex = 0; textLineGroupIndex < textLineGroups.Count; textLineGroupIndex++)
			{
				var textLines = textLineGroups[textLineGroupIndex];
				var groupSoFarInfo = new LogicalLineHeightInfo();
				foreach (TextLine textLine in textLines)
				{
					var height = textLine.GetHeight(Document);
					groupSoFarInfo.AddTextLineHeight(height);
				}

				if (groupSoFarInfo.TotalHeight > tallestHeight)
				{
					tallestHeight = groupSoFarInfo.TotalHeight;
					logicalLineInfo = groupSoFarInfo;
				}
			}

			return logicalLineInfo;
		}

		/// <summary>
		/// For Markdown, returns the height of the last text line in the first group of the
		/// document's final logical line. Other documents use NormalTextSize.
		/// </summary>
		internal float GetLastLineTextSize()
		{
			if (Document.IsMarkdown)
			{
				var textLineGroups = ViewInfoCache.GetTextLineGroups(Document.LineCount - 1);
				return textLineGroups[0][textLineGroups[0].Count - 1].GetHeight(Document);
			}
			else
			{
				return NormalTextSize;
			}
		}

		private bool pauseCalculationOfHeightDuringChanges;

		/// <summary>
		/// Setting it to true suppresses relayout. Setting it back to false runs one
		/// CalculateWrappingAndHeight that covers all settings changed in between.
		/// </summary>
		public bool PauseCalculationOfHeightWhileMultipleSettingsAreModified
		{
			get => pauseCalculationOfHeightDuringChanges;
			set
			{
				if (pauseCalculationOfHeightDuringChanges == value)
				{
					return;
				}

				pauseCalculationOfHeightDuringChanges = value;
				if (!pauseCalculationOfHeightDuringChanges)
				{
					CalculateWrappingAndHeight();
				}
			}
		}

		/// <summary>
		/// Records the old total height and the logical line at the top of the visible rect,
		/// releases the current cache and obtains one matching the current width, zoom, font,
		/// hidden-text and typeface settings. Only when the new cache reports a TotalHeight of 0
		/// does it compute wrapping, passing the recorded anchor. On the first call there is no
		/// cache, so the anchor values stay 0.
		/// </summary>
		private void CalculateWrappingAndHeight()
		{
			if (pauseCalculationOfHeightDuringChanges)
			{
				return;
			}

			var lineNumberToReturn = 0;
			var heightToReturn = 0f;
			var distanceFromVisibleRectClosestLineTopOrBottomToTopOfVisibleRect = 0f;
			var oldTotalHeight = 0f;
			if (ViewInfoCache != null)
			{
				//remember the position to return to after the operation
				oldTotalHeight = ViewInfoCache.TotalHeight;
				var visibleRect = KezaWrapperView.GetVisibleRect();
				// The logical line at the visible rect's top is kept, together with the height
				// returned through heightToReturn, so the cache can restore the view around that
				// line.
				lineNumberToReturn = ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Top, out heightToReturn, true);
				distanceFromVisibleRectClosestLineTopOrBottomToTopOfVisibleRect = visibleRect.Top + heightToReturn;

				// The old cache goes back to the manager before Init, which may return a cache
				// with TotalHeight already set.
				ViewInfoCacheManager.Instance.Release(this, ViewInfoCache);
			}

			ViewInfoCache = ViewInfoCacheManager.Instance.Init(this, Document, viewWidth, ZoomLevel,
				useFixedWidthFont, hideSystemText, viewTypefaceInfo);

			if (ViewInfoCache.TotalHeight == 0)
			{
				ViewInfoCache.CalculateWrappingAndHeight(
					distanceFromVisibleRectClosestLineTopOrBottomToTopOfVisibleRect, lineNumberToReturn,
					oldTotalHeight);
			}
		}

		public bool IsForDisplay => Width != InfiniteWidth;

		#region Scroll to rect position after resizing repaint

		/// <summary>
		/// Does nothing when no correction is pending. Otherwise it converts the stored rect from
		/// the scaled coordinates returned by GetVisibleRect, scrolls to it, and clears both the
		/// rect and the accumulated offset.
		/// </summary>
		internal void ScrollAfterResize()
		{
			if (scrollToAfterResizeRect.IsEmpty)
			{
				return;
			}

			scrollToAfterResizeRect = scrollToAfterResizeRect.Scale(1 / KezaOrganizer.Scale);
			KezaWrapperView.EnsureVisible(scrollToAfterResizeRect);
			scrollToAfterResizeRect = SKRect.Empty;
			scrollOffsetPending = 0;
		}

		private float scrollOffsetPending;

		/// <summary>
		/// Offsets accumulate until ScrollAfterResize consumes them. Example: calls with 10 and
		/// then 15 leave the target 25 below the visible rect read by the last call.
		/// </summary>
		internal void SetOffsetNeededAfterResize(float offsetNeeded)
		{
			scrollOffsetPending += offsetNeeded;
			scrollToAfterResizeRect = KezaWrapperView.GetVisibleRect();
			scrollToAfterResizeRect.Offset(0, scrollOffsetPending);
		}

		private float scrollOffsetHeightChangePending;

		/// <summary>
		/// Works like SetOffsetNeededAfterResize, except that the rect is unscaled when recorded
		/// and consumed by DocumentHeightChangedHandler instead.
		/// </summary>
		internal void SetOffsetNeededAfterHeightChange(float offsetNeeded)
		{
			scrollOffsetHeightChangePending += offsetNeeded;
			scrollToAfterHeightChangeRect = KezaWrapperView.GetVisibleRect().Scale(1 / KezaOrganizer.Scale);
			scrollToAfterHeightChangeRect.Offset(0, scrollOffsetHeightChangePending);
		}

		/// <summary>
		/// Applies a correction only if SetOffsetNeededAfterHeightChange left one pending, then
		/// clears it so it is applied once.
		/// </summary>
		private void DocumentHeightChangedHandler(object sender, DocumentHeightChangedEventArgs e)
		{
			if (scrollToAfterHeightChangeRect == SKRect.Empty)
			{
				return;
			}

			KezaWrapperView.EnsureVisible(scrollToAfterHeightChangeRect);
			scrollToAfterHeightChangeRect = SKRect.Empty;
			scrollOffsetHeightChangePending = 0;
		}

		#endregion

		/// <summary>
		/// Uses integer arithmetic. Example: a base of 16 at zoom 150 gives 2400 / 100 = 24. If
		/// LineSpacing is 1.5, NormalRowHeight is (int)36.0 = 36 and NormalLineSpacing is 12.
		/// </summary>
		public int NormalTextSize => KezaViewConstants.NormalLineHeight * ZoomLevel / 100;
		public int NormalRowHeight => (int)(NormalTextSize * KezaOrganizer.LineSpacing);
		public int NormalLineSpacing => NormalRowHeight - NormalTextSize;
		public float LineSpacing => KezaOrganizer.LineSpacing;

		/// <summary>
		/// Moves a cut that falls strictly inside an emoji to that emoji's end, so an emoji is
		/// never split. Example: an emoji at index 3 with length 2 turns cut 4 into 5, while cuts
		/// of 3 or 5 stay as they are.
		/// </summary>
		public int ValidateCutPoint(string text, int cut)
		{
			SkiaTextHelper.Instance.FindAllEmoji(text, delegate(int index, int length)
			{
				if (index < cut && index + length > cut)
				{
					cut = index + length;
				}
			});
			return cut;
		}

        /// <summary>
        /// Splits the sequence's text into lines that fit availableWidth. A non-breakable sequence
        /// yields its whole text as one line, or no line at all for an image. While measuring,
        /// sequence.Text and sequence.Position are overwritten with each remaining slice and its
        /// start position.
        /// </summary>
        private List<string> LineBreak(TextSequence sequence, float availableWidth, bool firstLineOnly,
			out bool isMidWordBreak)
		{
			var lines = new List<string>();
			var breakStart = 0;
			isMidWordBreak = false;

			if (!sequence.IsBreakable)
			{
				isMidWordBreak = false;
				if (!sequence.IsImage)
				{
					lines.Add(sequence.Text);
				}

				return lines;
			}

			var rawText = sequence.Text;
			var startPosition = sequence.Position;

			var textToBreak = rawText;
			do
			{
				// Trailing spaces are trimmed before measuring so that they never force a wrap.
				// Slicing still works on the untrimmed text.
				sequence.Text = KezaUtilities.TrimSpacesEnd(textToBreak);
				sequence.Position = TextPosition.FromPosition(startPosition, breakStart);
				var cut = CountCharactersThatFit(sequence, availableWidth);
				// When nothing fits on the first line: with firstLineOnly it returns one empty
				// line. Otherwise it forces at least one character, widened to a whole emoji if
				// needed.
				if (cut == 0 && breakStart == 0)
				{
					if (firstLineOnly)
					{
						lines.Add("");
						isMidWordBreak = false;
						return lines;
					}

					cut = ValidateCutPoint(sequence.Text, 1);
				}

				// If the whole remainder fits, the trimmed trailing spaces are restored onto this
				// last line. Example: "aaa bbb  " breaks after "aaa "; the remainder "bbb" fits,
				// breakStart is 7 (short of 9), and the last line becomes "bbb  ".
				if (cut == sequence.Text.Length)
				{
					breakStart += textToBreak.Length;
					if (breakStart < rawText.Length)
					{
						textToBreak = textToBreak + rawText.Substring(breakStart);
					}

					lines.Add(textToBreak);
					break;
				}

				string line;
				if (cut == 0)
				{
					line = "";
					break;
				}

				// A single character is taken directly when the text has fewer than two characters
				// or a break is allowed between its first two. Otherwise WordBreaker chooses the
				// break and reports whether it falls mid-word.
				if (cut == 1 && (sequence.Text.Length < 2 || WordBreaker.AllowBreak(sequence.Text[0], sequence.Text[1])))
				{
					line = textToBreak == "" ? "" : textToBreak[..1];
				}
				else
				{
					line = WordBreaker.BreakText(textToBreak, cut, true, out isMidWordBreak);
				}

				breakStart += line.Length;
				lines.Add(line);
				// The next slice starts right after the line just added, with trailing spaces
				// trimmed again for the loop test.
				textToBreak = KezaUtilities.TrimSpacesEnd(rawText[breakStart..]);
			} while (textToBreak.Length > 0 && !firstLineOnly);

			return lines;
		}
	}
}
