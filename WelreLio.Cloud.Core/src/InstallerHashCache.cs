using System.Collections.Concurrent;
using System.Security.Cryptography;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Caches SHA-512 hashes of installer files to avoid downloading the same file
    /// repeatedly for each update check. The hash is computed once per file URL
    /// and reused for subsequent requests until the cloud server restarts.
    /// </summary>
    public static class InstallerHashCache
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.InstallerHashCache");
        private static readonly HttpClient httpClient = new();
        private static readonly ConcurrentDictionary<string, Task<string?>> sha512Cache = new();

        private const string DEKUTRON_BASE_URL = "https://updates.vendor.example/files";
        private const string LINUX_APPIMAGE_BASE_URL = "https://updates.vendor.example/linux/appimage";

        /// <summary>
        /// Gets a cached SHA-512 hash for the specified file URL, or computes it
        /// by downloading the file if not cached.
        /// </summary>
        /// <param name="fileUrl">The full URL to the installer file</param>
        /// <returns>Base64-encoded SHA-512 hash, or null if computation failed</returns>
        public static Task<string?> GetOrComputeSha512Async(string fileUrl)
        {
            return sha512Cache.GetOrAdd(fileUrl, url => ComputeSha512Async(url));
        }

        /// <summary>
        /// Gets the Windows installer file URL for the specified version.
        /// </summary>
        /// <param name="fileVersion">File version (e.g., "7.3.0")</param>
        /// <returns>Full URL to the Windows installer</returns>
        public static string GetWindowsFileUrl(string fileVersion)
        {
            return $"{DEKUTRON_BASE_URL}/WelreLio-{fileVersion}-x64-Setup.exe";
        }

        /// <summary>
        /// Gets the macOS ARM64 installer file URL for the specified version.
        /// </summary>
        /// <param name="fileVersion">File version (e.g., "7.3.0")</param>
        /// <returns>Full URL to the macOS ARM64 installer</returns>
        public static string GetMacArm64FileUrl(string fileVersion)
        {
            return $"{DEKUTRON_BASE_URL}/WelreLio-{fileVersion}-mac-arm64.zip";
        }

        /// <summary>
        /// Gets the macOS x64 installer file URL for the specified version.
        /// </summary>
        /// <param name="fileVersion">File version (e.g., "7.3.0")</param>
        /// <returns>Full URL to the macOS x64 installer</returns>
        public static string GetMacX64FileUrl(string fileVersion)
        {
            return $"{DEKUTRON_BASE_URL}/WelreLio-{fileVersion}-mac-x64.zip";
        }

        /// <summary>
        /// Gets the Linux x64 AppImage file URL for the specified version and channel.
        /// </summary>
        /// <param name="fileVersion">File version (e.g., "14.1.0")</param>
        /// <param name="channel">Update channel: "prod" or "test" (case-insensitive)</param>
        /// <returns>Full URL to the Linux x64 AppImage</returns>
        public static string GetLinuxX64AppImageFileUrl(string fileVersion, string channel)
        {
            return $"{LINUX_APPIMAGE_BASE_URL}/WelreLio-{channel.ToLowerInvariant()}-{fileVersion}-x86_64.AppImage";
        }

        /// <summary>
        /// Gets the Linux ARM64 AppImage file URL for the specified version and channel.
        /// </summary>
        /// <param name="fileVersion">File version (e.g., "14.1.0")</param>
        /// <param name="channel">Update channel: "prod" or "test" (case-insensitive)</param>
        /// <returns>Full URL to the Linux ARM64 AppImage</returns>
        public static string GetLinuxArm64AppImageFileUrl(string fileVersion, string channel)
        {
            return $"{LINUX_APPIMAGE_BASE_URL}/WelreLio-{channel.ToLowerInvariant()}-{fileVersion}-arm64.AppImage";
        }

        /// <summary>
        /// Pre-warms the SHA-512 cache for the specified version by starting all
        /// file hash computations in the background. This allows the first actual
        /// request to benefit from already-cached hashes.
        /// </summary>
        /// <param name="versionString">Full version string (e.g., "7.3.0.4171")</param>
        /// <param name="channel">Update channel: "prod" or "test" (case-insensitive)</param>
        public static void PreWarmVersion(string versionString, string channel)
        {
            if (!System.Version.TryParse(versionString, out var version))
            {
                logger.Warn(LogMessage.Create("PreWarmVersion: failed to parse version: {0}", versionString));
                return;
            }

            var fileVersion = $"{version.Major}.{version.Minor}.{version.Build}";

            // Build all installer URLs using the helper methods
            var windowsUrl = GetWindowsFileUrl(fileVersion);
            var macArm64Url = GetMacArm64FileUrl(fileVersion);
            var macX64Url = GetMacX64FileUrl(fileVersion);
            var linuxX64Url = GetLinuxX64AppImageFileUrl(fileVersion, channel);
            var linuxArm64Url = GetLinuxArm64AppImageFileUrl(fileVersion, channel);

            // Start cache warming tasks (fire and forget)
            _ = GetOrComputeSha512Async(windowsUrl);
            _ = GetOrComputeSha512Async(macArm64Url);
            _ = GetOrComputeSha512Async(macX64Url);
            _ = GetOrComputeSha512Async(linuxX64Url);
            _ = GetOrComputeSha512Async(linuxArm64Url);

            logger.Info(LogMessage.Create("Pre-warming SHA-512 cache for version {0} (channel: {1})", fileVersion, channel));
        }

        private static async Task<string?> ComputeSha512Async(string fileUrl)
        {
            try
            {
                logger.Info(LogMessage.Create("Downloading file to compute SHA-512: {0}", fileUrl));

                using var response = await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead);
                using var stream = await response.Content.ReadAsStreamAsync();
                using var sha512 = SHA512.Create();

                response.EnsureSuccessStatusCode();

                var buffer = new byte[81920];
                long totalBytes = 0;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    sha512.TransformBlock(buffer, 0, bytesRead, null, 0);
                    totalBytes += bytesRead;
                }

                sha512.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var hash = Convert.ToBase64String(sha512.Hash!);

                logger.Info(LogMessage.Create("SHA-512 computed for {0} ({1:#,0} bytes): {2}...", fileUrl, totalBytes, hash[..16]));
                return hash;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to compute SHA-512 for {0}: {1}", fileUrl, ex.Message));
                // Remove from cache so it can be retried on next request
                sha512Cache.TryRemove(fileUrl, out _);
                return null;
            }
        }
    }
}
