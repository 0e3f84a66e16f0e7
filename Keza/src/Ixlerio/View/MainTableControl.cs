/*
 * Draws the draggable handle for a table column or row as a filled arrowhead, pointing right for
 * rows and down for columns. The pictures are held in four static caches, one for each pair of
 * orientation and hover state. Each is recorded on first use by whichever instance asks first,
 * through its own manager's paints. The static Clear methods drop both hover variants of one
 * orientation, so the next Draw records them again.
 */
using Ixlerio.Model;
using SkiaSharp;
using Keza;
using Keza.Model;

namespace Ixlerio.View
{
    public class MainTableControl : TableControl
    {
        /// <summary>
        /// Cached across all instances, one per orientation and hover state, so the first control built
        /// fixes the colors for later ones until the Clear methods reset the cache.
        /// </summary>
        private static SKPicture columnControlPicture = null;
        private static SKPicture rowControlPicture = null;
        private static SKPicture columnControlHoveredPicture = null;
        private static SKPicture rowControlHoveredPicture = null;

        public MainTableControl(InteractionControlsManager interactionControlsManager, SKRect rectVisual, SKRect rectInteract, TableCellLocation tableControlLocation, TextPosition textPosition, bool isColumnControl, bool isHovered) : base(interactionControlsManager, rectVisual, rectInteract, tableControlLocation, textPosition, isColumnControl, isHovered)
        {
            TableControlType = TableControlType.ColumnOrRowHandle;
        }

        protected override SKPicture GetControlPicture()
        {
            if (IsColumnControl)
            {
                if (IsHovered)
                {
                    // Records and stores the picture in one expression when the cache is empty;
                    // the effect is the same as the null-check branch below.
                    return columnControlHoveredPicture ?? (columnControlHoveredPicture = CreateControlPicture());
                }
                if (columnControlPicture == null)
                {
                    columnControlPicture = CreateControlPicture();
                }
                return columnControlPicture;
            }
            else
            {
                if (IsHovered)
                {
                    return rowControlHoveredPicture ?? (rowControlHoveredPicture = CreateControlPicture());
                }
                if (rowControlPicture == null)
                {
                    rowControlPicture = CreateControlPicture();
                }
                return rowControlPicture;
            }
        }

        private SKPicture CreateControlPicture()
        {
            using (var skPictureRecorder = new SKPictureRecorder())
            {
                using (var skCanvas = skPictureRecorder.BeginRecording(new SKRect(-50, -50, 50, 50)))
                {
                    using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
                    {
                        // With both lengths at 30 the vertices are (0,-30), (30,0), (0,30),
                        // (-30,30), (0,0) and (-30,-30). That outlines an arrowhead pointing right
                        // with a notch at the origin. Filling closes the contour, and the final
                        // MoveTo only opens an empty new contour.
                        var triangleLength = 30;
                        var triangleWidth = 30;
                        path.MoveTo(0, -triangleWidth);
                        path.LineTo(triangleWidth, 0);
                        path.LineTo(0, triangleWidth);
                        path.LineTo(-triangleLength, triangleWidth);
                        path.LineTo(triangleWidth - triangleLength, 0);
                        path.LineTo(-triangleLength, -triangleWidth);
                        path.MoveTo(0, -triangleWidth);

                        if (IsColumnControl)
                        {
                            // The 90-degree rotation maps (30,0) to (0,30), turning the arrow to
                            // point down for column handles.
                            path.Transform(SKMatrix.CreateRotationDegrees(90));
                        }

                        // Which paint is used follows the hover state of the instance that records
                        // the picture.
                        var paint = IsHovered ? InteractionControlsManager.tableControlHoveredFillPaint : InteractionControlsManager.tableControlFillPaint;

                        skCanvas.DrawPath(path, paint);

                        var picture = skPictureRecorder.EndRecording();

                        return picture;
                    }
                }
            }
        }

        /// <summary>
        /// The next GetControlPicture for a column, hovered or not, records the picture anew.
        /// </summary>
        public static void ClearColumnControlPicture()
        {
            columnControlPicture = null;
            columnControlHoveredPicture = null;
        }

        public static void ClearRowControlPicture()
        {
            rowControlPicture = null;
            rowControlHoveredPicture = null;
        }

        /// <summary>
        /// Overrides the non-draggable default inherited from TableControl.
        /// </summary>
        public override bool IsDraggable => true;
    }
}
