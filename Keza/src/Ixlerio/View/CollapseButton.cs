/*
 * Draws the toggle beside a text line that shows whether the line's content is collapsed, and
 * places it from the line's rectangle. Draw chooses one of two chevron pictures from IsCollapsed.
 * Each picture is recorded once per instance, in a 100-by-100 box centred on the origin, then
 * scaled into RectVisual by the base class. ForLine computes the visual and touch rectangles. The
 * manager's CreateCollapseButton calls it and adds the result to its list.
 */
using SkiaSharp;
using Keza;
using Keza.View;

namespace Ixlerio.View
{
    internal class CollapseButton : InteractionControl
    {
        /// <summary>
        /// Both values are fixed at construction. Showing a different state or line needs a new
        /// button, for example ClearCollapseButton followed by CreateCollapseButton.
        /// </summary>
        public readonly int LogicalLineNumber;
        public readonly bool IsCollapsed;

        /// <summary>
        /// Per-instance caches, recorded on first Draw and reused on every later Draw of this
        /// button.
        /// </summary>
        private SKPicture expandedPicture;
        private SKPicture collapsedPicture;

        private CollapseButton(InteractionControlsManager interactionControlsManager, TextSequence textSequence, SKRect rectVisual, SKRect rectInteract, SKRect sourceRect, int logicalLineNumber, bool isCollapsed) : base(interactionControlsManager, textSequence, rectVisual, rectInteract, sourceRect)
        {
            LogicalLineNumber = logicalLineNumber;
            IsCollapsed = isCollapsed;
        }

        public override bool IsDraggable => false;

        public override void Draw(SKCanvas canvas)
        {
            DrawPicture(canvas, IsCollapsed ? CollapsedPicture : ExpandedPicture);
        }

        /// <summary>
        /// Strokes the right-pointing open chevron (-16,-30), (14,0), (-16,30), turned to point
        /// down. After the rotation and the shift the points are (45,-16), (15,14) and (-15,-16),
        /// so the tip sits at (15,14).
        /// </summary>
        private SKPicture ExpandedPicture
        {
            get
            {
                if (expandedPicture != null)
                {
                    return expandedPicture;
                }

                using (var skPictureRecorder = new SKPictureRecorder())
                {
                    using (var skCanvas = skPictureRecorder.BeginRecording(new SKRect(-50, -50, 50, 50)))
                    {
                        using (var path = new SKPath {FillType = SKPathFillType.EvenOdd})
                        {
                            path.MoveTo(-16, -30);
                            path.LineTo(14, 0);
                            path.LineTo(-16, 30);

                            var matrix = SKMatrix.CreateScale(1f, 1f);
                            path.Transform(matrix);

                            // A 90-degree rotation maps (x,y) to (-y,x). TransX is applied after
                            // the rotation, so the turned chevron is then moved 15 to the right.
                            matrix = SKMatrix.CreateRotationDegrees(90);
                            matrix.TransX = 15;
                            path.Transform(matrix);

                            // The path is never closed and the paint is a stroke, so this draws a
                            // V shape rather than a filled triangle.
                            skCanvas.DrawPath(path, InteractionControlsManager.collapseButtonStrokePaint);

                            expandedPicture = skPictureRecorder.EndRecording();

                            return expandedPicture;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strokes the same chevron pointing right and shifted 15 to the right, giving the points
        /// (-1,-30), (29,0) and (-1,30).
        /// </summary>
        private SKPicture CollapsedPicture
        {
            get
            {
                if (collapsedPicture != null)
                {
                    return collapsedPicture;
                }

                using (var skPictureRecorder = new SKPictureRecorder())
                {
                    using (var skCanvas = skPictureRecorder.BeginRecording(new SKRect(-50, -50, 50, 50)))
                    {
                        using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
                        {
                            path.MoveTo(-16, -30);
                            path.LineTo(14, 0);
                            path.LineTo(-16, 30);

                            var matrix = SKMatrix.CreateScale(1f, 1f);
                            matrix.TransX = 15;
                            path.Transform(matrix);

                            skCanvas.DrawPath(path, InteractionControlsManager.collapseButtonStrokePaint);

                            collapsedPicture = skPictureRecorder.EndRecording();

                            return collapsedPicture;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centres a square of side 2*halfSize on the line's vertical middle. Its centre sits
        /// 0.5*halfSize right of the line's left edge, or 1.5*halfSize with large touch targets.
        /// Example with halfSize 10, Left 0 and MidY 20: the normal visual rect is (-5,10,15,30).
        /// With large targets it is (5,10,25,30), and the touch rect is (-5,-10,55,50). That touch
        /// rect reaches 2*halfSize left of the centre, 4*halfSize right of it, and 3*halfSize above
        /// and below.
        /// </summary>
        internal static CollapseButton ForLine(InteractionControlsManager interactionControlsManager, int logicalLineNumber, SKRect lineRect, bool isCollapsed)
        {
            var halfSize = KezaViewConstants.CollapseControlHalfSize;
            var collapseControlX = lineRect.Left + halfSize * (KezaPreferences.ShouldUseLargeTouchTargets ? 1.5f : 0.5f);
            var rect = new SKRect(collapseControlX - halfSize, lineRect.MidY - halfSize, collapseControlX + halfSize, lineRect.MidY + halfSize);
            var rectInteract = rect;
            if (KezaPreferences.ShouldUseLargeTouchTargets)
            {
                rectInteract = new SKRect(collapseControlX - 2 * halfSize, lineRect.MidY - 3 * halfSize, collapseControlX + 4 * halfSize, lineRect.MidY + 3 * halfSize);
            }

            // No text sequence is attached, and the visual rectangle doubles as SourceRect.
            return new CollapseButton(interactionControlsManager, null, rect, rectInteract, rect, logicalLineNumber, isCollapsed);
        }
    }
}
