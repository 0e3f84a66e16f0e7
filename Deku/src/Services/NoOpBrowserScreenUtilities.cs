namespace Deku.Services;

/// <summary>
/// No-op implementation of BrowserScreenUtilities.
/// Used when native dependencies are unavailable (e.g., in tests).
/// </summary>
public class NoOpBrowserScreenUtilities : BrowserScreenUtilities
{
    protected override (Point? Point, bool OutOfBounds) ConvertPointToBrowserCoordinatesWithoutScaling(
        Point point,
        Window window)
    {
        // There is never a point, so callers skip it.
        return (null, false);
    }

    protected override void QueryBrowserZoomLevel()
    {
    }

    protected override Point GetCursorPoint()
    {
        // Always reports the screen origin instead of a real cursor position.
        return Point.Zero;
    }
}
