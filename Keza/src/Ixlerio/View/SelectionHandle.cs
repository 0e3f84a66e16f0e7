/*
 * Draws one end of a text selection as an oval in RectVisual, filled and then outlined with paints
 * shared through the controls manager, and reports itself draggable; the constructor passes the
 * rectangles to the base and stores which end it marks and its style.
 */
using SkiaSharp;
using Keza;

namespace Ixlerio.View
{
    /// <summary>
    /// Drag handle at one end of a text selection; built with no text sequence and an empty source
    /// rectangle.
    /// </summary>
    public class SelectionHandle : InteractionControl
    {
        public enum SelectionEnd { Start, End }

        public readonly SelectionEnd WhichEndOfSelection;
        public readonly SelectionDragHandlesStyle Style;

        public override bool IsDraggable => true;

        public override void Draw(SKCanvas canvas)
        {
            // The fill goes first so the outline is drawn over it rather than hidden beneath.
            canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleFillPaint);
            canvas.DrawOval(RectVisual, InteractionControlsManager.selectionHandleStrokePaint);
        }

        public SelectionHandle(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect, SelectionEnd selectionEnd, SelectionDragHandlesStyle style) : base(interactionControlsManager, textSequence, rectVisual, rectInteract, sourceRect)
        {
            WhichEndOfSelection = selectionEnd;
            Style = style;
        }
    }
}
