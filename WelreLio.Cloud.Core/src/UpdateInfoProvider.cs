/*
 * Answers client update checks by choosing a versions JSON list from the caller's installed
 * version, OS, channel and eligibility, then downloading it and turning the matching channel entry
 * into an UpdateInfo. The authenticated and unauthenticated entry points each work out an
 * eligibility flag, record the check through UpdateCheckService and then call the shared private
 * lookup. That lookup builds the list URL, fetches it through one static HttpClient, rewrites HTML
 * image tags for newer clients and picks the entry whose Channel equals the requested channel. For
 * channel versions from 15.0.500 on it may also return an encoded auto-update feed URL, and it
 * warms the installer hash cache for that version.
 */
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WelreLio.Cloud.Core.Metrics;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.Core;

public sealed class UpdateInfoProvider
{
    private readonly IUserManager userManager;
    private readonly UserManagementUtils _userManagementUtils;
    private readonly CloudConfiguration _cloudConfiguration;
    private readonly UpdateCheckService _updateCheckService;

    /// <summary>
    /// Drives both the name of the next-major list file and the eligibility check against the
    /// user's perpetual license.
    /// </summary>
    private const int CURRENT_MAJOR_VERSION = 14;

    /// <summary>
    /// One static client is shared by every provider instance, so all update checks reuse it.
    /// </summary>
    private static readonly HttpClient _sharedHttpClient = new HttpClient();

    public UpdateInfoProvider(IUserManager userManager, UserManagementUtils userManagementUtils, CloudConfiguration cloudConfiguration, UpdateCheckService updateCheckService)
    {
        this.userManager = userManager;
        _userManagementUtils = userManagementUtils;
        _cloudConfiguration = cloudConfiguration;
        _updateCheckService = updateCheckService;
    }

    public async Task<GenericResponse<UpdateInfo>> GetAuthenticatedUpdateInfoAsync(
        Guid userId, bool hasPerpetualLicense, ApiRequestMetaData apiRequestMetaData,
        DistributionChannel distributionChannel, string ipAddress)
    {
        CommonUser user = userManager.GetUserById(userId);
        // Beta is limited to internal users, and this check runs before the check is recorded, so
        // rejected beta requests are never logged.
        if (distributionChannel == DistributionChannel.Beta && !UserManagementUtils.IsUserInternal(user))
        {
            return GenericResponse<UpdateInfo>.CreateError("Invalid distribution channel");
        }

        // Any one condition is enough: a perpetual license covering 14.0, services that have not
        // expired yet, or a Free account. The result is passed on as the eligibility flag, and the
        // paid-offer list is never chosen on this path.
        bool offerPaidUpgrade = _userManagementUtils.IsPerpetualLicenseValidFor(user, CURRENT_MAJOR_VERSION, 0) || user.ServicesExpiry > DateTime.UtcNow || user.AccountType == AccountType.Free;
        bool hasServicesExpiry = user.ServicesExpiry > DateTime.UtcNow;
        // The check is recorded before the list is downloaded, so it is logged even when the fetch
        // or parsing fails later on.
        _updateCheckService.RecordUpdateCheck(apiRequestMetaData, userId, distributionChannel, true, hasServicesExpiry, hasPerpetualLicense, ipAddress);
        return await GetUpdateInfoAsync(apiRequestMetaData, distributionChannel, offerPaidUpgrade, false);
    }

    public async Task<GenericResponse<UpdateInfo>> GetUnauthenticatedUpdateInfoAsync(bool hasPerpetualLicense, bool isPaidUpgradeOffer,
        ApiRequestMetaData apiRequestMetaData, DistributionChannel distributionChannel, string ipAddress)
    {
        // Without a user account, eligibility for the next-major list rests only on the client
        // reporting no perpetual license.
        bool case2 = !hasPerpetualLicense;
        _updateCheckService.RecordUpdateCheck(apiRequestMetaData, null, distributionChannel, false, false, hasPerpetualLicense, ipAddress);
        return await GetUpdateInfoAsync(apiRequestMetaData, distributionChannel, case2, isPaidUpgradeOffer);
    }

    private async Task<GenericResponse<UpdateInfo>> GetUpdateInfoAsync(
        ApiRequestMetaData apiRequestMetaData, DistributionChannel distributionChannel, bool isEligibleForLatestUpdate, bool isPaidUpgradeOffer)
    {
        Version installedVersion = apiRequestMetaData.ApplicationVersion;

        string url;
        // The paid-offer list has one fixed URL, so it skips the version and OS checks below and
        // fails for no installed version or OS.
        if (isPaidUpgradeOffer)
        {
            url = @"https://updater.example/paid/versions.json";
        }
        else
        {
            string version;
            string platform;

            // With CURRENT_MAJOR_VERSION at 14 this is "versions-14-0-major.json".
            string versionsListJsonFileName = $"versions-{CURRENT_MAJOR_VERSION}-0-major.json";
            bool supportsMajorUpdate = false;
            // Example: 10.0.27 gives false, so even an eligible client stays on
            // versions-10-0.json; 10.0.28 and 9.1.23 give true. Only majors 9 and 10 read this
            // flag.
            if (installedVersion.Major == 9 && installedVersion.Minor == 0 && installedVersion.Build >= 268 ||
                installedVersion.Major == 9 && installedVersion.Minor == 1 && installedVersion.Build >= 23 ||
                installedVersion.Major == 10 && installedVersion.Minor == 0 && installedVersion.Build >= 28 ||
                installedVersion.Major == 10 && installedVersion.Minor >= 1 ||
                installedVersion.Major >= 11)
            {
                // v9.0.268+, v9.1.23+, 10.0.28+, 10.1.*, v11.*, v12.*, v13.*, v14.*+ can do versions-{v + 1}-0-major.json
                supportsMajorUpdate = true;
            }

            if (installedVersion.Major == 15)
            {
                // v15

                if (installedVersion.Minor == 0)
                {
                    if (isEligibleForLatestUpdate && CURRENT_MAJOR_VERSION > installedVersion.Major)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        version = @"versions-15-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == CURRENT_MAJOR_VERSION)
            {
                // v14

                if (installedVersion.Minor == 0)
                {
                    if (isEligibleForLatestUpdate && CURRENT_MAJOR_VERSION > installedVersion.Major)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        version = @"versions-14-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == 13)
            {
                // v13

                if (installedVersion.Minor == 0)
                {
                    // Majors 11 to 13 pass the build threshold for any build, so their eligibility
                    // alone picks the next-major list.
                    if (isEligibleForLatestUpdate)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        version = "versions-13-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == 12)
            {
                if (installedVersion.Minor == 0)
                {
                    if (isEligibleForLatestUpdate)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        version = @"versions-12-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == 11)
            {
                if (installedVersion.Minor == 0)
                {
                    if (isEligibleForLatestUpdate)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        bool isMacOs = apiRequestMetaData.OsType == OsType.MacOs;
                        // On macOS, 11.0 builds below 95 get their own list; other OSes and later
                        // builds share versions-11-0.json.
                        if (isMacOs && installedVersion.Build < 95)
                            version = @"versions-11-0-pre-95.json";
                        else
                            version = @"versions-11-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == 10)
            {
                if (installedVersion.Minor == 0)
                {
                    if (isEligibleForLatestUpdate && supportsMajorUpdate)
                    {
                        version = versionsListJsonFileName;
                    }
                    else
                    {
                        version = @"versions-10-0.json";
                    }
                }
                else
                {
                    return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                }
            }
            else if (installedVersion.Major == 9)
            {
                // Unlike the other majors, a 9.x client with major-update support takes the
                // next-major list before its minor is checked, so only non-eligible 9.x clients
                // reach the minor check.
                if (isEligibleForLatestUpdate && supportsMajorUpdate)
                {
                    version = versionsListJsonFileName;
                }
                else
                {
                    if (installedVersion.Minor == 0)
                    {
                        version = "versions.json";
                    }
                    else if (installedVersion.Minor == 1)
                    {
                        version = "versions-9-1.json";
                    }
                    else
                    {
                        // Example: 9.2.x fails the build threshold above and lands here, so it
                        // always gets an error.
                        return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
                    }
                }
            }
            else
            {
                // Majors below 9 and above 15 have no list and are rejected.
                return GenericResponse<UpdateInfo>.CreateError("Unexpected version");
            }

            // The OS is checked only after a version list is chosen, so an unknown version reports
            // "Unexpected version" even when the OS is also unknown.
            if (apiRequestMetaData.OsType == OsType.Windows)
            {
                platform = "windows";
            }
            else if (apiRequestMetaData.OsType == OsType.MacOs)
            {
                platform = "mac";
            }
            else if (apiRequestMetaData.OsType == OsType.Linux)
            {
                platform = "linux";
            }
            else
            {
                return GenericResponse<UpdateInfo>.CreateError("Unexpected OS");
            }
            url = "https://updater.example/" + platform + "/" + version;
        }

        HttpClient httpClient = _sharedHttpClient;
        // GetStringAsync throws on a non-success status, and that exception leaves this method
        // instead of becoming an error response.
        string jsonContent = await httpClient.GetStringAsync(url);

        // Only clients from major 13 on get their img tags rewritten to Markdown image syntax;
        // older clients receive the JSON as downloaded.
        if (installedVersion.Major >= 13)
        {
            jsonContent = ReplaceImgTags(jsonContent);
        }

        // The file must hold exactly one entry whose Channel equals the enum name, because Single
        // throws when there are none or more than one.
        Dictionary<string, string> channel = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(jsonContent)
            .Single(c => c["Channel"] == distributionChannel.ToString());

        // Packaging bug on Mac 15.0.500: The included R.dll and Pdfium.dll are corrupted (invalid signature), which causes a
        // macOS Gatekeeper quarantine. This does not affect packages after this version. Since 15.0.500 was installed to a state
        // where these libs are not usable, we are skipping the in-app update to that version, and recommend manual installation.
        bool isMac500Bug = apiRequestMetaData.OsType == OsType.MacOs && installedVersion.Major == 15 && installedVersion.Minor == 0 && installedVersion.Build < 501;
        // Per-version manual update override: attribute key ForceManualUpdate = "true" forces DMG fallback.
        bool forceManualUpdate = channel.ContainsKey("ForceManualUpdate") &&
            string.Equals(channel["ForceManualUpdate"], "true", StringComparison.OrdinalIgnoreCase);
        // Example: FriendlyName "15.0.500" compares equal to the threshold and qualifies, "14.9.3"
        // does not, and a name that does not parse also yields no feed URL.
        bool serveStableFeedUrl =
            Version.TryParse(channel["FriendlyName"], out var channelVersion) &&
            channelVersion >= new Version(15, 0, 500) &&
            !isMac500Bug &&
            !forceManualUpdate;

        // The TryParse above gates only FeedUrl; the Version constructor below throws on a
        // FriendlyName it cannot parse, and the indexers throw when DownloadLink or Message is
        // missing.
        return GenericResponse<UpdateInfo>.CreateSuccess(new UpdateInfo()
        {
            Version = new Version(channel["FriendlyName"]),
            DownloadLink = channel["DownloadLink"],
            DownloadLink2 = channel.ContainsKey("DownloadLink2") ? channel["DownloadLink2"] : null,
            Message = channel["Message"],
            DownloadPage = channel.ContainsKey("DownloadPage") ? channel["DownloadPage"] : null,
            FeedUrl = serveStableFeedUrl ? BuildFeedUrl(_cloudConfiguration.SyncEndpointUrl, channel, distributionChannel) : null,
        });
    }

    /// <summary>
    /// The token is a compact JSON object holding the channel's version name under v and the
    /// channel name under ch, so the feed endpoint can recover both from the path alone.
    /// </summary>
    private static string BuildFeedUrl(string serverBaseUrl, Dictionary<string, string> channel, DistributionChannel distributionChannel)
    {
        // Build base64-encoded URL: /AutoUpdateFeed/{base64(JSON{v,ch})}/
        string json = JsonConvert.SerializeObject(new Dictionary<string, string>
        {
            ["v"] = channel["FriendlyName"],
            ["ch"] = distributionChannel.ToString()
        });
        // The characters '+' and '/' are swapped for '-' and '_' and trailing '=' padding is
        // dropped, making the Base64 text URL-safe for use as one path segment.
        string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
        // The server base URL from configuration is used as given, followed by the AutoUpdateFeed
        // segment, the token and a trailing slash.
        string feedUrl = $"{serverBaseUrl}/AutoUpdateFeed/{token}/";

        // Pre-warm the installer hash cache for this version+channel (fires before any client hits the feed)
        InstallerHashCache.PreWarmVersion(channel["FriendlyName"], distributionChannel.ToString());

        return feedUrl;
    }

    /// <summary>
    /// Swaps each matched tag for a Markdown image whose target is the first group, the quoted src
    /// value.
    /// </summary>
    private string ReplaceImgTags(string content)
    {
        // A new Regex is built on every call.
        Regex regex = new Regex(@"\<img .*src=[\""\']([^\""\']*).*\>", RegexOptions.IgnoreCase);
        return regex.Replace(content, m => $"![]({m.Groups[1]})");
    }
}
