/*
 * Serves the local HTTP server's routes: each public method marked with UrlRoute is found by its
 * route identifier and called with the request, the response and the URL-decoded path segments as
 * string arguments. Handlers resolve what to send in one of three ways: from temporary ids held by
 * the download and image request managers, from brain attachments read through the blob store
 * after a readiness check, or from files under configured directories that are checked to stay
 * inside them. Every successful path ends in one of the two FileAsync overloads, which set headers
 * and copy a stream into the response. Missing, unreadable or not-ready items get a 404 body from
 * NotFoundAsync.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using SkiaSharp;
using System.IO;
using System.Net;
using System;
using System.Web;
using MimeTypeMap = Deku.MimeTypes;
using WelreLio.Core;
using VulcanShared.Model;
using Venus;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Data;
using static WelreLio.Sys.Extensions;
using WelreLio.Sys.Logging;
using WelreLio.Core.FileSystem;

namespace Deku.HttpServer;

/// <summary>
/// All fields are readonly and set once in the constructor, so route handlers keep no per-request
/// state on the instance.
/// </summary>
public class Controller
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.HttpServer.Controller");
    private readonly ICoreBlobStore _coreBlobStore;
    private readonly FileDownloadManager _fileDownloadManager;
    private readonly BrainProvider _brainProvider;
    private readonly VenusConfiguration _venusConfiguration;
    private readonly ImageRequestManager _imageRequestManager;
    private readonly VulcanConfiguration _vulcanConfiguration;
    private readonly IClientLogic _clientLogic;
    private readonly VulcanClientInfo _clientInfo;
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
    private readonly LightSyncedBrainAttachmentHelper.Factory _lightSyncedBrainAttachmentHelperFactory;

    /// <summary>
    /// Milliseconds, compared against Stopwatch.ElapsedMilliseconds. One budget covers both the
    /// wait for a pasted image file to appear and the retries to open it, because both loops read
    /// the same stopwatch.
    /// </summary>
    private const long MAX_WAIT_TIME = 5000;

    public Controller(ICoreBlobStore coreBlobStore, FileDownloadManager fileDownloadManager, BrainProvider brainProvider, VenusConfiguration venusConfiguration, ImageRequestManager imageRequestManager, VulcanConfiguration vulcanConfiguration, IClientLogic clientLogic, VulcanClientInfo clientInfo, ApplicationFilePathResolver applicationFilePathResolver, BackendPlatformInfo backendPlatformInfo, IBrainFilePathResolverFactory brainFilePathResolverFactory, LightSyncedBrainAttachmentHelper.Factory lightSyncedBrainAttachmentHelperFactory)
    {
        _coreBlobStore = coreBlobStore;
        _fileDownloadManager = fileDownloadManager;
        _brainProvider = brainProvider;
        _venusConfiguration = venusConfiguration;
        _imageRequestManager = imageRequestManager;
        _vulcanConfiguration = vulcanConfiguration;
        _clientLogic = clientLogic;
        _clientInfo = clientInfo;
        _applicationFilePathResolver = applicationFilePathResolver;
        _backendPlatformInfo = backendPlatformInfo;
        _brainFilePathResolverFactory = brainFilePathResolverFactory;
        _lightSyncedBrainAttachmentHelperFactory = lightSyncedBrainAttachmentHelperFactory;
    }

    /// <summary>
    /// Inline variant: no filename reaches FileAsync, so no Content-Disposition header is added and
    /// the browser can show the file instead of saving it. Guid.Parse throws on a malformed id, and
    /// the exception propagates to the server's request handler.
    /// </summary>
    [UrlRoute("file-display")]
    public async Task DisplayFileAsync(HttpListenerRequest request, HttpListenerResponse response, string tempIdString)
    {
        Guid tempId = Guid.Parse(tempIdString);
        await DownloadFileAsync(request, response, tempId, true);
    }

    /// <summary>
    /// Same lookup as file-display, but it passes the name so the response carries
    /// Content-Disposition: attachment.
    /// </summary>
    [UrlRoute("file-download")]
    public async Task DownloadFileAsync(HttpListenerRequest request, HttpListenerResponse response, string tempIdString)
    {
        Guid tempId = Guid.Parse(tempIdString);
        await DownloadFileAsync(request, response, tempId, false);
    }

    /// <summary>
    /// Looks up the temp id scoped to this client id. A target carries either an attachment, read
    /// through the blob store once readiness is verified, or a local path, opened directly. The
    /// attachment wins when both are set, and a target with neither throws.
    /// </summary>
    private async Task DownloadFileAsync(HttpListenerRequest request, HttpListenerResponse response, Guid tempId, bool isForDisplay)
    {
        var downloadTarget = _fileDownloadManager.GetDownloadTarget(_clientInfo.ClientId, tempId);
        if (downloadTarget == null)
        {
            await NotFoundAsync(response);
            return;
        }

        Stream stream;
        string filename;
        if (downloadTarget.Attachment != null)
        {
            // Access is resolved for the current user against the attachment's own brain, not a
            // brain taken from the URL.
            AccessContext accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId, downloadTarget.Attachment.BrainId);
            bool isReady = await VerifyFileIsReadyAsync(accessContext, downloadTarget.Attachment);
            if (isReady)
            {
                var response2 = await _coreBlobStore.ReadAttachmentAsync(accessContext, downloadTarget.Attachment);
                // A null stream in the blob store result maps to 404 instead of failing later
                // inside FileAsync.
                if (response2.Stream == null)
                {
                    await NotFoundAsync(response);
                    return;
                }
                stream = response2.Stream;
                filename = downloadTarget.Attachment.Name;
            }
            else
            {
                await NotFoundAsync(response);
                return;
            }
        }
        else if (downloadTarget.Path != null)
        {
            filename = Path.GetFileName(downloadTarget.Path);
            // File.OpenRead throws if the path no longer exists, and that exception leaves the
            // handler.
            stream = File.OpenRead(downloadTarget.Path);
        }
        else
        {
            throw new Exception("Invalid download target");
        }

        // Disposes whichever stream was chosen once the body is written, including when FileAsync
        // swallows a streaming error.
        await using var streamScope = stream;
        // The content type comes from the name's extension: the stored attachment name, or the
        // file-name part of the path.
        string contentType = MimeTypeMap.GetMimeType(filename);
        if (isForDisplay)
        {
            // .log files are forced to text/plain only in display mode, so the browser renders
            // them. Downloads keep the mapped type.
            if (Path.GetExtension(filename).Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                contentType = "text/plain";
            }
            // This is the only route that uses the overload taking the request, so Range headers
            // are honored here and nowhere else.
            await FileAsync(request, response, stream, contentType);
        }
        else
        {
            await FileAsync(request, response, stream, contentType, filename);
        }
    }

    /// <summary>
    /// Builds a new helper for the current user on every call. Its boolean result decides between
    /// serving the attachment and answering 404 in every attachment route.
    /// </summary>
    private async Task<bool> VerifyFileIsReadyAsync(AccessContext accessContext, Attachment attachment)
    {
        var helper = await _lightSyncedBrainAttachmentHelperFactory.CreateAsync(_clientInfo.UserId, null);
        return await helper.BeginTakeActionOnAttachmentAsync(attachment, null, false);
    }
    
    /// <summary>
    /// Uses the user id from the URL, not _clientInfo. When the brain can't be got locally, the
    /// thumbnail is fetched through the server connector; otherwise the local thumbnail file is
    /// served.
    /// </summary>
    [UrlRoute("brain-thumb")]
    public async Task GetBrainThumbnailAsync(HttpListenerRequest request, HttpListenerResponse response, string brainIdString, string userIdString, string? dummyImageId = null)
    {
        var brainId = Guid.Parse(brainIdString);
        var userId = Guid.Parse(userIdString);
        var brain = await _brainProvider.TryGetBrainAsync(userId, brainId);

        if (brain == null)
        {
            var serverLogic = await _clientLogic.GetServerLogicConnectorAsync(userId);
            var brainThumbResponse = await serverLogic.GetBrainThumbnailAsync(brainId);
            if (brainThumbResponse.IsSuccess())
            {
                // The null-forgiving operator relies on a successful response carrying a stream.
                var thumbStream = brainThumbResponse.Stream!;
                // Labelled PNG whatever the server actually returned.
                await FileAsync(response, thumbStream, MimeTypeMap.GetMimeType(".png"));
            }
            else
            {
                await NotFoundAsync(response);
            }
            return;
        }

        var filename = await _clientLogic.GetBrainThumbnailPathAsync(brain);

        // A null path means no thumbnail file is known for this brain.
        if (filename == null)
        {
            await NotFoundAsync(response);
            return;
        }

        await using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
        await FileAsync(response, stream, MimeTypeMap.GetMimeType(filename));
    }
        
    [UrlRoute("favicon")]
    public async Task GetFaviconAsync(HttpListenerRequest request, HttpListenerResponse response, string filename)
    {
        //many iframes request favicon
        if (filename.StartsWith(".") || !filename.Contains("-favicon"))
        {
            // Rejected names never touch the disk. For example, 'abc-favicon.png' passes, while
            // '.x-favicon' and 'favicon.ico' are turned away.
            await NotFoundAsync(response);
            return;
        }

        var filepath = Path.Combine(_venusConfiguration.FaviconCachePath, filename);
        // Path.Combine with a rooted filename discards the base directory, so the containment
        // check also covers that case as well as '..' segments. The file must exist as well.
        if (!IsPathInsideDirectory(_venusConfiguration.FaviconCachePath, filepath) || !File.Exists(filepath))
        {
            await NotFoundAsync(response);
            return;
        }
        await using var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
        await FileAsync(response, stream, MimeTypeMap.GetMimeType(filename));
    }

    [UrlRoute("stock-icons")]
    public async Task GetStockIconAsync(HttpListenerRequest request, HttpListenerResponse response, string category, string iconId)
    {
        // Segments arrive already URL-decoded by the router, so an encoded '/' or '..' can appear
        // inside one. The dot-prefix test plus IsPathInsideDirectory keep the result under the
        // stock icons folder.
        if (category.StartsWith(".") 
            || iconId.StartsWith("."))
        {
            await NotFoundAsync(response);
            return;
        }
        var stockIconsDir = _applicationFilePathResolver.ResolveStockIconsDir();
        var filePath = $"{stockIconsDir}/{category}/{iconId}";
        if (!IsPathInsideDirectory(stockIconsDir, filePath) || !File.Exists(filePath))
        {
            await NotFoundAsync(response);
            return;
        }
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        // Always sent as SVG regardless of the file's extension.
        await FileAsync(response, stream, "image/svg+xml");
    }


    [UrlRoute("notes-image-request")]
    public async Task GetNotesImageAsync(HttpListenerRequest request, HttpListenerResponse response, string brainIdString, string filename)
    {
        // Tries three sources in order: an attachment whose id is the filename without its
        // extension, an attachment matched by the HTML note image filename, then a file under the
        // pasted images directory that may still be downloading.
        var brainId = Guid.Parse(brainIdString);
        var userId = _clientInfo.UserId;
        // A non-GUID name gets 404 here, so the later lookups only ever see GUID names. For
        // example, '<guid>.png' parses, while 'image.png' stops here.
        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filename), out var attachmentId))
        {
            await NotFoundAsync(response);
            return;
        }
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);
        // A NoValue access type ends the request before any attachment lookup.
        if (accessContext.AccessType == AccessType.NoValue)
        {
            await NotFoundAsync(response);
            return;
        }

        var attachment = await _brainProvider.GetAttachmentForImageRequestAsync(userId, brainId, attachmentId);
        // Content type follows the requested filename's extension, not the attachment's stored
        // name.
        var contentType = MimeTypeMap.GetMimeType(filename);
        if (attachment != null)
        {
            var isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
            if (isReady)
            {
                var response2 = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                // This using only disposes the stream; the same stream object is what FileAsync
                // copies.
                await using var attachmentStream = response2.Stream;
                await FileAsync(response, response2.Stream!, contentType);
            }
            else
            {
                await NotFoundAsync(response);
            }
            return;
        }

        attachment = await _brainProvider.GetAttachmentForHtmlNoteImageRequestAsync(userId, brainId, filename);
        if (attachment != null)
        {
            var isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
            if (isReady)
            {
                var response2 = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
                await using var attachmentStream = response2.Stream;
                await FileAsync(response, response2.Stream!, contentType);
            }
            else
            {
                await NotFoundAsync(response);
            }
            return;
        }

        // Last fallback: images stored in the .data/md-images subfolder of the configured
        // pasted-images directory.
        var imagesDir = _vulcanConfiguration.PastedNotesImagesDirectory + "/.data/md-images/";
        var path = imagesDir + filename;
        if (!IsPathInsideDirectory(imagesDir, path))
        {
            await NotFoundAsync(response);
            return;
        }
        // If no image download started within the last 30 seconds, this fallback answers 404
        // without looking at the disk.
        if ((DateTime.UtcNow - FileManager.LastImageDownloadStartTime).TotalSeconds < 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 100 ms until the file exists with a non-zero length or 5000 ms pass. For
            // example, a file appearing after 1.2 s is found on roughly the thirteenth check.
            while ((!File.Exists(path) || new FileInfo(path).Length == 0) && sw.ElapsedMilliseconds < MAX_WAIT_TIME)
            {
                await Task.Delay(100);
            }

            // A file that exists but is still empty after the wait is not rejected here; it goes
            // on to the open loop.
            if (!File.Exists(path))
            {
                await NotFoundAsync(response);
                return;
            }

            // The remaining time on the same stopwatch bounds these retries. FileAsync handles
            // copy errors itself, so the IOException caught below comes mainly from opening a file
            // still held by its writer.
            while (sw.ElapsedMilliseconds < MAX_WAIT_TIME)
            {
                try
                {
                    await using var stream = File.OpenRead(path);
                    await FileAsync(response, stream, contentType);
                    return;
                }
                catch (IOException)
                {
                }

                await Task.Delay(100);
            }
        }

        await NotFoundAsync(response);
    }


    [UrlRoute("browser-mirage")]
    public async Task GetBrowserMirageImageAsync(HttpListenerRequest request, HttpListenerResponse response,
        string mirageId, string forceIgnoreCacheCounter)
    {
        // A null stream means no mirage image is held for this id.
        var stream = Deku.WebEmbed.WebEmbed.GetMirageImageStream(Guid.Parse(mirageId));
        if (stream == null)
        {
            await NotFoundAsync(response);
        }
        else
        {
            await FileAsync(response, stream, "image/png");
        }
    }

    [UrlRoute("image-request")]
    public async Task GetImageAsync(HttpListenerRequest request, HttpListenerResponse response, string tempIdString,
        string? sizeString = null)
    {
        Guid imageId = Guid.Parse(tempIdString);
        // A missing or non-numeric size segment leaves size null, and the image is then sent at
        // its stored size.
        int? size = null;
        if (int.TryParse(sizeString, out var sizeInt))
        {
            size = sizeInt;
        }


        var imageRequest = _imageRequestManager.GetImageRequest(_clientInfo.ClientId, imageId);
        if (imageRequest == null)
        {
            await NotFoundAsync(response);
            return;
        }
        // Web and icon types are redirected. The three attachment-like types break out to the blob
        // read below. Embedded resources are streamed from the assembly that defines
        // IImageManager. Empty and any other type throw.
        switch (imageRequest.Value.RequestType)
        {
            case ImageRequestType.Web:
            case ImageRequestType.WebIcon:
            case ImageRequestType.Icon:
            case ImageRequestType.Previewable:
                // RedirectAsync only writes a body for VulcanShared content paths.
                await RedirectAsync(response, _imageRequestManager.GetRedirectTarget(imageRequest.Value));
                return;

            case ImageRequestType.Attachment:
            case ImageRequestType.WebIconAttachment:
            case ImageRequestType.ThoughtIcon:
                break;
            // The thoughts' indicator icons (has notes, has events, private), as the image manager reads them.
            case ImageRequestType.EmbededResource:
                await FileAsync(response, typeof(WelreLio.Graphics.Imaging.IImageManager).Assembly.GetManifestResourceStream(imageRequest.Value.Path)!, MimeTypeMap.GetMimeType(imageRequest.Value.Path));
                return;
            default:
                if (imageRequest.Value.RequestType == ImageRequestType.Empty)
                {
                    throw new Exception("ImageRequestType is Empty. This can happen if Thought is retrieved from " +
                                        "BrainContext and BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance " +
                                        "is not called before displaying.");
                }
                else
                {
                    throw new Exception($"Unexpected ImageRequestType: {imageRequest.Value.RequestType}");
                }
        }

        // Reached only for Attachment, WebIconAttachment and ThoughtIcon requests.
        AccessContext accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId, imageRequest.Value.BrainId);
        Attachment attachment;
        // Thought icons are resolved by source id alone; the other two types also pass the
        // request's path.
        if (imageRequest.Value.RequestType == ImageRequestType.ThoughtIcon)
        {
            attachment = await _brainProvider.GetIconAttachmentForImageRequestAsync(_clientInfo.UserId, imageRequest.Value.BrainId, imageRequest.Value.SourceId);
        }
        else
        {
            attachment = await _brainProvider.GetAttachmentForImageRequestAsync(_clientInfo.UserId, imageRequest.Value.BrainId, imageRequest.Value.SourceId, imageRequest.Value.Path);
        }
        if (attachment == null)
        {
            await NotFoundAsync(response);
            return;
        }

        var ext = Path.GetExtension(attachment.Name);

        var isReady = await VerifyFileIsReadyAsync(accessContext, attachment);
        if (isReady)
        {
            var result = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
            // The null-conditional also covers a null result object, not just a null stream.
            if (result?.Stream == null)
            {
                await NotFoundAsync(response);
                return;
            }
            await using var sourceStream = result.Stream;
            Stream stream;
            if (size != null)
            {
                // Resizes into a size-by-size box; for example, '/image-request/<id>/64' passes 64
                // for both width and height. The out value is discarded, and the content type
                // still comes from the original extension.
                stream = _imageRequestManager.ResizeImage(result.Stream, size.Value, size.Value, out _);
            }
            else
            {
                stream = result.Stream;
            }
            // Without a resize, this and sourceStream refer to the same stream object.
            await using var outputStream = stream;
            await FileAsync(response, stream, MimeTypeMap.GetMimeType(ext));
        }
        else
        {
            await NotFoundAsync(response);
        }
    }

    /// <summary>
    /// Resolves both paths to absolute form and takes the relative path from base to target, which
    /// must name something strictly inside the base. For example, with base /icons: /icons/a/b.svg
    /// gives 'a/b.svg' (true), /icons gives '.' (false), /icons/../etc gives '../etc' (false), and
    /// another drive gives a rooted result (false). An empty base means the current directory.
    /// </summary>
    private static bool IsPathInsideDirectory(string baseDir, string path)
    {
        var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(fullBase, fullPath);
        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    private async Task NotFoundAsync(HttpListenerResponse response)
    {
        // Disposing the writer also disposes the response output stream, so nothing more can be
        // written after this call.
        response.StatusCode = 404;
        await using (StreamWriter writer = new StreamWriter(response.OutputStream))
        {
            await writer.WriteAsync("Not found");
        }
    }

    /// <summary>
    /// Outputs picture or file to http response with proper mime type. Specify fileName to trigger client's download window.
    /// </summary>
    /// <param name="stream">File/Pic content stream.</param>
    /// <param name="contentType">Mime type of this stream</param>
    /// <param name="filename">File name to use to prompt a download window</param>
    private async Task FileAsync(HttpListenerRequest request, HttpListenerResponse response, Stream stream, string contentType, string? filename = null)
    {
        response.ContentType = contentType;
        // Lets any origin read the body.
        response.AddHeader("Access-Control-Allow-Origin", "*");

        if (filename != null)
        {
            // Only the file-download route passes a name here, which makes the browser save the
            // body instead of showing it.
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");
        }

        //"When negotiating with Safari and Mobile Safari, use the response header Accept-Ranges to explicitly say "bytes". 
        //If you don't, then Safari will proceed as if you have accepted the request, and jump into your request handler without 
        //the full set of request headers and with an improper PATH_INFO."
        //source: http://lists.apple.com/archives/ipad-dev/2010/Apr/msg00295.html

        string? rangeHeader = request.Headers["Range"];

        // Ranges are honored only for seekable streams with a 'bytes=' header. Anything else gets
        // the full body with the default status.
        if (!string.IsNullOrEmpty(rangeHeader) && stream.CanSeek && rangeHeader.StartsWith("bytes="))
        {
            //this is an http partial request. (sent typically by safari or mobile safari)
            //send only the requested bytes
            var rangeParts = rangeHeader.Substring(6).Split('-');
            // Only a single start-end pair is parsed. For example, 'bytes=100-199' gives 100 and
            // 199, while 'bytes=500-' keeps the end at the last byte.
            long startByte = 0;
            long endByte = stream.Length - 1;

            if (rangeParts.Length > 0 && !string.IsNullOrEmpty(rangeParts[0]))
                startByte = long.Parse(rangeParts[0]);

            if (rangeParts.Length > 1 && !string.IsNullOrEmpty(rangeParts[1]))
                endByte = long.Parse(rangeParts[1]);

            // Clamps the range to the stream. For example, with a length of 1000, 'bytes=900-5000'
            // becomes 900-999 (100 bytes), and 'bytes=500-100' raises the end to the start, giving
            // 1 byte.
            startByte = Math.Max(0, Math.Min(startByte, stream.Length - 1));
            endByte = Math.Max(startByte, Math.Min(endByte, stream.Length - 1));
            long contentLength = endByte - startByte + 1;

            response.StatusCode = 206; //Partial Content
            response.AddHeader("Accept-Ranges", "bytes");
            response.AddHeader("Content-Range", $"bytes {startByte}-{endByte}/{stream.Length}");
            response.ContentLength64 = contentLength;

            // Seeks from the beginning, so a stream that was already advanced is repositioned.
            stream.Seek(startByte, SeekOrigin.Begin);

            try
            {
                // Errors while copying are logged and not rethrown, so the handler returns
                // normally.
                await CopyStreamRangeAsync(stream, response.OutputStream, contentLength);
            }
            catch (IOException ioEx)
            {
                // Client disconnection during partial streaming - common and expected
                logger.Info(LogMessage.Create($"Client likely disconnected during range streaming. Exception: {ioEx.Message}"));
            }
            catch (ObjectDisposedException disposedEx)
            {
                logger.Warn(LogMessage.Create($"Response was disposed before range streaming completed. Exception: {disposedEx.Message}"));
            }
            catch (Exception streamEx)
            {
                logger.Warn(LogMessage.Create($"Unexpected error streaming range data. Exception: {streamEx.Message}"));
            }

            return;
        }

        response.AddHeader("Accept-Ranges", "bytes"); //"For older Versions of Safari

        // Only seekable streams have a known length; any other stream is sent without
        // Content-Length.
        if (stream.CanSeek)
            response.ContentLength64 = stream.Length;

        try
        {
            await stream.CopyToAsync(response.OutputStream);
        }
        catch (IOException ioEx)
        {
            // Client disconnection - this is usually expected behavior and not a server error
            // Examples: user closed tab, navigated away, network interruption, cancelled download
            logger.Info(LogMessage.Create($"Client likely disconnected during file streaming. Exception: {ioEx.Message}"));
        }
        catch (ObjectDisposedException disposedEx)
        {
            // Response was disposed (usually means client disconnected and cleanup happened)
            logger.Warn(LogMessage.Create($"Response was disposed before streaming completed. Exception: {disposedEx.Message}"));
        }
        catch (Exception streamEx)
        {
            // Any other unexpected error during streaming
            logger.Warn(LogMessage.Create($"Unexpected error streaming data. Exception: {streamEx.Message}"));
        }
    }

    /// <summary>
    /// Copies in 80 KB chunks, each capped by what is left. For example, 200,000 bytes go as 81,920
    /// + 81,920 + 36,160. A zero-byte read ends the loop early, so fewer bytes than declared may be
    /// sent.
    /// </summary>
    private async Task CopyStreamRangeAsync(Stream source, Stream destination, long bytesToCopy)
    {
        byte[] buffer = new byte[81920]; // 80KB
        long totalCopied = 0;

        while (totalCopied < bytesToCopy)
        {
            int bytesToRead = (int)Math.Min(buffer.Length, bytesToCopy - totalCopied);
            int bytesRead = await source.ReadAsync(buffer, 0, bytesToRead);
            if (bytesRead == 0)
                break;

            await destination.WriteAsync(buffer, 0, bytesRead);
            totalCopied += bytesRead;
        }
    }

    /// <summary>
    /// Same headers as the request overload, but it never handles Range and sets no Content-Length.
    /// Every route except file download and file display uses this one.
    /// </summary>
    private async Task FileAsync(HttpListenerResponse response, Stream stream, string contentType, string? filename = null)
    {
        response.ContentType = contentType;
        response.AddHeader("Access-Control-Allow-Origin", "*");

        if (filename != null)
        {
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + filename + "\"");
        }

        try
        {
            await stream.CopyToAsync(response.OutputStream);
        }
        catch (IOException ioEx)
        {
            // Client disconnection - this is usually expected behavior and not a server error
            // Examples: user closed tab, navigated away, network interruption, cancelled download
            logger.Info(LogMessage.Create($"Client likely disconnected during file streaming. Exception: {ioEx.Message}"));
        }
        catch (ObjectDisposedException disposedEx)
        {
            // Response was disposed (usually means client disconnected and cleanup happened)
            logger.Warn(LogMessage.Create($"Response was disposed before streaming completed. Exception: {disposedEx.Message}"));
        }
        catch (Exception streamEx)
        {
            // Any other unexpected error during streaming
            logger.Warn(LogMessage.Create($"Unexpected error streaming data. Exception: {streamEx.Message}"));
        }
    }

    /// <summary>
    /// Sends no HTTP redirect. Targets under /_content/VulcanShared/ are opened from the app
    /// package by the rest of the path and streamed directly; any other URL writes nothing and
    /// leaves the default status.
    /// </summary>
    private async Task RedirectAsync(HttpListenerResponse response, string url)
    {
        //Redirect not working with safer version. Do it manually.

        if (url.StartsWith("/_content/VulcanShared/"))
        {
            // .Result blocks this thread until the package file is open.
            var stream = Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(url.Substring("/_content/VulcanShared/".Length)).Result;
            await FileAsync(response, stream, MimeTypeMap.GetMimeType(url));
        }
    }
}
