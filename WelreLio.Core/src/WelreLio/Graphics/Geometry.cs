/*
 * Geometry helpers for drawing: extension methods on points and rectangles for corners,
 * normalizing, intersecting, shifting, blending and rotating, plus cubic Bézier evaluation and
 * flattening. Every rotation goes through RotatedPoint, which turns a point about a rectangle's
 * top-left Location. The angle-taking corner and edge methods build on it, and
 * IntersectsRotatedRectangle combines those corners and edges with DoLineSegmentsIntersect to
 * hit-test an unrotated rectangle against a rotated one. PrimitivePool holds one static,
 * process-wide object pool per primitive type.
 */
using System;
using System.Collections.Generic;
using CoreFx.System.Drawing;
using WelreLio.Graphics.Primitives;
using WelreLio.Sys;

namespace WelreLio.Graphics
{
    public static class Geometry
    {
        /// <summary>
        /// Absolute tolerance used by DoLineSegmentsIntersect on cross products, which are in
        /// squared coordinate units, so the same value is relatively stricter for large shapes.
        /// </summary>
        private const double MyEpsilon = 0.001;

        #region - Extensions -

        public static float DistanceTo(this PointF p, PointF other)             
        {
            // Differences are taken in double so the squares are summed at double precision before
            // the result is narrowed back to float.
            double dx = p.X - other.X;
            double dy = p.Y - other.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        //                   Ys  
        //  -------------    Top
        //  |           |
        //  |           |
        //  |           |
        //  |           |
        //  |           |
        //  -------------    Bottom

        public static bool ContainsYs(this RectangleF r, PointF pt)
        {
            // Only the vertical span is tested, inclusive at both ends; X is ignored, so a point
            // far left or right of the rectangle still counts.
            return (r.Top <= pt.Y) && (pt.Y <= r.Bottom);                
        }

        public static PathBuilder MoveToWithRotate(this PathBuilder p, float rotate, PointF center, float x, float y)
        {
            // Only the Location of this 1x1 rectangle matters: RotatedPoint pivots on it, so the
            // offset (x, y) is rotated about center. With rotate = π/2 and offset (10, 0), the
            // angle rises from 0 to π/2 and the point lands at (center.X, center.Y + 10).
            var stamp = new RectangleF(center.X, center.Y, 1, 1);
            var res = RotatedPoint(stamp, -rotate, new PointF(center.X + x, center.Y + y));
            return p.MoveTo(res.X, res.Y);
        }

        public static PathBuilder LineToWithRotate(this PathBuilder p, float rotate, PointF center, float x, float y)
        {
            // Same pivot trick as MoveToWithRotate, so segments built from these two calls share
            // one rotation about center.
            var stamp = new RectangleF(center.X, center.Y, 1, 1);
            var res = RotatedPoint(stamp, -rotate, new PointF(center.X + x, center.Y + y));
            return p.LineTo(res.X, res.Y);
        }

        public static bool InsideYs(this RectangleF r, RectangleF other)
        {
            // True when both r's top and bottom lie within other's vertical span; horizontal
            // position is not checked.
            return other.ContainsYs(r.TopLeft()) && other.ContainsYs(r.BottomRight());
        }

        public static bool Inside(this RectangleF r, RectangleF other)
        {
            // Tests only the top-left and bottom-right corners against other, so the result
            // follows whatever edge rule other.Contains applies.
            return other.Contains(r.TopLeft()) && other.Contains(r.BottomRight());
        }

        public static RectangleF EnsurePositiveWidthHeight(this RectangleF r)
        {
            // Swapping edges undoes a negative size: Left 10 with Width -4 gives Right 6, so the
            // result is Left 6, Width 4.
            var l = Math.Min(r.Left, r.Right);
            var right = Math.Max(r.Left, r.Right);
            var top = Math.Min(r.Top, r.Bottom);
            var bottom = Math.Max(r.Top, r.Bottom);
            return new RectangleF(l, top, right - l, bottom - top);
        }

        public static RectangleF IntersectWithRect(this RectangleF r, RectangleF s)
        {
            // Both inputs are normalized first so Left ≤ Right and Top ≤ Bottom hold for the
            // Max/Min below.
            r = r.EnsurePositiveWidthHeight();
            s = s.EnsurePositiveWidthHeight();

            var x = Math.Max(r.Left, s.Left);
            var right = Math.Min(r.Right, s.Right);
            var y = Math.Max(r.Top, s.Top);
            var bottom = Math.Min(r.Bottom, s.Bottom);
            // Disjoint inputs are not clamped: (0,0,10,10) with (20,0,5,5) gives x 20, right 10,
            // so Width -10. Callers must check for a non-positive size.
            return new RectangleF(x, y, right - x, bottom - y);
        }

        public static PointF Center(this RectangleF rect)
        {
            return new PointF((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
        }

        public static RectangleF Shift(this RectangleF old, PointF delta)
        {
            return new RectangleF(
                old.Left + delta.X,
                old.Top + delta.Y,
                old.Width,
                old.Height);
        }

        public static PointF Shift(this PointF old, float dx, float dy)
        {
            return new PointF(old.X + dx, old.Y + dy);
        }

        public static RectangleF Interpolate(this RectangleF old, float t, RectangleF nu)
        {
            // Blends each edge on its own: t = 0 returns old, t = 1 returns nu, and t = 0.5 with
            // lefts 0 and 10 gives 5. Values of t outside 0..1 extrapolate.
            float _1_min_t = 1 - t;
            float left = _1_min_t * old.Left + t * nu.Left;
            float right = _1_min_t * old.Right + t * nu.Right;
            float top = _1_min_t * old.Top + t * nu.Top;
            float bottom = _1_min_t * old.Bottom + t * nu.Bottom;
            return new RectangleF(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Determine if a point is within the confines of a rotated rectangle.
        /// </summary>
        /// <example>
        ///  Rectangle area = new RectangleF(10, 20, 30, 40);
        ///  float area_angle = -(float)(Math.PI / 6); // -30 degrees
        ///  PointF pt = new PointF(20, 30);
        ///  Is pt within area? 
        ///  bool ans = area.ContainsPoint_Rotated(pt, area_angle);
        /// </example>
        /// <param name="rect">The Rectangle</param>
        /// <param name="pt">The point you wish to test.</param>
        /// <param name="angle">The angle of rotation of the rectangle (in radians, as the stage draws it)</param>
        /// <param name="print"></param>
        public static bool ContainsPoint_Rotated(this RectangleF rect, PointF pt, double angle, bool print = false/*for testing only*/)
        {
            // Rotates the point by +angle about the top-left, undoing the -angle that
            // TopLeft(angle) and the other corner methods apply, and then tests it against the
            // unrotated rectangle.
            PointF UpperLeft = rect.Location;
            float dx = pt.X - UpperLeft.X;
            float dy = pt.Y - UpperLeft.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            double theta1 = Math.Atan2(dy, dx);
            double theta2 = theta1 - (-angle);
            float x = (float)(UpperLeft.X + dist * Math.Cos(theta2));
            float y = (float)(UpperLeft.Y + dist * Math.Sin(theta2));
            PointF pt2 = new PointF(x, y);
            var rotated = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
            return rotated.Contains(pt2);
        }

        public static PointF TopLeft(this RectangleF rect)
        {
            return new PointF(rect.Left, rect.Top);
        }

        public static PointF TopRight(this RectangleF rect)
        {
            return new PointF(rect.Right, rect.Top);
        }

        public static PointF BottomLeft(this RectangleF rect)
        {
            return new PointF(rect.Left, rect.Bottom);
        }

        public static PointF BottomRight(this RectangleF rect)
        {
            return new PointF(rect.Right, rect.Bottom);
        }

        /// <summary>
        /// Turns pt about rect.Location by -rectAngle; width and height are unused. Location (0,0),
        /// pt (10,0) and rectAngle π/2 give roughly (0,-10). A pt equal to Location comes back
        /// unchanged, since the distance is zero.
        /// </summary>
        public static PointF RotatedPoint(this RectangleF rect, double rectAngle, PointF pt)
        {
            PointF UpperLeft = rect.Location;
            float dx = pt.X - UpperLeft.X;
            float dy = pt.Y - UpperLeft.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            double theta1 = Math.Atan2(dy, dx);
            double theta2 = theta1 - rectAngle;
            float x = (float)(UpperLeft.X + dist * Math.Cos(theta2));
            float y = (float)(UpperLeft.Y + dist * Math.Sin(theta2));
            return new PointF(x, y);
        }

        public static PointF TopLeft(this RectangleF rect, double angle)
        {
            // The pivot is the top-left itself, so this always returns Location.
            return RotatedPoint(rect, angle, new PointF(rect.Left, rect.Top));
        }

        public static PointF TopRight(this RectangleF rect, double angle)
        {
            return RotatedPoint(rect, angle, new PointF(rect.Right, rect.Top));
        }

        public static PointF BottomLeft(this RectangleF rect, double angle)
        {
            return RotatedPoint(rect, angle, new PointF(rect.Left, rect.Bottom));
        }

        public static PointF BottomRight(this RectangleF rect, double angle)
        {
            return RotatedPoint(rect, angle, new PointF(rect.Right, rect.Bottom));
        }


        /// <summary>
        /// https://stackoverflow.com/questions/3231176/how-to-get-size-of-a-rotated-rectangle
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static RectangleF GetRotatedBounds(this RectangleF rect, double angle)
        {
            // Corners are rotated about the top-left, not the center, so the bounds can shift as
            // well as grow. (0,0,10,20) at π/2 gives corners spanning x 0..20 and y -10..0, a
            // 20x10 box.
            PointF tl = rect.TopLeft(angle);
            PointF tr = rect.TopRight(angle);
            PointF br = rect.BottomRight(angle);
            PointF bl = rect.BottomLeft(angle);
            var x = MathEx.Min(tl.X, tr.X, br.X, bl.X);
            var y = MathEx.Min(tl.Y, tr.Y, br.Y, bl.Y);
            var rt = MathEx.Max(tl.X, tr.X, br.X, bl.X);
            var btm = MathEx.Max(tl.Y, tr.Y, br.Y, bl.Y);
            return RectangleF.FromLTRB(x, y, rt, btm);
        }

        /// <summary>
        /// Returns four two-point edges in order top, right, bottom, left. Bottom runs left to
        /// right and left runs top to bottom, so the pairs do not form a closed loop in order.
        /// </summary>
        public static List<PointF[]> IterateLineSegments(this RectangleF rect)
        {
            var result = new List<PointF[]>();
            result.Add(new PointF[] { rect.TopLeft(), rect.TopRight() });
            result.Add(new PointF[] { rect.TopRight(), rect.BottomRight() });
            result.Add(new PointF[] { rect.BottomLeft(), rect.BottomRight() });
            result.Add(new PointF[] { rect.TopLeft(), rect.BottomLeft() });
            return result;
        }

        /// <summary>
        /// Same edge order as the unrotated overload, with every corner rotated about the top-left
        /// by the angle.
        /// </summary>
        public static List<PointF[]> IterateLineSegments(this RectangleF rect, double angle)
        {
            var result = new List<PointF[]>();
            result.Add(new PointF[] { rect.TopLeft(angle), rect.TopRight(angle) });
            result.Add(new PointF[] { rect.TopRight(angle), rect.BottomRight(angle) });
            result.Add(new PointF[] { rect.BottomLeft(angle), rect.BottomRight(angle) });
            result.Add(new PointF[] { rect.TopLeft(angle), rect.BottomLeft(angle) });
            return result;
        }
        #endregion

        #region - Static -

        public static bool IntersectsRotatedRectangle(this RectangleF rect, RectangleF other, double otherAngle)
        {
            // Skip rotation of current rectangle for now...
            if (otherAngle == 0)
            {
                // RectangleF is a struct, so Intersect changes only this copy and rect stays
                // intact. A result with either side non-zero counts as a hit.
                var copy = rect;
                copy.Intersect(other);
                if (copy.Width != 0 || copy.Height != 0)
                    return true;
                return false;
            }

            // Check if any of the vertices of other is inside rect...
            if (rect.Contains(other.TopLeft(otherAngle))
                || rect.Contains(other.TopRight(otherAngle))
                || rect.Contains(other.BottomLeft(otherAngle))
                || rect.Contains(other.BottomRight(otherAngle))
                || other.Contains(other.RotatedPoint(-otherAngle, rect.TopLeft())))
                return true;

            // Containment checks alone miss rectangles that cross without either holding a vertex
            // of the other, so all 16 edge pairs are tested next. rect itself is never rotated.
            var otherSegs = other.IterateLineSegments(otherAngle);
            var rectSegs = rect.IterateLineSegments();

            foreach (var seg1 in otherSegs)
            {
                foreach (var seg2 in rectSegs)
                {
                    if (DoLineSegmentsIntersect(seg1[0], seg1[1], seg2[0], seg2[1]))
                        return true;
                }
            }

            return false;
        }

        public static PointF GetCubicTangentValueAt(PointF[] pts, double t)
        {
            // https://en.wikipedia.org/wiki/B%C3%A9zier_curve#Cubic_B.C3.A9zier_curves : cubic tangent
            // B(t) = 3(1-t)^2 * (P1 - P0) + 6(1-t)t * (P2 - P1) + 3 * t^2 * (P3 - P2) for 0 ≤ t ≤ 1
            double OneMinusT = (1 - t);
            // Weights of the derivative: at t = 0 only eq1 = 3 remains, so the tangent is 3(P1 −
            // P0), pointing from P0 toward P1.
            double eq1 = (3 * OneMinusT * OneMinusT);                // 3(1-t)^2
            double eq2 = (6 * OneMinusT * t);                        // 6(1-t)t
            double eq3 = (3 * t * t);                                // 3 * t^2
            return new PointF(
                (float)(eq1 * (pts[1].X - pts[0].X) + eq2 * (pts[2].X - pts[1].X) + eq3 * (pts[3].X - pts[2].X)),
                (float)(eq1 * (pts[1].Y - pts[0].Y) + eq2 * (pts[2].Y - pts[1].Y) + eq3 * (pts[3].Y - pts[2].Y))
            );     
        }

        public static PointF GetCubicValueAt(PointF[] pts, double t)
        {
            // https://en.wikipedia.org/wiki/B%C3%A9zier_curve#Cubic_B.C3.A9zier_curves
            // B(t) = (1 - t)3 P0 + 3(1 - t)2tP1 + 3(1 - t)t2P2 + t3P3 , for 0 ≤ t ≤ 1,
            var one_minus_t = (1 - t);
            // Bernstein weights, which always sum to 1. At t = 0.5 they are 0.125, 0.375, 0.375
            // and 0.125; t = 0 yields P0 and t = 1 yields P3. pts must hold at least four points.
            double v1 = one_minus_t * one_minus_t * one_minus_t;
            double v2 = 3 * one_minus_t * one_minus_t * t;
            double v3 = 3 * one_minus_t * t * t;
            double v4 = t * t * t;
            return new PointF(
                (float)(v1 * pts[0].X + v2 * pts[1].X + v3 * pts[2].X + v4 * pts[3].X),
                (float)(v1 * pts[0].Y + v2 * pts[1].Y + v3 * pts[2].Y + v4 * pts[3].Y)
            );
        }

        /// <summary>
        /// Determines if lines a and b intersect
        /// </summary>
        private static bool DoLineSegmentsIntersect(PointF a1, PointF a2, PointF b1, PointF b2)
        {
            // numera/denom and numerb/denom are the parameters along a and b where the infinite
            // lines meet. For a (0,0)-(2,2) and b (0,2)-(2,0): numera = -4, numerb = -4, denom =
            // -8, so ua = ub = 0.5.
            var numera = (b2.X - b1.X) * (a1.Y - b1.Y) - (b2.Y - b1.Y) * (a1.X - b1.X);
            var numerb = (a2.X - a1.X) * (a1.Y - b1.Y) - (a2.Y - a1.Y) * (a1.X - b1.X);
            var denom = (b2.Y - b1.Y) * (a2.X - a1.X) - (b2.X - b1.X) * (a2.Y - a1.Y);

            // Intersection du calcul
            if (-MyEpsilon < denom && denom < MyEpsilon)
            {                
                // A near-zero denominator means parallel lines. They can touch only if also
                // collinear, which a near-zero numerator shows. Otherwise they are apart.
                if ((-MyEpsilon < numera && numera < MyEpsilon) || (-MyEpsilon < numerb && numerb < MyEpsilon))
                {
                    // Coincident
                    if (a1.Equals(a2)) 
                        return OneD_Intersection(b1, b2, a1, a2);
                    // When a is a single point, it cannot serve as the axis for OneD_Intersection,
                    // so the roles swap and b becomes the axis.
                    return OneD_Intersection(a1, a2, b1, b2);
                }
                return false;
            }

            // Intersection des segments
            var ua = numera / denom;
            var ub = numerb / denom;
            // Both parameters must fall within 0..1, ends included, so segments meeting at an
            // endpoint count as intersecting.
            if (0 <= ua && ua <= 1 && 0 <= ub && ub <= 1)
            {
                // They intersect
                return true;
            }
            return false;
        }

        private static bool OverlapIntervals(float ub1, float ub2)
        {
            // Checks whether the interval between ub1 and ub2 overlaps 0..1. Touching ends count:
            // 1 and 3 give low = high = 1, which is true. 1.5 and 3 give low 1.5 over high 1,
            // which is false.
            float lower_bound = Math.Min(ub1, ub2);
            float upper_bound = Math.Max(ub1, ub2);
            float low = Math.Max(0, lower_bound);
            float high = Math.Min(1, upper_bound);
            if (low > high)
                return false;
            return true;
        }

        private static bool OneD_Intersection(PointF a1, PointF a2, PointF b1, PointF b2)
        {
            double ub1, ub2;

            // Projects b's ends onto a as parameters of a, dividing by a's larger coordinate
            // extent to avoid a near-zero divisor when a is close to vertical or horizontal.
            if (Math.Abs(a2.X - a1.X) > Math.Abs(a2.Y - a1.Y))
            {
                ub1 = (b1.X - a1.X) / (a2.X - a1.X);
                ub2 = (b2.X - a1.X) / (a2.X - a1.X);
            }
            else
            {
                ub1 = (b1.Y - a1.Y) / (a2.Y - a1.Y);
                ub2 = (b2.Y - a1.Y) / (a2.Y - a1.Y);
            }

            return OverlapIntervals((float)ub1, (float)ub2);
        }

        public static IEnumerable<PointF> GetCurveLineSegments(PointF[] points)
        {
            // Calcul du nombre d'étapes en fct de la longueur du cubic
            double v1x = points[1].X - points[0].X;
            double v1y = points[1].Y - points[0].Y;
            double v2x = points[2].X - points[1].X;
            double v2y = points[2].Y - points[1].Y;
            double v3x = points[3].X - points[2].X;
            double v3y = points[3].Y - points[2].Y;
            var length = Math.Sqrt(v1x * v1x + v1y * v1y)
                       + Math.Sqrt(v2x * v2x + v2y * v2y)
                       + Math.Sqrt(v3x * v3x + v3y * v3y);
            // Step count follows the control-polygon length, which bounds the curve length from
            // above, at about one step per 28.6 units, with at least 4 steps. A length of 300
            // gives 10 steps and 11 points at t = 0, 0.1, … 1.
            int numSteps = (int)(length * 0.035);
            if (numSteps < 4)
                numSteps = 4;
            var inc = 1.0 / numSteps;
            // This is an iterator, so nothing runs until enumeration starts; points is read then,
            // and changes made to it before enumeration show up in the output.
            yield return points[0];
            for (int i = 1; i <= numSteps - 1; ++i)
            {
                yield return GetCubicValueAt(points, inc * i);
            }
            // The exact last control point is yielded rather than evaluating t = 1, so the end
            // point carries no rounding error.
            yield return points[3];
        }

        #endregion
    }

    public static class PrimitivePool
    {
        /// <summary>
        /// Each field is a public, non-readonly static, so one pool per primitive type is shared by
        /// all callers and any code can replace it.
        /// </summary>
        public static ObjectPool<CirclePrimitive> Circle = new ObjectPool<CirclePrimitive>();
        public static ObjectPool<RectanglePrimitive> Rectangle = new ObjectPool<RectanglePrimitive>();
        public static ObjectPool<TextPrimitive> Text = new ObjectPool<TextPrimitive>();
        public static ObjectPool<CubicPrimitive> Cubic = new ObjectPool<CubicPrimitive>();
        public static ObjectPool<PathPrimitive> Path = new ObjectPool<PathPrimitive>();
        public static ObjectPool<ImagePrimitive> Image = new ObjectPool<ImagePrimitive>();
    }
}
