/*
 * Text drawn at a point and pooled through PrimitivePool.Text. Init measures the text once to
 * store its bounds, and Draw renders it at the stored location.
 */
using CoreFx.System.Drawing;

namespace WelreLio.Graphics.Primitives
{
    public sealed class TextPrimitive : Primitive
    {
        public static int Count;
        private RectangleF bounds;
        private PointF location;
        private string fontName;
        private float fontSize;
        private string text;

        /// <summary>
        /// The instance may be reused after this, so Init must run before it is drawn again.
        /// </summary>
        public override void PutInPool()
        {
            PrimitivePool.Text.Put(this);
        }

        public TextPrimitive()
        {
            Count++;
        }

        public sealed override CoreFx.System.Drawing.RectangleF Bounds => bounds;

        /// <summary>
        /// The stage is used before it is stored, because the text is measured through its
        /// PlatformGraphics. The bounds start at location with the measured size and are rotated
        /// only when angle is not 0.
        /// </summary>
        public void Init(Stage stage, PointF location, string fontName, float fontSize, string text, float angle)
        {
            Clear();

            AssertNonNaN("location.X", location.X);
            AssertNonNaN("location.Y", location.Y);
            AssertNonNaN("fontSize", fontSize);
            AssertNonNaN("angle", angle);

            this.location = location;
            this.fontName = fontName;
            this.fontSize = fontSize;
            this.text = text;
            var textSize = stage.PlatformGraphics.MeasureText(text, fontName, fontSize);
            bounds = new RectangleF(location, textSize);
            if (angle != 0)
            {
                bounds = Geometry.GetRotatedBounds(bounds, angle);
            }
            Angle = angle;
            Stage = stage;
            FillColor = stage.FillColor;
            StrokeColor = stage.StrokeColor;
            StrokeWidth = stage.StrokeWidth;
        }

        public override void Draw()
        {
            // A zero or negative font size, null text or empty text draws nothing.
            if (fontSize <= 0 || text == null || text == "")
            {
                return;
            }

            // Only FillColor is used, so the stroke color and width copied in Init have no effect
            // on text.
            Stage.PlatformGraphics.DrawText(FillColor, text, fontName, fontSize, location, Angle);
        }
    }
}
