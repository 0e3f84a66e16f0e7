using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading.Tasks;

namespace Venus.Controls;

public class MediaViewer : VenusComponentBase
{
    private ElementReference _mediaRef;
    private string? _lastUrl;

    /// <summary>
    /// Gets or sets the URL of the media file to display
    /// </summary>
    [Parameter] public string? Url { get; set; }

    /// <summary>
    /// Gets or sets whether to autoplay the media
    /// </summary>
    [Parameter] public bool Autoplay { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to loop the media
    /// </summary>
    [Parameter] public bool Loop { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to show native HTML5 controls.
    /// If false, controls are rendered without native controls.
    /// </summary>
    [Parameter] public bool ShowNativeControls { get; set; } = false;

    /// <summary>
    /// Gets or sets whether this is an audio file (affects styling)
    /// </summary>
    [Parameter] public bool IsAudio { get; set; }

    /// <summary>
    /// Gets or sets additional CSS classes to apply
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Gets or sets additional CSS styles to apply
    /// </summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when metadata is loaded
    /// </summary>
    [Parameter] public EventCallback<MediaMetadata> OnLoadedMetadataCallback { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked on time update
    /// </summary>
    [Parameter] public EventCallback<double> OnTimeUpdateCallback { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when playback starts
    /// </summary>
    [Parameter] public EventCallback OnPlayCallback { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when playback pauses
    /// </summary>
    [Parameter] public EventCallback OnPauseCallback { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when playback ends
    /// </summary>
    [Parameter] public EventCallback OnEndedCallback { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked on volume change
    /// </summary>
    [Parameter] public EventCallback<double> OnVolumeChangeCallback { get; set; }

    /// <summary>
    /// Audio and video use disjoint sequence numbers (0-14 and 15-29) so the diff treats switching
    /// IsAudio as replacing the element rather than patching attributes across tags.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (IsAudio)
        {
            __builder.OpenElement(0, "audio");
            __builder.AddAttribute(1, "src", Url);
            __builder.AddAttribute(2, "class", BuildMediaClass());
            __builder.AddAttribute(3, "style", BuildMediaStyle());
            __builder.AddAttribute(4, "loop", Loop);
            __builder.AddAttribute(5, "controls", ShowNativeControls);
            // Preload is fixed to metadata so loadedmetadata can fire without downloading the
            // whole file.
            __builder.AddAttribute(6, "preload", "metadata");
            __builder.AddAttribute(7, "autoplay", Autoplay);
            __builder.AddAttribute(8, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnLoadedMetadata));
            __builder.AddAttribute(9, "ontimeupdate", EventCallback.Factory.Create<EventArgs>(this, OnTimeUpdate));
            __builder.AddAttribute(10, "onplay", EventCallback.Factory.Create<EventArgs>(this, OnPlay));
            __builder.AddAttribute(11, "onpause", EventCallback.Factory.Create<EventArgs>(this, OnPause));
            __builder.AddAttribute(12, "onended", EventCallback.Factory.Create<EventArgs>(this, OnEnded));
            __builder.AddAttribute(13, "onvolumechange", EventCallback.Factory.Create<EventArgs>(this, OnVolumeChange));
            // The captured reference is replaced on every render of the element and stays default
            // until the first render completes.
            __builder.AddElementReferenceCapture(14, value => _mediaRef = value);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(15, "video");
        __builder.AddAttribute(16, "src", Url);
        __builder.AddAttribute(17, "class", BuildMediaClass());
        __builder.AddAttribute(18, "style", BuildMediaStyle());
        __builder.AddAttribute(19, "loop", Loop);
        __builder.AddAttribute(20, "controls", ShowNativeControls);
        __builder.AddAttribute(21, "preload", "metadata");
        __builder.AddAttribute(22, "autoplay", Autoplay);
        __builder.AddAttribute(23, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnLoadedMetadata));
        __builder.AddAttribute(24, "ontimeupdate", EventCallback.Factory.Create<EventArgs>(this, OnTimeUpdate));
        __builder.AddAttribute(25, "onplay", EventCallback.Factory.Create<EventArgs>(this, OnPlay));
        __builder.AddAttribute(26, "onpause", EventCallback.Factory.Create<EventArgs>(this, OnPause));
        __builder.AddAttribute(27, "onended", EventCallback.Factory.Create<EventArgs>(this, OnEnded));
        __builder.AddAttribute(28, "onvolumechange", EventCallback.Factory.Create<EventArgs>(this, OnVolumeChange));
        __builder.AddElementReferenceCapture(29, value => _mediaRef = value);
        __builder.CloseElement();
    }

    /// <summary>
    /// Only records the URL; a changed Url reaches the browser through the src attribute on the
    /// next render.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Url != _lastUrl)
        {
            _lastUrl = Url;
        }
    }

    /// <summary>
    /// Handles the media loaded metadata event
    /// </summary>
    private async Task OnLoadedMetadata()
    {
        if (OnLoadedMetadataCallback.HasDelegate)
        {
            // The metadata is a fresh instance with all fields zero; nothing is read from the
            // element.
            await OnLoadedMetadataCallback.InvokeAsync(new MediaMetadata());
        }
    }

    /// <summary>
    /// Handles the media time update event
    /// </summary>
    private async Task OnTimeUpdate()
    {
        if (OnTimeUpdateCallback.HasDelegate)
        {
            // Always reports zero rather than the element's current time.
            await OnTimeUpdateCallback.InvokeAsync(0);
        }
    }

    /// <summary>
    /// Handles the media play event
    /// </summary>
    private async Task OnPlay()
    {
        if (OnPlayCallback.HasDelegate)
        {
            await OnPlayCallback.InvokeAsync();
        }
    }

    /// <summary>
    /// Handles the media pause event
    /// </summary>
    private async Task OnPause()
    {
        if (OnPauseCallback.HasDelegate)
        {
            await OnPauseCallback.InvokeAsync();
        }
    }

    /// <summary>
    /// Handles the media ended event
    /// </summary>
    private async Task OnEnded()
    {
        if (OnEndedCallback.HasDelegate)
        {
            await OnEndedCallback.InvokeAsync();
        }
    }

    /// <summary>
    /// Handles the media volume change event
    /// </summary>
    private async Task OnVolumeChange()
    {
        if (OnVolumeChangeCallback.HasDelegate)
        {
            // Always reports 1.0 regardless of the element's actual volume.
            await OnVolumeChangeCallback.InvokeAsync(1.0);
        }
    }

    /// <summary>
    /// Native audio controls keep only the caller's classes so the browser's own control sizing is
    /// not overridden; every other case gets block layout, and full size only when no classes are
    /// given.
    /// </summary>
    private string BuildMediaClass()
    {
        if (IsAudio && ShowNativeControls)
        {
            return Class ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(Class))
        {
            return "block w-full h-full";
        }
        // Example: Class "rounded" yields "block rounded"; the Trim strips a trailing space from
        // Class.
        return ("block " + Class).Trim();
    }

    /// <summary>
    /// Caller styles are appended after the defaults, so a caller declaration of the same property
    /// wins in CSS.
    /// </summary>
    private string BuildMediaStyle()
    {
        if (IsAudio && ShowNativeControls)
        {
            return Style ?? string.Empty;
        }
        var style = new System.Text.StringBuilder();

        if (IsAudio)
        {
            // Audio controls are usually smaller
            style.Append("width: 100%; height: auto;");
        }
        else
        {
            style.Append("width: 100%; height: 100%; object-fit: contain;");
        }

        if (!string.IsNullOrWhiteSpace(Style))
        {
            // Appended without a separator, so the default string must keep its trailing semicolon
            // for this to parse.
            style.Append(Style);
        }
        return style.ToString();
    }

    /// <summary>
    /// Gets the element reference for the media element
    /// </summary>
    public ElementReference GetMediaElement() => _mediaRef;

    /// <summary>
    /// Payload for OnLoadedMetadataCallback; all values default to zero.
    /// </summary>
    public class MediaMetadata
    {
        public double Duration { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
