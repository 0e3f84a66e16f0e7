/*
 * Describes a vector path. Init records the PathData along with the stage's colours and stroke
 * width, and Bounds comes straight from that data. Draw renders the commands, adding a dashed pass
 * over a white stroke when marching ants are on.
 */
using System;
using WelreLio.Graphics;
using CoreFx.System.Drawing; // for Bounds
using WelreLio.Graphics.Imaging;


namespace WelreLio.Graphics.Primitives
{
    public sealed class PathPrimitive : Primitive
    {
        public static int Count = 0;

        private PathData pathData;

        public override void PutInPool()
        {
            PrimitivePool.Path.Put(this);
        }

        public PathPrimitive()
        {
            Count++;
        }

        public sealed override RectangleF Bounds
        {
            get { return pathData.Bounds; }
        }

        public void Init(Stage stage, PathData pathData)
        {
            Clear();
            this.pathData = pathData;
            this.Stage = stage;
            this.StrokeColor = stage.StrokeColor;
            this.FillColor = stage.FillColor;
            this.StrokeWidth = stage.StrokeWidth;
        }

        public override void Draw()
        {
            // Skips drawing when the fill and the stroke are both fully transparent.
            if (FillColor.A == 0 && StrokeColor.A == 0) return;

            if (!HasMarchingAnts)
            {
                Stage.PlatformGraphics.DrawPath(FillColor, StrokeColor, StrokeWidth, pathData.PathCommands, StrokeDashStyle.None, 0f);
            }
            else // marching ants
            {
                Stage.PlatformGraphics.DrawPath(FillColor, Color.White, StrokeWidth, pathData.PathCommands, StrokeDashStyle.None, 0f);

                // The dashes use StrokeColor, which WithMarchingAnts sets to the secondary ant
                // colour. Direction 0 gives a solid stroke, and the direction's sign flips the
                // phase, so -2 runs the dashes the opposite way to 2.
                Stage.PlatformGraphics.DrawPath(FillColor, StrokeColor, StrokeWidth, pathData.PathCommands, MarchingAntsDirection == 0 ? StrokeDashStyle.None : StrokeDashStyle.Tiny, Math.Sign(MarchingAntsDirection) * Stage.GetDashPhase());
            }
        }
    }
}
