/*
 * Connects a sheet view to its Document and measures text for layout. The constructor subscribes
 * to document events, builds the geometry and interaction helpers, sets up paints and places the
 * cursor. Only a master sheet also listens for text-position and height changes and resets the
 * shared view cache. The handlers then keep search highlights, popups, cursor positions and the
 * pending line cleanup in step with edits. MeasureText, MeasureTextUsingSequenceSettings and
 * CountCharactersThatFit share one measurePaint, which each call reconfigures from the sequence's
 * typeface and size. Full-width measurements are cached per sequence key, and line moves and
 * indent changes run between StartGroupingActions and StopGroupingActions.
 */
using Keza.Model;
using Keza.Type;
using Keza.View;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Text.RegularExpressions;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public partial class KezaSheet : IKezaSheet, IDisposable
    {
        private readonly object searchResultsLock = new object();
        private readonly Dictionary<int, List<Tuple<int, int>>> searchResults = new Dictionary<int, List<Tuple<int, int>>>();
        private bool SearchCaseSensitive = true;

        private ImageResizingState imageResizingState = new ImageResizingState();

        private CursorInfo CursorInfo = new CursorInfo();

        private ExtraCursorInfo ExtraCursorInfo = new ExtraCursorInfo();

        private SKPoint cursorPointLeft = new SKPoint(0, 0);
        private SKPoint cursorPointRight = new SKPoint(0, 0);

        private List<SKRect> aniCursorTrailRects = new List<SKRect>();

        /// <summary>
        /// All three alpha values start fully opaque at 1.0.
        /// </summary>
        private float hiddenAreaAlpha = 1.0f;
        private float hiddenAreaDestAlpha = 1.0f;
        private float hiddenAreaSrcAlpha = 1.0f;

        /// <summary>
        /// Both popup positions start as TextPosition.Undefined and are reset to it on every
        /// whole-document change; TextModifiedHandler compares the math preview's logical line with
        /// each edited line.
        /// </summary>
        private TextPosition mathPreviewPosition = TextPosition.Undefined;
        private SKRect mathPreviewRect = SKRect.Empty;
        private TextPosition linkTargetPopupPosition = TextPosition.Undefined;
        private SKRect linkTargetPopupRect = SKRect.Empty;

        /// <summary>
        /// -1 means no line has been recorded yet; the same sentinel is used for the hovered
        /// collapse button.
        /// </summary>
        private int lastHighlightedLine = -1;
        private int lastHoveredCollapseButtonLine = -1;

        private int marginLeft = KezaViewConstants.MarginLeft;
        private int marginRight = KezaViewConstants.MarginRight;
        private int marginTop = KezaViewConstants.MarginTop;
        private int marginBottom = KezaViewConstants.MarginBottom;

        private int zoomLevel = 100;

        private Dictionary<float, float> fixedWidthToHeightLookup = new Dictionary<float, float>();

        private SKRect scrollToAfterResizeRect = SKRect.Empty;
        private SKRect scrollToAfterHeightChangeRect = SKRect.Empty;

        private Stopwatch scrollTimerStopwatch = new Stopwatch();

        /// <summary>
        /// -1 and DateTime.MinValue mark that no scroll-to-top has happened yet.
        /// </summary>
        private int lastScrollLineToTop = -1;

        private DateTime LastScrollLineToTopTime = DateTime.MinValue;

        public bool HideCursor { get; set; }

        public bool HideSheetEdges { get; set; }

        public bool IsSpellcheckEnabled => KezaOrganizer.IsSpellcheckEnabled;

        private Stack<CursorChangeInfo> savedCursorState = new Stack<CursorChangeInfo>();

        // Pre-compile
        private readonly Regex HtmlMathRx = new Regex("<img class=\"math\" srcset=\"([^\"]*) 2x\" onclick=\"markdownEditor\\.editMath\\([^)]*\\)\">", RegexOptions.Compiled);
        /// <summary>
        /// Matches a markdown image with empty alt text whose path starts with /render-math/,
        /// capturing everything up to the closing parenthesis.
        /// </summary>
        private readonly Regex MdMathRx = new Regex(@"!\[\]\(\/render-math\/([^\)]*)\)", RegexOptions.Compiled);
        /// <summary>
        /// Multiline: from a line starting with ``` to the next line that is exactly ```; the lazy
        /// repetition of atomic whole-line groups captures the body so that it stops at the first
        /// closing fence.
        /// </summary>
        private readonly Regex CodeRegionRx = new Regex("^```.*\\n((?>.*\\n)*?)```$", RegexOptions.Multiline | RegexOptions.Compiled);

        public KezaSheet(IKezaOrganizer kezaOrganizer, IKezaWrapperView kezaWrapperView, Document document, SpellChecker spellChecker,
            ViewTypefaceInfo viewTypefaceInfo, bool isMaster)
        {
            KezaWrapperView = kezaWrapperView;
            KezaOrganizer = kezaOrganizer;
            Document = document;
            this.viewTypefaceInfo = viewTypefaceInfo;
            // All three line-level cache events go to one handler, which tells them apart by
            // e.textModificationType.
            Document.UpdateCacheLineModified += TextModifiedHandler;
            Document.UpdateCacheLinesRemoved += TextModifiedHandler;
            Document.UpdateCacheLinesInserted += TextModifiedHandler;
            Document.DocumentChanged += DocumentChangedHandler;
            // Non-master sheets skip these two subscriptions; the same flag decides whether
            // UpdateForDocumentWideChange resets the view cache.
            if (isMaster)
            {
                Document.UpdateTextPositions += UpdateTextPositionsHandler;
                KezaWrapperView.DocumentHeightChanged += DocumentHeightChangedHandler;
            }
            // While the cache is null, SetNeedsDisplay(line, …) returns early and MeasureText
            // neither reads nor writes cached widths.
            ViewInfoCache = null;
            this.spellChecker = spellChecker;
            this.isMaster = isMaster;
            sheetGeometry = new SheetGeometry(this);
            visibleTextSequenceManager = new VisibleTextSequenceManager(this);
            interactionControlsManager = new InteractionControlsManager(this);
            tableControlDraggingState = new TableControlDraggingState(this);
            backgroundAreaManager = new BackgroundAreaManager(Document, KezaColors);
            SetupPaints();
            // The cursor is placed last, once the geometry, managers and paints above exist.
            MoveCursorToFirstValidDocumentPosition();
        }

        /// <summary>
        /// Figure out the new height from all the lines in the sheet, save it, and trigger an onpaint.
        /// </summary>
        public void UpdateForDocumentWideChange()
        {
            // A non-master sheet does not reset the cache, but it still recomputes wrapping and
            // height and repaints.
            if (isMaster && ViewInfoCache != null)
            {
                ViewInfoCache.Reset();
            }
            CalculateWrappingAndHeight();
            SetNeedsDisplay(0, true, KezaViewConstants.ExtraHeightToInvalidateForDocumentWideChanges);
        }

        /// <summary>
        /// Runs on whole-document changes: search is cleared and both popups are dropped, because
        /// any line they point at may be gone.
        /// </summary>
        private void DocumentChangedHandler(object sender, EventArgs e)
        {
            if (IsSearchActive)
            {
                ClearSearch();
            }
            mathPreviewPosition = TextPosition.Undefined;
            linkTargetPopupPosition = TextPosition.Undefined;
            //Validate text positions because the number of lines in the document might have changed
            CursorInfo.Left = KezaOrganizer.ValidateTextPosition(CursorInfo.Left, DirectionPreference.None, HideSystemText, false, false, false);
            CursorInfo.Right = KezaOrganizer.ValidateTextPosition(CursorInfo.Right, DirectionPreference.None, HideSystemText, false, false, false);
            CursorInfo.Select = KezaOrganizer.ValidateTextPosition(CursorInfo.Select, DirectionPreference.None, HideSystemText, false, false, false);
            interactionControlsManager.ClearAllImageResizeControls();
            KezaOrganizer.SetNeedsDisplay();
        }

        /// <summary>Updates search results, cursor line cleanup and math preview for a modified line</summary>
        private void TextModifiedHandler(object sender, TextModifiedEventArgs e)
        {
            //Step 1: Search results should be updated if they are currently being displayed
            if (IsSearchActive)
            {
                // A modified line is re-searched in place, while inserts and removals shift the
                // stored results by the line count.
                if (e.textModificationType == TextModificationType.LineModified)
                {
                    HighlightSearchResults(e.lineModified);
                }
                else if (e.textModificationType == TextModificationType.LineInserted)
                {
                    ShiftSearchResults(e.lineModified, e.count);
                }
                else if (e.textModificationType == TextModificationType.LineRemoved)
                {
                    // Removal passes a negative count: removing 3 lines at e.lineModified shifts
                    // the later results by -3.
                    ShiftSearchResults(e.lineModified, -e.count);
                }
            }
            // Set for every modification, whether or not search is active.
            WasTextModifiedDuringCursorStateChange = true;
            if (e.lineModified == CursorState.SelectionStart.LogicalLineNumber && LineThatMayNeedCleanup != e.lineModified)
            {
                if (LineThatMayNeedCleanup != -1)
                {
                    CleanupCursorLine(false, e.actionSource);
                }
                LineThatMayNeedCleanup = e.lineModified;
            }
            // Keeps an open math preview in sync when its own line is edited.
            if (e.lineModified == mathPreviewPosition.LogicalLineNumber)
            {
                RefreshDisplayForMathPreview(mathPreviewPosition);
            }
        }

        /// <summary>
        /// Only stores the values; nothing is recalculated or redrawn here.
        /// </summary>
        public void SetMargins(int left, int right, int top, int bottom)
        {
            marginLeft = left;
            marginRight = right;
            marginTop = top;
            marginBottom = bottom;
        }

        public void Init(bool isOffscreen)
        {
            // Offscreen sheets register no animation handlers and no spellcheck or recognition
            // actions.
            if (isOffscreen)
            {
                return;
            }
            KezaWrapperView.AddAnimationHandler(OnPointerScrollTimer);
            KezaWrapperView.AddAnimationHandler(OnFastAnimationTimer);
            SpellChecker.AddSpellcheckAction(SpellcheckVisibleLines);
            TextRecognizer.AddRecognizeAction(RecognizeVisibleLines);
        }

        /// <summary>Invalidates the rects of lines @param startLine through @param endLine, if necessary</summary>
        internal void SetNeedsDisplay(int startLine, int endLine)
        {
            // The range is inclusive, and each line is invalidated on its own without
            // everythingBelow.
            for (int i = startLine; i <= endLine; i++)
            {
                SetNeedsDisplay(i, false);
            }
        }

        /// <summary>Invalidates the rect corresponding to line number @param logicalLineNum, if necessary</summary>
        internal void SetNeedsDisplay(int logicalLineNum, bool everythingBelow, float extraHeightToInvalidate = 0)
        {
            // Does nothing until the view cache is ready, since line Y and height come from it.
            if (!IsViewInfoCacheReady)
            {
                return;
            }
            // A line number past the end is clamped to the last line.
            if (logicalLineNum >= Document.LineCount)
            {
                logicalLineNum = Document.LineCount - 1;
            }
            float top = ViewInfoCache.GetLineY(logicalLineNum);
            // For a single line, the bottom includes one extra NormalRowHeight as margin. For
            // example, top 200, line height 40, NormalRowHeight 20 and no extra give bottom 260.
            // The rectangle spans viewWidth and is shifted by XOffset and YOffset.
            float bottom = everythingBelow ? TotalHeight + extraHeightToInvalidate : top + ViewInfoCache.GetLineHeight(logicalLineNum) + NormalRowHeight + extraHeightToInvalidate;
            SetNeedsDisplay(new SKRect(XOffset, top + YOffset, viewWidth + XOffset, bottom + YOffset));
        }

        /// <summary>
        /// Returns the sum of the untruncated MeasureText widths of every sequence in the line.
        /// </summary>
        internal float MeasureTextForCalculatingColumnWidth(TextLine textLine, int numColumns)
        {
            float totalWidth = 0;
            foreach (TextSequence sequence in textLine.GetTextSequences())
            {
                float width = MeasureText(sequence, textLine);
                totalWidth += width;
            }
            return totalWidth;
        }

        /// <summary>
        /// truncateAt of -1 measures the whole sequence; any other value measures only that many
        /// leading characters.
        /// </summary>
        internal float MeasureText(TextSequence sequence, TextLine textLine, int truncateAt = -1)
        {
            // An empty sequence or a zero-length truncation has no width.
            if (sequence.Text.Length == 0 || truncateAt == 0)
            {
                return 0;
            }
            // System text takes up space only when it is shown and not out of bounds.
            if (sequence.IsSystem)
            {
                if (HideSystemText || sequence.IsOutOfBounds)
                {
                    return 0;
                }
            }
            // Commands, hidden placeholders, drop-position text, table attributes and math source
            // line breaks all take no horizontal space.
            if (sequence.IsCommand)
            {
                return 0;
            }
            if (sequence.IsHiddenPlaceholder)
            {
                return 0;
            }
            if (sequence.IsDropPositionText)
            {
                return 0;
            }
            if (sequence.IsTableAttributes)
            {
                return 0;
            }
            if (sequence.IsMathSourceLineBreak)
            {
                return 0;
            }
            if (sequence.IsEmoji) //emoji
            {
                //Emojis will be zoomed if we calculate the width for part of it vs whole
                truncateAt = -1;
            }
            // An oversize truncation is logged and clamped to the full length, which then counts
            // as a full measurement for padding.
            if (truncateAt > sequence.Text.Length)
            {
                logger.Warn(LogMessage.Create($"TruncateAt {truncateAt} is longer than {sequence.Text.Length} for {sequence.Text}"));
                truncateAt = sequence.Text.Length;
            }
            float width = 0;
            // Image width comes from the height that fits the line's available width and
            // containing height, and it returns before the width cache is used.
            if (sequence.IsImage)
            {
                KezaImage kezaImage = sequence.Image;
                var availableWidthForImages = textLine.LineWidthExcludingMarginsAndHanging;
                int heightToFitInside = kezaImage.GetHeightToFitInside(availableWidthForImages, textLine.ContainingHeight, sequence.TextSize);
                return sequence.Image.GetWidthForHeight(heightToFitInside);
            }
            else if (sequence.IsAttributes)
            {
                // The color dot's width scales with the sequence's text size, as does the heading
                // marker below.
                return sequence.TextSize * KezaViewConstants.ColorDotWidth;
            }
            else if (sequence.IsBrTag)
            {
                return 0;
            }
            else if (sequence.IsBrainLink || sequence.IsLink)
            {
                return 0;
            }
            else if (sequence.IsHeadingMarker)
            {
                return sequence.TextSize * KezaViewConstants.HeadingMarkerWidth;
            }
            string key = sequence.KeyForWidthCache;

            // The cache is consulted only for full measurements, never for truncated ones.
            if (truncateAt == -1 && ViewInfoCache != null &&
                ViewInfoCache.TextSequenceWidthCache.TryGetValue(key, out width))
            {
                return width;
            }

            bool isNoDrawTypeFace = false;

            // Tabs use NormalTextSize, not the sequence's size; for example, 2 tabs at size 16
            // give 32 × TabSize.
            if (sequence.IsTabs)
            {
                int tabCount = truncateAt == -1 ? sequence.Text.Length : truncateAt;
                width = NormalTextSize * tabCount * KezaViewConstants.TabSize;
            }
            else if (sequence.IsSymbols)
            {
                // Symbols scale with BaseTextSize; CountCharactersThatFit divides by the same
                // per-symbol width.
                int symbolCount = truncateAt == -1 ? sequence.Text.Length : truncateAt;
                width = sequence.BaseTextSize * symbolCount * KezaViewConstants.SymbolSize;
            }
            else
            {
                string textToMeasure = sequence.Text;
                // Tabs become spaces before measuring, and AvailableWidth is passed as the limit
                // so that very long text is cut short.
                var processed = truncateAt == -1 ? KezaUtilities.ProcessTabsIntoSpaces(textToMeasure) : KezaUtilities.ProcessTabsIntoSpaces(textToMeasure.Substring(0, truncateAt));
                width = MeasureTextUsingSequenceSettings(processed, sequence, out isNoDrawTypeFace, AvailableWidth);
                // Side padding is added on both sides for a full measurement but on one side only
                // for a partial one. With SidePadding 3, a full sequence gets 6 and a truncated
                // one gets 3.
                float padding = sequence.SidePadding * 2;
                if (truncateAt >= 0 && truncateAt < textToMeasure.Length)
                {
                    padding /= 2;
                }
                if (sequence.IsEmoji)
                {
                    // The wrapper view adjusts the measured emoji width using the text size
                    // rounded to an integer.
                    width = KezaWrapperView.CalulateEmojiWidth(width, (int)Math.Round(sequence.TextSize));
                }
                width += padding;
            }

            // Only full measurements made with a non-substitute typeface are stored, since a
            // substitute typeface's width must not be reused.
            if (truncateAt == -1 && !isNoDrawTypeFace)
            {
                ViewInfoCache?.TextSequenceWidthCache.Set(key, width);
            }
            return width;
        }

        /// <summary>
        /// Splits text into character groupings ordered by start index. Emoji are found first, then
        /// extended characters in the text with the emoji blanked out, and every remaining index
        /// becomes a regular character of length 1, or of length 2 for a surrogate pair.
        /// </summary>
        public static List<SkiaTextHelper.CharacterGrouping> GlyphIterator(string text)
        {
            List<SkiaTextHelper.CharacterGrouping> groupings = new List<SkiaTextHelper.CharacterGrouping>();

            char[] textChars = text.ToCharArray();
            bool[] skipMe = new bool[textChars.Length];
            SkiaTextHelper.Instance.FindAllEmoji(text,
                delegate (int start, int length)
                {
                    groupings.Add(new SkiaTextHelper.CharacterGrouping { characterType = SkiaTextHelper.CharacterType.Emoji, start = start, length = length });
                    // Destroy the character.
                    for (int j = start; j < start + length; j++)
                    {
                        // Blanking the emoji stops the extended-character pass from matching them
                        // again, and skipMe keeps the final loop from emitting them as regular
                        // characters.
                        textChars[j] = ' ';
                        skipMe[j] = true;
                    }
                });
            // The rebuilt string is searched for extended characters; the blanks written by that
            // second pass are tracked through skipMe only.
            text = new string(textChars);
            SkiaTextHelper.Instance.FindAllExtendedCharacters(text,
                delegate (int start, int length)
                {
                    groupings.Add(new SkiaTextHelper.CharacterGrouping { characterType = SkiaTextHelper.CharacterType.ExtendedCharacter, start = start, length = length });
                    for (int j = start; j < start + length; j++)
                    {
                        textChars[j] = ' ';
                        skipMe[j] = true;
                    }
                });
            for (int i = 0; i < textChars.Length;)
            {
                if (skipMe[i])
                {
                    ++i;
                    continue;
                }
                // A surrogate pair is taken as one grouping only when its second half has not
                // already been claimed by the emoji or extended pass.
                if (i + 1 < textChars.Length && !skipMe[i + 1])
                {
                    if (Char.IsSurrogatePair(text, i))
                    {
                        groupings.Add(new SkiaTextHelper.CharacterGrouping { characterType = SkiaTextHelper.CharacterType.RegularCharacter, start = i, length = 2 });
                        i += 2;
                        continue;
                    }
                }
                groupings.Add(new SkiaTextHelper.CharacterGrouping { characterType = SkiaTextHelper.CharacterType.RegularCharacter, start = i, length = 1 });
                ++i;
            }
            // Groupings were added in three passes, so sorting by start restores text order.
            groupings.Sort(delegate (SkiaTextHelper.CharacterGrouping x, SkiaTextHelper.CharacterGrouping y)
            {
                return x.start - y.start;
            });
            return groupings;
        }

        /// <summary>
        /// Measures a piece of text using the properties specified by the @param sequence parameter.
        /// Sets the out param @param isSubstituteFont if such a typeface was used <-> no cacheing should be done.
        /// </summary>
        public float MeasureTextUsingSequenceSettings(string text, TextSequence sequence, out bool isSubstituteFont, int maxWidthToMeasureTo = -1)
        {
            // measurePaint is shared state: typeface, fake bold, skew and size are overwritten on
            // every call.
            measurePaint.Typeface = TypefaceManager.Instance.GetTypeface(sequence, UseFixedWidthFont, out isSubstituteFont, out bool isApplicationBold, out bool isApplicationItalic);
            measurePaint.FakeBoldText = isApplicationBold;
            measurePaint.TextSkewX = isApplicationItalic ? KezaViewConstants.FakeItalicSkew : 0;
            measurePaint.TextSize = sequence.TextSize;
            float width;
            if (maxWidthToMeasureTo > 0)
            {
                //XHeight seems to be a good approximation for the minimum width (doesn't work for tiny text, but we can stop calculating before then)
                int charNumFoundInMeasurement = (int)(maxWidthToMeasureTo / (measurePaint.FontMetrics.XHeight * .4f));
                // For example, with XHeight 10 and a limit of 800, 800 / (10 × 0.4) = 200, so
                // longer text is cut to 200 characters before measuring.
                if (text.Length > charNumFoundInMeasurement)
                {
                    text = text.Remove(charNumFoundInMeasurement);
                }
            }
            // The text-shaping preference chooses between shaped and plain measurement.
            if (KezaPreferences.UseTextShaping)
            {
                width = measurePaint.MeasureShapedText(text);
            }
            else
            {
                width = measurePaint.MeasureText(text);
            }
            if (sequence.LetterSpacing != 0)
            {
                // Letter spacing is added once per glyph grouping, not per UTF-16 char. For
                // example, TextSize 20, LetterSpacing 0.1 and 5 groupings add 10.
                width += sequence.TextSize * GlyphIterator(text).Count * sequence.LetterSpacing;
            }
            return width;
        }

        /// <summary>
        /// The rectangle is centred on AnalogCursorPoint, 2 × CursorWidth wide and NormalRowHeight
        /// tall.
        /// </summary>
        private SKRect AnalogCursorRect => new SKRect(AnalogCursorPoint.X - KezaViewConstants.CursorWidth, AnalogCursorPoint.Y - NormalRowHeight / 2,
            AnalogCursorPoint.X + KezaViewConstants.CursorWidth, AnalogCursorPoint.Y + NormalRowHeight / 2);

        public bool IsAnalogCursorVisible { get; private set; }

        /// <summary>
        /// Shows the analog mouse pointer cursor at the specified <paramref name="point"/> position of the KezaSheet view.
        /// </summary>
        /// <param name="point">Coordinates within the KezaSheet view bounds.</param>
        public void ShowAnalogCursorAt(SKPoint point)
        {
            IsAnalogCursorVisible = true;
            // The old rectangle is invalidated before the point moves and the new one after, so
            // both the old and new spots repaint.
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
            AnalogCursorPoint = point;
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
        }

        /// <summary>
        /// Hides the analog mouse pointer cursor previously shown using <see cref="ShowAnalogCursorAt"/>
        /// </summary>
        public void HideAnalogCursor()
        {
            IsAnalogCursorVisible = false;
            // Repaints the last drawn position so that the cursor disappears there.
            KezaOrganizer.SetNeedsDisplay(this, AnalogCursorRect);
        }

        internal void ChangeIndent(int delta)
        {
            // Only single-step indent or outdent is accepted; any other delta throws.
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta value {delta}");
            }
            StartGroupingActions("ChangeIndent", false);

            // FtlHelper builds the replacement text and the resulting cursor state, and both are
            // applied as one grouped action.
            var textToInsert = KezaOrganizer.FtlHelper.ChangeIndent(CursorState, out CursorState cursorState, delta);
            KezaOrganizer.FtlHelper.ReplaceTextLines(KezaOrganizer, textToInsert, cursorState);

            StopGroupingActions("ChangeIndent");

        }

        /// <summary>
        /// Swaps the selected lines with the neighbouring line above (-1) or below (+1) inside one
        /// section. The neighbour is deleted and reinserted on the other side of the block.
        /// </summary>
        internal void MoveSelectionLines(int delta)
        {
            if (delta != 1 && delta != -1)
            {
                throw new Exception($"Invalid delta value {delta}");
            }
            int startLine = CursorState.SelectionStart.LogicalLineNumber;
            int endLine = CursorState.SelectionEnd.LogicalLineNumber;
            Guid startSectionId = Document.GetSectionId(startLine);
            Guid endSectionId = Document.GetSectionId(endLine);
            // A selection spanning two sections throws instead of moving.
            if (startSectionId != endSectionId)
            {
                throw new Exception("Cannot move when selection includes multiple sections");
            }
            //Don't want to move up or down past the section boundaries
            endLine = KezaOrganizer.GetMaxHiddenLineForCollapsedLine(endLine);
            Document.GetSectionRange(startSectionId, false, out TextPosition sectionStart, out TextPosition sectionEnd);
            // At a section boundary the move is a no-op, and nothing is grouped or changed.
            if (delta == -1 && startLine <= sectionStart.LogicalLineNumber)
            {
                return;
            }
            if (delta == 1 && endLine >= sectionEnd.LogicalLineNumber)
            {
                return;
            }
            StartGroupingActions("MoveLines", false);
            //Expand the collapsed lines we are going to move; need to uncollapse, since the actual text might not according to uncollapsed movement
            //e.g, if we have the section heading collapsed, and try to move the first text line down, but the section heading is also hiding two strings, between the the first text line
            //and the line it will be inserted in.  Instead, we need to totally uncollapse it before moving it down one.
            for (int i = startLine; i <= endLine; i++)
            {
                if (KezaOrganizer.IsCollapsed(i))
                {
                    KezaOrganizer.ToggleCollapse(i, false);
                }
            }
            // The selection is widened to whole lines before the edit.
            KezaOrganizer.SetSelection(Document.GetLineStart(startLine), Document.GetLineEnd(endLine), false);
            int newStartLine;
            int newEndLine;
            TextPosition deleteStart;
            if (delta == -1)
            {
                newStartLine = startLine - 1;
                newEndLine = endLine;
                deleteStart = Document.GetLineStart(newStartLine);
            }
            else
            {
                newStartLine = endLine + 1;
                newEndLine = startLine;
                deleteStart = Document.GetLineEnd(newStartLine - 1);
            }
            //If destination is currently collapsed, toggle collapse to uncollapse it, so the drag will work in the visible way
            if (KezaOrganizer.IsCollapsed(newStartLine))
            {
                KezaOrganizer.ToggleCollapse(newStartLine, false);
            }
            //Otherwise, if the destination is hidden (hidden, not collapsed), move back until we find a collapsed line, or no hidden line
            else if (KezaOrganizer.IsHidden(newStartLine, false))
            {
                // Walks up from the destination toward the section start, expanding collapsed
                // lines until one is no longer hidden.
                for (int i = newStartLine - 1; i >= sectionStart.LogicalLineNumber; i--)
                {
                    if (KezaOrganizer.IsCollapsed(i))
                    {
                        //Toggle collapse of something hiding the destination end point, will make the drag work in the visible way
                        KezaOrganizer.ToggleCollapse(i, false);
                    }
                    if (!KezaOrganizer.IsHidden(i, false))
                    {
                        break;  //done if still not hidden; couldn't find any collapsed to uncollapse; the end will handle this automatically by starting at the first hidden other it can find
                    }
                }
            }
            var expandedEndLine = Document.GetLogicalLine(newStartLine);
            // Length + 1 covers the line's newline, which lies after it for an upward move and
            // before it for a downward move.
            Document.DeleteText(deleteStart, expandedEndLine.Length + 1, ActionSource.User, cursorStateBeforePointerDown, out bool success);
            TextPosition target;
            bool textActionWasRequired;
            // If the destination is the section's last line, the neighbour is appended after the
            // previous line with a leading newline instead.
            if (newEndLine != sectionEnd.LogicalLineNumber)
            {
                target = Document.GetLineStart(newEndLine);
                Document.InsertText(target, expandedEndLine + "\n", ActionSource.User, CursorState, out success, out textActionWasRequired);
            }
            else
            {
                target = Document.GetLineEnd(newEndLine - 1);
                Document.InsertText(target, "\n" + expandedEndLine, ActionSource.User, CursorState, out textActionWasRequired, out success);
                KezaOrganizer.SetSelection(KezaOrganizer.CursorState.SelectionStart, target);
            }
            // When moving down, the selection start is pushed past the reinserted neighbour line
            // and its newline.
            if (delta == 1)
            {
                TextPosition newSelectionStart;
                newSelectionStart = Document.CalculateTextPositionAtDistance(target, expandedEndLine.Length + 1);
                KezaOrganizer.SetSelection(newSelectionStart, KezaOrganizer.CursorState.SelectionEnd);
            }
            KezaOrganizer.SplitCursorToStartAndEnd();
            StopGroupingActions("MoveLines");
        }

        /// <summary>
        /// Measures how many characters can fit into availableWidthForThisLine.
        /// If sequence is a system that needs to be hidden, returns its full length.
        /// </summary>
        internal int CountCharactersThatFit(TextSequence sequence, float availableWidthForThisLine)
        {
            // An empty sequence or a width of 1 or less fits nothing.
            if (sequence.Text.Length == 0 || availableWidthForThisLine <= 1)
            {
                return 0;
            }
            // Hidden system text, images and tabs are never split: the whole length is reported as
            // fitting.
            if (sequence.IsSystem && HideSystemText)
            {
                //this will handle the drawing
                return sequence.Text.Length;
            }
            if (sequence.IsImage || sequence.IsTabs)
            {
                return sequence.Text.Length;
            }
            if (sequence.IsSymbols)
            {
                int symbolCount = sequence.Text.Length;
                // The divisor is the per-symbol width used in MeasureText; the result is still
                // capped at the sequence length.
                return Math.Min(symbolCount, (int)(availableWidthForThisLine / (sequence.BaseTextSize * KezaViewConstants.SymbolSize)));
            }
            // The paint is set up the same way as in MeasureTextUsingSequenceSettings, so break
            // points agree with the measured widths.
            measurePaint.Typeface = TypefaceManager.Instance.GetTypeface(sequence, UseFixedWidthFont,
                out bool isSubstituteFont, out bool isApplicationBold, out bool isApplicationItalic);
            measurePaint.FakeBoldText = isApplicationBold;
            measurePaint.TextSkewX = isApplicationItalic ? KezaViewConstants.FakeItalicSkew : 0;

            measurePaint.TextSize = sequence.TextSize;

            if (sequence.LetterSpacing != 0)
            {
                //iterate a character at a time if there is any letter spacing, because measurePaint.BreakText doesn't know about it
                float letterSpacing = sequence.LetterSpacing * sequence.TextSize; //extra horizontal space for each glyphy that will be measured, therefore needs to be added before measuring
                float availableWidthToUse = availableWidthForThisLine; //we track this ourselves instead of letting BreakText do it because the letter spacing needs to be added in before measuring
                int charsFound = 0;
                // The result counts glyph groupings, not UTF-16 chars. For example, with 100
                // available, a letter spacing of 2 and 10-wide glyphs, each glyph uses 1 + 10 + 1
                // = 12. After 8 glyphs, 4 remain; the 9th sees 3, BreakText fits nothing, and 8 is
                // returned.
                var groupings = GlyphIterator(sequence.Text);
                foreach (var grouping in groupings)
                {
                    var charToMeasure = sequence.Text.Substring(grouping.start, grouping.length);
                    availableWidthToUse -= letterSpacing / 2.0f;    //half because there will be 2 letter spacings at the end
                    long numChars = measurePaint.BreakText(charToMeasure, availableWidthToUse, out float measuredWidthWithoutLetterSpacing);
                    if (numChars <= 0)
                    {
                        break;
                    }
                    ++charsFound;
                    availableWidthToUse -= measuredWidthWithoutLetterSpacing;
                    availableWidthToUse -= letterSpacing / 2.0f;    //half because there will be 2 letter spacings at the end
                }
                return charsFound;
            }
            else
            {
                // Without letter spacing, BreakText returns directly how many characters fit.
                return (int)measurePaint.BreakText(sequence.Text, availableWidthForThisLine);
            }
        }

        public void SetWidth(int width)
        {
            Width = width;
            // The previous shader is disposed before it is replaced, and the new gradient fades
            // across the last EdgeWidth pixels of the new width.
            rightEdgePaint.Shader?.Dispose();
            rightEdgePaint.Shader = SKShader.CreateLinearGradient(new SKPoint(Width - KezaViewConstants.EdgeWidth, 0), new SKPoint(Width, 0), edgeGradientColors, null, SKShaderTileMode.Clamp);
        }

        public void InvalidateCursorRect()
        {
            var watch = new Stopwatch();
            watch.Start();

            // With a selection, a band of AvailableWidth is invalidated from the start of the
            // first selected line to the last character of the final selected line; both cursor
            // rectangles are invalidated either way.
            if (CursorInfo.SelectionExists)
            {
                //Covers selection (background), bottom of blocks (extra triangles), extra highlighting
                SKRect selStartCursorRect = GetCursorRectFromTextPosition(new TextPosition(CursorInfo.SelectionStart.LogicalLineNumber, 0));
                SKRect selEndCursorRect = GetCursorRectFromTextPosition(new TextPosition(CursorInfo.SelectionEnd.LogicalLineNumber,
                    Document.GetLogicalLine(CursorInfo.SelectionEnd.LogicalLineNumber).Length - 1));
                SKRect invalidateRect = new SKRect(0, selStartCursorRect.Top, AvailableWidth, selEndCursorRect.Bottom);
                SetNeedsDisplay(invalidateRect);
            }
            SKRect leftCursorRect = GetCursorRectFromTextPosition(CursorInfo.Left);
            SKRect rightCursorRect = GetCursorRectFromTextPosition(CursorInfo.Right);
            SetNeedsDisplay(leftCursorRect);
            SetNeedsDisplay(rightCursorRect);
        }

    }
}
