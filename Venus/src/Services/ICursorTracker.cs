using System;
using Venus.Model;

namespace Venus.Services
{
    // tracks mouse movement, also reporting whether the cursor is out of bounds
    public interface ICursorTracker
    {
        event EventHandler<MouseMoveEventArgs> OnCursorMove;

        /// <summary>
        /// Fields are readonly and set only in the constructor, so handlers cannot change the
        /// values they receive.
        /// </summary>
        public class MouseMoveEventArgs : EventArgs
        {
            public readonly double X;
            public readonly double Y;
            public readonly bool IsOutOfBounds;

            public MouseMoveEventArgs(double x, double y, bool isOutOfBounds)
            {
                X = x;
                Y = y;
                IsOutOfBounds = isOutOfBounds;
            }
        }


        // call this when a widget wants to track movement.
        void RequestTracking();

        // if a client calls RequestTracking, it must call this to release use of the service
        void ReleaseTracking();
    }
}
