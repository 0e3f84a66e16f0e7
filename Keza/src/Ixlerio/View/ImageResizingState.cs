/*
 * Tracks a drag on an image's resize handle. StartDrag records the starting point, DragTo updates
 * the pointer, and SizeRatio compares their distances from the image centre to scale Rect.
 */
using SkiaSharp;

namespace Ixlerio.View;

public partial class ImageResizingState
{
    public bool IsResizing => SourceHandle != null;
    public ResizeHandle? SourceHandle;
    SKPoint startPoint;
    SKPoint curPoint;

    /// <summary>
    /// Ratio of the pointer's current distance from the centre to its starting distance. For
    /// example, starting 10 units out and dragging to 15 gives 1.5.
    /// </summary>
    public float SizeRatio =>
        startPoint == curPoint
            ? 1
            : SKPoint.Distance(Center, curPoint) / SKPoint.Distance(Center, startPoint);

    /// <summary>The centre of the image being resized.</summary>
    SKPoint Center => SourceHandle == null ? SKPoint.Empty : new SKPoint(SourceHandle.SourceRect.MidX, SourceHandle.SourceRect.MidY);

    /// <summary>The image's rectangle at the current size, scaled by SizeRatio from its top-left corner.</summary>
    public SKRect Rect => SourceHandle == null
        ? SKRect.Empty
        : SKRect.Create(SourceHandle.SourceRect.Left, SourceHandle.SourceRect.Top, SourceHandle.SourceRect.Width * SizeRatio, SourceHandle.SourceRect.Height * SizeRatio);

    public ImageResizingState()
    {
        Clear();
    }

    public void StartDrag(float x, float y)
    {
        // Setting both points keeps SizeRatio at 1 until DragTo moves the pointer.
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
