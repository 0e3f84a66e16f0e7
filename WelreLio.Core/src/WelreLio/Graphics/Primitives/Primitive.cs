/*
 * Base for drawable shapes that are reused through a pool. Subclasses set their geometry and copy
 * colors from a Stage in an Init method that begins with Clear, then draw through that Stage's
 * platform graphics.
 */
using System;
using WelreLio.Graphics.Interactions;
using WelreLio.Sys.Logging;

namespace WelreLio.Graphics.Primitives
{
    public abstract class Primitive
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Graphics.Primitives.Primitive");

        public Collider Collider { get; set; }

        public float StrokeWidth { get; set; }

        public Color StrokeColor { get; set; }

        public Color FillColor { get; set; }

        public Color MarchingAntsColor { get; set; }

        public int MarchingAntsDirection { get; set; }

        public bool HasMarchingAnts { get; set; }

        /// <summary>
        /// Only the sign of MarchingAntsDirection matters: a direction of -3 returns the stage's
        /// phase negated, and 0 returns 0, so the dash pattern does not move.
        /// </summary>
        public float GetDashPhase()
        {
            if (MarchingAntsDirection != 0)
            {
                return Math.Sign(MarchingAntsDirection) * Stage.GetDashPhase();
            }
            else
            {
                return 0;
            }
        }

        public float Angle { get; protected set; }

        public Stage Stage { get; set; }

        public void CopyAttributes(Stage stage)
        {
            FillColor = stage.FillColor;
            StrokeColor = stage.StrokeColor;
            StrokeWidth = stage.StrokeWidth;
        }

        /// <summary>
        /// Logs an error with the current stack trace and carries on without throwing, so the NaN
        /// value is still stored by the caller.
        /// </summary>
        protected void AssertNonNaN(string variable, float x)
        {
            if (float.IsNaN(x))
            {
                var trace = new System.Diagnostics.StackTrace();
                logger.Error(LogMessage.Create(variable + " is NaN:\n" + trace.ToString()));
            }
        }

        /// <summary>
        /// Counts constructions across every subclass and is never decremented here, so reusing a
        /// pooled instance does not raise it.
        /// </summary>
        public static int AllPrimitiveCount = 0;

        public Primitive()
        {
            AllPrimitiveCount++;
        }

        public abstract void PutInPool();

        public abstract CoreFx.System.Drawing.RectangleF Bounds { get; }

        public abstract void Draw();

        public virtual void SetDebugPoints(CoreFx.System.Drawing.PointF[] points)
        {
        }

        /// <summary>
        /// Resets the angle, marching ants and collider so a pooled instance does not keep them;
        /// colors, stroke width and Stage are left for Init to set.
        /// </summary>
        public void Clear()
        {
            Angle = 0;
            HasMarchingAnts = false;
            MarchingAntsDirection = 0;
            Collider = null;
        }
    }
}
