/*
 * Describes an image drawn into a frame rectangle. Init rejects an empty image key, checks the
 * frame, and records the key, frame and resample flag along with the stage's colours. Draw asks
 * the platform graphics to render that image into the frame.
 */
using System;
using WelreLio.Graphics;
using CoreFx.System.Drawing; // for Bounds
using WelreLio.Graphics.Imaging;

namespace WelreLio.Graphics.Primitives
{
    public class ImagePrimitive : Primitive
    {
        private ImageKey imageKey;
        private bool animatingUseFastResample;
        public static int Count = 0;

        /// <summary>
        /// Public and settable, and also returned as Bounds, so moving Frame after Init moves both
        /// the drawn image and its culling box.
        /// </summary>
        public RectangleF Frame { get; set; }

        public override RectangleF Bounds
        {
            get
            {
                return Frame;
            }
        }

        public override void PutInPool()
        {
            PrimitivePool.Image.Put(this);
        }

        public ImagePrimitive()
		{
            Count++;
		}

        public void Init(Stage stage, ImageKey imageKey, RectangleF frame, bool animatingUseFastResample)
        {
            if (imageKey.Equals(ImageKey.Empty)) throw new ArgumentException("ImageKey cannot be empty.");
            AssertNonNaN("rectangle.X", frame.X);
            AssertNonNaN("rectangle.Y", frame.Y);
            AssertNonNaN("rectangle.Width", frame.Width);
            AssertNonNaN("rectangle.Height", frame.Height);

            Stage = stage;
            Frame = frame;
            StrokeColor = stage.StrokeColor;
            FillColor = stage.FillColor;
            StrokeWidth = stage.StrokeWidth;
            this.imageKey = imageKey;
            this.animatingUseFastResample = animatingUseFastResample;
        }

        public override void Draw()
        {
            // The fill colour's alpha becomes the image opacity: alpha 128 gives 128/255, about
            // 0.5.
            Stage.PlatformGraphics.DrawImage(imageKey, Frame, FillColor.A / 255f, animatingUseFastResample);
        }
    }
}
