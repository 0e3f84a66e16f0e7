namespace Deku.Services;

/// <summary>
/// No-op implementation of BrowserScreenUtilities.
/// Used when native dependencies are unavailable (e.g., in tests).
/// </summary>
public class NoOpBrowserScreenUtilities : BrowserScreenUtilities
{
    protected override (Point? point, bool hasPoint) ConvertPointToBrowserCoordinatesWithoutScaling(
        Point point,
        Window window)
    {
        // hasPoint is false, so callers must treat every point as outside the browser.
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
