// Stand-in for the CoreFx.System.Drawing geometry primitives (PointF, SizeF, RectangleF): a small
// working replacement with the members of the System.Drawing types of the same names.
using System;

namespace CoreFx.System.Drawing
{
    public struct PointF : IEquatable<PointF>
    {
        public static readonly PointF Empty = new();

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public readonly bool IsEmpty => X == 0f && Y == 0f;

        public static PointF Add(PointF pt, SizeF sz) => new(pt.X + sz.Width, pt.Y + sz.Height);
        public static PointF Subtract(PointF pt, SizeF sz) => new(pt.X - sz.Width, pt.Y - sz.Height);
        public static PointF operator +(PointF pt, SizeF sz) => Add(pt, sz);
        public static PointF operator -(PointF pt, SizeF sz) => Subtract(pt, sz);
        public static bool operator ==(PointF left, PointF right) => left.X == right.X && left.Y == right.Y;
        public static bool operator !=(PointF left, PointF right) => !(left == right);

        public readonly bool Equals(PointF other) => this == other;
        public override readonly bool Equals(object? obj) => obj is PointF other && Equals(other);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => $"{{X={X}, Y={Y}}}";
    }

    public struct SizeF : IEquatable<SizeF>
    {
        public static readonly SizeF Empty = new();

        public SizeF(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public SizeF(PointF pt) : this(pt.X, pt.Y)
        {
        }

        public float Width { get; set; }
        public float Height { get; set; }
        public readonly bool IsEmpty => Width == 0f && Height == 0f;

        public readonly PointF ToPointF() => new(Width, Height);

        public static SizeF Add(SizeF sz1, SizeF sz2) => new(sz1.Width + sz2.Width, sz1.Height + sz2.Height);
        public static SizeF Subtract(SizeF sz1, SizeF sz2) => new(sz1.Width - sz2.Width, sz1.Height - sz2.Height);
        public static SizeF operator +(SizeF sz1, SizeF sz2) => Add(sz1, sz2);
        public static SizeF operator -(SizeF sz1, SizeF sz2) => Subtract(sz1, sz2);
        public static SizeF operator *(SizeF size, float factor) => new(size.Width * factor, size.Height * factor);
        public static SizeF operator *(float factor, SizeF size) => size * factor;
        public static SizeF operator /(SizeF size, float divisor) => new(size.Width / divisor, size.Height / divisor);
        public static explicit operator PointF(SizeF size) => new(size.Width, size.Height);
        public static bool operator ==(SizeF left, SizeF right) => left.Width == right.Width && left.Height == right.Height;
        public static bool operator !=(SizeF left, SizeF right) => !(left == right);

        public readonly bool Equals(SizeF other) => this == other;
        public override readonly bool Equals(object? obj) => obj is SizeF other && Equals(other);
        public override readonly int GetHashCode() => HashCode.Combine(Width, Height);
        public override readonly string ToString() => $"{{Width={Width}, Height={Height}}}";
    }

    public struct RectangleF : IEquatable<RectangleF>
    {
        public static readonly RectangleF Empty = new();

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public RectangleF(PointF location, SizeF size) : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        public static RectangleF FromLTRB(float left, float top, float right, float bottom) =>
            new(left, top, right - left, bottom - top);

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public PointF Location
        {
            readonly get => new(X, Y);
            set { X = value.X; Y = value.Y; }
        }

        public SizeF Size
        {
            readonly get => new(Width, Height);
            set { Width = value.Width; Height = value.Height; }
        }

        public readonly float Left => X;
        public readonly float Top => Y;
        public readonly float Right => X + Width;
        public readonly float Bottom => Y + Height;
        public readonly bool IsEmpty => Width <= 0 || Height <= 0;

        public readonly bool Contains(float x, float y) => X <= x && x < X + Width && Y <= y && y < Y + Height;
        public readonly bool Contains(PointF pt) => Contains(pt.X, pt.Y);
        public readonly bool Contains(RectangleF rect) =>
            X <= rect.X && rect.X + rect.Width <= X + Width && Y <= rect.Y && rect.Y + rect.Height <= Y + Height;

        public void Inflate(float x, float y)
        {
            X -= x;
            Y -= y;
            Width += 2 * x;
            Height += 2 * y;
        }

        public void Inflate(SizeF size) => Inflate(size.Width, size.Height);

        public static RectangleF Inflate(RectangleF rect, float x, float y)
        {
            rect.Inflate(x, y);
            return rect;
        }

        /// <summary>
        /// Becomes the overlap of this and the other rectangle, or Empty when they do not overlap.
        /// </summary>
        public void Intersect(RectangleF rect) => this = Intersect(rect, this);

        public static RectangleF Intersect(RectangleF a, RectangleF b)
        {
            float x1 = Math.Max(a.X, b.X), x2 = Math.Min(a.X + a.Width, b.X + b.Width);
            float y1 = Math.Max(a.Y, b.Y), y2 = Math.Min(a.Y + a.Height, b.Y + b.Height);
            return x2 >= x1 && y2 >= y1 ? new RectangleF(x1, y1, x2 - x1, y2 - y1) : Empty;
        }

        public readonly bool IntersectsWith(RectangleF rect) =>
            rect.X < X + Width && X < rect.X + rect.Width && rect.Y < Y + Height && Y < rect.Y + rect.Height;

        public static RectangleF Union(RectangleF a, RectangleF b) =>
            FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));

        public void Offset(float x, float y)
        {
            X += x;
            Y += y;
        }

        public void Offset(PointF pos) => Offset(pos.X, pos.Y);

        public static bool operator ==(RectangleF left, RectangleF right) =>
            left.X == right.X && left.Y == right.Y && left.Width == right.Width && left.Height == right.Height;
        public static bool operator !=(RectangleF left, RectangleF right) => !(left == right);

        public readonly bool Equals(RectangleF other) => this == other;
        public override readonly bool Equals(object? obj) => obj is RectangleF other && Equals(other);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public override readonly string ToString() => $"{{X={X},Y={Y},Width={Width},Height={Height}}}";
    }
}
