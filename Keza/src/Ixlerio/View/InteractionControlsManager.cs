/*
 * Holds one mixed list of selection handles, image resize handles, table controls and collapse
 * buttons. The builders compute each control's visual and touch rectangles and append it under
 * controlsLock. The Clear methods remove controls by type, some only inside a given rectangle.
 * Draw paints the list in insertion order, and hit testing returns the first control whose touch
 * rectangle holds the point. So where touch rectangles overlap, the control added earlier wins.
 * The public paints are shared by all controls, and UpdatePaintColors sets their colors.
 */
using Ixlerio.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Sys.Logging;
using Keza;
using Keza.Model;
using Keza.View;

namespace Ixlerio.View
{
    /// <summary>
    /// Keeps the list of on-page handles for one sheet, builds them with their visual and hit
    /// rectangles, and answers hit tests. Every change to the list goes through controlsLock.
    /// </summary>
    public class InteractionControlsManager
    {
        /// <summary>
        /// Used for the table-cell selection check on images and for row heights of table resize
        /// handles.
        /// </summary>
        private readonly KezaSheet KezaSheet;

        private object controlsLock = new object();
        /// <summary>
        /// Order matters: Draw paints in this order, and GetInteractionControlFromPoint returns the
        /// earliest match.
        /// </summary>
        private List<InteractionControl> interactionControls = new List<InteractionControl>();

        /// <summary>
        /// Controls read these paints when they draw or record pictures. Their colors are assigned
        /// only in UpdatePaintColors, so they carry the default color until that runs.
        /// </summary>
        public readonly SKPaint resizeHandleFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint resizeHandleStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.ImagePlaceholderStrokeWidth, IsAntialias = true };
        public readonly SKPaint debugPaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(255, 0, 0), IsAntialias = true };
        public readonly SKPaint tableControlFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint movingAreaSrcFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint movingAreaDragFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint movingAreaDestFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint tableControlHoveredFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint tableInsertButtonStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.TableInsertControlStrokeWidth, IsAntialias = true };
        public readonly SKPaint tableControlStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.TableControlStrokeWidth, IsAntialias = true };
        public readonly SKPaint tableInsertHoveredButtonStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.TableInsertHoveredControlStrokeWidth, IsAntialias = true };
        public readonly SKPaint selectionHandleFillPaint = new SKPaint { IsAntialias = true };
        public readonly SKPaint selectionHandleStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.ImagePlaceholderStrokeWidth, IsAntialias = true };
        public readonly SKPaint collapseButtonStrokePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = KezaViewConstants.CollapseControlStrokeWidth, IsAntialias = true };

        public InteractionControlsManager(KezaSheet ixlerioSheet)
        {
            KezaSheet = ixlerioSheet;
        }

        /// <summary>
        /// Shows draggable selection end for selection, when a text selection is active.
        /// </summary>
        public void CreateSelectionHandle(SKRect inputRectangle, SelectionHandle.SelectionEnd selectionEnd, SelectionDragHandlesStyle style)
        {
            // The radius is 5, or 8 for BothBottom. With large touch targets the touch half-size
            // becomes 2.5 times the radius.
            var circleRadius = 5f;
            if (style == SelectionDragHandlesStyle.BothBottom)
            {
                // Make bottom handles fatter, so that we can distinguish single-line and multi-line selections:
                circleRadius *= 1.6f;
            }
            var circleHalfSize = KezaPreferences.ShouldUseLargeTouchTargets ? 2.5f * circleRadius : circleRadius;

            // With TopAndBottom the handle is centred on the rectangle. Otherwise the End handle
            // shifts right and the Start handle shifts left by one radius, so two bottom handles
            // at the same spot sit side by side.
            var selectionHandleX = (style == SelectionDragHandlesStyle.TopAndBottom) ? inputRectangle.MidX : (selectionEnd == SelectionHandle.SelectionEnd.End) ? (inputRectangle.MidX + circleRadius) : (inputRectangle.MidX - circleRadius);
            // Only the Start handle of the TopAndBottom style goes one radius above the rectangle;
            // every other handle goes one radius below it. Example: input (100,50,102,70),
            // BothBottom and End gives radius 8 and centre (109,78), so the visual rect is
            // (101,70,117,86). With large targets the touch rect is (89,58,129,98).
            var selectionHandleY = (selectionEnd == SelectionHandle.SelectionEnd.Start && style == SelectionDragHandlesStyle.TopAndBottom) ? (inputRectangle.Top - circleRadius) : (inputRectangle.Bottom + circleRadius);
            var rect = new SKRect(selectionHandleX - circleRadius, selectionHandleY - circleRadius, selectionHandleX + circleRadius, selectionHandleY + circleRadius);
            var rectInteract = new SKRect(selectionHandleX - circleHalfSize, selectionHandleY - circleHalfSize, selectionHandleX + circleHalfSize, selectionHandleY + circleHalfSize);

            // Like the other builders this add is made under controlsLock.
            lock (controlsLock)
            {
                interactionControls.Add(new SelectionHandle(this, null, rect, rectInteract, SKRect.Empty, selectionEnd, style));
            }
        }

        /// <summary>
        /// Creates draggable fields in resizable images
        /// </summary>
        public void CreateInteractionControls(TextSequence textSequence, SKRect sequenceOuterBounds, CursorState cursorState)
        {
            // Only allow resize for single, non-math images
            if (!textSequence.IsImage || textSequence.IsMathImage
                || KezaSheet.AreTableCellsSelected(cursorState)
                || textSequence.IsOutOfBounds
                || cursorState.SelectionStart != textSequence.Position
                || cursorState.SelectionEnd != TextPosition.FromPosition(textSequence.Position, textSequence.Text.Length))
            {
                return;
            }

            // Runs only when the selection covers exactly this sequence, from its start position
            // to its start plus its text length, and no table cells are selected. Both arrays have
            // eight slots indexed by the ResizeCorner values 0 to 7.
            var corners = new SKRect[8];
            var cornerRectsInteract = new SKRect[8];
            var halfSize = KezaViewConstants.ResizeControlHalfSize;
            // Centres a square of side 2*halfSize on each corner and each edge midpoint of the
            // bounds. The parameter shadows the outer halfSize, so one lambda fills both the
            // visual array and the touch array.
            Action<SKRect[], float> assignCornerRects = (SKRect[] rects, float halfSize) =>
            {
                rects[(int)ResizeHandle.ResizeCorner.TopLeft] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.Top + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.TopRight] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.Top + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.BottomLeft] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.Bottom + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.BottomRight] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.Bottom + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.Left] = new SKRect(sequenceOuterBounds.Left - halfSize, sequenceOuterBounds.MidY - halfSize, sequenceOuterBounds.Left + halfSize, sequenceOuterBounds.MidY + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.Right] = new SKRect(sequenceOuterBounds.Right - halfSize, sequenceOuterBounds.MidY - halfSize, sequenceOuterBounds.Right + halfSize, sequenceOuterBounds.MidY + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.Top] = new SKRect(sequenceOuterBounds.MidX - halfSize, sequenceOuterBounds.Top - halfSize, sequenceOuterBounds.MidX + halfSize, sequenceOuterBounds.Top + halfSize);
                rects[(int)ResizeHandle.ResizeCorner.Bottom] = new SKRect(sequenceOuterBounds.MidX - halfSize, sequenceOuterBounds.Bottom - halfSize, sequenceOuterBounds.MidX + halfSize, sequenceOuterBounds.Bottom + halfSize);
            };
            assignCornerRects(corners, halfSize);
            // Example with halfSize 4 and bounds (0,0,100,50): the TopRight visual rect is
            // (96,-4,104,4) and the Bottom one is (46,46,54,54). With large targets the TopRight
            // touch rect is (90,-10,110,10).
            assignCornerRects(cornerRectsInteract, KezaPreferences.ShouldUseLargeTouchTargets ? 2.5f * halfSize : halfSize);

            // All eight handles are added in enum order, and each carries the image's outer bounds
            // as its SourceRect.
            lock (controlsLock)
            {
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.TopLeft], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.TopLeft], sequenceOuterBounds, ResizeHandle.ResizeCorner.TopLeft));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.TopRight], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.TopRight], sequenceOuterBounds, ResizeHandle.ResizeCorner.TopRight));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.BottomLeft], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.BottomLeft], sequenceOuterBounds, ResizeHandle.ResizeCorner.BottomLeft));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.BottomRight], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.BottomRight], sequenceOuterBounds, ResizeHandle.ResizeCorner.BottomRight));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.Left], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.Left], sequenceOuterBounds, ResizeHandle.ResizeCorner.Left));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.Right], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.Right], sequenceOuterBounds, ResizeHandle.ResizeCorner.Right));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.Top], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.Top], sequenceOuterBounds, ResizeHandle.ResizeCorner.Top));
                interactionControls.Add(new ResizeHandle(this, textSequence, corners[(int)ResizeHandle.ResizeCorner.Bottom], cornerRectsInteract[(int)ResizeHandle.ResizeCorner.Bottom], sequenceOuterBounds, ResizeHandle.ResizeCorner.Bottom));
            }
        }

        /// <summary>
        /// Creates any type of table controls except collapse buttons.
        /// </summary>
        internal void CreateTableControl(float x, float y, TableCellLocation controlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered, TableControlType tableControlType)
        {
            // The whole branch runs under the lock. If the exception for an unknown type is
            // thrown, the lock is still released and nothing is added.
            lock (controlsLock)
            {
                if (tableControlType == TableControlType.InsertButton)
                {
                    // The insert button draws with a radius of 5, or 7 when hovered. It always
                    // hit-tests within 10 of the centre, whatever the touch preference.
                    var outerRadius = isHovered ? 7 : 5;
                    var innerRadius = 10f;
                    var rect = new SKRect(x - outerRadius, y - outerRadius, x + outerRadius, y + outerRadius);
                    var rectInteract = new SKRect(x - innerRadius, y - innerRadius, x + innerRadius, y + innerRadius);

                    interactionControls.Add(new TableInsertCommandButton(this, rect, rectInteract, controlLocation, textPosition, isColumnControl, isHovered));
                }
                else if (tableControlType == TableControlType.ResizeHandle)
                {
                    var width = 3f;
                    float height = KezaPreferences.ShouldUseLargeTouchTargets ? 16 : 8;
                    // The strip runs from y down by the height of the row's logical line. Example:
                    // x 200, y 40 and row height 24 give the visual rect (198.5,40,201.5,64) and
                    // the touch rect (196,40,204,64), or (192,40,208,64) with large targets.
                    var rowHeight = KezaSheet.ViewInfoCache.GetLineHeight(textPosition.LogicalLineNumber);
                    var rect = new SKRect(x - width / 2, y, x + width / 2, y + rowHeight);
                    var rectInteract = new SKRect(x - height / 2, y, x + height / 2, y + rowHeight);

                    interactionControls.Add(new TableResizeColumnHandle(this, rect, rectInteract, controlLocation, textPosition, isColumnControl, isHovered));
                }
                else if (tableControlType == TableControlType.ColumnOrRowHandle)
                {
                    // Draws with a radius of 6, or 8 when hovered. The touch radius is 10, or 16
                    // with large targets.
                    var outerRadius = isHovered ? 8 : 6;
                    var innerRadius = KezaPreferences.ShouldUseLargeTouchTargets ? 16 : 10;
                    var rect = new SKRect(x - outerRadius, y - outerRadius, x + outerRadius, y + outerRadius);
                    var rectInteract = new SKRect(x - innerRadius, y - innerRadius, x + innerRadius, y + innerRadius);

                    interactionControls.Add(new MainTableControl(this, rect, rectInteract, controlLocation, textPosition, isColumnControl, isHovered));
                }
                else if (tableControlType == TableControlType.TableButton)
                {
                    // For now, tablebuttons aren't shown on larger touch targets
                    if (!KezaPreferences.ShouldUseLargeTouchTargets)
                    {
                        // When hovered, the visual half-size of 12 exceeds the touch half-size of
                        // 10, so the outer ring of the hovered button does not respond to hits.
                        var halfSize = isHovered ? 12 : 10;
                        var halfSizeInteract = 10f;
                        var rect = new SKRect(x - halfSize, y - halfSize, x + halfSize, y + halfSize);
                        var rectInteract = new SKRect(x - halfSizeInteract, y - halfSizeInteract, x + halfSizeInteract, y + halfSizeInteract);

                        interactionControls.Add(new TableButton(this, rect, rectInteract, controlLocation, textPosition, isColumnControl, isHovered));
                    }
                }
                else
                {
                    // Reached for TableControlType.Undefined or any other value not handled above.
                    throw new Exception($"Unexpected table control type: {tableControlType}");
                }
            }
        }

        /// <summary>Draws the controls whose visual rectangle meets dirtyRect, in insertion order.</summary>
        internal void Draw(SKCanvas canvas, SKRect dirtyRect)
        {
            // Holding the lock keeps the list from changing while it is iterated. Only RectVisual
            // is tested, so a control whose touch rectangle meets dirtyRect but whose visual
            // rectangle does not is skipped.
            lock (controlsLock)
            {
                foreach (var control in interactionControls)
                {
                    if (control.RectVisual.IntersectsWith(dirtyRect))
                        control.Draw(canvas);
                }
            }
        }

        /// <summary>
        /// Helper method that returns the first interaction control containing a given point.
        /// </summary>
        internal InteractionControl GetInteractionControlFromPoint(float x, float y)
        {
            lock (controlsLock)
            {
                // Returns null when no control contains the point.
                return interactionControls.FirstOrDefault(ic => ic.RectInteract.Contains(x, y));
            }
        }

        /// <summary>
        /// Runs without controlsLock. The table stroke, the table fill and the insert stroke all
        /// take TableControlFill.
        /// </summary>
        internal void UpdatePaintColors(KezaColors ixlerioColors)
        {
            selectionHandleStrokePaint.Color = ixlerioColors.SelectionHandleStroke;
            selectionHandleFillPaint.Color = ixlerioColors.SelectionHandleFill;
            resizeHandleStrokePaint.Color = ixlerioColors.ResizeHandleStroke;
            resizeHandleFillPaint.Color = ixlerioColors.ResizeHandleFill;
            collapseButtonStrokePaint.Color = ixlerioColors.CollapseButtonStroke;
            tableControlStrokePaint.Color = ixlerioColors.TableControlFill;
            tableControlFillPaint.Color = ixlerioColors.TableControlFill;
            tableControlHoveredFillPaint.Color = ixlerioColors.TableControlHoveredFill;
            tableInsertButtonStrokePaint.Color = ixlerioColors.TableControlFill;
            tableInsertHoveredButtonStrokePaint.Color = ixlerioColors.TableControlHoveredFill;

            // The source area uses the page color at alpha 192 of 255, and the destination area
            // uses the cursor highlight at alpha 128.
            movingAreaSrcFillPaint.Color = ixlerioColors.Page.WithAlpha(192);
            movingAreaDragFillPaint.Color = ixlerioColors.CursorHighlight;
            movingAreaDestFillPaint.Color = ixlerioColors.CursorHighlight.WithAlpha(128);
        }

        /// <summary>
        /// Clears all selection handles from the interaction controls list.
        /// </summary>
        internal void ClearAllSelectionHandleControls()
        {
            lock (controlsLock)
            {
                // ToList takes a snapshot first, because removing items while a Where query
                // enumerates the same list would throw InvalidOperationException.
                foreach (var ic in interactionControls.Where(ic => ic is SelectionHandle).ToList())
                {
                    interactionControls.Remove(ic);
                }
            }
        }

        /// <summary>
        /// Clears all image resize handles from the interaction controls list.
        /// </summary>
        internal void ClearAllImageResizeControls()
        {
            lock (controlsLock)
            {
                // Removes every image's resize handles, not only those of one sequence.
                foreach (var ic in interactionControls.Where(ic => ic is ResizeHandle).ToList())
                {
                    interactionControls.Remove(ic);
                }
            }
        }

        /// <summary>
        /// Clear all existing table controls (add back in after).
        /// </summary>
        internal void ClearAllTableControls(SKRect rect)
        {
            lock (controlsLock)
            {
                // Only the four table control types are removed, and only those whose RectVisual
                // meets rect. Table controls elsewhere stay in the list.
                foreach (var ic in interactionControls.Where(ic => ic is TableInsertCommandButton || ic is MainTableControl || ic is TableResizeColumnHandle  || ic is TableButton).Where(i => i.RectVisual.IntersectsWith(rect)).ToList())
                {
                    interactionControls.Remove(ic);
                }
            }
        }

        internal void ClearAllCollapseButtons(SKRect rect)
        {
            lock (controlsLock)
            {
                // Only collapse buttons whose visual rectangle meets rect are removed.
                foreach (var ic in interactionControls.Where(ic => ic is CollapseButton).Where(i => i.RectVisual.IntersectsWith(rect)).ToList())
                {
                    interactionControls.Remove(ic);
                }
            }
        }

        internal void ClearCollapseButton(int logicalLineNumber)
        {
            lock (controlsLock)
            {
                // Every button for the line is removed, including duplicates.
                foreach (var ic in interactionControls.Where(ic => ic is CollapseButton && ((CollapseButton)ic).LogicalLineNumber == logicalLineNumber).ToList())
                {
                    interactionControls.Remove(ic);
                }
            }
        }

        /// <summary>
        /// Does not remove an existing button for the same line, so calling it twice leaves two
        /// buttons. The returned instance is the one added to the list.
        /// </summary>
        internal CollapseButton CreateCollapseButton(int logicalLineNumber, SKRect lineRect, bool isCollapsed)
        {
            CollapseButton collapseButton;
            lock (controlsLock)
            {
                collapseButton = CollapseButton.ForLine(this, logicalLineNumber, lineRect, isCollapsed);
                interactionControls.Add(collapseButton);
            }

            return collapseButton;
        }

        private static readonly ILogger logger = LogManager.GetLogger("Ixlerio.View.InteractionControlsManager");
    }
}
