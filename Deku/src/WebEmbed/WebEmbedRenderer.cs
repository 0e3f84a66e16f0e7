/*
 * Implements IWebEmbedRenderer by placing a WebEmbedControl in a render tree and forwarding calls
 * and events to it. Render builds a fragment that passes source, classes and style to the control.
 * The reference-capture callback stores the created control and wires its navigation events to
 * this object's OnNavigatedEvent and OnNavigatingEvent. Navigation calls and
 * CanGoBack/CanGoForward delegate to the captured control, and do nothing or return false until a
 * control has been captured.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Services;
using WebNavigatedEventArgs = VulcanShared.Services.WebNavigatedEventArgs;
using WebNavigatingEventArgs = VulcanShared.Services.WebNavigatingEventArgs;

namespace Deku.WebEmbed;

public class WebEmbedRenderer : IWebEmbedRenderer, IDisposable
{
    public WebEmbedControl? WebEmbedControl { get; private set; }

    public bool CanGoBack => WebEmbedControl?.CanGoBack ?? false;
    public bool CanGoForward => WebEmbedControl?.CanGoForward ?? false;

    /// <summary>
    /// The control's lambda reads this property each time it fires, so assigning a new handler
    /// later still takes effect without re-subscribing.
    /// </summary>
    public EventHandler<WebNavigatedEventArgs>? OnNavigatedEvent { get; set; }
    public Func<object, WebNavigatingEventArgs, Task>? OnNavigatingEvent { get; set; }

    public RenderFragment Render(string source, string classes, string style, bool ignoreOverlay = false)
    {
        return new RenderFragment(builder =>
        {
            // Sequence numbers 0 to 4 are fixed constants so Blazor can diff the fragment across
            // renders.
            builder.OpenComponent<WebEmbedControl>(0);
            builder.AddAttribute(1, "Source", source);
            builder.AddAttribute(2, "Classes", classes);
            builder.AddAttribute(3, "Style", style);

            // Capture can run again when a new control instance is created; the previous control's
            // navigating handler is removed before the new one is wired.
            builder.AddComponentReferenceCapture(4, obj =>
            {
                if(this.WebEmbedControl != null)
                {
                    this.WebEmbedControl.OnNavigatedEvent -= this.OnNavigatedEvent;
                    this.WebEmbedControl.OnNavigatingEvent -= this.HandleNavigatingEvent;
                }
                this.WebEmbedControl = (WebEmbedControl)obj;
                this.WebEmbedControl.OnNavigatedEvent += (s,e) => OnNavigatedEvent?.Invoke(s, e);
                this.WebEmbedControl.OnNavigatingEvent += this.HandleNavigatingEvent;
            });

            builder.CloseComponent();
        });
    }

    /// <summary>
    /// Wrapping the consumer lets it be replaced without re-subscribing, and catches its exceptions
    /// so they do not reach the control.
    /// </summary>
    private async Task HandleNavigatingEvent(object sender, WebNavigatingEventArgs e)
    {
        if (OnNavigatingEvent != null)
        {
            try
            {
                await OnNavigatingEvent.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                // Handle any exceptions from browser navigation filter service
                // This prevents navigation filtering errors from crashing the app
            }
        }
    }

    public void GoBack()
    {
        WebEmbedControl?.GoBack();
    }

    public void GoForward()
    {
        WebEmbedControl?.GoForward();
    }

    public void Reload()
    {
        WebEmbedControl?.Reload();
    }

    public void Navigate(string url)
    {
        WebEmbedControl?.Navigate(url);
    }

    public void SetHidden(bool hidden)
    {
        // Hide not implemented for AndroidWebEmbedRenderer
    }

    /// <summary>
    /// Removes this renderer's handlers from the captured control; the control itself is not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        if (this.WebEmbedControl != null)
        {
            this.WebEmbedControl.OnNavigatedEvent -= this.OnNavigatedEvent;
            this.WebEmbedControl.OnNavigatingEvent -= this.HandleNavigatingEvent;
        }
    }
}
