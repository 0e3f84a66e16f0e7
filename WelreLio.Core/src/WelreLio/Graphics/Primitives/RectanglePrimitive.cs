/*
 * A rounded rectangle that may be rotated, taken from and returned to PrimitivePool.Rectangle.
 * Init sets the geometry and copies the stage colors, and Draw issues one or two DrawRectangle
 * calls.
 */
using System;

namespace WelreLio.Graphics.Primitives
{
    public sealed class RectanglePrimitive : Primitive
    {
        /// <summary>
        /// Counts rectangles constructed, not rectangles in use.
        /// </summary>
        public static int Count;
        private CoreFx.System.Drawing.RectangleF bounds;
        private CoreFx.System.Drawing.RectangleF rectangle;
        private float radius;

        /// <summary>
        /// After this the instance may be handed out again, so Init must run before it is drawn.
        /// </summary>
        public override void PutInPool()
        {
            PrimitivePool.Rectangle.Put(this);
        }

        public RectanglePrimitive()
        {
            Count++;
        }

        public override CoreFx.System.Drawing.RectangleF Bounds => bounds;

        public void Init(Stage stage, CoreFx.System.Drawing.RectangleF rectangle, float cornerRadius, float angle = 0)
        {
            Clear();

            AssertNonNaN("rectangle.X", rectangle.X);
            AssertNonNaN("rectangle.Y", rectangle.Y);
            AssertNonNaN("rectangle.Width", rectangle.Width);
            AssertNonNaN("rectangle.Height", rectangle.Height);
            AssertNonNaN("cornerRadius", cornerRadius);
            AssertNonNaN("angle", angle);

            this.rectangle = rectangle;
            this.radius = cornerRadius;
            this.Angle = angle;

            // An unrotated rectangle is its own bounds; a rotated one gets its bounds from
            // Geometry.GetRotatedBounds.
            if (Angle == 0)
            {
                bounds = rectangle;
            }
            else
            {
                bounds = Geometry.GetRotatedBounds(rectangle, Angle);
            }

            Stage = stage;
            FillColor = stage.FillColor;
            StrokeColor = stage.StrokeColor;
            StrokeWidth = stage.StrokeWidth;
        }

        public sealed override void Draw()
        {
            // Nothing is drawn when both colors are fully transparent or when either dimension is
            // zero or negative.
            if (StrokeColor.A == 0 && FillColor.A == 0)
            {
                return;
            }

            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                return;
            }

            if (HasMarchingAnts)
            {
                // With marching ants, the normal rectangle is drawn first and an unfilled dashed
                // outline is drawn over it in MarchingAntsColor. A direction of 0 uses the tiny
                // dash with phase 0; any other direction uses the wide dash, moving with the stage
                // phase in the direction's sign.
                Stage.PlatformGraphics.DrawRectangle(FillColor, StrokeColor, StrokeWidth, rectangle, Angle, radius, StrokeDashStyle.None, 0);

                Stage.PlatformGraphics.DrawRectangle(Color.Transparent, MarchingAntsColor, StrokeWidth, rectangle, Angle, radius,
                    MarchingAntsDirection == 0 ? StrokeDashStyle.Tiny : StrokeDashStyle.Wide, Math.Sign(MarchingAntsDirection) * Stage.GetDashPhase());
            }
            else
            {
                Stage.PlatformGraphics.DrawRectangle(FillColor, StrokeColor, StrokeWidth, rectangle, Angle, radius, StrokeDashStyle.None, 0);
            }
        }
    }
}
