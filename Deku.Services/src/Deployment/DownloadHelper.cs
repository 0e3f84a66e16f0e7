using System.Net;
using WelreLio.Sys.Logging;

namespace Deku.Services.Deployment;

public class DownloadHelper
{
    public static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.DownloadHelper");

    /// <summary>
    /// The whole body is read into memory, so this suits only small text resources.
    /// </summary>
    public static async Task<string> GetFileContentsAsync(string resource)
    {
        WebResponse rsp = await GetResponseAsync(resource);
        string ret = "";

        using (StreamReader str = new(rsp.GetResponseStream()))
        {
            ret = await str.ReadToEndAsync();
        }

        return ret;
    }

    /// <summary>
    /// progressCallback gets whole percentages, only when the value changes, so about one call per
    /// percent.
    /// </summary>
    public static async Task DownloadFileAsync(string resource, string destinationPath, bool cleanupSimilarStaleFiles,
        Action<int> progressCallback)
    {
        // we can leave stale files from installs and updates, causing update prompt failures later.  clean up similar files just
        //  before downloading the new one, so we don't create confusion for the user

        if (cleanupSimilarStaleFiles)
        {
            try
            {
                var updateDirectory = Path.GetDirectoryName(destinationPath);
                var baseName = Path.GetFileNameWithoutExtension(destinationPath);
                var ext = Path.GetExtension(destinationPath);
                if (updateDirectory != null && Directory.Exists(updateDirectory))
                {
                    // we assume the user versions are <major>.<minor>.<build>.[test number], like: 420.709.429.0.  We delete any .exe or
                    //  .dmg files in the update directory starting with the same three-digit major version.  We keep the same version if it's
                    //  exactly (excepting case) the same as the version about to be downloaded, in case we rate limit the updater check and
                    //  the client gets triggered to update twice in quick procession
                    foreach (var file in Directory.GetFiles(updateDirectory, baseName.Split(' ')[0] + "*" + ext))
                    {
                        // The destination itself is kept; File.Create below overwrites it anyway.
                        if (!file.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // this is a nicesse - we do not need to fail if we can't delete stale files
                logger.Warn(LogMessage.Create("Error while cleaning up stale update files: {0}", ex.Message));
            }
        }

        WebResponse response = await GetResponseAsync(resource);
        await using Stream netStream = response.GetResponseStream();
        // Creates or truncates the target, so a failed download leaves a partial file behind.
        await using Stream fileStream = File.Create(destinationPath);

        byte[] buffer = new byte[20480];
        int numBytes = 0;
        long downloadedBytes = 0;
        int percentComplete = 0;
        while ((numBytes = await netStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, numBytes);
            downloadedBytes += numBytes;
            // For example, 512000 of 1024000 bytes gives 50. When ContentLength is -1 (unknown)
            // the result is negative and no longer a real percentage.
            int newPercentComplete = (int)(downloadedBytes / (double)response.ContentLength * 100);
            if (newPercentComplete != percentComplete)
            {
                percentComplete = newPercentComplete;
                progressCallback(percentComplete);
            }
        }
    }

    static async Task<WebResponse> GetResponseAsync(string url)
    {
        // Set in UTC for the request's Date header.
        DateTime now = DateTime.UtcNow; // required to get timezone correct 
        HttpWebRequest hwr = WebRequest.Create(url) as HttpWebRequest;
        hwr.Date = now;

        return await hwr.GetResponseAsync();
    }
}
