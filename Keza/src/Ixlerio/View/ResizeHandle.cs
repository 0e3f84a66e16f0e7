/*
 * One of the eight handles placed around a selected image, with Corner naming which corner or edge
 * midpoint it sits on. It draws the stroke oval and then the fill oval over it, both in
 * RectVisual.
 */
using Ixlerio.Model;
using SkiaSharp;

namespace Ixlerio.View
{
    public class ResizeHandle : InteractionControl
    {
        /// <summary>
        /// The values 0 to 7 index the eight-slot rectangle arrays in CreateInteractionControls, so
        /// changing their order or count changes which rectangle each handle gets.
        /// </summary>
        public enum ResizeCorner : int { TopLeft, TopRight, BottomLeft, BottomRight, Left, Right, Top, Bottom }
        public readonly ResizeCorner Corner;

        public ResizeHandle(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect, ResizeCorner corner) : base(interactionControlsManager, textSequence, rectVisual, rectInteract, sourceRect)
        {
            Corner = corner;
        }

        public override void Draw(SKCanvas canvas)
        {
            canvas.DrawOval(RectVisual, InteractionControlsManager.resizeHandleStrokePaint);
            canvas.DrawOval(RectVisual, InteractionControlsManager.resizeHandleFillPaint);
        }

        public override bool IsDraggable => true;
    }
}
