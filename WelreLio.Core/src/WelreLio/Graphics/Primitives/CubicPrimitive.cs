/*
 * Describes a four-point cubic stroke that can carry a marching-ants overlay. Init requires
 * exactly four points, keeps the array itself and derives the bounds from the points' extremes. It
 * also copies the stage's stroke and fill settings. Draw strokes the curve once, then strokes it
 * again dashed when marching ants are on.
 */
using System;
using System.Linq;
using CoreFx.System.Drawing; // for Bounds
using WelreLio.Sys;

namespace WelreLio.Graphics.Primitives
{
    public sealed class CubicPrimitive : Primitive
    {
        public static int Count = 0;

        private PointF[] points;
        private RectangleF bounds;

        public override void PutInPool()
        {
            PrimitivePool.Cubic.Put(this);
        }

        public CubicPrimitive()
        {
            Count++;
        }

        public sealed override RectangleF Bounds
        {
            get { return bounds; }
        }

        public void Init(Stage stage, PointF[] points)
        {
            Clear();

            // The array is stored, not copied, so later changes the caller makes to it alter what
            // Draw renders.
            this.points = points;

            if (points.Length != 4) throw new ArgumentException("CubicPrimitive expects exactly 4 points");

            for (int i = 0; i < points.Length; i++)
            {
                AssertNonNaN("point.X", points[i].X);
                AssertNonNaN("point.Y", points[i].Y);
            }

            // Bounds span the extremes of all four points, control points included: (0,0), (10,5),
            // (-2,8), (4,1) give left -2, top 0, right 10, bottom 8.
            float left, top, right, bottom;
            left = MathEx.Min(points[0].X, points[1].X, points[2].X, points[3].X);
            top = MathEx.Min(points[0].Y, points[1].Y, points[2].Y, points[3].Y);
            right = MathEx.Max(points[0].X, points[1].X, points[2].X, points[3].X);
            bottom = MathEx.Max(points[0].Y, points[1].Y, points[2].Y, points[3].Y);
            bounds = RectangleF.FromLTRB(left, top, right, bottom);

            this.Stage = stage;
            FillColor = stage.FillColor;
            StrokeColor = stage.StrokeColor;
            StrokeWidth = stage.StrokeWidth;
        }

        public override void Draw()
        {
            Stage.PlatformGraphics.DrawCubic(StrokeColor, StrokeWidth, points, false, 0);
            if (HasMarchingAnts)
            {
                // The overlay is 1.3 times the stroke width but never below 1.25: width 2 gives
                // 2.6, and width 0.5 gives 1.25.
                Stage.PlatformGraphics.DrawCubic(MarchingAntsColor, Math.Max(StrokeWidth * 1.3f, 1.25f), points, true, GetDashPhase());
            }
        }
    }
}
