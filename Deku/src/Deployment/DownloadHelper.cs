/*
 * Downloads a remote resource through HttpWebRequest, either reading the whole body as text or
 * streaming it to a file with percentage progress reports. Both paths get their response from
 * GetResponseAsync, which sends the request with its Date header set to the current UTC time.
 * DownloadFileAsync can first delete older files in the target directory that share the name
 * prefix and extension. Failures during that cleanup are logged as warnings and don't stop the
 * download.
 */
using System.Net;
using WelreLio.Sys.Logging;

namespace Deku.Deployment;

public class DownloadHelper
{
    public static readonly ILogger logger = LogManager.GetLogger(typeof(DownloadHelper).FullName);

    public static async Task<string> GetFileContentsAsync(string resource)
    {
        // The whole body is read into one string, so this suits small text resources rather than
        // large files.
        var webResponse = await GetResponseAsync(resource);
        var fileContents = "";
        using (var reader = new StreamReader(webResponse.GetResponseStream()))
        {
            fileContents = await reader.ReadToEndAsync();
        }
        return fileContents;
    }

    /// <summary>
    /// We need to call this before (!) awaiting, so we don't get problems with our tracking of running threads when the caller app is asking "Is anything still running, can we terminate?".
    /// </summary>
    public static async Task DownloadFileAsync(string resource, string destinationPath, bool cleanupSimilarStaleFiles, Action<int> progressCallback)
    {
        if (cleanupSimilarStaleFiles)
        {
            try
            {
                var destinationDir = Path.GetDirectoryName(destinationPath);
                var desinationFilenameBase = Path.GetFileNameWithoutExtension(destinationPath);
                var desinationFileExtension = Path.GetExtension(destinationPath);
                if (Directory.Exists(destinationDir))
                {
                    // delete any similarily looking files except destinationPath
                    var similarFiles = Directory.GetFiles(destinationDir, $"{desinationFilenameBase.Split(' ')[0]}*{desinationFileExtension}");
                    foreach (var similarFile in similarFiles)
                    {
                        // The comparison ignores case, so the destination file itself is kept even
                        // if its listed path differs only in letter case.
                        if (!similarFile.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            File.Delete(similarFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Error while cleaning up stale update files: {0}", ex.Message));
            }
        }

        var response = await GetResponseAsync(resource);
        var stream = response.GetResponseStream();
        try
        {
            var outStream = File.Create(destinationPath);
            try
            {
                var buffer = new byte[20480];
                var numBytes = 0;
                long downloadedBytes = 0;
                int percentComplete = 0;
                while ((numBytes = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await outStream.WriteAsync(buffer, 0, numBytes);
                    downloadedBytes += numBytes;
                    // Integer percentage of ContentLength; for example, 10240 bytes received out
                    // of 40960 gives 25.
                    int newPercentComplete = (int)(((double)(downloadedBytes) / (double)response.ContentLength) * 100.0);
                    // The callback fires only when the whole-number percentage changes, so small
                    // reads that don't move the percentage produce no calls.
                    if (newPercentComplete != percentComplete)
                    {
                        percentComplete = newPercentComplete;
                        progressCallback(percentComplete);
                    }
                }
            }
            finally
            {
                // The nested finally blocks close the output file before the response stream is
                // disposed, even when a read or write throws.
                if (outStream != null)
                {
                    await outStream.DisposeAsync();
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                await stream.DisposeAsync();
            }
        }
    }

    private static async Task<WebResponse> GetResponseAsync(string url)
    {
        var now = DateTime.UtcNow;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Date = now;
        var response = await request.GetResponseAsync();
        return response;
    }
}
