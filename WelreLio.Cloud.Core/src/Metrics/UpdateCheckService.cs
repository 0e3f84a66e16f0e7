using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core.Metrics;

/// <summary>
/// Records each update check (who asked, from which version, OS and channel, with which
/// entitlement) as a metrics log line.
/// </summary>
public sealed class UpdateCheckService
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.Metrics.UpdateCheckService");

    public void RecordUpdateCheck(ApiRequestMetaData apiRequestMetaData, Guid? userId, DistributionChannel distributionChannel,
        bool isAuthenticated, bool hasServicesExpiry, bool hasPerpetualLicense, string ipAddress)
    {
        logger.Info(LogMessage.Create(
            $"UpdateCheck version={apiRequestMetaData.ApplicationVersion} os={apiRequestMetaData.OsType} channel={distributionChannel} " +
            $"user={userId?.ToString() ?? "-"} authenticated={isAuthenticated} services={hasServicesExpiry} perpetual={hasPerpetualLicense} ip={ipAddress}"));
    }
}
