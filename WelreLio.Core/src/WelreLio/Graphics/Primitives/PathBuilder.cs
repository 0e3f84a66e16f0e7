/*
 * Builds a vector path as an ordered list of move, line, curve and arc commands and grows a
 * bounding box from every point added. ClosePath packages both as PathData for Stage.CreatePath.
 * Each fluent call appends one command and returns the same builder, so calls chain from Create to
 * ClosePath. The static helpers draw X, minus, plus and line shapes straight onto a stage and
 * return its PrimitiveBuilder, which the caller must still finish with AddToLayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Graphics;
using CoreFx.System.Drawing;

namespace WelreLio.Graphics.Primitives
{
    public partial class PathBuilder
    {
        /// <summary>
        /// Bounding box built by AddPointToBounds; when all four are zero, no point has been added
        /// yet.
        /// </summary>
        private float left, top, right, bottom;

        public static Stage.PrimitiveBuilder CreateX(float centerX, float centerY, float diameter, Stage stage)
        {
            // Sets the stage's stroke width before CreatePath, because the path copies it in Init,
            // and the new width stays on the stage for later primitives. A diameter of 14 gives
            // width 2 and diagonals running from centre -7 to centre +7.
            stage.StrokeWidth = diameter / 7;
            return stage.CreatePath(
                PathBuilder.Create()
                .MoveTo(centerX - diameter / 2, centerY - diameter / 2)
                .LineTo(centerX + diameter / 2, centerY + diameter / 2)
                .MoveTo(centerX - diameter / 2, centerY + diameter / 2)
                .LineTo(centerX + diameter / 2, centerY - diameter / 2)
                .ClosePath());
        }

        public static Stage.PrimitiveBuilder CreateMinus(float centerX, float centerY, float diameter, Stage stage)
        {
            // Same stroke-width rule as CreateX, with one horizontal stroke across the diameter.
            stage.StrokeWidth = diameter / 7;
            return stage.CreatePath(
                PathBuilder.Create()
                .MoveTo(centerX - diameter / 2, centerY)
                .LineTo(centerX + diameter / 2, centerY)
                .ClosePath());
        }

        public static Stage.PrimitiveBuilder CreatePlus(float centerX, float centerY, float diameter, Stage stage)
        {
            // Two strokes, horizontal then vertical, each one diameter long.
            stage.StrokeWidth = diameter / 7;
            return stage.CreatePath(
                PathBuilder.Create()
                .MoveTo(centerX - diameter / 2, centerY)
                .LineTo(centerX + diameter / 2, centerY)
                .MoveTo(centerX, centerY - diameter / 2)
                .LineTo(centerX, centerY + diameter / 2)
                .ClosePath());
        }

        /// <summary>
        /// Uses whatever stroke width the stage already has.
        /// </summary>
        public static Stage.PrimitiveBuilder CreateLine(float x1, float y1, float x2, float y2, Stage stage)
        {
            return stage.CreatePath(
                Create()
                .MoveTo(x1, y1)
                .LineTo(x2, y2)
                .ClosePath());
        }

        private void AddPointToBounds(float x, float y)
        {
            // An all-zero box counts as empty, so this point replaces it instead of extending it;
            // any other box grows to include the point.
            if (left == 0 && top == 0 && right == 0 && bottom == 0)
            {
                left = x;
                top = y;
                right = x;
                bottom = y;
                return;
            }

            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x);
            bottom = Math.Max(bottom, y);
        }

        /// <summary>
        /// Commands in call order. ClosePath hands out this same list, so any command added after
        /// ClosePath also appears in the PathData it returned.
        /// </summary>
        private List<IPathCommand> commands = new List<IPathCommand>();

        /// <summary>
        /// Private so that paths start from Create, which gives a fresh command list and zeroed
        /// bounds.
        /// </summary>
        private PathBuilder() { }

        public static PathBuilder Create()
        {
            return new PathBuilder();
        }

        public PathBuilder MoveTo(float x, float y)
        {
            commands.Add(new MoveToCommand(new PointF(x,y)));
            AddPointToBounds(x,y);
            return this;
        }

        public PathBuilder LineTo(float x, float y)
        {
            commands.Add(new LineToCommand(new PointF(x, y)));
            AddPointToBounds(x, y);
            return this;
        }

        public PathBuilder CurveTo(float x1, float y1, float x2, float y2, float x3, float y3)
        {
            commands.Add(new CurveToCommand(new PointF(x1, y1), new PointF(x2, y2), new PointF(x3, y3)));
			// All three points, control points included, go into the bounds.
			AddPointToBounds(x1, y1);
			AddPointToBounds(x2, y2);
			AddPointToBounds(x3, y3);
            return this;
        }

        public PathBuilder Arc(float centerX, float centerY, float radius, float startAngle, float endAngle, bool clockwise)
        {
            commands.Add(new ArcCommand(centerX, centerY, radius, startAngle, endAngle, clockwise));
			// Bounds take the whole circle's square, whatever the start and end angles: centre
			// (10,10) with radius 5 adds the corners (5,5) through (15,15).
			AddPointToBounds(centerX - radius, centerY - radius);
			AddPointToBounds(centerX + radius, centerY - radius);
			AddPointToBounds(centerX - radius, centerY + radius);
			AddPointToBounds(centerX + radius, centerY + radius);
            return this;
        }

        public PathData ClosePath()
        {
            // Turns left, top, right and bottom into a rectangle: 2, 3, 10, 8 give width 8 and
            // height 5.
            return new PathData() { PathCommands = commands, Bounds = RectangleF.FromLTRB(left, top, right, bottom) };
        }

        /// <summary>
        /// One step of a path: move, line, curve or arc.
        /// </summary>
        public interface IPathCommand
        {
        }

        /// <summary>
        /// Each command type sets its values only in its constructor, so a built path cannot be
        /// changed through its commands.
        /// </summary>
        public class MoveToCommand : IPathCommand
        {
            public PointF Point { get; private set; }

            public MoveToCommand(PointF point)
            {
                Point = point;
            }
        }

        public class LineToCommand : IPathCommand
        {
            public PointF Point { get; private set; }

            public LineToCommand(PointF point)
            {
                Point = point;
            }
        }

        public class CurveToCommand : IPathCommand
        {
            public PointF Point1 { get; private set; }
            public PointF Point2 { get; private set; }
            public PointF Point3 { get; private set; }

            public CurveToCommand(PointF point1, PointF point2, PointF point3)
            {
                Point1 = point1;
                Point2 = point2;
                Point3 = point3;
            }
        }

        public class ArcCommand : IPathCommand
        {
            public float CenterX { get; private set; }
            public float CenterY { get; private set; }
            public float Radius { get; private set; }
            public float StartAngle { get; private set; }
            public float EndAngle { get; private set; }
            public bool Clockwise { get; private set; }

            public ArcCommand(float centerX, float centerY, float radius, float startAngle, float endAngle, bool clockwise)
            {
                CenterX = centerX;
                CenterY = centerY;
                Radius = radius;
                StartAngle = startAngle;
                EndAngle = endAngle;
                Clockwise = clockwise;
            }
        }
    }
}
