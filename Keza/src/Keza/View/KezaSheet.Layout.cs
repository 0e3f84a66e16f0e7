/*
 * Draws the sheet's page chrome and range marks, and lays out visible text. DrawSheetEdges paints
 * the edge bands, the rounded corners and the desktop around the page, but only where the dirty
 * area reaches them. HighlightText and UnderlineText turn a text range into rectangles through
 * sheetGeometry and paint them. LayoutLines walks logical lines down from the dirty area's top
 * while holding Document.ChangesLock, and refills the visible-sequence, background-area and
 * interaction-control managers that it clears at the start of each pass. It can push lines to the
 * next page to avoid widows, orphans and stranded headings, re-running itself with a stop line for
 * headings. The table helpers pick cell positions from the index lists that
 * GetColumnIndexesFromTableLine returns.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Keza;
using Keza.Model;
using SkiaSharp;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using static Keza.KezaPreferences;
using static Keza.Model.MarkdownParseUtilities;
using static WelreLio.SkiaCommon.SkiaUtilities;
using static System.Text.RegularExpressions.RegexOptions;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public partial class KezaSheet : IKezaSheet, IDisposable
    {
        /// <summary>
        /// Paints only the parts of dirtyRect that overlap the page chrome: a left strip and a
        /// right strip of width EdgeWidth, and gradient bands at the top and bottom with radial
        /// corner pieces and desktop fill beyond them. Each part starts again from dirtyRect, so
        /// one part's clipping never affects the next.
        /// </summary>
        private void DrawSheetEdges(SKCanvas canvas, SKRect dirtyRect)
        {
            // SKRect is a value type, so localRect is a copy and changing its sides leaves
            // dirtyRect alone; that is why it is reset from dirtyRect before each part.
            var localRect = dirtyRect;

            // The left strip keeps dirtyRect's vertical span and left side and is cut at
            // EdgeWidth; with EdgeWidth 10 and a dirty left of 4 it covers x 4 to 10.
            if (localRect.Left < KezaViewConstants.EdgeWidth)
            {
                localRect.Right = KezaViewConstants.EdgeWidth;
                canvas.DrawRect(localRect, leftEdgePaint);
            }

            localRect = dirtyRect;

            // Mirror of the left strip: drawn only when the dirty area reaches within EdgeWidth of
            // the right side, and it starts at Width - EdgeWidth.
            if (localRect.Right > Width - KezaViewConstants.EdgeWidth)
            {
                localRect.Left = Width - KezaViewConstants.EdgeWidth;
                canvas.DrawRect(localRect, rightEdgePaint);
            }

            localRect = dirtyRect;

            // The bottom band sits just above TotalHeight - 1, is EdgeWidth tall and lies between
            // the two side strips. It is drawn in full whenever any part of it is dirty, not
            // clipped to dirtyRect.
            if (localRect.Bottom > TotalHeight - 1 - KezaViewConstants.EdgeWidth)
            {
                localRect.Top = TotalHeight - 1 - KezaViewConstants.EdgeWidth;
                localRect.Bottom = TotalHeight - 1;
                localRect.Left = KezaViewConstants.EdgeWidth;
                localRect.Right = Width - KezaViewConstants.EdgeWidth;

                // topBottomEdgePaint is shared by the bands and the corners, so its shader is
                // swapped before every draw, and the previous one is disposed so the old native
                // shader is released. A null position array spreads edgeGradientColors evenly from
                // the band's top to its bottom.
                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, localRect.Top),
                    new SKPoint(0, localRect.Bottom),
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(localRect, topBottomEdgePaint);

                // Everything in dirtyRect below the band is filled with desktopPaint across
                // dirtyRect's full width.
                var desktopRect = dirtyRect;
                desktopRect.Top = localRect.Bottom;
                canvas.DrawRect(desktopRect, desktopPaint);
                
                // The left corner piece fills from x 0 to the band's left end. Its radial gradient
                // is centred on the band's top-left point with radius EdgeWidth, so the band's
                // linear gradient is carried round the corner.
                var cornerRect = localRect;
                cornerRect.Left = 0;
                cornerRect.Right = localRect.Left;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                    new SKPoint(cornerRect.Right, cornerRect.Top),
                    KezaViewConstants.EdgeWidth,
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(cornerRect, topBottomEdgePaint);

                // The same rectangle is reused for the right corner, from the band's right end to
                // Width, with the gradient centred on the band's top-right point.
                cornerRect.Left = localRect.Right;
                cornerRect.Right = Width;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                    new SKPoint(cornerRect.Left, cornerRect.Top),
                    KezaViewConstants.EdgeWidth,
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(cornerRect, topBottomEdgePaint);
            }

            localRect = dirtyRect;

            // The top band mirrors the bottom one over y 0 to EdgeWidth. Its linear gradient runs
            // from the band's bottom to its top, so the colours go outward from the page as they
            // do at the bottom.
            if (localRect.Top < KezaViewConstants.EdgeWidth)
            {
                localRect.Top = 0;
                localRect.Bottom = KezaViewConstants.EdgeWidth;
                localRect.Left = KezaViewConstants.EdgeWidth;
                localRect.Right = Width - KezaViewConstants.EdgeWidth;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, localRect.Bottom),
                    new SKPoint(0, localRect.Top),
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(localRect, topBottomEdgePaint);
                
                // Only the part of dirtyRect above y 0 gets desktop fill here; if dirtyRect starts
                // at or below 0, this rectangle has no height.
                var desktopRect = dirtyRect;
                desktopRect.Bottom = localRect.Top;
                canvas.DrawRect(desktopRect, desktopPaint);

                // The top corners are centred on the band's bottom-left and bottom-right points,
                // so they curve the other way from the bottom corners.
                var cornerRect = localRect;
                cornerRect.Left = 0;
                cornerRect.Right = localRect.Left;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                    new SKPoint(cornerRect.Right, cornerRect.Bottom),
                    KezaViewConstants.EdgeWidth,
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(cornerRect, topBottomEdgePaint);

                cornerRect.Left = localRect.Right;
                cornerRect.Right = Width;

                topBottomEdgePaint.Shader?.Dispose();
                topBottomEdgePaint.Shader = SKShader.CreateRadialGradient(
                    new SKPoint(cornerRect.Left, cornerRect.Bottom),
                    KezaViewConstants.EdgeWidth,
                    edgeGradientColors,
                    null,
                    SKShaderTileMode.Clamp);

                canvas.DrawRect(cornerRect, topBottomEdgePaint);
            }
        }

        /// <summary>
        /// Returns the rectangles covering the range using the same call as UnderlineText: no clip
        /// rectangle, both flags false, and the wrap positions thrown away.
        /// </summary>
        public List<SKRect> GetRectsCoveringRange(TextPosition startPosition, TextPosition endPosition)
        {
            return sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, SKRect.Empty, false, false, out _);
        }

        /// <summary>
        /// Asks sheetGeometry for the range's rectangles with both flags true, which also yields
        /// wrap positions. It fills every rectangle that meets dirtyRect, then, if newlinePaint is
        /// given, stamps the newline glyph at each wrap point. The parameter only decides whether
        /// glyphs are drawn; the glyph's look comes from the cached NewlinePicture.
        /// </summary>
        private void HighlightText(SKCanvas canvas, SKRect dirtyRect, TextPosition startPosition, TextPosition endPosition, SKPaint paint,
            bool animateWithCursor, SKPaint? newlinePaint = null)
        {
            var rectsForSelection = sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, dirtyRect, true, true, out var positionsOfWrapping);
            
            if (rectsForSelection.Count == 1)
            {
                var highlightRect = rectsForSelection.First();

                if (animateWithCursor && endAniCursorTime > DateTime.UtcNow)
                {
                    if (highlightRect.Left == destAniCursorRect.Left)
                    {
                        highlightRect.Left = aniCursorRect.Left;
                    }

                    if (highlightRect.Right == destAniCursorRect.Right)
                    {
                        highlightRect.Right = aniCursorRect.Right;
                    }
                }
            }
            else if (rectsForSelection.Count > 1)
            {
                var firstHighlightRect = rectsForSelection.First();
                var lastHighlightRect = rectsForSelection.Last();

                if (animateWithCursor && endAniCursorTime > DateTime.UtcNow)
                {
                    if (firstHighlightRect.Left == destAniCursorRect.Left && firstHighlightRect.Top == destAniCursorRect.Top)
                    {
                        firstHighlightRect.Left = aniCursorRect.Left;
                    }

                    if (lastHighlightRect.Right == destAniCursorRect.Right && lastHighlightRect.Top == destAniCursorRect.Top)
                    {
                        lastHighlightRect.Right = aniCursorRect.Right;
                    }
                }
            }

            // Rectangles outside the dirty area are skipped, so a long selection costs only the
            // rows being repainted.
            foreach (var highlightRect in rectsForSelection)
            {
                if (highlightRect.IntersectsWith(dirtyRect))
                {
                    canvas.DrawRect(highlightRect, paint);
                }
            }

            if (newlinePaint != null)
            {
                // dirtyRect is a by-value parameter, so growing its Bottom by 40 only widens this
                // containment test. Wrap points up to 40 units below the dirty area still get a
                // glyph.
                dirtyRect.Bottom += 40;

                foreach (var positionOfWrapping in positionsOfWrapping)
                {
                    if (dirtyRect.Contains(positionOfWrapping))
                    {
                        // Save and Restore keep the translate and scale local to one glyph. The
                        // scale is ZoomLevel as a percentage, so a ZoomLevel of 150 draws the
                        // glyph at 1.5 times its size around the wrap point.
                        canvas.Save();
                        canvas.Translate(positionOfWrapping.X, positionOfWrapping.Y);
                        canvas.Scale(ZoomLevel / 100f);
                        canvas.DrawPicture(NewlinePicture);
                        canvas.Restore();
                    }
                }
            }
        }

        /// <summary>
        /// Records the newline glyph once and then returns the cached newlinePicture on every later
        /// call. The recording uses the newlinePaint field as it is at that moment, and the picture
        /// keeps that paint.
        /// </summary>
        private SKPicture NewlinePicture
        {
            get
            {
                if (newlinePicture != null)
                {
                    return newlinePicture;
                }
                
                // The recorder, its canvas and the path are disposed when the getter returns; the
                // finished SKPicture is kept in newlinePicture.
                using var recorder = new SKPictureRecorder();
                using var canvas = recorder.BeginRecording(new SKRect(-20, -20, 20, 20));
                using var path = new SKPath();
                path.FillType = SKPathFillType.EvenOdd;
                
                // A closed polygon with its tip at the origin, spanning x 0 to 11 and y -4 to 4,
                // well inside the recording bounds of -20 to 20. The origin is the point that
                // HighlightText translates to each wrap position.
                path.MoveTo(0, 0);
                path.LineTo(4, -4);
                path.LineTo(4, -1);
                path.LineTo(9, -1);
                path.LineTo(9, -4);
                path.LineTo(11, -4);
                path.LineTo(11, 1);
                path.LineTo(4, 1);
                path.LineTo(4, 4);
                path.LineTo(0, 0);
                path.Close();
                
                canvas.DrawPath(path, newlinePaint);
                newlinePicture = recorder.EndRecording();
                return newlinePicture;
            }
        }

        /// <summary>
        /// Uses the same range rectangles as GetRectsCoveringRange and turns each dirty one into a
        /// thin bar along its bottom. The bottom is moved down by MarkedTextUnderlineOffset and the
        /// bar is MarkedTextUnderlineWidth tall: a bottom of 100 with offset 2 and width 1 gives a
        /// bar from 101 to 102. The bar is inset 1 on the left.
        /// </summary>
        private void UnderlineText(SKCanvas canvas, SKRect dirtyRect, TextPosition startPosition, TextPosition endPosition, SKPaint paint,
            bool animateWithCursor)
        {
            var rectsForSelection = sheetGeometry.GetRectsToCoverTextRange(startPosition, endPosition, dirtyRect, false, false, out _);

            foreach (var highlightRect in rectsForSelection)
            {
                if (highlightRect.IntersectsWith(dirtyRect))
                {
                    var rect = highlightRect;
                    rect.Bottom += KezaViewConstants.MarkedTextUnderlineOffset;
                    rect.Top = rect.Bottom - KezaViewConstants.MarkedTextUnderlineWidth;
                    rect.Left += 1;
                    canvas.DrawRect(rect, paint);
                }
            }
        }

        /// <summary>
        /// The rectangle is shrunk by 1 on the right and bottom so its outline stays inside the
        /// repainted area. It is filled first and then drawn again with debugPaint on top.
        /// </summary>
        private void DrawDirtyDebugRect(SKCanvas canvas, SKRect dirtyRect)
        {
            var debugRect = new SKRect(dirtyRect.Left, dirtyRect.Top, dirtyRect.Right - 1, dirtyRect.Bottom - 1);
            canvas.DrawRect(debugRect, debugFillPaint);
            canvas.DrawRect(debugRect, debugPaint);
        }

        /// <summary>
        /// Draws one rectangle per logical line across the full view width, starting at the line
        /// under the dirty top. The dirty top is turned into content space by subtracting YOffset.
        /// The do-while always draws at least one line and stops once a line's bottom passes
        /// dirtyRect.Bottom or the document runs out of lines.
        /// </summary>
        private void DrawHeightDebugRects(SKCanvas canvas, SKRect dirtyRect)
        {
            var lineNumber = ViewInfoCache.GetLogicalLineNumberAtY(dirtyRect.Top - YOffset, out _, true);
            float left = 0;
            float right = viewWidth;
            var y = ViewInfoCache.GetLineY(lineNumber) + YOffset;
            var bottom = y;
            
            do
            {
                y = ViewInfoCache.GetLineY(lineNumber) + YOffset;
                bottom = ViewInfoCache.GetLineBottom(lineNumber);
                canvas.DrawRect(new SKRect(left, y, right, bottom), debugPaint);
                lineNumber++;
            } while (bottom < dirtyRect.Bottom && lineNumber < Document.LineCount);
        }

        /// <summary>
        /// Passes through ViewInfoCache's flag for whether heights are still being computed in the
        /// background.
        /// </summary>
        public bool IsBackgroundHeightCaching => ViewInfoCache.IsBackgroundHeightCaching;

        /// <summary>
        /// Returns the next y from the top of dirtyRect that would be the top of the next row if we kept going past dirtyRect.Bottom
        /// </summary>
        private float LayoutLines(SKRect dirtyRect, bool applyMarginsToRect, bool widowAndOrphanProtection, bool orphanHeaderProtection,
            out int topLogicalLineNumber, out int bottomLogicalLineNumber, out bool? bottomLineFits,
            int stopAtLogicalLineNumber = -1)
        {
            // The whole pass, including the recursive call for orphan headings, runs under
            // Document.ChangesLock. C# lock is re-entrant on the same thread, so the recursion
            // does not block on it.
            lock (Document.ChangesLock)
            {
                if (!IsViewInfoCacheReady)
                {
                    topLogicalLineNumber = 0;
                    bottomLogicalLineNumber = 0;
                    bottomLineFits = true;
                    return dirtyRect.Top;
                }
                
                // Without margins, the line lookup starts ExtraHeightToCalculateTextDisplay above
                // the rect so a line that starts just above it is still laid out. The same amount
                // is taken off scrollOffset and later added to pagePixelBottom.
                var heightDisplacement = !applyMarginsToRect ? KezaViewConstants.ExtraHeightToCalculateTextDisplay : 0;
                var logicalLineNumber = ViewInfoCache.GetLogicalLineNumberAtY(dirtyRect.Top - YOffset - heightDisplacement, out var scrollOffset, true);
                topLogicalLineNumber = logicalLineNumber;
                scrollOffset -= heightDisplacement;

                var y = dirtyRect.Top + scrollOffset;
                
                // Both managers are emptied here, so after the pass they describe only what this
                // layout placed.
                visibleTextSequenceManager.Clear();
                backgroundAreaManager.Clear();
                
                var paragraphType = ParagraphType.Normal;
                int blockquoteLevel = 0;
                var paragraphTypeStartTop = y;
                
                var sectionId = Document.GetSectionId(topLogicalLineNumber);
                var sectionStartTop = dirtyRect.Top;
                
                // With margins, the usable bottom is raised by MarginBottom: a dirty bottom of
                // 1000 with MarginBottom 50 gives 950. Without margins it is pushed down by the
                // extra display height.
                var topMargin = applyMarginsToRect ? -MarginBottom : heightDisplacement;
                var pagePixelBottom = dirtyRect.Bottom + topMargin;
                bool reachedPageBottom = false;

                // These track the orphan-heading check. The first is the paragraph type of the
                // last non-blank text line laid out. The second is the last logical line holding
                // non-blank, non-heading text; it stays -1 if there is none.
                ParagraphType lastParagraphTypeWithRealContent = ParagraphType.Unknown;
                int lastLineWithRealContent = -1;

                // All image-resize controls are dropped, while collapse buttons and table controls
                // are cleared with dirtyRect passed in; matching controls are recreated as lines
                // are laid out below.
                interactionControlsManager.ClearAllImageResizeControls();
                interactionControlsManager.ClearAllCollapseButtons(dirtyRect);
                interactionControlsManager.ClearAllTableControls(dirtyRect);
                bool resetPage = false;
                
                // Layout ends at the usable bottom, at the end of the document, at the stop line
                // used by the orphan-heading re-run, when a line no longer fits in margin mode, or
                // after a page-break line.
                while (y < pagePixelBottom && logicalLineNumber < Document.LineCount && logicalLineNumber != stopAtLogicalLineNumber && !reachedPageBottom && !resetPage)
                {
                    interactionControlsManager.ClearCollapseButton(logicalLineNumber);
                    
                    var firstTextLineToExcludeOrphan = -1;
                    
                    if (widowAndOrphanProtection) // First make sure there are at least two lines of this logical line first
                    {
                        var heightInfo = ViewInfoCache.GetLogicalLineHeightInfo(logicalLineNumber);
                        var numLines = heightInfo.TextLineCount;
            
                        if (numLines > 1)
                        {
                            var lineY = y;
                            int minimumLinesBeforePageBreak = 0;
                    
                            for (int i = 0; i < numLines; i++)
                            {
                                lineY += heightInfo.GetTextLineHeight(i);

                                if (lineY > pagePixelBottom)
                                {
                                    break;
                                }
                    
                                minimumLinesBeforePageBreak = i + 1;
                            }
                            
                            if (minimumLinesBeforePageBreak < numLines)
                            {
                                if (minimumLinesBeforePageBreak == 1)
                                {
                                    break;
                                }
                            
                                if (minimumLinesBeforePageBreak == numLines - 1)
                                {
                                    if (numLines < 4)
                                    {
                                        break;
                                    }
                                
                                    firstTextLineToExcludeOrphan = numLines - 2;
                                }
                            }
                        }
                    }
                    
                    // Each group is copied into a fresh list, and the rest of the pass reads only
                    // these copies.
                    var textLineGroups = ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
                    var wrappedTextLineGroups = new List<List<TextLine>>();
                    
                    foreach (var lineGroup in textLineGroups)
                    {
                        var wrappedLineGroup = new List<TextLine>();

                        foreach (var textLine in lineGroup)
                        {
                            wrappedLineGroup.Add(textLine);
                        }
                        
                        wrappedTextLineGroups.Add(wrappedLineGroup);
                    }

                    var far = y;
                    
                    // While search is active, results are marked on this logical line's text lines
                    // from all groups, flattened into one list.
                    if (IsSearchActive)
                    {
                        var allTextLines = new List<TextLine>();
                        
                        foreach (var wrappedLineGroup in wrappedTextLineGroups)
                        {
                            foreach (var textLine in wrappedLineGroup)
                            {
                                allTextLines.Add(textLine);
                            }
                        }
                        
                        HighlightSearchResults(allTextLines, logicalLineNumber);
                    }

                    var newSectionId = Document.GetSectionId(logicalLineNumber);

                    // Crossing into a new section closes the previous section's area from its
                    // start down to the current y. Lines without any text-line group do not change
                    // the section.
                    if (newSectionId != sectionId && wrappedTextLineGroups.Count > 0)
                    {
                        EndSection(sectionId, sectionStartTop, y);
                        sectionId = newSectionId;
                        sectionStartTop = y;
                    }

                    var innerBreak = false;

                    for (int i = 0; i < wrappedTextLineGroups.Count; i++)
                    {
                        var wrappedTextLineGroup = wrappedTextLineGroups[i];

                        var textY = y;

                        // Spellchecking and text recognition run only on the cursor's logical
                        // line, and only on text lines whose start and end positions enclose the
                        // cursor's Left position.
                        if (CursorInfo.Left.LogicalLineNumber == logicalLineNumber)
                        {
                            if (IsSpellcheckEnabled && spellChecker != null)
                            {
                                foreach (var textLine in wrappedTextLineGroup)
                                {
                                    if (textLine.StartPosition <= CursorInfo.Left && textLine.EndPosition >= CursorInfo.Left)
                                    {
                                        textLine.Spellcheck(spellChecker, CursorInfo);
                                    }
                                }
                            }

                            if (TextRecognizer != null && Document.ShouldRecognizeTextInLine(logicalLineNumber))
                            {
                                foreach (var textLine in wrappedTextLineGroup)
                                {
                                    if (textLine.StartPosition <= CursorInfo.Left &&
                                        textLine.EndPosition >= CursorInfo.Left)
                                    {
                                        textLine.RecognizeText(TextRecognizer, Keza.TextRecognizer.CacheMode.UpdateCache);
                                    }
                                }
                            }
                        }
                        
                        // The upper level block is always the same
                        var lineParagraphType = wrappedTextLineGroup[0].ParagraphType;
                        var lineBlockquoteLevel = wrappedTextLineGroup[0].BlockquoteLevel;

                        // A change of paragraph type or of blockquote level closes the running
                        // block from paragraphTypeStartTop to y and starts a new one at y; both
                        // branches do the same thing.
                        if (lineParagraphType != paragraphType)
                        {
                            EndParagraphType(paragraphType, blockquoteLevel, paragraphTypeStartTop, y);
                            
                            paragraphType = lineParagraphType;
                            blockquoteLevel = lineBlockquoteLevel;
                            paragraphTypeStartTop = y;
                        }
                        else if (lineBlockquoteLevel != blockquoteLevel)
                        {
                            EndParagraphType(paragraphType, blockquoteLevel, paragraphTypeStartTop, y);
                            
                            paragraphType = lineParagraphType;
                            blockquoteLevel = lineBlockquoteLevel;
                            paragraphTypeStartTop = y;
                        }

                        // Every group starts at the same y and moves its own textY down line by
                        // line, so groups sit side by side, as table cells do. When widow
                        // protection chose a cut-off index, it applies as the index j inside each
                        // group.
                        for (int j = 0; j < wrappedTextLineGroup.Count; j++)
                        {
                            if (j == firstTextLineToExcludeOrphan)
                            {
                                innerBreak = true;
                                break;
                            }
                            
                            var textLine = wrappedTextLineGroup[j];

                            if (applyMarginsToRect)
                            {
                                // In margin mode the text line is given the page height before
                                // GetHeight is called below.
                                textLine.ContainingHeight = (int) dirtyRect.Height;
                            }

                            var textLineHeight = textLine.GetHeight(Document);
                            
                            textY += textLineHeight;

                            var overflow = false;

                            // In margin mode, a line that would cross the usable bottom is taken
                            // back and ends the page. A line that starts above dirtyRect.Top still
                            // moves textY down but is not placed. A page-break line is not placed
                            // either, but it ends the page and its height is added to y.
                            if (applyMarginsToRect)
                            {
                                if (textY > pagePixelBottom)
                                {
                                    textY -= textLineHeight;
                                    reachedPageBottom = true;
                                    break;
                                }
                                
                                if (textY - textLineHeight < dirtyRect.Top)
                                {
                                    overflow = true;
                                }
                                else if (textLine.IsPageBreak)
                                {
                                    resetPage = true;
                                    overflow = true;
                                    y += textLineHeight; // We want to show the page break line on this current page
                                }
                            }

                            if (!overflow)
                            {
                                // Headings update the last content type but not the last content
                                // line, which is what lets the orphan-heading check find the line
                                // to end the page after.
                                if (!textLine.IsWhiteSpaceOrEmpty)
                                {
                                    lastParagraphTypeWithRealContent = textLine.ParagraphType;
                                    
                                    if (!IsHeading(textLine.ParagraphType))
                                    {
                                        lastLineWithRealContent = logicalLineNumber;
                                    }
                                }
                                
                                // Sequences are placed left to right from the line's starting x,
                                // each chained to the one before it. They all sit on a baseline
                                // equal to the line bottom minus PaddingBottom plus the baseline
                                // offset for KezaOrganizer.LineSpacing. Interaction controls come
                                // from each sequence's outer bounds.
                                var left = sheetGeometry.GetStartingXForTextLine(textLine, true);

                                var y2 = textY - textLine.PaddingBottom;

                                var baselineOffset = textLine.GetBaselineOffset(KezaOrganizer.LineSpacing);

                                VisibleTextSequenceManager.VisibleTextSequence? lastVisibleSequence = null;

                                foreach (var textSequence in textLine.GetTextSequences().ToList())
                                {
                                    var y4 = y2 + baselineOffset;
                                    var visibleTextSequence = visibleTextSequenceManager.Add(textSequence, left, y4, textLine, lastVisibleSequence);
                                    interactionControlsManager.CreateInteractionControls(textSequence, visibleTextSequence.OuterBounds, CursorState);
                                    left += visibleTextSequence.Width;
                                    lastVisibleSequence = visibleTextSequence;
                                }

                                // A collapse button is made only on a logical line's first text
                                // line. It appears when the line is collapsed, or when
                                // ShowCollapseButtons is on and the line can collapse others,
                                // since && binds before ||.
                                bool collapsed = KezaOrganizer.IsCollapsed(textLine.StartPosition.LogicalLineNumber);

                                if (textLine.IsFirstLineForLogicalLine)
                                {
                                    if (collapsed || ShowCollapseButtons && Document.LineCanCollapseOthers(textLine.StartPosition.LogicalLineNumber))
                                    {
                                        var collapseButtonRect = GetLineHighlightRect(textLine.StartPosition.LogicalLineNumber);

                                        interactionControlsManager.CreateCollapseButton(textLine.StartPosition.LogicalLineNumber, collapseButtonRect, collapsed);
                                    }
                                }
                            }
                        }

                        // A page break stops the group loop before far is updated, and the outer
                        // check then ends layout without setting y to far.
                        if (resetPage)
                        {
                            break;
                        }
                        
                        // far becomes the bottom of the tallest group, and the next logical line
                        // starts there.
                        far = Math.Max(textY, far);
                    }

                    if (resetPage)
                    {
                        break;
                    }

                    // Groups line up with table columns from left to right, starting at the first
                    // group's x minus TableCellPadding. The first and last groups get no
                    // background but still move x by their widths. Each inner cell's background
                    // spans from y to far and is flagged when the row was cut by the page bottom
                    // or by widow protection.
                    if (Document.IsTable(logicalLineNumber) && wrappedTextLineGroups.Count > 0)
                    {
                        TableInfo? tableInfo = ViewInfoCache.GetTableInfo(logicalLineNumber);

                        if (tableInfo != null)
                        {
                            var tableAttributes = tableInfo.GetTableAttributes();
                            
                            // We know that the table takes place of at least 3 columns, since there are at least 3 `|`
                            var x = sheetGeometry.GetStartingXForTextLine(wrappedTextLineGroups[0][0], false) - TableCellPadding;
                            var startingX = x;

                            for (int j = 0; j < wrappedTextLineGroups.Count; j++)
                            {
                                var width = tableInfo.GetColumnWidth(j);

                                if (j != 0 && j != wrappedTextLineGroups.Count - 1)
                                {
                                    var backgroundRectangle = new SKRect(x, y, x + width, far);
                                    SKColor? backgroundColor = tableAttributes.BackgroundColor;
                                    SKColor? lineColor = tableAttributes.LineColor;

                                    // Colour rules are applied in order and the later ones win:
                                    // first row over first column over alternate row over the
                                    // table default. The alternate colour goes on even offsets
                                    // from StartLine, so with StartLine 10, row 12 gets it.
                                    if ((logicalLineNumber - tableInfo.StartLine) % 2 == 0 && tableAttributes.AltBackgroundColor.HasValue)
                                    {
                                        backgroundColor = tableAttributes.AltBackgroundColor;
                                    }

                                    if (j == 1 && tableAttributes.FirstColumnBackgroundColor.HasValue)
                                    {
                                        backgroundColor = tableAttributes.FirstColumnBackgroundColor;
                                    }

                                    if (j == 1 && tableAttributes.FirstColumnLineColor.HasValue)
                                    {
                                        lineColor = tableAttributes.FirstColumnLineColor;
                                    }

                                    if (logicalLineNumber == tableInfo.StartLine && tableAttributes.FirstRowBackgroundColor.HasValue)
                                    {
                                        backgroundColor = tableAttributes.FirstRowBackgroundColor;
                                    }

                                    if (logicalLineNumber == tableInfo.StartLine && tableAttributes.FirstRowLineColor.HasValue)
                                    {
                                        lineColor = tableAttributes.FirstRowLineColor;
                                    }
                                    
                                    backgroundAreaManager.AddBackgroundArea(
                                        backgroundRectangle, 
                                        tableInfo.GetTableCellType(logicalLineNumber), 
                                        j, 
                                        Document.IsOutOfBounds(logicalLineNumber, true),
                                        reachedPageBottom || innerBreak,
                                        backgroundColor,
                                        lineColor);
                                }
                                
                                x += width;
                            }

                            // Table controls are rebuilt for every column of the row unless a drag
                            // is in progress or the table's controls are hidden. Each control's
                            // hover state comes from lastHoveredTableControl matching its cell
                            // location and control type.
                            if (!tableControlDraggingState.IsDragging && KezaOrganizer.AreTableControlShowing(tableInfo.StartLine))
                            {
                                x = startingX;
                                
                                var tableColumnIndexes = GetColumnIndexesFromTableLine(Document.GetLogicalLine(logicalLineNumber), false).ToList();
                                
                                for (int j = 0; j < tableInfo.Columns; j++)
                                {
                                    var width = tableInfo.GetColumnWidth(j);
                                    TableCellLocation currLocation = new(j, logicalLineNumber - tableInfo.StartLine, tableInfo.StartLine);
                                    var isLastRow = logicalLineNumber == tableInfo.EndLine;
                                    var isLastColumn = j == tableInfo.Columns - 1;
                                    var gap = 5f;
                                    var logicalLineHeight = GetLogicalLineHeightInfo(logicalLineNumber).TotalHeight;

                                    // Only the top-left cell gets the table button, placed just
                                    // left of and above the row.
                                    if (j == 0 && logicalLineNumber == tableInfo.StartLine)
                                    {
                                        // This is a start of a table, so we can create the [...] button as a way to open the table dialog
                                        var position = new TextPosition(logicalLineNumber, 0);
                                        bool recentlyHovered = lastHoveredTableControl?.Location == currLocation && lastHoveredTableControl?.TableControlType == TableControlType.TableButton;
                                        interactionControlsManager.CreateTableControl(x - gap/2, y - gap*2, currLocation, position, true, recentlyHovered || KezaPreferences.AlwaysShowOutlineCollapseButtons, TableControlType.TableButton);
                                    }

                                    // Inner columns get a resize handle at their right border; the
                                    // first and last columns get none.
                                    if (j > 0 && j < tableInfo.Columns - 1)
                                    {
                                        // This is a drag border for this column
                                        var position = new TextPosition(logicalLineNumber, 0);
                                        bool recentlyHovered = lastHoveredTableControl?.Location == currLocation && lastHoveredTableControl?.TableControlType == TableControlType.ResizeHandle;
                                        interactionControlsManager.CreateTableControl(x + width, y, currLocation, position, true, recentlyHovered || KezaPreferences.AlwaysShowOutlineCollapseButtons, TableControlType.ResizeHandle);
                                    }

                                    // Row handles go on column 0 of every row, and column handles
                                    // on the first row for all but the last column. A column
                                    // handle points at its column through
                                    // FindNextAvailableCellInTableColumn. A row handle uses entry
                                    // 1 of the row's index list, since Column is 0 here.
                                    if (j == 0 || logicalLineNumber == tableInfo.StartLine && !isLastColumn)
                                    {
                                        // This is a start of a row or column, so we can create the [...] button as a way to open the row/column dialog
                                        var pointsAtThis = j != 0;
                                        float validTableControlX;
                                        float validTableControlY;
                                        TextPosition position;

                                        if (pointsAtThis)
                                        {
                                            validTableControlX = x + width / 2;
                                            validTableControlY = y - gap*2;
                                            position = FindNextAvailableCellInTableColumn(currLocation.Column, logicalLineNumber, tableInfo, false);
                                        }
                                        else
                                        {
                                            validTableControlX = x - gap/2;
                                            validTableControlY = y + logicalLineHeight/2;
                                            position = new TextPosition(logicalLineNumber, tableColumnIndexes[currLocation.Column + 1]);
                                        }

                                        if (position != TextPosition.Undefined)
                                        {
                                            bool recentlyHovered = lastHoveredTableControl?.Location == currLocation && lastHoveredTableControl?.TableControlType == TableControlType.ColumnOrRowHandle;
                                            interactionControlsManager.CreateTableControl(validTableControlX, validTableControlY, currLocation, position, pointsAtThis, recentlyHovered || KezaPreferences.AlwaysShowOutlineCollapseButtons, TableControlType.ColumnOrRowHandle);
                                        }
                                    }
                                    else
                                    {
                                        // We've already created this start of row/column button, and now this is a plus button that'll create the row/column
                                        var recentlyHovered = lastHoveredTableControl?.Location == currLocation && lastHoveredTableControl?.TableControlType == TableControlType.InsertButton;

                                        if (isLastColumn)
                                        {
                                            var validTableControlX = x + gap*2;
                                            
                                            // The last column's insert button sits to the right of
                                            // the row and uses the row's second-to-last index.
                                            var position = new TextPosition(logicalLineNumber, tableColumnIndexes[^2]);
                                            interactionControlsManager.CreateTableControl(validTableControlX, y, currLocation, position, false, recentlyHovered || KezaPreferences.AlwaysShowOutlineCollapseButtons, TableControlType.InsertButton);

                                            // On the last row, an add-row button is made at Row +
                                            // 1 below the table, but only if the next line is in
                                            // bounds. Its hover state and that of the add-column
                                            // button ignore AlwaysShowOutlineCollapseButtons.
                                            if (isLastRow)
                                            {
                                                // Create Add Row button
                                                currLocation = new TableCellLocation(currLocation.Column, currLocation.Row + 1, tableInfo.StartLine);
                                                recentlyHovered = lastHoveredTableControl?.Location == currLocation;
                                                var validTableControlY = y + logicalLineHeight;
                                                var lineNumForTableBottom = logicalLineNumber + 1;

                                                if (!Document.IsOutOfBounds(lineNumForTableBottom, false))
                                                {
                                                    position = new TextPosition(lineNumForTableBottom, 0);
                                                    interactionControlsManager.CreateTableControl(validTableControlX, validTableControlY, currLocation, position, false, recentlyHovered, TableControlType.InsertButton);

                                                    currLocation = new TableCellLocation(currLocation.Column - 1, currLocation.Row, tableInfo.StartLine);
                                                    recentlyHovered = lastHoveredTableControl?.Location == currLocation;
                                                    validTableControlY = y + logicalLineHeight + gap*2;

                                                    // The add-column button is anchored to the first row
                                                    // whose column count matches tableInfo.Columns, at
                                                    // the last non-zero index in that row.
                                                    var farthestColumn = GetTableLineWithMostColumns(tableInfo);

                                                    if (farthestColumn != -1)
                                                    {
                                                        // Create Add Column button
                                                        var lastTableColumnIndex = GetColumnIndexesFromTableLine(
                                                            Document.GetLogicalLine(farthestColumn), false).ToList().Last(c => c != 0);
                                                        position = new TextPosition(farthestColumn, lastTableColumnIndex);
                                                        interactionControlsManager.CreateTableControl(x, validTableControlY,
                                                            currLocation, position, true, recentlyHovered,
                                                            TableControlType.InsertButton);
                                                    }
                                                }
                                            }
                                        }
                                        else if (isLastRow)
                                        {
                                            var validTableControlY = y + logicalLineHeight + gap*2;
                                            
                                            var position = FindNextAvailableCellInTableColumn(currLocation.Column, logicalLineNumber, tableInfo, true);

                                            if (position != TextPosition.Undefined)
                                            {
                                                interactionControlsManager.CreateTableControl(x, validTableControlY, currLocation, position, true, recentlyHovered || KezaPreferences.AlwaysShowOutlineCollapseButtons, TableControlType.InsertButton);
                                            }
                                        }
                                    }
                                    
                                    x += width;
                                } 
                            }
                        }
                        else
                        {
                            // A table line with no cached TableInfo is logged and gets no
                            // backgrounds or controls.
                            logger.Error(LogMessage.Create($"Missing table info at line {logicalLineNumber}"));
                        }
                    }

                    y = far;
                    logicalLineNumber++;
                }

                // The last section is closed at dirtyRect.Bottom, while the open paragraph block
                // is closed at the final y.
                EndSection(sectionId, sectionStartTop, dirtyRect.Bottom);
                
                EndParagraphType(paragraphType, blockquoteLevel, paragraphTypeStartTop, y);
                
                // The reported bottom line is clamped to the document's last line and, during an
                // orphan-heading re-run, to the line before the stop line.
                bottomLogicalLineNumber = logicalLineNumber;
                bottomLogicalLineNumber = Math.Min(bottomLogicalLineNumber, Document.LineCount - 1);
                
                if (stopAtLogicalLineNumber != -1)
                {
                    bottomLogicalLineNumber = Math.Min(bottomLogicalLineNumber, stopAtLogicalLineNumber - 1);
                }
                
                // Returns whether the last visible line has both its top and its bottom fit inside the dirtyRect
                var lineHeightInfo = ViewInfoCache.GetLogicalLineHeightInfo(bottomLogicalLineNumber);

                if (lineHeightInfo == null)
                {
                    bottomLineFits = null;
                }
                else
                {
                    // The check adds the bottom line's full height to the final y and compares it
                    // with pagePixelBottom; with no height info the answer is null.
                    var bottom = y + lineHeightInfo.TotalHeight;
                    bottomLineFits = pagePixelBottom >= bottom;
                }

                // This is for top headers
                if (IsHeading(lastParagraphTypeWithRealContent) & orphanHeaderProtection)
                {
                    if (lastLineWithRealContent == -1)
                    {
                        logger.Info(LogMessage.Create("Can't prevent orphan header because there is no normal content on this page"));
                    }
                    else
                    {
                        var lastLineNumberToFitIn = lastLineWithRealContent + 1;
                        
                        logger.Info(LogMessage.Create($"Preventing orphan header by ending page at logical line number {lastLineNumberToFitIn}"));

                        return LayoutLines(dirtyRect, applyMarginsToRect, widowAndOrphanProtection,
                            orphanHeaderProtection, out topLogicalLineNumber,
                            out bottomLogicalLineNumber, out bottomLineFits, lastLineNumberToFitIn);
                    }
                }
                
                return y;
            }
        }

        /// <summary>
        /// Returns the first table line, scanning from StartLine to EndLine, whose index count
        /// minus one equals tableInfo.Columns, or -1 if no line matches.
        /// </summary>
        private int GetTableLineWithMostColumns(TableInfo tableInfo)
        {
            for (int i = tableInfo.StartLine; i <= tableInfo.EndLine; i++)
            {
                if (GetColumnIndexesFromTableLine(Document.GetLogicalLine(i), false).Count() - 1 == tableInfo.Columns)
                {
                    return i;
                }
            }
            
            return -1;
        }

        /// <summary>
        /// Returns a position on the given column's index in this row when the row has at least
        /// tableColumn + 3 indexes; with 5 indexes, columns 0 to 2 qualify. Otherwise it steps up
        /// or down a row at a time while strictly inside the table. A row on the table's first or
        /// last line can be tested once it is reached, but the search never goes past it. The
        /// result is Undefined if no row qualifies or if the search starts on the first or last
        /// row.
        /// </summary>
        private TextPosition FindNextAvailableCellInTableColumn(int tableColumn, int logicalLineNumber, TableInfo tableInfo, bool moveUp)
        {
            var tableLine = Document.GetLogicalLine(logicalLineNumber);
            var pipeIndexes = GetColumnIndexesFromTableLine(tableLine, false).ToList();

            if (tableColumn <= pipeIndexes.Count - 3)
            {
                return new TextPosition(logicalLineNumber, pipeIndexes[tableColumn]);
            }
            
            while (logicalLineNumber > tableInfo.StartLine && logicalLineNumber < tableInfo.EndLine)
            {
                // We assume all the rows have the exact number of columns. If not, things get weird fast
                logicalLineNumber = moveUp ? logicalLineNumber - 1 : logicalLineNumber + 1;
                tableLine = Document.GetLogicalLine(logicalLineNumber);
                pipeIndexes = GetColumnIndexesFromTableLine(tableLine, false).ToList();

                // pipeIndexes.Count - 2 > tableColumn is the same test as tableColumn <=
                // pipeIndexes.Count - 3 above, applied to each row the search steps to.
                if (pipeIndexes.Count - 2 > tableColumn)
                {
                    return new TextPosition(logicalLineNumber, pipeIndexes[tableColumn]);
                }
            }

            return TextPosition.Undefined;
        }
    }
}
