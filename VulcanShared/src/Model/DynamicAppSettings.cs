/*
 * Fetches app settings once from a remote JSON endpoint, selected by the backend's environment, OS
 * and application version, and caches the result in the loader. GetAsync returns the cached object
 * or calls LoadAsync, which logs and returns null on any HTTP or parse failure. A null result is
 * not cached, so the next GetAsync call tries again.
 */
using System.Text.Json;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace VulcanShared.Model
{
    /// <summary>
    /// This class is used to get the current settings from the backend.
    /// </summary>
    public class DynamicAppSettings
    {
        public string? WelcomeVideoThumbnail_Phone { get; set; }
        public string? WelcomeVideoThumbnail_Desktop { get; set; }
        public string? WelcomeVideo_Phone { get; set; }
        public string? WelcomeVideo_Desktop { get; set; }
    }

    public class DynamicAppSettingsLoader
    {
        DynamicAppSettings? _dynamicAppSettings;

        readonly BackendPlatformInfo _backendPlatformInfo;
        const string SETTINGS_API_URL = "https://settings.example/app/api/v15/settings";

        public DynamicAppSettingsLoader(BackendPlatformInfo backendPlatformInfo)
        {
            _dynamicAppSettings = null;
            _backendPlatformInfo = backendPlatformInfo;
        }

        public async Task<DynamicAppSettings?> GetAsync()
        {
            if (_dynamicAppSettings == null)
            {
                _dynamicAppSettings = await LoadAsync();
            }

            return _dynamicAppSettings;
        }

        private async Task<DynamicAppSettings?> LoadAsync()
        {
            using var client = new HttpClient();
            try
            {
                string url = $"{SETTINGS_API_URL}?env={_backendPlatformInfo.EnvironmentType}&os={_backendPlatformInfo.OsType}&version={_backendPlatformInfo.ApplicationVersion}";
                var response = await client.GetAsync(url);
                // Throws on a non-success status so control falls to the catch, which logs the
                // exception before the generic failure message and returns null.
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                // Lets the settings JSON contain comments and trailing commas, which strict
                // parsing would reject.
                var options = new JsonSerializerOptions
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                // A body that is the JSON literal null deserializes to null without throwing, so
                // only the generic failure message is logged.
                var dynamicAppSettings = JsonSerializer.Deserialize<DynamicAppSettings>(content, options);
                if (dynamicAppSettings != null)
                {
                    return dynamicAppSettings;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Exception deserializing settings: " + ex.Message));
            }
            
            logger.Error(LogMessage.Create("Failed to retrieve settings."));
            return null;
        }
        
        /// <summary>
        /// Static logger shared by all loader instances.
        /// </summary>
        private static ILogger logger = LogManager.GetLogger("VulcanShared.Model.DynamicAppSettingsLoader");        
    }
}
