/*
 * Base for every on-page handle. It keeps the rectangle where the handle is drawn, the often
 * larger rectangle used for hit tests, a source rectangle, an optional text sequence and the
 * manager that owns the shared paints. Subclasses decide how to draw and whether the handle can be
 * dragged, and DrawPicture fits a recorded picture into the visual rectangle.
 */
using Ixlerio.Model;
using SkiaSharp;

namespace Ixlerio.View
{
    public abstract class InteractionControl
    {
        public readonly InteractionControlsManager InteractionControlsManager;
        public readonly TextSequence TextSequence;
        public readonly SKRect RectInteract;
        public readonly SKRect RectVisual;
        public readonly SKRect SourceRect;

        public abstract void Draw(SKCanvas canvas);

        public abstract bool IsDraggable { get; }

        /// <summary>Draws a picture recorded around its own bounds scaled into RectVisual.</summary>
        protected void DrawPicture(SKCanvas canvas, SKPicture picture)
        {
            if (picture == null)
                return;
            // Maps the cull rect onto RectVisual with one scale and translation. Example: cull
            // rect (-50,-50,50,50) and RectVisual (0,10,20,30) give a scale of 0.2 and a
            // translation of (10,20), so -50 lands on the left and top edges and 50 on the right
            // and bottom.
            var bounds = picture.CullRect;
            var matrix = SKMatrix.CreateScaleTranslation(RectVisual.Width / bounds.Width, RectVisual.Height / bounds.Height,
                RectVisual.Left - bounds.Left * RectVisual.Width / bounds.Width, RectVisual.Top - bounds.Top * RectVisual.Height / bounds.Height);
            canvas.DrawPicture(picture, in matrix);
        }

        public InteractionControl(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect)
        {
            InteractionControlsManager = interactionControlsManager;
            TextSequence = textSequence;
            RectVisual = rectVisual;
            RectInteract = rectInteract;
            SourceRect = sourceRect;
        }
    }
}
