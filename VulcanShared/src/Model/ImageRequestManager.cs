/*
 * Maps image requests to GUIDs in both directions, so a page can refer to an image by ID and later
 * turn the ID back into the request. It also works out static icon URLs for requests that resolve
 * to icons. GetClientInfoMaps creates each client's pair of concurrent maps on demand and stamps
 * its last access. Public-visibility requests, and every request on an IsDeku platform, go to the
 * shared Guid.Empty pair held in _defaultMaps. A timer removes idle clients' pairs but never the
 * shared pair, and ResizeImage rescales an image stream with SkiaSharp independently of the maps.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using SkiaSharp;
using System.IO;

namespace VulcanShared.Model;

public class ImageRequestManager
{
    private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.FullName);

    private object _clientInfoMapLock = new object();
    /// <summary>
    /// This is the ID-to-request direction, one map per client; GetImageRequestId and
    /// RemoveFromCache keep it in step with _clientInfoImageIdLookup.
    /// </summary>
    private Dictionary<Guid, ConcurrentDictionary<Guid, ImageRequest>> _clientInfoImageRequestLookup;
    /// <summary>
    /// This is the request-to-ID direction; because ImageRequest is the key, two requests that
    /// compare equal share one ID.
    /// </summary>
    private Dictionary<Guid, ConcurrentDictionary<ImageRequest, Guid>> _clientInfoImageIdLookup;
    private Dictionary<Guid, DateTime> _clientInfoLastAccessed;
    /// <summary>
    /// The Guid.Empty pair is fetched once in the constructor, so GetImageRequest can read it
    /// without taking the lock.
    /// </summary>
    private (ConcurrentDictionary<Guid, ImageRequest>, ConcurrentDictionary<ImageRequest, Guid>) _defaultMaps;
    private System.Threading.Timer? _cleanupTimer;
    private TimeSpan _idleTimeBeforeCleanup = TimeSpan.FromMinutes(1);
    private TimeSpan _cleanupInterval = TimeSpan.FromMinutes(1);
    private bool _isDeku = false;
    private const bool DISABLE_DEKU_CLIENT_GUID_MATCHING = true;

    public static int SMALL_ICON_SIZE = 64;
    public static int MEDIUM_ICON_SIZE = 128;
    public static int LARGE_ICON_SIZE = 2048;
    private string thoughtIconBasePath = "/_content/VulcanShared/thticons";
    /// <summary>
    /// Lower-case extensions that have their own file-&lt;ext&gt;.svg under file-types; any other
    /// extension falls back to a generic icon.
    /// </summary>
    private static string[] fileTypesWithIcons = new[] { "aac", "ai", "ase", "asp", "aspx", "avi", "bmp", "cpp", "cad", "cfm", "cgi", "csh", "css", "csv", "dmg", "doc", "docx", "eps", "epub", "exe", "flash", "flv", "font", "gif", "gpx", "gzip", "html", "ics", "iso", "jar", "java", "jpg", "js", "jsp", "log", "max", "md", "mkv", "mov", "mp3", "mp4", "mpg", "obj", "otf", "pdf", "php", "png", "pptx", "psd", "py", "rar", "raw", "rss", "rtf", "ruby", "sketch", "sql", "srt", "svg", "tif", "tiff", "ttf", "txt", "wav", "xlsx", "xml", "zip", "braintour" };

    public ImageRequestManager(WelreLio.Core.BackendPlatformInfo backendPlatformInfo)
    {
        _isDeku = backendPlatformInfo.IsDeku;
        _clientInfoImageRequestLookup = new Dictionary<Guid, ConcurrentDictionary<Guid, ImageRequest>>();
        _clientInfoImageIdLookup = new Dictionary<Guid, ConcurrentDictionary<ImageRequest, Guid>>();
        _clientInfoLastAccessed = new Dictionary<Guid, DateTime>();
        // This also registers the shared pair in both dictionaries, so GetImageRequestId for a
        // public request writes into the same maps this field points at.
        _defaultMaps = GetClientInfoMaps(Guid.Empty);

        if (!_isDeku)
        {
            _cleanupTimer = new System.Threading.Timer(CleanupOldClientInfos, null, _cleanupInterval, _cleanupInterval);
        }
    }

    /// <summary>
    /// GetImageRequest passes a null visibility, so a lookup keeps the caller's own ID and relies
    /// on the later fallback to the shared maps.
    /// </summary>
    private Guid ProcessClientId(Guid clientId, BrainVisibility? visibility)
    {
        if (_isDeku)
        {
            return Guid.Empty;
        }

        if (visibility != null && visibility == BrainVisibility.Public)
        {
            // For these visibility settings, the image requests will be shared by all clients.
            return Guid.Empty;
        }

        return clientId;
    }

    public ImageRequest? GetImageRequest(Guid clientId, Guid imageId)
    {
        clientId = ProcessClientId(clientId, null);

        // A Guid.Empty caller skips the per-client dictionaries and only checks the shared maps.
        if (clientId != Guid.Empty)
        {
            lock (_clientInfoMapLock)
            {
                if (_clientInfoImageRequestLookup.TryGetValue(clientId, out var imageRequestMap) && imageRequestMap.TryGetValue(imageId, out var imageRequest))
                {
                    return imageRequest;
                }
            }
        }

        // Check shared cache
        if (_defaultMaps.Item1.TryGetValue(imageId, out var sharedImageRequest))
        {
            return sharedImageRequest;
        }

        return null;
    }

    /// <summary>
    /// Icon requests become a resources path, previewable files become a file-types path chosen by
    /// extension, and anything else becomes a question mark.
    /// </summary>
    public string GetRedirectTarget(ImageRequest imageRequest)
    {
        string redirect;
        if (imageRequest.RequestType == ImageRequestType.Icon && imageRequest.Path != null)
        {
            string iconKey = imageRequest.Path;
            if (iconKey.EndsWith(".png"))
            {
                iconKey = iconKey.Remove(iconKey.Length - 4);
            }
            // Keeps the text after the last dot, or the whole string if there is no dot. For
            // example, "Doc.Type.Folder.png" loses ".png", then yields "Folder", which maps to
            // folder-2.svg.
            iconKey = iconKey.Substring(iconKey.LastIndexOf(".") + 1);

            if (iconKey == "MultipleFileTypes")
            {
                redirect = thoughtIconBasePath + $"/resources/file-copies.svg";
            }
            else if (iconKey == "ExternalFile")
            {
                redirect = thoughtIconBasePath + $"/resources/file.svg";
            }
            else if (iconKey == "Folder")
            {
                redirect = thoughtIconBasePath + $"/resources/folder-2.svg";
            }
            else if (iconKey == "Url")
            {
                redirect = thoughtIconBasePath + $"/resources/web-hyperlink.svg";
            }
            else if (iconKey == "Mail")
            {
                redirect = thoughtIconBasePath + $"/resources/at-sign-2.svg";
            }
            else
            {
                // Any other key is assumed to have a matching PNG; for example, "pdf" gives
                // /resources/pdf.png.
                redirect = thoughtIconBasePath + $"/resources/{iconKey}.png";
            }
        }
        else if (imageRequest.RequestType == ImageRequestType.Previewable)
        {
            string fileType = "file";

            // Drops the first character of the path and lower-cases the rest before taking the
            // extension, so "/Docs/Report.PDF" gives ".pdf".
            var extension = Path.GetExtension(imageRequest.Path!.Substring(1).ToLower());

            if (!string.IsNullOrEmpty(extension))
            {
                string extensionWithoutDot = extension.Substring(1);

                // The video and audio lists are checked before fileTypesWithIcons, so an extension
                // found in both gets the generic video or audio icon.
                if (AttachmentPreviewHelper.ExtensionsForVideoFiles.Contains(extensionWithoutDot))
                {
                    fileType = "file-video";
                }
                else if (AttachmentPreviewHelper.ExtensionsForAudioFiles.Contains(extensionWithoutDot))
                {
                    fileType = "file-audio";
                }
                else if (fileTypesWithIcons.Contains(extensionWithoutDot))
                {
                    fileType = "file-" + extensionWithoutDot;
                }
            }

            // "Report.PDF" ends as file-types/file-pdf.svg; an unknown or missing extension gives
            // file-types/file.svg.
            redirect = thoughtIconBasePath + $"/file-types/{fileType}.svg";
        }
        else
        {
            redirect = thoughtIconBasePath + $"/resources/question-mark.svg";
        }
        return redirect;
    }

    public enum IconType
    {
        Undefined = 0,
        Wikipedia = 1,
        YouTube = 2,
        Vimeo = 3,
        X = 4,
    }

    /// <summary>
    /// Returns null for Undefined and for any value not listed.
    /// </summary>
    public string? GetRedirectTarget(IconType iconType)
    {
        switch (iconType)
        {
            case IconType.Wikipedia:
                return "_content/Venus/icons/logo-wikipedia.svg";
            case IconType.YouTube:
                return "_content/Venus/icons/logo-youtube.svg";
            case IconType.Vimeo:
                return "_content/Venus/icons/logo-vimeo.svg";
            case IconType.X:
                return "_content/Venus/icons/logo-x.svg";
        }
        return null;
    }

    public bool RemoveFromCache(Guid clientId, ImageRequest imageRequest, BrainVisibility visibility)
    {
        // Must be called with the same client ID and visibility that produced the ID, or the
        // lookup lands in a different pair; both directions are removed so the old ID stops
        // resolving.
        clientId = ProcessClientId(clientId, visibility);
        var maps = GetClientInfoMaps(clientId);

        if (maps.Item2.ContainsKey(imageRequest))
        {
            var imageId = maps.Item2[imageRequest];
            maps.Item2.TryRemove(imageRequest, out _);
            maps.Item1.TryRemove(imageId, out _);
            return true;
        }
        return false;
    }

    private (ConcurrentDictionary<Guid, ImageRequest>, ConcurrentDictionary<ImageRequest, Guid>) GetClientInfoMaps(Guid clientId)
    {
        ConcurrentDictionary<Guid, ImageRequest> clientImageRequestMap;
        ConcurrentDictionary<ImageRequest, Guid> clientImageIdMap;

        lock (_clientInfoMapLock)
        {
            _clientInfoLastAccessed[clientId] = DateTime.UtcNow;

            // Both maps for a client are created together under the lock, so finding the ID map
            // means the request map exists too.
            if (!_clientInfoImageIdLookup.TryGetValue(clientId, out clientImageIdMap!))
            {
                clientImageIdMap = new ConcurrentDictionary<ImageRequest, Guid>();
                _clientInfoImageIdLookup.Add(clientId, clientImageIdMap);

                clientImageRequestMap = new ConcurrentDictionary<Guid, ImageRequest>();
                _clientInfoImageRequestLookup.Add(clientId, clientImageRequestMap);
            }
            else
            {
                clientImageRequestMap = _clientInfoImageRequestLookup[clientId];
            }
        }

        return (clientImageRequestMap, clientImageIdMap);
    }

    public Guid GetImageRequestId(Guid clientId, ImageRequest imageRequest, BrainVisibility visibility)
    {
        clientId = ProcessClientId(clientId, visibility);
        var maps = GetClientInfoMaps(clientId);

        // The factory runs only when the request has no ID yet in this pair; it stores the reverse
        // entry before returning the new ID, so GetImageRequest can resolve it straight away.
        return maps.Item2.GetOrAdd(imageRequest, key =>
        {
            Guid newImageId = Guid.NewGuid();
            maps.Item1[newImageId] = key;
            return newImageId;
        });
    }

    /// <summary>
    /// If SkiaSharp cannot decode the data, this returns the original stream with didSucceed false;
    /// otherwise it returns a new MemoryStream holding the re-encoded image.
    /// </summary>
    public Stream ResizeImage(Stream stream, int maxWidth, int maxHeight, out bool didSucceed, SKFilterQuality quality = SKFilterQuality.High)
    {
        using SKBitmap bm = SKBitmap.Decode(stream);
        if (bm == null)
        {
            didSucceed = false;
            return stream;
        }

        int newHeight, newWidth;
        // With a square box, the longer side is capped and the other side is scaled to keep the
        // aspect ratio; images smaller than the box are not enlarged.
        if (maxHeight == maxWidth)
        {
            // A square image takes the height branch, because Max then equals Height.
            if (Math.Max(bm.Width, bm.Height) == bm.Height)
            {
                // Height is the max dimension
                newHeight = Math.Min(bm.Height, maxHeight);
                newWidth = newHeight * bm.Width / bm.Height;
            }
            else
            {
                // Width is max dimension
                newWidth = Math.Min(bm.Width, maxWidth);
                // A 400x200 image with a 128 box gives newWidth 128 and newHeight 128*200/400 =
                // 64.
                newHeight = newWidth * bm.Height / bm.Width;
            }
        }
        else
        {
            // Make a rectangle bitmap
            newHeight = maxHeight;
            // With unequal limits, the image is stretched to exactly maxWidth by maxHeight,
            // ignoring its aspect ratio.
            newWidth = maxWidth;
        }

        using SKBitmap resized = bm.Resize(new SKImageInfo(newWidth, newHeight), quality);

        using SKImage image = SKImage.FromBitmap(resized);
        using SKData data = image.Encode();

        didSucceed = true;
        return new MemoryStream(data.ToArray());
    }

    private void CleanupOldClientInfos(object? state)
    {
        DateTime now = DateTime.UtcNow;
        lock (_clientInfoMapLock)
        {
            // The idle keys are snapshotted with ToList so the dictionaries can change inside the
            // loop; Guid.Empty is skipped so the shared pair stays registered.
            foreach (var clientIdToRemove in _clientInfoLastAccessed
                .Where(kv => now - kv.Value > _idleTimeBeforeCleanup && kv.Key != Guid.Empty)
                .Select(kv => kv.Key)
                .ToList())
            {
                // Removing a client's pair makes every ID issued to that client resolve to null in
                // GetImageRequest.
                _clientInfoImageIdLookup.Remove(clientIdToRemove, out _);
                _clientInfoImageRequestLookup.Remove(clientIdToRemove, out _);
                _clientInfoLastAccessed.Remove(clientIdToRemove);
            }
        }
    }

    ~ImageRequestManager()
    {
        _cleanupTimer?.Dispose();
    }
}
