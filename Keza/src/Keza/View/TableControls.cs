/*
 * Table control buttons draw their icons from static SKPictures, which are recorded lazily and
 * shared by every instance. TableControlDraggingState follows one table control being dragged:
 * StartDrag records the source and start point, DragTo updates the current point, and Clear ends
 * the drag. The source's type decides whether it is a column resize or a row/column move. Feedback
 * and destination rectangles are built from ViewInfoCache table layout, shifted into view space by
 * the sheet's YOffset and MarginLeft.
 */
using SkiaSharp;
using Keza.Model;
using WelreLio;
using WelreLio.Graphics;
using Ixlerio.Model;
using Ixlerio.View;


namespace Keza.View
{
    /// <summary>
    /// Both pictures are static. They are recorded with the paint as it is when first requested and
    /// reused until the matching Clear method sets them back to null.
    /// </summary>
    public class TableInsertCommandButton : TableControl
    {
        static SKPicture insertPicture = null;
        static SKPicture hoveredInsertPicture = null;
        
        public TableInsertCommandButton(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, rectVisual, rectInteract, tableControlLocation, textPosition, isColumnControl, isHovered)
        {
            TableControlType = TableControlType.InsertButton;
        }

        protected override SKPicture? GetControlPicture()
        {
            if (insertPicture == null)
            {
                using SKPictureRecorder skPictureRecorder = new SKPictureRecorder();
                // Records a filled circle of radius 20 centred on the origin, inside a 100×100
                // cull rectangle.
                using (SKCanvas buttonCanvas = skPictureRecorder.BeginRecording(new SKRect(-50, -50, 50, 50)))
                using (SKPath path = new SKPath() { FillType = SKPathFillType.EvenOdd })
                {
                    path.AddCircle(0, 0, 20);
                    SKPaint fillPaint = InteractionControlsManager.tableControlFillPaint;
                    buttonCanvas.DrawPath(path, fillPaint);
                    insertPicture = skPictureRecorder.EndRecording();
                }
            }
            return insertPicture;
        }
        protected override SKPicture? GetHoveredControlPicture()
        {
            if (hoveredInsertPicture == null)
            {
                using SKPictureRecorder skPictureRecorder = new SKPictureRecorder();
                // The hovered icon is a radius-40 circle plus four 25-unit spokes from the centre,
                // forming a plus sign. It is drawn with the hovered stroke paint.
                using (SKCanvas buttonCanvas = skPictureRecorder.BeginRecording(new SKRect(-50, -50, 50, 50)))
                using (SKPath path = new SKPath() { FillType = SKPathFillType.EvenOdd })
                {
                    path.MoveTo(0, 0);
                    path.AddCircle(0, 0, 40);

                    path.MoveTo(0, 0);
                    path.LineTo(-25, 0);
                    path.MoveTo(0, 0);
                    path.LineTo(0, -25);
                    path.MoveTo(0, 0);
                    path.LineTo(25, 0);
                    path.MoveTo(0, 0);
                    path.LineTo(0, 25);
                    SKPaint fillPaint = InteractionControlsManager.tableInsertHoveredButtonStrokePaint;
                    buttonCanvas.DrawPath(path, fillPaint);
                    hoveredInsertPicture = skPictureRecorder.EndRecording();
                }
            }
            return hoveredInsertPicture;
        }
        /// <summary>
        /// Clears only the normal picture; the hovered one has its own Clear method.
        /// </summary>
        public static void ClearInsertPicture()
        {
            insertPicture = null;
        }
        public static void ClearHoveredInsertPicture()
        {
            hoveredInsertPicture = null;
        }
    }
    /// <summary>
    /// A single static picture shared by all table buttons, rebuilt after ClearPicture.
    /// </summary>
    public class TableButton : TableControl
    {
        static SKPicture? picture = null;
        

        public TableButton(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, rectVisual, rectInteract, tableControlLocation, textPosition, isColumnControl, isHovered)
        {
            TableControlType = TableControlType.TableButton;
        }

        protected override SKPicture? GetControlPicture()
        {
            if (picture == null)
            {
                using SKPictureRecorder skPictureRecorder = new SKPictureRecorder();
                using (SKCanvas buttonCanvas = skPictureRecorder.BeginRecording(new SKRect(-20, -20, 20, 20)))
                using (SKPath path = new SKPath() { FillType = SKPathFillType.EvenOdd })
                {
                    // Four horizontal and four vertical lines at -30, -10, 10 and 30 form a 3×3
                    // grid icon.
                    path.MoveTo(-30, -30);
                    path.LineTo(30, -30);

                    path.MoveTo(-30, -10);
                    path.LineTo(30, -10);

                    path.MoveTo(-30, 10);
                    path.LineTo(30, 10);

                    path.MoveTo(-30, 30);
                    path.LineTo(30, 30);

                    path.MoveTo(-30, -30);
                    path.LineTo(-30, 30);
                    
                    path.MoveTo(-10, -30);
                    path.LineTo(-10, 30);
                    
                    path.MoveTo(10, -30);
                    path.LineTo(10, 30);

                    path.MoveTo(30, -30);
                    path.LineTo(30, 30);

                    SKPaint fillPaint = InteractionControlsManager.tableControlStrokePaint;
                    buttonCanvas.DrawPath(path, fillPaint);
                    picture = skPictureRecorder.EndRecording();
                }
            }
            return picture;
        }
        public static void ClearPicture()
        {
            picture = null;
        }
    }
    public partial class TableControlDraggingState
    {
        /// <summary>
        /// The kind of drag is decided by the source control's runtime type; with no source, both
        /// tests are false.
        /// </summary>
        public bool IsResizingColumn { get { return SourceTableControl is TableResizeColumnHandle; } }
        public bool IsDraggingColumnOrRow { get { return SourceTableControl is MainTableControl; } }
        public bool IsDragging { get { return SourceTableControl != null; } }

        /// <summary>
        /// Stays true until the pointer travels more than 5 units from the start point. Only Clear
        /// sets it back to true.
        /// </summary>
        public bool IsClick { get; private set; }

        /// <summary>
        /// Offsets of the current point from the drag start; both are zero right after StartDrag.
        /// </summary>
        internal float DeltaX { get { return CurPoint.X - StartDragPoint.X; } }
        internal float DeltaY { get { return CurPoint.Y - StartDragPoint.Y; } }
        public TableControl? SourceTableControl { get; private set; }
        public SKPoint StartDragPoint { get; private set; }
        public SKPoint CurPoint { get; private set; }

        private KezaSheet kezaSheet;
        /// <summary>
        /// Assumes the sheet already has a view info cache while a drag is in progress.
        /// </summary>
        private ViewInfoCache ViewInfoCache => kezaSheet.ViewInfoCache!;
        const float WIDTH = 2f;

        /// <summary>
        /// The dragged column border: a strip WIDTH wide at the source handle's centre moved by
        /// DeltaX, as tall as the handle.
        /// </summary>
        internal SKRect Rect
        {
            get
            {
                // Example: a handle with MidX 100 dragged 15 to the right gives x = 115 and a
                // strip from 114 to 116.
                var source = SourceTableControl!.RectVisual;
                var x = source.MidX + DeltaX;
                return new SKRect(x - WIDTH / 2, source.Top, x + WIDTH / 2, source.Bottom);
            }
        }
        public TableControlDraggingState(KezaSheet kezaSheet)
        {
            this.kezaSheet = kezaSheet;
            // Clearing here leaves no source and sets IsClick to true before the first drag.
            this.Clear();
        }
        /// <summary>
        /// Does not reset IsClick; Clear must have run since the previous drag.
        /// </summary>
        public void StartDrag(TableControl source, float x, float y)
        {
            SourceTableControl = source;
            this.StartDragPoint = new SKPoint(x, y);
            this.CurPoint = this.StartDragPoint;
        }
        public void DragTo(float x, float y)
        {
            this.CurPoint = new SKPoint(x, y);
            // Once the 5-unit threshold is crossed, the gesture stays a drag even if the pointer
            // returns.
            if (IsClick && SKPoint.Distance(CurPoint, StartDragPoint) > 5f)
            {
                IsClick = false;
            }
        }
        public void Clear()
        {
            this.SourceTableControl = null;
            IsClick = true;
        }

        /// <summary>
        /// Takes its horizontal extent from the dragged strip and its vertical extent from the
        /// table's first line down by the full table height.
        /// </summary>
        internal SKRect GetFullTableHeightRect()
        {
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(SourceTableControl!.TextPosition.LogicalLineNumber);
            float rectTop = this.ViewInfoCache.GetLineY(tableInfo.StartLine) + kezaSheet.YOffset;
            float rectHeight = tableInfo.GetTableHeight();

            return new SKRect(Rect.Left, rectTop, Rect.Right, rectTop + rectHeight);
        }

        internal SKRect GetFeedbackRect()
        {
            // Throws for any source that is neither a resize handle nor a main table control,
            // including no source at all.
            if (IsResizingColumn)
            {
                return GetFullTableHeightRect();
            }
            else if (IsDraggingColumnOrRow)
            {
                // Joining the original and shifted rectangles covers the whole area swept by the
                // drag.
                SKRect baseRect = GetFullRectForRowOrColumn(false);
                SKRect offsetRect = GetFullRectForRowOrColumn(true);
                baseRect.Union(offsetRect);
                return baseRect;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Dropping on the source's own index or the next one leaves the order unchanged. Example:
        /// for source column 2, destinations 2 and 3 both return false.
        /// </summary>
        internal bool IsDragGoingToMoveColumnOrRow()
        {
            if (SourceTableControl!.IsColumnControl)
            {
                int destination = GetDestinationColumn();
                
                if (destination == SourceTableControl.Location.Column || destination == SourceTableControl.Location.Column + 1)
                {
                    return false; // the user just went one column to the left or the right. this will get swallowed, so no need to reorder;
                }
            }
            else
            {
                int destination = GetDestinationRow();
                if (destination == SourceTableControl.Location.Row || destination == SourceTableControl.Location.Row + 1)
                {
                    return false; // the user just went one row up or down. this will get swallowed, so no need to reorder;
                }
            }
            return true;
        }

        internal SKRect GetDestinationRectForDraggedRowOrColumn()
        {
            TableControl tableControl = SourceTableControl!;
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(tableControl.TextPosition.LogicalLineNumber);
            // The integer division w / 2 gives 3, so the marker is 6 units wide, centred on the
            // destination's leading edge.
            int w = 6;
            if (tableControl.IsColumnControl)
            {
                int destination = GetDestinationColumn();
                
                SKRect columnRect = GetTableColumnRect(tableInfo, destination, 0f);
                columnRect.Left -= w / 2;
                columnRect.Right = columnRect.Left + w;
                return columnRect;
            }
            else
            {
                int destination = GetDestinationRow();
                
                SKRect rowRect = GetTableRowRect(tableInfo, destination, 0f);
                rowRect.Top -= w / 2;
                rowRect.Bottom = rowRect.Top + w;
                return rowRect;
            }
        }

        /// <summary>
        /// Picks the interior column boundary nearest to the pointer. Starting at c = 1 excludes
        /// the table's outer left edge, and the right edge of the last column is never tested, so
        /// results are 1..Columns-1 (0 when Columns ≤ 1). Ties keep the earlier column because the
        /// test is strict. Example: boundaries at 100 and 200 with the pointer at 160 give column
        /// 2.
        /// </summary>
        internal int GetDestinationColumn()
        {
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(this.SourceTableControl!.TextPosition.LogicalLineNumber);
            int destination = 0;
            float distance = -1f;
            for (int c = 1; c < tableInfo.Columns; c++)
            {
                float columnLeft = tableInfo.GetColumnLeft(c) + kezaSheet.MarginLeft;
                float d = Math.Abs(CurPoint.X - columnLeft);
                if (distance < 0f || d < distance)
                {
                    distance = d;
                    destination = c;
                }
            }
            return destination;
        }

        /// <summary>
        /// Tests every row boundary from the table's top through the line after EndLine, so
        /// destinations run from 0 to the row count. The highest value drops below the last row.
        /// The result is relative to StartLine.
        /// </summary>
        internal int GetDestinationRow()
        {
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(this.SourceTableControl!.TextPosition.LogicalLineNumber);
            int destination = 0;
            float distance = -1f;

            
            for (int r = tableInfo.StartLine; r <= tableInfo.EndLine + 1; r++)
            {
                float lineY = this.ViewInfoCache.GetLineY(r) + kezaSheet.YOffset;
                float d = Math.Abs(CurPoint.Y - lineY);
                
                if (distance < 0f || d < distance)
                {
                    distance = d;
                    destination = r - tableInfo.StartLine;
                }
            }
            return destination;
        }

        /// <summary>
        /// With includeOffset, a column is shifted horizontally by DeltaX and a row vertically by
        /// DeltaY.
        /// </summary>
        internal SKRect GetFullRectForRowOrColumn(bool includeOffset)
        {
            TableControl tableControl = SourceTableControl!;
            TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(tableControl.TextPosition.LogicalLineNumber);

            if (tableControl.IsColumnControl)
            {
                return GetTableColumnRect(tableInfo, tableControl.Location.Column, includeOffset ? DeltaX : 0f);
            }
            else
            {
                return GetTableRowRect(tableInfo, tableControl.Location.Row, includeOffset ? DeltaY : 0f);
            }
        }
        /// <summary>
        /// The column spans the full table height; the offset moves only its horizontal position.
        /// </summary>
        internal SKRect GetTableColumnRect(TableInfo tableInfo, int columnNum, float offset)
        {
            float top = this.ViewInfoCache.GetLineY(tableInfo.StartLine) + kezaSheet.YOffset;
            float bottom = top + tableInfo.GetTableHeight();
            float left = tableInfo.GetColumnLeft(columnNum) + kezaSheet.MarginLeft + offset;
            
            float right = left + tableInfo.GetColumnWidth(columnNum);
            
            
            return new SKRect(left, top, right, bottom);
        }
        
        

        /// <summary>
        /// The row's height comes from that line alone. Its horizontal span starts at the margin
        /// plus the table's X offset and covers the full table width.
        /// </summary>
        internal SKRect GetTableRowRect(TableInfo tableInfo, int rowNum, float offset)
        {
            float top = this.ViewInfoCache.GetLineY(tableInfo.StartLine + rowNum) + kezaSheet.YOffset + offset;
            float bottom = top + this.ViewInfoCache.GetLineHeight(tableInfo.StartLine + rowNum);
            float left = kezaSheet.MarginLeft + tableInfo.GetXOffset();
            float right = left + tableInfo.GetTableWidth();
            
            return new SKRect(left, top, right, bottom);
        }
    }
}
