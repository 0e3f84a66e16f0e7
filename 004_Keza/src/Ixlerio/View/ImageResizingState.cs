using SkiaSharp;

namespace Ixlerio.View;

public partial class ImageResizingState
{
    public bool IsResizing => SourceHandle != null;
    public ResizeHandle? SourceHandle;
    SKPoint startPoint;
    SKPoint curPoint;

    /// <summary>
    /// Equal points return exactly 1, avoiding 0/0. Otherwise start 50 and current 100 units from
    /// Center give 2.
    /// </summary>
    public float SizeRatio =>
        startPoint == curPoint
            ? 1
            : SKPoint.Distance(Center, curPoint) / SKPoint.Distance(Center, startPoint);

    public ImageResizingState()
    {
        Clear();
    }

    public void StartDrag(float x, float y)
    {
        startPoint = curPoint = new(x, y);
    }

    public void DragTo(float x, float y)
    {
        curPoint = new(x, y);
    }

    public void Clear()
    {
        SourceHandle = null;
    }
}
