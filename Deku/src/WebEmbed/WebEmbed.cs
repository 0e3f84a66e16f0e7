/*
 * Hosts a native WebView inside a given AbsoluteLayout and keeps a process-wide cache of captured
 * screenshots ("mirages") keyed by browser id. The constructor adds the view to the layout, and
 * setting Rect moves it within that layout. SaveMirageAsync captures the view into a MemoryStream
 * held in a static dictionary that every instance shares. The static GetMirageImageStream rewinds
 * and returns that stream, and ClearMirageAsync removes and disposes it. Dispose blanks the page,
 * detaches the view and its handler, then nulls WebView, so Hide and Show must not be called
 * afterwards.
 */
using System.Collections.Concurrent;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.WebEmbed;

public class WebEmbed : IDisposable
{
    public WebView? WebView { get; private set; }

    private AbsoluteLayout _layout;
    private Rect _rect;
    private static readonly ILogger logger = LogManager.GetLogger(typeof(WebEmbed).FullName ?? nameof(WebEmbed));

    /// <summary>
    /// Static so that GetMirageImageStream can serve an image saved by any instance; the dictionary
    /// owns each stream until it is replaced or cleared.
    /// </summary>
    private static ConcurrentDictionary<Guid, MemoryStream> _mirageImageStreams = new ConcurrentDictionary<Guid, MemoryStream>();

    public Rect Rect
    {
        get => _rect;
        set
        {
            _rect = value;
           _layout.SetLayoutBounds(WebView, _rect);
        }
    }

    public WebEmbed(AbsoluteLayout layout)
    {
        _layout = layout;
        WebView = new WebView();
        _layout.Add(WebView);
    }

    public async Task SaveMirageAsync(Guid browserId)
    {
        try
        {
            // A zero-sized view has nothing to capture, so any stale image for this id is dropped
            // instead of kept.
            if (WebView!.Width == 0 || WebView.Height == 0) // WebView is hidden
            {
                await ClearMirageAsync(browserId);
                return;
            }
            var mirageStream = await WebView!.CaptureAsync();
            
            if(mirageStream != null)
            {
                // The capture is copied into memory so the image outlives the capture stream and
                // can be read again on every request.
                var memoryStream = new MemoryStream();
                await mirageStream.CopyToAsync(memoryStream);

                // The previous image for the same id is disposed before AddOrUpdate overwrites the
                // entry, so only one stream per id stays alive.
                if (_mirageImageStreams.TryGetValue(browserId, out var oldStream))
                {
                    await oldStream.DisposeAsync();
                }
                _mirageImageStreams.AddOrUpdate(browserId, memoryStream, (k, v) => memoryStream);
            }
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to save mirage image for browser {browserId}: {e}"));
        }
    }

    public static Stream? GetMirageImageStream(Guid browserId)
    {
        if (_mirageImageStreams.TryGetValue(browserId, out var stream))
        {
            // The same stream object is handed out on every call, so callers should read it
            // without disposing it, since the cache still owns it.
            stream.Position = 0; // Reset position for reading
            return stream;
        }
        return null;
    }

    public async Task ClearMirageAsync(Guid browserId)
    {
        if (_mirageImageStreams.TryRemove(browserId, out var mirageImage))
        {
            await mirageImage.DisposeAsync();
        }
    }

    public void Hide()
    {
        WebView!.IsVisible = false;
    }

    public void Show()
    {
        WebView!.IsVisible = true;
    }

    public void Dispose()
    {
        if (WebView != null)
        {
            // The current page is unloaded before the view leaves the layout.
            WebView.Source = "about:blank";
            _layout?.Remove(WebView);

            // Workaround below to fix WebView issue on Android:
            // https://github.com/dotnet/maui/issues/11528#issuecomment-1506917365

            if (WebView.Handler != null)
            {
                WebView.Handler.DisconnectHandler();
            }

            // A second Dispose call finds WebView null and does nothing.
            WebView = null;
        }
    }
}
