/*
 * Shows an image inside a clipped, centered container and places it with one CSS transform that
 * combines pan, scale and rotation. In Percentage mode the image can be dragged. Pointer handlers
 * on the container record a start point on press, turn later moves into pan offsets, and end the
 * drag on release, cancel or leave. While dragging, the container asks JavaScript for pointer
 * capture through the injected VenusJS service. OnParametersSet clears the pan whenever the image
 * or scale mode changes. Both style strings are rebuilt on every render from the parameters and
 * the pan fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Text;
using System.Threading.Tasks;
using Venus.Helpers;

namespace Venus.Controls;

public class ImageViewer : VenusComponentBase
{
    [Parameter]
    public string Url
    {
        get;
        set;
    }

    [Parameter]
    public string Alt
    {
        get;
        set;
    }

    [Parameter]
    public ImageViewerScaleMode ScaleMode
    {
        get;
        set;
    } = ImageViewerScaleMode.Fit;

    /// <summary>
    /// Used only in Percentage mode. Negative values are clamped to 0, so 150 becomes a scale
    /// factor of 1.5.
    /// </summary>
    [Parameter]
    public double ScalePercentage
    {
        get;
        set;
    } = 100;

    /// <summary>
    /// Passed straight to CSS rotate(). Positive values turn the image clockwise around its center.
    /// </summary>
    [Parameter]
    public double RotationDegrees
    {
        get;
        set;
    } = 0;

    [Parameter]
    public string Class
    {
        get;
        set;
    }

    [Parameter]
    public string Style
    {
        get;
        set;
    }

    [Parameter]
    public string ImageClass
    {
        get;
        set;
    }

    [Parameter]
    public string ImageStyle
    {
        get;
        set;
    }

    /// <summary>
    /// When null, the 200 ms default is used. Zero or a negative value leaves out the transition
    /// declaration.
    /// </summary>
    [Parameter]
    public int? TransitionDurationMs
    {
        get;
        set;
    }

    [Parameter]
    public string TransitionTimingFunction
    {
        get;
        set;
    } = "ease-in-out";

    [Inject]
    private VenusJS VenusJS
    {
        get;
        set;
    }

    private const int DefaultTransitionDuration = 200;
    /// <summary>
    /// The current translation in CSS pixels. The _panStart fields are snapshots taken at pointer
    /// down, and moves are measured against them.
    /// </summary>
    private double _panOffsetX = 0;
    private double _panOffsetY = 0;
    private double _panStartClientX = 0;
    private double _panStartClientY = 0;
    private double _panStartOffsetX = 0;
    private double _panStartOffsetY = 0;
    /// <summary>
    /// Only the pointer that started the drag is tracked. Events from any other pointer id are
    /// ignored.
    /// </summary>
    private long? _activePointerId = null;
    private bool _isPanning = false;
    /// <summary>
    /// Parameter values from the last OnParametersSet, kept so a change can be detected and the pan
    /// reset.
    /// </summary>
    private string _lastUrl;
    private ImageViewerScaleMode _lastScaleMode = ImageViewerScaleMode.Fit;
    private bool _lastCanPan = false;
    private ElementReference _containerRef;
    /// <summary>
    /// Set only after the JavaScript setPointerCapture call returns without throwing. Release calls
    /// are skipped while it is false.
    /// </summary>
    private bool _hasPointerCapture = false;

    private bool CanPan => ScaleMode == ImageViewerScaleMode.Percentage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", BuildContainerClass());
        builder.AddAttribute(2, "style", BuildContainerStyle());
        builder.AddAttribute(3, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        // Cancelling the default action on pointerdown and pointermove stops the browser from
        // selecting text during a drag.
        builder.AddEventPreventDefaultAttribute(4, "onpointerdown", true);
        builder.AddAttribute(5, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
        builder.AddEventPreventDefaultAttribute(6, "onpointermove", true);
        builder.AddAttribute(7, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        builder.AddAttribute(8, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerCancel));
        builder.AddAttribute(9, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerLeave));
        // The captured element is what the JavaScript pointer capture calls act on.
        builder.AddElementReferenceCapture(10, element => _containerRef = element);

        builder.OpenElement(11, "img");
        builder.AddAttribute(12, "src", Url);
        builder.AddAttribute(13, "alt", Alt);
        builder.AddAttribute(14, "class", BuildImageClass());
        builder.AddAttribute(15, "style", BuildImageStyle());
        // Blocking native image drag keeps the browser from starting its own drag, which would end
        // the pointer sequence.
        builder.AddAttribute(16, "draggable", "false");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A new image starts centered, without the offset from the previous one.
        if (Url != _lastUrl)
        {
            _lastUrl = Url;
            ResetPan();
        }

        if (ScaleMode != _lastScaleMode)
        {
            _lastScaleMode = ScaleMode;
            ResetPan();
        }

        var canPanNow = CanPan;
        if (canPanNow && !_lastCanPan)
        {
            ResetPan();
        }
        else if (!canPanNow && _lastCanPan)
        {
            ResetPan();
        }

        // Remembered so the next parameter pass can tell when panning was switched on or off.
        _lastCanPan = canPanNow;
    }

    private void ResetPan()
    {
        if (_hasPointerCapture && _activePointerId.HasValue)
        {
            // Release pointer capture before resetting
            _ = InvokeAsync(async () =>
            {
                await ReleasePointerCaptureAsync(_activePointerId.Value);
            });
        }
        
        _panOffsetX = 0;
        _panOffsetY = 0;
        _panStartOffsetX = 0;
        _panStartOffsetY = 0;
        _panStartClientX = 0;
        _panStartClientY = 0;
        _activePointerId = null;
        _isPanning = false;
    }

    private async Task OnPointerDown(PointerEventArgs e)
    {
        if (!CanPan)
        {
            return;
        }

        // Mouse drags start only with the primary button (Button 0). Touch and pen pointers always
        // pass.
        if (e.PointerType == "mouse" && e.Button != 0)
        {
            return;
        }

        _activePointerId = e.PointerId;
        _isPanning = true;
        _panStartClientX = e.ClientX;
        _panStartClientY = e.ClientY;
        _panStartOffsetX = _panOffsetX;
        _panStartOffsetY = _panOffsetY;

        // Capture keeps move and up events coming to the container even after the pointer leaves
        // it.
        await SetPointerCaptureAsync(e.PointerId);
        StateHasChanged();
    }

    private void OnPointerMove(PointerEventArgs e)
    {
        if (!_isPanning || _activePointerId != e.PointerId)
        {
            return;
        }

        // If the primary button is no longer held, for example because the release was missed, the
        // drag ends instead of moving.
        if ((e.Buttons & 1) == 0)
        {
            EndPan(e.PointerId);
            return;
        }

        // Example: a press at client (100, 50) with offset (10, 0), then a move to (130, 40),
        // gives deltas (30, -10) and an offset of (40, -10).
        var deltaX = e.ClientX - _panStartClientX;
        var deltaY = e.ClientY - _panStartClientY;

        _panOffsetX = _panStartOffsetX + deltaX;
        _panOffsetY = _panStartOffsetY + deltaY;

        StateHasChanged();
    }

    private void OnPointerUp(PointerEventArgs e)
    {
        if (_activePointerId != e.PointerId)
        {
            return;
        }

        EndPan(e.PointerId);
    }

    private void OnPointerCancel(PointerEventArgs e)
    {
        if (_activePointerId != e.PointerId)
        {
            return;
        }

        EndPan(e.PointerId);
    }

    private void OnPointerLeave(PointerEventArgs e)
    {
        if (!_isPanning || _activePointerId != e.PointerId)
        {
            return;
        }

        // While capture is held, leaving the container is expected mid-drag, so only an uncaptured
        // drag ends here.
        if (_hasPointerCapture)
        {
            return;
        }

        EndPan(e.PointerId);
    }

    private void EndPan(long pointerId)
    {
        // The release is queued through InvokeAsync and not awaited, so the pan state below is
        // cleared at once.
        if (_hasPointerCapture)
        {
            _ = InvokeAsync(async () =>
            {
                await ReleasePointerCaptureAsync(pointerId);
            });
        }

        _isPanning = false;
        _activePointerId = null;
        // Re-rendering here brings the transform transition back now that _isPanning is false.
        StateHasChanged();
    }

    private async Task SetPointerCaptureAsync(long pointerId)
    {
        try
        {
            // Check if element ref is valid
            if (_containerRef.Context != null)
            {
                // A reference with no Context has not been bound to a rendered element yet, so no
                // call is made.
                await VenusJS.DomUtilsInvokeVoidAsync("setPointerCapture", _containerRef, pointerId);
                _hasPointerCapture = true;
            }
        }
        catch
        {
            _hasPointerCapture = false;
        }
    }

    private async Task ReleasePointerCaptureAsync(long pointerId)
    {
        if (!_hasPointerCapture)
        {
            return;
        }

        try
        {
            if (_containerRef.Context != null)
            {
                await VenusJS.DomUtilsInvokeVoidAsync("releasePointerCapture", _containerRef, pointerId);
            }
        }
        catch
        {
        }
        finally
        {
            // The flag is cleared even when the JavaScript call throws, so no second release is
            // tried.
            _hasPointerCapture = false;
        }
    }

    private string BuildContainerClass()
    {
        if (string.IsNullOrWhiteSpace(Class))
            return "relative overflow-hidden flex items-center justify-center";
        return ("relative overflow-hidden flex items-center justify-center " + Class).Trim();
    }

    private string BuildContainerStyle()
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(Style))
            sb.Append(Style.TrimEnd().EndsWith(';') ? Style : Style + ";");
        if (CanPan)
            sb.Append("touch-action: none; cursor: move;");
        var styleStr = sb.ToString();
        // Returning null rather than an empty string leaves the style attribute off the container.
        return string.IsNullOrWhiteSpace(styleStr) ? null : styleStr;
    }

    private string BuildImageClass()
    {
        if (string.IsNullOrWhiteSpace(ImageClass))
            return "block select-none";
        return ("block select-none " + ImageClass).Trim();
    }

    private string BuildImageStyle()
    {
        var sb = new StringBuilder();

        if (ScaleMode == ImageViewerScaleMode.Percentage)
        {
            sb.Append("width: auto; height: auto; max-width: none; max-height: none;");
        }
        else
        {
            sb.Append("width: 100%; height: 100%; object-fit: ");
            sb.Append(GetObjectFit());
            sb.Append(';');
        }

        sb.Append("transform-origin: center; transform: ");
        sb.Append(BuildTransform());
        sb.Append(';');

        // The transition is turned off during a drag so the image follows the pointer without
        // lagging behind it.
        var effectiveTransition = TransitionDurationMs ?? DefaultTransitionDuration;
        if (_isPanning)
        {
            sb.Append("transition: none;");
        }
        else if (effectiveTransition > 0)
        {
            sb.Append("transition: transform ");
            sb.Append(effectiveTransition);
            sb.Append("ms ");
            sb.Append(TransitionTimingFunction);
            sb.Append(';');
        }

        // pointer-events: none sends every pointer event to the container, where the pan handlers
        // are attached.
        sb.Append("will-change: transform; pointer-events: none; user-select: none; -webkit-user-drag: none;");

        // Appended last, so the caller's declarations win over the generated ones for the same
        // property.
        if (!string.IsNullOrWhiteSpace(ImageStyle))
            sb.Append(ImageStyle);

        return sb.ToString();
    }

    private string BuildTransform()
    {
        // In Fit and Cover modes the scale is always 1, and object-fit does the sizing.
        string scaleValue = (ScaleMode == ImageViewerScaleMode.Percentage)
            ? (Math.Max(ScalePercentage, 0) * 0.01).ToCss()
            : 1.0.ToCss();

        string rotationValue = RotationDegrees.ToCss();
        string panXValue = _panOffsetX.ToCss();
        string panYValue = _panOffsetY.ToCss();

        // CSS applies these functions right to left, so rotate and scale happen first and
        // translate moves the result in unrotated screen pixels. That keeps a pointer delta equal
        // to the on-screen movement.
        return $"translate({panXValue}px, {panYValue}px) scale({scaleValue}) rotate({rotationValue}deg)";
    }

    private string GetObjectFit()
    {
        if (ScaleMode == ImageViewerScaleMode.Cover)
            return "cover";
        return "contain";
    }

    public enum ImageViewerScaleMode
    {
        Fit,
        Cover,
        Percentage
    }
}
