using System;

namespace Keza.View
{
	public static class KezaViewConstants
	{
		/// <summary>
		/// Distance in pixels under which a pointer move still counts as a click.
		/// </summary>
		public const float MaxDistanceToConsiderClick = 6f; // this is a TN "ClickDeltaSquared" turned into a const


		/// <summary>
		/// Page margins in pixels around the document content.
		/// </summary>
		public static readonly int MarginLeft = 40;
		public static readonly int MarginRight = 40;
		public static readonly int MarginTop = 30;
		public static readonly int MarginBottom = 30;

		// Starting with 15 line height for .string.regular.ff.15 style
		public static readonly int NormalLineHeight = 15;

		// Regular and heavy line weights
		public static readonly int NormalLineWeight = 400;
		/// <summary>
		/// 800 against the normal weight of 400 gives headings a heavy face.
		/// </summary>
		public static readonly int HeadingLineWeight = 800;

		// If the current normal style is bold, then the bold style is the normal style plus the BoldWeightDelta
		public static readonly int BoldWeightDelta = 300;

		// If the selected bold weight is not availble, and the current weight is less that FakeBoldThreshold,
		// then we fake the bold using a larger stroke width for rendering outlines.
		public static readonly int FakeBoldThreshold = 200;

		// Code blocks are rendered at 80% size and unwordwrapped
		public static readonly float CodeHeightModifier = 0.8f;

		// Page breaks are 2x normal height
		public static readonly float PageBreakHeightModifier = 2f;
		// but are only 10% full width
		public static readonly float PageBreakSize = 0.1f;

		// System lines are rendered at normal height and everything
		public static readonly float SystemHeightModifier = 1f;

		// resizing image limited by 50% of the visible area's view height
		public static readonly float MinViewableContentHeightRatio = 0.5f;

		// This is a UN constant converted over from the design document. CursorWidth is in dips so the desired width is 1.5px
		public static readonly float CursorWidth = 1.5f;
		// This is a UN constant converted over from the design document. ResizingStrokeWidth is in dips so the desired width is 0.5px
		public static readonly float ResizingStrokeWidth = 0.5f;

		// Underlines under selected text that is being marked
		public static readonly float MarkedTextUnderlineWidth = 2f;
		/// <summary>
		/// Negative offset moves the marked-text underline up by one unit from its default
		/// position.
		/// </summary>
		public static readonly float MarkedTextUnderlineOffset = -1f;

		public static readonly float ExtraHeightToCalculateTextDisplay = 40;

		// Line offsets/width for Heading underline (values are fractions of font cap height
		public static readonly float HeadingLineBottomOffset = 0.35f;
		/// <summary>
		/// Both heading line offsets are fractions of cap height, so a 20px cap height puts each
		/// offset 7px from the baseline reference.
		/// </summary>
		public static readonly float HeadingLineTopOffset = 0.35f;
		// This is a UN constant converted over from the design document.  The heading line
		// width is specified in inches but really needs to verly with the actual font pixel size.
		// So instead we multiple this with the cap height of the font to get the actual width in pixels.
		public static readonly float HeadingLineWidth = 0.025f;

		// This is a UN constant converted over from the design document. Heading paddings are in cap heights
		public static readonly float HeadingPaddingTop = 0.5f;
		/// <summary>
		/// With a 20px cap height, each heading padding adds 10px above and below.
		/// </summary>
		public static readonly float HeadingPaddingBottom = 0.5f;

		// Fraction of a 'normal' font height that the cap is at
		public static readonly float CapHeightFactor = 0.725f;
		/// <summary>
		/// Sub- and superscript text is drawn at 85% of the surrounding font height.
		/// </summary>
		public static readonly float SubSuperscriptHeightModifier = 0.85f;

		// Constants for "CursorLogic", which uses the timer thread to flip the visibility bit
		// for the "draw the cursor?" flag. In essence, " bool m_bCursorState; " is never updated,
		// we just constantly check the value of the cursor in the worker thread and update the
		// invalidation area until its state changes.
		//
		// Scroll by a line while selecting - TN:DRAWTHREADED Keza had 90 points per second, we have 200ms lag that we compensate for
		public static readonly int PointerScrollSpeed = 25;    // 25 Pixels
		// Cursor is visible during active typing for this long, must be longer than PointerScrollSpeed setting
		public static readonly int WaitBeforeBlinkingCursor = 500; // 500ms

		// Blinking cursor setting - TN:DRAWTHREADED Keza had 2s at 400ms, which seems to be the default key repeat rate on Windows, and also the core text iOS
		public static readonly int BlinkCycleLength = 1000; // 1000ms

		// So we "turn off" the cursor by changing the width of the cursor to 0
		public static readonly int HideCursorLength = 500; // 500ms

		// Underline adjustments used to correct for squashed, tiny underline looks.  The default
		// measurements from DirectWrite were very small and could have been correct, but since our
		// smallest font is 10px, we adjust these scalars to make the underlines more natural and visually obviouse.
		public static float UnderlineDistance = 0.15f;
		/// <summary>
		/// Underline and strike values are fractions of the font size, so a 20px font gets a 1px
		/// thick line 3px below the baseline. The fields are not readonly and can be changed at
		/// runtime.
		/// </summary>
		public static float UnderlineWidth = 0.05f;

		// Strike-through adjustment used to correct for squashed, tiny underline looks.  The default
		// measurements from DirectWrite were very small and could have been correct, but since our
		// smallest font is 10px, we adjust these scalars to make the underlines more natural and visually obviouse.
		public static float StrikeDistance = -0.35f;
		/// <summary>
		/// Negative distance places the strike line above the baseline: 7px up on a 20px font.
		/// </summary>
		public static float StrikeWidth = 0.05f;

		// Misspelling also given ten-percent adjustments
		public static float MisspellingLineDistance = 0.25f;
		/// <summary>
		/// On a 20px font the misspelling line is 2px thick and 5px below the baseline.
		/// </summary>
		public static float MisspellingLineWidth = 0.1f;

		// Recognized text line is 5% of line height adjustment
		public static float RecognizedTextLineWidth = 0.05f;

		// Horizontal rule line offsets/width are in fractions of fonts height
		public static float HRuleLineOffset = 0.4f;
		/// <summary>
		/// On a 20px font the horizontal rule sits 8px down and is 1px thick.
		/// </summary>
		public static float HRuleLineWidth = 0.05f;

		// Image resizing handle drawing is scaled by the display points height which is specified in inches width
		// so a size of 15f with a display height of 2736 (iPad Pro 12.9-inch) gives ~85 logical pixels.
		// A lesser display of 1080 (26-inch iMac) will only give ~33 logical pixels.
		// This means we don't ever draw resizing handles smaller than a certain physcial size. So the device in general
		// needs to have the same visual size.
		public static float ImagePlaceholderStrokeWidth = 0.5f;
		// Image selection hit-testing width is in dips
		public static float ImageSelectionStrokeWidth = 8f;

		// Video overlay stroke width is in dips
		public static float VideoOverlayStrokeWidth = 0.5f;

		// Shapes stroke width is in dips
		public static float ShapeStrokeWidth = 4f;

		// Check control stroke width is in dips
		public static float CheckStrokeWidth = 8f;

		// Attribute control stroke width is in dips
		public static float AttributeStrokeWidth = 8f;

		// Collapse control stroke width is in dips
		public static float CollapseControlStrokeWidth = 12f;

		// Table controls' stroke width is in dips
		public static float TableControlStrokeWidth = 8f;
		/// <summary>
		/// Insert controls use a wider stroke than the hover state, 22 against 12.
		/// </summary>
		public static float TableInsertControlStrokeWidth = 22f;
		public static float TableInsertHoveredControlStrokeWidth = 12f;

		// Collapse controls are 15dip big being a 7.5dip radius circle
		public static readonly float CollapseControlHalfSize = 7.5f;
		/// <summary>
		/// Resize handles are 10 units across, smaller than the 15-unit collapse controls.
		/// </summary>
		public static readonly float ResizeControlHalfSize = 5f;
		// Collapse controls are visible in the left margin of the view as long as the scaled margin is >= 30 device pixels.
		public static readonly float ShowCollapseControlsInMargin = 30f;

		// Slant fake-italic shapes/lines/etc. by a skewing factor
		public static float FakeItalicSkew = -0.2f;

		// Adjust center vertically for images by a magic factor
		public static float ImageVerticalCenterOffset = 0.12f;

		/// <summary>
		/// Values below are pixel limits on canvas height and how far drawing may extend beyond the
		/// visible area.
		/// </summary>
		public static readonly int MaxCanvasHeight = 250;

		public static readonly int VerticalOverdrawLimit = 250;

		/// <summary>
		/// Zoom limits in percent: 50 is half size, 300 triple size.
		/// </summary>
		public static readonly int MinZoomLevel = 50;
		public static readonly int MaxZoomLevel = 300;

		/// <summary>
		/// Extra height invalidated for changes that can affect the whole document, so lines below
		/// the visible area are redrawn too.
		/// </summary>
		public static readonly int ExtraHeightToInvalidateForDocumentWideChanges = 10000;

		// Animation stuff for cursor moves
		//
		// Values pulled out of documentation/code for "CCursorRenderInfo"  of Keza 5 code (but done in ms not seconds)
		// The default time for cursor highlight animations
		public static readonly int CursorHighlightTime = 500;
		/// <summary>
		/// Line highlight redraws every 66ms, about 15 frames per second, for 1250ms, about 19
		/// redraws.
		/// </summary>
		public static readonly int LineHighlightTime = 1250;
		public static readonly int LineHighlightRedraw = 66; // FPS = 1000/redraw time
		// 5 pass down values
		public static readonly int MaxCursorHighlightExtraWidth = 30;
		/// <summary>
		/// Upper bounds on how much the highlight may grow around the cursor, and on the cursor
		/// height itself.
		/// </summary>
		public static readonly int MaxCursorHighlightExtraHeight = 70;
		public static readonly int MaxCursorHeight = 50;
		// The minimum screen distance between cursor positions (ignoring the y dimension) in order to skip the animation
		public static readonly int MinCursorDistanceToSkipAnimation = 1200;
		// Move the cursor animation quality based on screen width distance
		public static readonly int MinCursorDistanceForLongAnimation = 250;
		// Move the cursor animation quality based on screen width distance
		public static readonly int MinCursorDistanceForMediumAnimation = 30;

		// The minimum screen distance between cursor positions (ignoring the y dimension) in order to display a faded trailing cursor
		public static readonly int MinCursorDistanceToShowTrail = 50;
		// Animation times default
		public static readonly int AniCursorTimeShort = 51;
		/// <summary>
		/// Cursor move durations in ms chosen by distance: short below 30, medium from 30, long
		/// from 250; at 1200 or more the animation is skipped.
		/// </summary>
		public static readonly int AniCursorTimeMedium = 119;
		public static readonly int AniCursorTimeLong = 153;

		// Animation stuff for new/column view
		//
		// Values pulled out of documentation/code for "ViewTransitions"  of Keza 5 code (but done in ms not seconds)
		public static readonly int FadeInDelayFirstColumn = 500;
		/// <summary>
		/// Delays of 1ms make these transitions start at once.
		/// </summary>
		public static readonly int FadeInDelay = 1;
		public static readonly int FadeOutDelay = 1;
		public static readonly int FadeTime = 350;
		public static readonly int NewColumnSlideOverTime = 350;
		public static readonly int CenterSlideOverTime = 200;
		public static readonly int SlideOverDelay = 1;

		/// <summary>
		/// Resize checks are spaced 50ms apart to limit redraw load while a window edge is dragged.
		/// </summary>
		public static readonly int WaitBeforeResizeTest = 50; // 50ms, keeps thread/redraw load down but allows user to hold down window handle and resize
		/// <summary>
		/// Thresholds in pixels of visible and above-visible height that decide when layout is
		/// recalculated after a resize.
		/// </summary>
		public static readonly int VisibleSectionMinHeightToRecalculateOnResize = 2500;
		public static readonly int AboveVisibleSectionMinHeightToRecalculateOnResize = 1000;

		// hover scroll region
		public static readonly int EdgeWidth = 5; // Scroll hover affordance near the right edge of the view

		// wordwrap view restrictions
		public static readonly int MinimumWidthForWordWrapping = 50;
		/// <summary>
		/// Tab stops measure 2 inches; SpacesForTabs is the four-space string used in place of a
		/// tab character.
		/// </summary>
		public static readonly float TabSize = 2; // inches
		public static readonly float SymbolSize = 0.8f; // smaller than regular line height
		public static readonly string SpacesForTabs = "    ";

		// Non-list indents
		public static readonly float BlockquoteIndentSize = 2f;

		// Bullets
		public static readonly float BulletOrderedFirstLineIndentSize = 0.9f;
		/// <summary>
		/// First-line indents are smaller than wrapped-line indents so bullets hang to the left of
		/// their text.
		/// </summary>
		public static readonly float BulletOrderedOtherLineIndentSize = 2f;
		public static readonly float BulletFirstLineIndentSize = 0.9f;
		public static readonly float BulletOtherLineIndentSize = 2f;

		//TN The metrics for the various Background shapes(eg Grey rect background on inline code etc)
		public static readonly float BackgroundStrokeWidth = 1f;
		//TN The metrics for the bullets/dots (eg color and markdown dot width)
		public static readonly float ColorDotWidth = 0.5f;
		//TN The metrics for the link icon's stroke width
		public static readonly float LinkIconWidth = 1f;
		//TN The metrics for the heading hover/touch icon's stroke width
		public static readonly float HeadingMarkerWidth = 1f;
		/// <summary>
		/// Background rectangles grow 2 units in width and keep their height.
		/// </summary>
		public static readonly float BackgroundAreaRectWidthInflate = 2f;
		public static readonly float BackgroundAreaRectHeightInflate = 0;

		// PDF printing limits
		public static readonly int MaxPagesToOutput = 5000;  // Output is limited to 5000 pages

		/// <summary>
		/// Outlined-text metrics are fractions of font height; a 20px font gets 3.6px side padding
		/// and a 2px corner radius. Top and bottom padding is negative and shrinks the box by 1px.
		/// </summary>
		public static readonly float OutlinedTextLeftRightNoPaddingExtraSpace = 0.09f;  // fraction of the font height
		public static readonly float OutlinedTextLeftRightPadding = 0.18f;  // fraction of the font height
		public static readonly float OutlinedTextTopBottomPadding = -0.05f;  // fraction of the font height
		public static readonly float OutlinedTextBottomPadding = 0.3f;  // fraction of the font height
		public static readonly float OutlinedTextRoundRadius = 0.1f;    // fraction of the font height

		// For a recognized image / Live Text placeholder
		public static readonly byte PlaceholderTextAlpha = 96; // ~37%

		// subscript and superscript text cap height factor
		public static readonly float SubscriptYAdjust = 0.25f;    // fraction of the cap height
		/// <summary>
		/// Subscript shifts down and superscript up, in cap heights: on a 20px cap height, 5px down
		/// or 7px up.
		/// </summary>
		public static readonly float SuperscriptYAdjust = -0.35f;    // fraction of the cap height

		// This is a UN  metric change to K5 to implement table headers and misc TableView properties
		public static readonly float TableCellPadding = 4f;	// Dips
		/// <summary>
		/// Table cells keep 4 units of padding and never shrink below 40 units wide.
		/// </summary>
		public static readonly float MinTableCellWidth = 40f; // in device-independent pixels

		/// <summary>
		/// Widths given to the visible markers drawn for a trailing space and a newline.
		/// </summary>
		public static readonly int LineEndingSpace = 8;
		public static readonly int LineEndingNewline = 14;
		/// <summary>
		/// With a 20px cap height the cursor is 25px tall and reaches 4px below the baseline.
		/// </summary>
		public static readonly float CursorDistanceBelowBaseline = 0.2f; // fraction of the cap height
		public static readonly float CursorHeightFactor = 1.25f; // multiplier for cap height to calculate cursor height
		public static readonly float SymbolVerticalPlacement = 0.7f; // fraction of the cap height
		/// <summary>
		/// Metadata key that marks rendering for PDF output.
		/// </summary>
		public static readonly string IsPdfOutputMetadata = "IsPdfOutput";
	}
}
