using Ixlerio.Model;
using SkiaSharp;

namespace Ixlerio.View
{
    /// <summary>
    /// Base for all on-page handles: RectVisual is where it draws, RectInteract is where it is hit,
    /// and the two can differ in size.
    /// </summary>
    public abstract class InteractionControl
    {
        public readonly InteractionControlsManager InteractionControlsManager;
        public readonly TextSequence TextSequence;
        public readonly SKRect RectInteract;
        public readonly SKRect RectVisual;
        public readonly SKRect SourceRect;

        public abstract void Draw(SKCanvas canvas);

        public abstract bool IsDraggable { get; }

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
