/*
 * Downloads an update installer to the local path chosen by the injected platform update logic and
 * reports progress through the base class notification. Installation is then handed back to that
 * same logic. All other dependencies go to UpdateHelperBase, which supplies _localizer and
 * UpdateNotificationProgress.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku.Services.Deployment
{
    public class UpdateHelper : UpdateHelperBase
    {
        public static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.UpdateHelper");

        private readonly IPlatformUpdateLogic _platformUpdateLogic;

        public UpdateHelper(
            IPlatformUpdateLogic platformUpdateLogic,
            DekuStateManager dekuStateManager,
            DekuUserManager dekuUserManager,
            IClientLogic clientLogic,
            IServerLogicConnectorFactory serverLogicConnectorFactory,
            ILocalizer localizer,
            VulcanClientInfo clientInfo,
            BackendPlatformInfo backendPlatformInfo,
            IDekuContainerLocator dekuContainerLocator,
            CoreConfiguration coreConfiguration,
            Platform.IBrowserLauncher browserLauncher,
            Platform.IPlatformApp platformApp)
            : base(dekuStateManager, dekuUserManager, clientLogic, serverLogicConnectorFactory, localizer, clientInfo, backendPlatformInfo, dekuContainerLocator, coreConfiguration, browserLauncher, platformApp)
        {
            _platformUpdateLogic = platformUpdateLogic;
        }

        /// <summary>
        /// Any existing file at the target is deleted and its directory created first, so each
        /// download starts from an empty target. Exceptions from the download are not caught here
        /// and reach the caller; otherwise true is returned.
        /// </summary>
        protected override async Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel)
        {
            var toPath = _platformUpdateLogic.GetLocalUpdateFilePath(latestVersion);
            if (File.Exists(toPath))
            {
                File.Delete(toPath);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(toPath));

            // An exe install takes DownloadLink2, and every other install takes DownloadLink.
            var downloadLink = isExeInstall ? updateInfo.DownloadLink2 : updateInfo.DownloadLink;

            logger.Info("Downloading update from {0} to {1}", downloadLink, toPath);

            await DownloadHelper.DownloadFileAsync(downloadLink, toPath, true, progress =>
            {
                // N0 formats with no decimal places and with group separators, so 1234.6 becomes
                // 1,235 under an English culture.
                var progressLabel = _localizer.Format("UpdateDialog.DownloadingProgress", progress.ToString("N0"));
                UpdateNotificationProgress(notificationId, _localizer["UpdateDialog.Downloading"], progressLabel);
            });

            return true;
        }

        /// <summary>
        /// Installation is left entirely to the platform update logic, the same object that chose
        /// the download path.
        /// </summary>
        protected override Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall)
        {
            return _platformUpdateLogic.ApplyUpdateAsync(version, isExeInstall);
        }
    }
}
