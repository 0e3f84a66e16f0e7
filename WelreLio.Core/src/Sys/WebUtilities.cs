using System.Net;
using System.Text.RegularExpressions;
using WelreLio.Sys.Logging;

namespace WelreLio.Sys;

public static class WebUtilities
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Sys.WebUtilities");
    private static readonly HttpClient httpClient = new();

    /// <summary>
    /// The response to a GET of the address, or null when it cannot be had within the timeout.
    /// </summary>
    public static async Task<HttpWebResponse?> DownloadUrlResponseAsync(string url, int timeoutMs = 10000)
    {
        try
        {
#pragma warning disable SYSLIB0014
            var request = (HttpWebRequest)WebRequest.Create(url);
#pragma warning restore SYSLIB0014
            request.Timeout = timeoutMs;
            request.AllowAutoRedirect = true;
            var responseTask = request.GetResponseAsync();
            if (await Task.WhenAny(responseTask, Task.Delay(timeoutMs)) != responseTask)
            {
                request.Abort();
                return null;
            }
            return (HttpWebResponse)await responseTask;
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Download of {url} failed: {e.Message}"));
            return null;
        }
    }

    private static async Task<string?> DownloadHtmlAsync(string url, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var response = await httpClient.GetAsync(url, cts.Token);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Download of {url} failed: {e.Message}"));
            return null;
        }
    }

    /// <summary>
    /// The page's title (og:title, else the title element), or null when there is none or the
    /// page cannot be had within the timeout.
    /// </summary>
    public static async Task<string?> DownloadUrlTitleAsync(string url, int timeoutMs = 10000)
    {
        var html = await DownloadHtmlAsync(url, timeoutMs);
        if (html == null)
            return null;
        var title = GetMetaContent(html, "og:title");
        if (title == null)
        {
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            title = match.Success ? match.Groups[1].Value : null;
        }
        title = title == null ? null : WebUtility.HtmlDecode(Regex.Replace(title, @"\s+", " ")).Trim();
        return string.IsNullOrEmpty(title) ? null : title;
    }

    /// <summary>
    /// The page's main image (og:image, else twitter:image) as a stream, or null.
    /// </summary>
    public static async Task<Stream?> GetMainImageFromUrlAsync(string url, int timeoutMs = 10000)
    {
        var html = await DownloadHtmlAsync(url, timeoutMs);
        var imageUrl = html == null ? null : GetMetaContent(html, "og:image") ?? GetMetaContent(html, "twitter:image");
        if (imageUrl == null || !Uri.TryCreate(new Uri(url), WebUtility.HtmlDecode(imageUrl), out var imageUri))
            return null;
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            var bytes = await httpClient.GetByteArrayAsync(imageUri, cts.Token);
            return new MemoryStream(bytes);
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Download of image {imageUri} failed: {e.Message}"));
            return null;
        }
    }

    private static string? GetMetaContent(string html, string property)
    {
        foreach (Match meta in Regex.Matches(html, @"<meta\s[^>]*>", RegexOptions.IgnoreCase))
        {
            var tag = meta.Value;
            if (!Regex.IsMatch(tag, $@"(property|name)\s*=\s*[""']{Regex.Escape(property)}[""']", RegexOptions.IgnoreCase))
                continue;
            var content = Regex.Match(tag, @"content\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            if (content.Success)
                return content.Groups[2].Success ? content.Groups[2].Value : content.Groups[3].Value;
        }
        return null;
    }

    /// <summary>
    /// The video id of a YouTube (youtu.be, www.youtube.com, youtube.com) or Vimeo address, with
    /// the host in <paramref name="host"/>; null when the address is not a video.
    /// </summary>
    public static string? GetVideoId(string url, out string host)
    {
        host = "";
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        host = uri.Host.ToLowerInvariant();
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        switch (host)
        {
            case "youtu.be":
                return segments.FirstOrDefault();
            case "www.youtube.com":
            case "youtube.com":
            case "m.youtube.com":
                if (segments.Length >= 2 && segments[0] is "embed" or "shorts" or "v" or "live")
                    return segments[1];
                var v = Regex.Match(uri.Query, @"[?&]v=([^&]+)");
                return v.Success ? v.Groups[1].Value : null;
            case "vimeo.com":
            case "www.vimeo.com":
                host = "vimeo.com";
                return segments.LastOrDefault(s => s.All(char.IsDigit));
            default:
                return null;
        }
    }
}
