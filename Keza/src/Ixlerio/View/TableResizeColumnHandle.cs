/*
 * Draggable table control for a column boundary, built by CreateTableControl as a strip one row
 * tall. Because its picture is null, Draw paints nothing and the control serves only hit tests and
 * drags.
 */
using Ixlerio.Model;
using SkiaSharp;
using Keza;
using Keza.Model;

namespace Ixlerio.View
{
    public class TableResizeColumnHandle : TableControl
    {
        public TableResizeColumnHandle(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, rectVisual, rectInteract, tableControlLocation, textPosition, isColumnControl, isHovered)
        {
            TableControlType = TableControlType.ResizeHandle;
        }

        /// <summary>
        /// Overrides the non-draggable default inherited from TableControl.
        /// </summary>
        public override bool IsDraggable => true;

        /// <summary>The strip is only a place to drag; it draws nothing.</summary>
        protected override SKPicture GetControlPicture() => null;
    }
}
