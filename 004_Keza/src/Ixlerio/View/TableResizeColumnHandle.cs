using Ixlerio.Model;
using SkiaSharp;
using static Ixlerio.HandleMove;

namespace Ixlerio.View
{
    /// <summary>
    /// Thin vertical strip for dragging a column border; draggable unlike the base table control.
    /// </summary>
    public class TableResizeColumnHandle : TableControl
    {
        public TableResizeColumnHandle(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, rectVisual, rectInteract, tableControlLocation, textPosition, isColumnControl, isHovered)
        {
            TableControlType = TableControlType.ResizeHandle;
        }

        public override bool IsDraggable => true;
    }
}
