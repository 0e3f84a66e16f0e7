/*
 * Describes one circle to draw. Init checks the centre and radius, stores the bounding square and
 * copies the stage's current colours and stroke width. Draw passes all of these to the platform
 * graphics in one call, and pooled instances are reused by calling Init again.
 */
using WelreLio.Graphics;
using CoreFx.System.Drawing; // for Bounds
using WelreLio.Graphics.Imaging;

namespace WelreLio.Graphics.Primitives
{
    public sealed class CirclePrimitive : Primitive
    {
        /// <summary>
        /// Counts constructor calls only, so reusing a pooled instance through Init does not raise
        /// it.
        /// </summary>
        public static int Count = 0;

        private PointF center;
        private float radius;
        private RectangleF bounds;

        public override void PutInPool()
        {
            PrimitivePool.Circle.Put(this);
        }

        public CirclePrimitive()
        {
            Count++;
        }

        public override RectangleF Bounds
        {
            get { return bounds; }
        }

        public void Init(Stage stage, PointF center, float radius)
        {
            Clear();

            AssertNonNaN("center.X", center.X);
            AssertNonNaN("center.Y", center.Y);
            AssertNonNaN("radius", radius);

            this.center = center;
            this.radius = radius;
            // The box is the square around the circle: centre (10,20) with radius 5 gives x 5, y
            // 15, width 10 and height 10.
            bounds = new RectangleF(center.X - radius, center.Y - radius, (radius * 2), (radius * 2));
            this.Stage = stage;
            this.StrokeWidth = stage.StrokeWidth;
            this.StrokeColor = stage.StrokeColor;
            this.FillColor = stage.FillColor;
        }

        public sealed override void Draw()
        {
            Stage.PlatformGraphics.DrawCircle(FillColor, StrokeColor, StrokeWidth, center, radius);
        }
    }
}
