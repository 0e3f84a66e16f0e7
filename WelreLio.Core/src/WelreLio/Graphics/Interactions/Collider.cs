using CoreFx.System.Drawing;

namespace WelreLio.Graphics.Interactions
{
    /// <summary>
    /// The hit area of something drawn on the stage. A hit reports <see cref="Tag"/>, the
    /// interaction it stands for. A collider made for one modality (or one provenance) only answers
    /// input of that kind.
    /// </summary>
    public abstract class Collider
    {
        protected Collider(Modality onlyModality = Modality.Any, Provenance? onlyProvenance = null)
        {
            OnlyModality = onlyModality;
            OnlyProvenance = onlyProvenance;
        }

        public Modality OnlyModality { get; }
        public Provenance? OnlyProvenance { get; }
        public object Tag { get; set; }
        public bool Disabled { get; set; }

        public bool Collide(PointF point, Modality modality, Provenance? provenance) =>
            (OnlyModality == Modality.Any || OnlyModality == modality) &&
            (OnlyProvenance == null || OnlyProvenance == provenance) &&
            Contains(point);

        protected abstract bool Contains(PointF point);
    }

    public class CircleCollider(PointF center, float radius, Modality onlyModality = Modality.Any, Provenance? onlyProvenance = null)
        : Collider(onlyModality, onlyProvenance)
    {
        protected override bool Contains(PointF point) => point.DistanceTo(center) <= radius;
    }

    /// <summary>
    /// The rectangle turned by <c>angle</c> about its top-left corner.
    /// </summary>
    public class RectCollider(RectangleF rect, float angle, Modality onlyModality = Modality.Any) : Collider(onlyModality)
    {
        protected override bool Contains(PointF point) => angle == 0 ? rect.Contains(point) : rect.ContainsPoint_Rotated(point, angle);
    }

    /// <summary>
    /// Part of a ring about <c>center</c>: between radius <c>rad1</c> and <c>rad2</c>, from angle
    /// <c>th0</c> over <c>dtheta</c> (radians, clockwise on screen).
    /// </summary>
    public class SectorCollider(PointF center, float rad1, float rad2, float th0, float dtheta, Modality onlyModality = Modality.Any)
        : Collider(onlyModality)
    {
        protected override bool Contains(PointF point)
        {
            var distance = point.DistanceTo(center);
            if (distance < Math.Min(rad1, rad2) || distance > Math.Max(rad1, rad2))
                return false;
            var start = dtheta >= 0 ? th0 : th0 + dtheta;
            var sweep = Math.Abs(dtheta);
            var angle = Math.Atan2(point.Y - center.Y, point.X - center.X) - start;
            angle %= 2 * Math.PI;
            if (angle < 0)
                angle += 2 * Math.PI;
            return sweep >= 2 * Math.PI || angle <= sweep;
        }
    }

    /// <summary>
    /// Points near the cubic Bézier curve given by four control points.
    /// </summary>
    public class CubicCollider(PointF[] points) : Collider
    {
        private const float Tolerance = 6f;
        private const int Steps = 32;

        protected override bool Contains(PointF point)
        {
            for (int i = 0; i <= Steps; i++)
                if (Geometry.GetCubicValueAt(points, (double)i / Steps).DistanceTo(point) <= Tolerance)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Marks the stage's draw pass for profilers that highlight hot spots; it does no work itself.
    /// </summary>
    public sealed class Hotspotter
    {
    }
}
