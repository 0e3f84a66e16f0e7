/*
 * Polls the cursor on a 16 ms dispatcher timer while tracking is requested and raises OnCursorMove
 * with the position in browser coordinates divided by BrowserZoomLevel. Subclasses supply the raw
 * cursor point, the conversion into unscaled browser coordinates and the zoom query.
 * RequestTracking and ReleaseTracking keep a count, so the timer is created on the first request
 * and torn down when the count returns to zero.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Venus.Services;

namespace Deku.Services
{
    public abstract class BrowserScreenUtilities : ICursorTracker
    {
        public double BrowserZoomLevel { get; protected set; } = 1.0;
        IDispatcherTimer? _timer;
        Window? _sourceWindow;

        // Ref-counted tracking lifecycle: the timer runs for as long as any request is
        // outstanding and stops the moment the last one is released.
        int _trackingRequests;

        public event EventHandler<ICursorTracker.MouseMoveEventArgs>? OnCursorMove;

        public void RequestTracking()
        {
            _trackingRequests++;
            StartCursorTracking();
        }

        public void ReleaseTracking()
        {
            _trackingRequests--;
            if (_trackingRequests <= 0)
            {
                // Clamped so a release without a matching request leaves the count at zero instead
                // of negative, and the next request starts the timer again.
                _trackingRequests = 0;
                StopCursorTracking();
            }
        }

        public (Point? Point, bool OutOfBounds) ConvertPointToBrowserCoordinates(Point point, Window window)
        {
            var (timerPoint, outOfBounds) = ConvertPointToBrowserCoordinatesWithoutScaling(point, window);
            if (timerPoint is null)
                return (null, outOfBounds);

            // Divides the unscaled result by the zoom level; at zoom 2.0 a point of (400, 300)
            // becomes (200, 150).
            point = new Point(timerPoint.Value.X / BrowserZoomLevel, timerPoint.Value.Y / BrowserZoomLevel);
            return (point, outOfBounds);
        }

        protected abstract (Point? Point, bool OutOfBounds) ConvertPointToBrowserCoordinatesWithoutScaling(Point point, Window window);

        void StopCursorTracking()
        {
            if (_timer is not null)
            {
                _timer.Stop();
                // Unsubscribing and clearing the timer lets the next StartCursorTracking build a
                // fresh timer and query the zoom level again.
                _timer.Tick -= OnTimerTick;
                _timer = null;
            }
        }

        protected abstract void QueryBrowserZoomLevel();

        Point _lastCursorPosition = new Point(0, 0);

        void StartCursorTracking()
        {
            // Re-capture the source window on every call so teardown/attach
            // cycles pick up the new active window instead of latching onto the
            // first window that ever requested tracking.
            _sourceWindow = App.LastActiveWindow;
            if (_timer is null)
            {
                _timer = Application.Current!.Dispatcher.CreateTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(16);
                _timer.Tick += OnTimerTick;
                _timer.Start();
                // The zoom is queried only when a new timer is created, not on each request that
                // finds the timer already running.
                QueryBrowserZoomLevel();
            }
        }

        void OnTimerTick(object? sender, EventArgs e)
        {
            if (App.ActiveWindow == null)
                return;

            var (point, outOfBounds) = ConvertPointToBrowserCoordinatesWithoutScaling(GetCursorPoint(), _sourceWindow!);
            // The comparison uses unscaled coordinates, and since the last position starts at (0,
            // 0), a first reading of exactly (0, 0) raises no event.
            if (point is null || (point.Value.X == _lastCursorPosition.X && point.Value.Y == _lastCursorPosition.Y))
                return;
            _lastCursorPosition = point.Value;

            OnCursorMove?.Invoke(this, new(point.Value.X / BrowserZoomLevel, point.Value.Y / BrowserZoomLevel, outOfBounds));
        }

        protected abstract Point GetCursorPoint();
    }
}
