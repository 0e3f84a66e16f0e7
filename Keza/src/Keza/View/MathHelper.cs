/*
 * Provides SkiaSharp rectangle helpers for scaling edges, rounding outward, measuring center
 * distance and slope, averaging, easing between two rectangles, and subtracting one rectangle from
 * another. InterpolateRect applies one of four float easing functions to each edge separately, and
 * each interpolator returns the destination exactly once progress reaches 1. Subtract cuts the
 * first rectangle into up to four strips around its overlap with the second. It does this by
 * calling RectBetween four times in a fixed order, each call passing its leftover remainder to the
 * next through a shared ref parameter. RectBetween measures each cut and Split performs it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SkiaSharp;

namespace Keza.View
{
    public static class MathHelper
    {
        /// <summary>
        /// Selects the curve InterpolateRect uses; any value outside the four named ones makes it
        /// throw.
        /// </summary>
        public enum EaseType
        {
            Linear,
            EaseInAndOut,
            EaseIn,
            EaseOut
        }

        /// <summary>Multiplies every edge by scale.</summary>
        public static SKRect Scale(this SKRect rect, float scale)
        {
            // Scaling is about the origin, so the rectangle also moves: (2,2,4,4) scaled by 2
            // gives (4,4,8,8).
            return new SKRect(rect.Left * scale, rect.Top * scale, rect.Right * scale, rect.Bottom * scale);
        }

        /// <summary>
        /// Rounds left and top down and right and bottom up, so the result always contains the
        /// input: (1.2,0.5,3.1,2) becomes (1,0,4,2). SKRect is a struct, so the caller's rectangle
        /// is untouched and only the return value carries the change.
        /// </summary>
        public static SKRect ExpandRectToNearestInts(this SKRect rect)
        {
            rect.Left = (float)Math.Floor(rect.Left);
            rect.Top = (float)Math.Floor(rect.Top);
            rect.Right = (float)Math.Ceiling(rect.Right);
            rect.Bottom = (float)Math.Ceiling(rect.Bottom);
            return rect;
        }

        /// <summary>
        /// The same curve and progress move each of the four edges on its own, so width and height
        /// change only as a result of the edges moving.
        /// </summary>
        public static SKRect InterpolateRect(SKRect s, SKRect d, float progress, EaseType easeType)
        {
            // Any progress of 1 or more lands exactly on d rather than on a computed value.
            if (progress >= 1)
                return d;

            switch (easeType)
            {
                case EaseType.EaseIn:
                    return new SKRect(
                        InterpolateEaseIn(s.Left, d.Left, progress),
                        InterpolateEaseIn(s.Top, d.Top, progress),
                        InterpolateEaseIn(s.Right, d.Right, progress),
                        InterpolateEaseIn(s.Bottom, d.Bottom, progress)
                    );
                case EaseType.EaseOut:
                    return new SKRect(
                        InterpolateEaseOut(s.Left, d.Left, progress),
                        InterpolateEaseOut(s.Top, d.Top, progress),
                        InterpolateEaseOut(s.Right, d.Right, progress),
                        InterpolateEaseOut(s.Bottom, d.Bottom, progress)
                    );
                case EaseType.EaseInAndOut:
                    return new SKRect(
                        InterpolateEaseInAndOut(s.Left, d.Left, progress),
                        InterpolateEaseInAndOut(s.Top, d.Top, progress),
                        InterpolateEaseInAndOut(s.Right, d.Right, progress),
                        InterpolateEaseInAndOut(s.Bottom, d.Bottom, progress)
                    );
                case EaseType.Linear:
                    return new SKRect(
                        InterpolateLinear(s.Left, d.Left, progress),
                        InterpolateLinear(s.Top, d.Top, progress),
                        InterpolateLinear(s.Right, d.Right, progress),
                        InterpolateLinear(s.Bottom, d.Bottom, progress)
                    );
                default:
                    throw new Exception("Unsupported easeType");
            }
        }

        public static float InterpolateLinear(float s, float d, float progress)
        {
            if (progress >= 1)
                return d;

            // Only this interpolator clamps: with s=10 and d=20, progress -0.5 gives 10 and
            // progress 0.25 gives 12.5.
            progress = Math.Max(0, Math.Min(progress, 1));

            return s + (d - s) * 1 * progress;
        }

        /// <summary>
        /// Piecewise quadratic: the first half accelerates as diff/2*t² with t=2*progress, and the
        /// second half decelerates symmetrically. Both halves meet at the midpoint, so progress 0.5
        /// gives start+diff/2.
        /// </summary>
        public static float InterpolateEaseInAndOut(float start, float dest, float progress)
        {
            if (progress >= 1)
                return dest;

            var diff = (dest - start);
            var time = progress * 2;
            if (time < 1)
                return diff / 2 * time * time + start;

            // Shifts t into 0..1 for the second half; progress 0.75 gives t=0.5 and t(t-2)-1 =
            // -1.75, so the result is start+0.875*diff.
            time--;
            return -diff / 2 * (time * (time - 2) - 1) + start;
        }

        /// <summary>
        /// Returns start+diff*progress², so motion starts slowly and speeds up: progress 0.5 covers
        /// a quarter of diff. Unlike InterpolateLinear, progress is not clamped.
        /// </summary>
        public static float InterpolateEaseOut(float start, float dest, float progress)
        {
            if (progress >= 1)
                return dest;

            var diff = (dest - start);
            var time = progress;

            return diff * time * time * 1 + start;
        }

        /// <summary>
        /// Returns start+diff*(2p-p²), which moves fast at first and slows to a stop at dest:
        /// progress 0.5 covers three quarters of diff.
        /// </summary>
        public static float InterpolateEaseIn(float start, float dest, float progress)
        {
            if (progress >= 1)
                return dest;

            var diff = (dest - start);
            var time = progress;

            return -diff * time * (time - 2) * 1 + start;
        }

        /// <summary>
        /// Euclidean distance between the two centers; the rectangles' sizes play no part.
        /// </summary>
        public static float GetRectDistance(SKRect rect1, SKRect rect2)
        {
            var xd = rect1.MidX - rect2.MidX;
            var yd = rect1.MidY - rect2.MidY;

            return (float)Math.Sqrt(xd * xd + yd * yd);
        }

        /// <summary>
        /// Ratio of vertical to horizontal center offset, both taken as absolute values. Centers
        /// sharing an x coordinate, identical centers included, give positive infinity instead of a
        /// division by zero.
        /// </summary>
        internal static float GetRectAbsSlope(SKRect rect1, SKRect rect2)
        {
            var dx = Math.Abs(rect1.MidX - rect2.MidX);
            var dy = Math.Abs(rect1.MidY - rect2.MidY);

            if (dx == 0)
                return float.PositiveInfinity;

            return dy / dx;
        }

        /// <summary>
        /// Edge-wise midpoint, the same result as linear interpolation at progress 0.5.
        /// </summary>
        internal static SKRect AverageRect(SKRect rect1, SKRect rect2)
        {
            return new SKRect(
                (rect1.Left + rect2.Left) / 2,
                (rect1.Top + rect2.Top) / 2,
                (rect1.Right + rect2.Right) / 2,
                (rect1.Bottom + rect2.Bottom) / 2);
        }

        /// <summary>
        /// Returns the parts of rect1 not covered by rect2 as up to four non-overlapping
        /// rectangles: the full-width strip above the overlap, the full-width strip below it, then
        /// the strips left and right of it within the overlap's vertical span. For example,
        /// (0,0,10,10) minus (4,4,6,6) yields (0,0,10,4), (0,6,10,10), (0,4,4,6) and (6,4,10,6). An
        /// empty rect1 gives an empty list, and no overlap gives rect1 alone.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public static List<SKRect> Subtract(this SKRect rect1, SKRect rect2)
        {
            var resultRects = new List<SKRect>();
            if (rect1.IsEmpty)
                return resultRects;

            SKRect intersection = SKRect.Intersect(rect1, rect2);
            if (intersection.IsEmpty)
            {
                resultRects.Add(rect1);
                return resultRects;
            }

            var remainder = SKRect.Empty;

            var resultArea = SKRect.Empty;

            // After this cut, remainder starts at the overlap's top, so each later cut sees only
            // rows not yet emitted.
            resultArea = RectBetween(rect1, intersection, ref remainder, RectEdge.MaxY);
            if (!resultArea.IsEmpty)
            resultRects.Add(resultArea);

            resultArea = RectBetween(remainder, intersection, ref remainder, RectEdge.MinY);
            if(!resultArea.IsEmpty)
            resultRects.Add(resultArea);

            resultArea = RectBetween(remainder, intersection, ref remainder, RectEdge.MaxX);
            if (!resultArea.IsEmpty)
            resultRects.Add(resultArea);

            // Once this last cut is made, the remainder equals the overlap itself and is
            // discarded.
            resultArea = RectBetween(remainder, intersection, ref remainder, RectEdge.MinX);
            if (!resultArea.IsEmpty)
            resultRects.Add(resultArea);

            return resultRects;
        }

        /// <summary>
        /// Selects the axis of a cut: MaxY and MinY cut along y, MaxX and MinX along x.
        /// </summary>
        private enum RectEdge
        {
            MaxY, MinY, MaxX, MinX,
        }

        /// <summary>
        /// Cuts off the part of rect1 lying beyond rect2 on the given side and returns it, writing
        /// what is left to remainder. If the two do not overlap, it returns an empty rectangle and
        /// leaves remainder as it was.
        /// </summary>
        private static SKRect RectBetween(SKRect rect1, SKRect rect2, ref SKRect remainder, RectEdge edge)
        {
            var intersection = SKRect.Intersect(rect1, rect2);
            if (intersection.IsEmpty)
                return intersection;

            var amount = 0f;
            switch (edge)
            {
                case RectEdge.MaxY:
                    // amount is the distance from the overlap's top to rect1's bottom, which
                    // becomes the remainder's height: with rect1 top 0, bottom 10 and overlap top
                    // 4 it is 6, so Split cuts at 10-6=4.
                    amount = rect1.Height - (intersection.Top - rect1.Top);
                    // Clamped to the full height, since Split treats an amount at or above the
                    // size as leaving no slice.
                    if(amount > rect1.Height)
                        amount = rect1.Height;
                    break;
                case RectEdge.MinY:
                    amount = rect1.Height - (rect1.Bottom - intersection.Bottom);
                    if (amount > rect1.Height)
                        amount = rect1.Height;
                    break;
                case RectEdge.MaxX:
                    amount= rect1.Width - (intersection.Left - rect1.Left);
                    if (amount > rect1.Width)
                        amount= rect1.Width;
                    break;
                case RectEdge.MinX:
                    amount = rect1.Width - (rect1.Right - intersection.Right);
                    if (amount > rect1.Width)
                        amount = rect1.Width;
                    break;
            }

            var slice = SKRect.Empty;

            Split(rect1, out slice, out remainder, amount, edge);

            return slice;
        }

        /// <summary>
        /// Divides rect at a line set so that remainder has size amount, and slice gets the rest.
        /// An amount of zero or less keeps all of rect in slice and empties remainder. An amount at
        /// or beyond the full size empties slice and leaves all of rect in remainder.
        /// </summary>
        private static void Split(this SKRect rect, out SKRect slice, out SKRect remainder,
            float amount, RectEdge edge)
        {
            // Both outputs start as copies of rect, and each case then moves only their shared
            // boundary.
            slice = remainder = rect;
            if(amount <= 0)
            {
                remainder = SKRect.Empty;
                return;
            }

            switch (edge)
            {
                case RectEdge.MaxY:
                    if (amount >= rect.Height)
                    {
                        slice = SKRect.Empty;
                        break;
                    }
                    slice.Bottom = remainder.Top = rect.Bottom - amount;
                    break;
                case RectEdge.MinY:
                    if (amount >= rect.Height)
                    {
                        slice = SKRect.Empty;
                        break;
                    }
                    slice.Top = remainder.Bottom = rect.Top  + amount;
                    break;
                case RectEdge.MaxX:
                    if (amount >= rect.Width)
                    {
                        slice = SKRect.Empty;
                        break;
                    }
                    slice.Right = remainder.Left = rect.Right - amount;
                    break;
                case RectEdge.MinX:
                    if (amount >= rect.Width)
                    {
                        slice = SKRect.Empty;
                        break;
                    }
                    slice.Left = remainder.Right = rect.Left  + amount;
                    break;
            }
        }
    }
}
