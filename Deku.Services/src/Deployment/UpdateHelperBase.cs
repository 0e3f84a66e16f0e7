/*
 * Checks a server for an application build on the user's chosen distribution channel and guides
 * the user through downloading and applying it, while subclasses supply the actual download and
 * install steps. The automatic entry point and the user-initiated one both run
 * BeginInteractiveUpdateAsync on a background task. That method first honours the enterprise
 * switch and package-manager installs, then either offers a version downloaded earlier and left
 * pending, or queries the server. A returned version that differs from the running one is offered
 * in the update dialog, whose confirm callback calls DownloadUpdateAsync and then
 * ApplyUpdateAsync. When the query returns nothing new and sync is not allowed, a second query can
 * offer a paid upgrade, which only opens a download page. Pending, ignored and last-updated
 * versions and the last check time are kept in AppStateSettings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Deku.Services.Model;
using Deku.Services.Platform;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Model;
using VulcanShared.Model;

namespace Deku.Services.Deployment
{
    public abstract class UpdateHelperBase : IUpdateHelper
    {
        /// <summary>
        /// Used when the channel name stored in AppStateSettings.UpdateChannel does not parse as a
        /// DistributionChannel.
        /// </summary>
        public const DistributionChannel DefaultDistributionChannel = DistributionChannel.Stable;
        public static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Deployment.UpdateHelperBase");
        /// <summary>
        /// Static, so a single value governs every instance in the process; both the static
        /// property and the explicit interface property read it.
        /// </summary>
        private static bool _isDisabledForEnterprise;

        protected readonly DekuStateManager _dekuStateManager;
        protected readonly DekuUserManager _dekuUserManager;
        protected readonly IClientLogic _clientLogic;
        protected readonly IServerLogicConnectorFactory _serverLogicConnectorFactory;
        protected readonly ILocalizer _localizer;
        protected readonly VulcanClientInfo _clientInfo;
        protected readonly BackendPlatformInfo _backendPlatformInfo;
        protected readonly IDekuContainerLocator _dekuContainerLocator;
        protected readonly CoreConfiguration _coreConfiguration;
        protected readonly IBrowserLauncher _browserLauncher;
        protected readonly IPlatformApp _platformApp;
        /// <summary>
        /// Counts checks that got past the pending-version branch in this instance. Any non-zero
        /// value makes HandleAutomaticUpdateCheck skip, so an automatic check runs only if no
        /// earlier check has reached the server query.
        /// </summary>
        private int updateCheckCount;

        public static bool IsDisabledForEnterprise
        {
            get => _isDisabledForEnterprise;
            set => _isDisabledForEnterprise = value;
        }
        bool IUpdateHelper.IsDisabledForEnterprise => _isDisabledForEnterprise;

        /// <summary>
        /// Raised after ApplyUpdateAsync or ApplyPendingUpdateAsync reports success, right after
        /// LastVersionUpdatedTo is stored.
        /// </summary>
        public event EventHandler OnUpdateTriggered;
        /// <summary>
        /// Raised when a check request fails or throws, or when the user dismisses an apply-failed
        /// or download-failed alert.
        /// </summary>
        public event EventHandler OnUpdateFailed;
        /// <summary>
        /// Raised when the user answers No to the ready-to-install prompt.
        /// </summary>
        public event EventHandler OnApplyUpdateRejected;

        /// <summary>
        /// Only stores its dependencies; none is checked for null here.
        /// </summary>
        protected UpdateHelperBase(
            DekuStateManager dekuStateManager,
            DekuUserManager dekuUserManager,
            IClientLogic clientLogic,
            IServerLogicConnectorFactory serverLogicConnectorFactory,
            ILocalizer localizer,
            VulcanClientInfo clientInfo,
            BackendPlatformInfo backendPlatformInfo,
            IDekuContainerLocator dekuContainerLocator,
            CoreConfiguration coreConfiguration,
            IBrowserLauncher browserLauncher,
            IPlatformApp platformApp)
        {
            _dekuStateManager = dekuStateManager;
            _dekuUserManager = dekuUserManager;
            _clientLogic = clientLogic;
            _serverLogicConnectorFactory = serverLogicConnectorFactory;
            _localizer = localizer;
            _clientInfo = clientInfo;
            _backendPlatformInfo = backendPlatformInfo;
            _dekuContainerLocator = dekuContainerLocator;
            _coreConfiguration = coreConfiguration;
            _browserLauncher = browserLauncher;
            _platformApp = platformApp;
        }

        /// <summary>
        /// Contract used by the dialog callback: true leads to the install prompt, false silently
        /// removes the notification, and an exception shows the download-failed alert. The
        /// notificationId is the one already showing progress, so an implementation can keep
        /// updating it through UpdateNotificationProgress.
        /// </summary>
        protected abstract Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, Version latestVersion, bool isExeInstall, Guid notificationId, DistributionChannel channel);
        /// <summary>
        /// True records latestVersion as LastVersionUpdatedTo and raises OnUpdateTriggered; false
        /// shows the apply-failed alert.
        /// </summary>
        protected abstract Task<bool> ApplyUpdateAsync(Version version, bool isExeInstall);
        /// <summary>
        /// Runs when the user accepts a version left pending by an earlier No answer. By default it
        /// installs the same way as a fresh download.
        /// </summary>
        protected virtual Task<bool> ApplyPendingUpdateAsync(Version version, bool isExeInstall) => ApplyUpdateAsync(version, isExeInstall);

        /// <summary>
        /// While false, canDownloadInApp is always false, so any update that has a DownloadPage
        /// opens the browser instead of calling DownloadUpdateAsync.
        /// </summary>
        protected virtual bool SupportsFeedUrl => false;

        /// <summary>
        /// True when the active installation was placed on the machine by a system
        /// package manager (Linux <c>.deb</c>/<c>.rpm</c>) and therefore must be
        /// updated through that package manager rather than through an in-app
        /// installer. Consulted on both the background and user-initiated update
        /// paths so the client never attempts to replace a root-owned installation
        /// in place.
        /// </summary>
        private bool IsManagedByPackageManager
        {
            get
            {
                var installerType = _backendPlatformInfo.InstallerType;
                return installerType == InstallerType.Deb
                    || installerType == InstallerType.Rpm;
            }
        }

        /// <summary>
        /// Handles automatic update checks for the new update system.
        /// </summary>
        public void HandleAutomaticUpdateCheck()
        {
            // An enterprise lock or any earlier check in this instance makes this a no-op.
            if (IsDisabledForEnterprise || updateCheckCount > 0)
            {
                logger.Info(LogMessage.Create("Skipping automatic update check."));
                return;
            }

            if (IsManagedByPackageManager)
            {
                logger.Info(LogMessage.Create("Skipping automatic update check: installation is managed by the system package manager ({0}).", _backendPlatformInfo.InstallerType));
                return;
            }

            // Development builds never check automatically, and only the Always and
            // FreeUpdatesOnly settings start a check; any other AutoUpdateCheck value does
            // nothing.
            if (!_dekuStateManager.IsDevelopmentVersion &&
                (_dekuStateManager.AppStateSettings.AutoUpdateCheck == AutoUpdateCheck.Always ||
                 _dekuStateManager.AppStateSettings.AutoUpdateCheck == AutoUpdateCheck.FreeUpdatesOnly))
            {
                // Started on the thread pool and not awaited, so the caller returns at once; the
                // whole check and dialog flow runs in the background with userInitiated false.
                Task.Run(async () => await BeginInteractiveUpdateAsync(false)).EnableExceptionLogging();
            }
        }

        public void BeginInteractiveUpdate()
        {
            // Same background launch as the automatic path, but with userInitiated true. That
            // bypasses ignored versions, shows up-to-date results, and answers a pending version
            // with a prompt.
            Task.Run(async () => await BeginInteractiveUpdateAsync(true)).EnableExceptionLogging();
        }

        private async Task BeginInteractiveUpdateAsync(bool userInitiated)
        {
            // Repeated here because BeginInteractiveUpdate reaches this method without passing
            // through HandleAutomaticUpdateCheck.
            if (IsDisabledForEnterprise)
            {
                logger.Info(LogMessage.Create("Ignoring " + (userInitiated ? "user" : "system") + " initiated request for update."));
                return;
            }

            if (IsManagedByPackageManager)
            {
                logger.Info(LogMessage.Create("Ignoring {0} initiated update request: installation is managed by the system package manager ({1}).", userInitiated ? "user" : "system", _backendPlatformInfo.InstallerType));
                // Automatic checks stay silent. Only a user who asked gets told to update through
                // the package manager.
                if (userInitiated)
                {
                    _clientInfo.AddNotification(new VenusNotification(NotificationType.Info, Guid.NewGuid())
                    {
                        Title = _localizer["UpdateDialog.ManagedByPackageManager"],
                        Description = _localizer["UpdateDialog.ManagedByPackageManager", 1]
                    });
                }
                return;
            }

            var isPackaged = _platformApp.IsPackaged;
            // Only a Windows build that is not a packaged app counts as an exe install. The flag
            // is passed unchanged to the subclass download and apply methods.
            var isExeInstall = _backendPlatformInfo.IsDekuWindows && !isPackaged;

            // A version already downloaded and declined takes priority over a new server query. No
            // request is made and updateCheckCount is not incremented. An automatic check simply
            // returns here, so the pending version waits for a user-initiated request.
            if (_dekuStateManager.AppStateSettings.PendingUpdateVersion != null)
            {
                var pendingUpdateVersion = _dekuStateManager.AppStateSettings.PendingUpdateVersion;
                if (userInitiated)
                {
                    // With no current container (Current null), no prompt appears and
                    // PendingUpdateVersion stays set.
                    _dekuContainerLocator.Current?.DisplayVenusSessionAlert(
                        _localizer["UpdateDialog.Ready", 1],
                        _localizer["UpdateDialog.Ready"],
                        new[] { _localizer["Button.Yes"], _localizer["Button.No"] },
                        new Func<Task>[]
                        {
                            async () =>
                            {
                                // Cleared before the apply attempt, so a failed apply does not
                                // offer the same pending version again on the next request.
                                _dekuStateManager.AppStateSettings.PendingUpdateVersion = null;
                                if (await ApplyPendingUpdateAsync(pendingUpdateVersion, isExeInstall))
                                {
                                    _dekuStateManager.AppStateSettings.LastVersionUpdatedTo = pendingUpdateVersion;
                                    OnUpdateTriggered?.Invoke(this, EventArgs.Empty);
                                }
                                else
                                {
                                    _dekuContainerLocator.Current?.DisplayVenusSessionAlert(
                                        _localizer["UpdateDialog.Failed", 1],
                                        _localizer["UpdateDialog.Failed"],
                                        new[] { _localizer["Button.OK"] },
                                        new Func<Task>[] { async () => OnUpdateFailed?.Invoke(this, EventArgs.Empty) });
                                }
                            },
                            () => { OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
                        });
                }
                return;
            }

            // Incremented before the request, so even a failed check blocks later automatic checks
            // in this instance.
            updateCheckCount++;
            // This id is reused for the checking notice, any error notice, and the download
            // progress of this run. Each reuse first removes the earlier notification with that
            // id.
            var notificationId = Guid.NewGuid();
            _clientInfo.AddNotification(new VenusNotification(NotificationType.Info, notificationId)
            {
                Title = _localizer["UpdateDialog.Checking"],
                IsProgressNotification = true
            });

            var currentVersion = _backendPlatformInfo.ApplicationVersion;
            GenericResponse<UpdateInfo> response;
            ServerLogicConnectorBase serverLogicConnector;
            DistributionChannel channel;
            // Only the connector lookup and the first update request are inside this try; both
            // failure kinds show the same check-failed notice and raise OnUpdateFailed.
            try
            {
                // If the stored channel name does not parse, Enum.TryParse returns false and the
                // channel falls back to Stable.
                if (!Enum.TryParse(_dekuStateManager.AppStateSettings.UpdateChannel, out channel))
                {
                    channel = DefaultDistributionChannel;
                }
                logger.Info(LogMessage.Create("Checking for update on channel {0}.", channel));
                // The local, no-account user gets a connector without a user and an
                // unauthenticated request with the last flag false. Any other user id asks its
                // account's connector for an authenticated result.
                if (_dekuStateManager.AppStateSettings.LastUserId == Account.LOCAL_USER_ID)
                {
                    serverLogicConnector = await _serverLogicConnectorFactory.GetConnectorWithNoUserAsync();
                    response = await serverLogicConnector.GetUnauthenticatedUpdateInfoAsync(channel, _dekuUserManager.HasPerpetualLicense, false);
                }
                else
                {
                    serverLogicConnector = await _clientLogic.GetServerLogicConnectorAsync(_dekuStateManager.AppStateSettings.LastUserId);
                    response = await serverLogicConnector.GetAuthenticatedUpdateInfoAsync(channel, _dekuUserManager.HasPerpetualLicense);
                }
                if (response.HasErrors())
                {
                    logger.Warn(LogMessage.Create("Unsuccessful attempt to check for update: " + response.Errors.FirstOrDefault()));
                    _clientInfo.RemoveNotification(notificationId);
                    await _clientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification(NotificationType.Error, notificationId)
                    {
                        Title = _localizer["UpdateDialog.CheckFailed"]
                    });
                    OnUpdateFailed?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Exception while checking for update: {0}", ex));
                _clientInfo.RemoveNotification(notificationId);
                await _clientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification(NotificationType.Error, notificationId)
                {
                    Title = _localizer["UpdateDialog.CheckFailed"]
                });
                OnUpdateFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            // updateInfo may be null, and then latestVersion is null too. LastUpdateCheck is
            // recorded only after a response without errors.
            var updateInfo = response.Item;
            var latestVersion = updateInfo?.Version;
            _dekuStateManager.AppStateSettings.LastUpdateCheck = DateTime.UtcNow;
            logger.Info(LogMessage.Create("Update on channel {0} retrieved version {1}.", channel, latestVersion == null ? "null" : latestVersion.ToString()));

            _clientInfo.RemoveNotification(notificationId);

            // Version equality compares components, so current 4.2.1 and latest 4.2.1 take this
            // branch. A latest version lower than current does not take it, and continues below as
            // an earlier-version offer.
            if (latestVersion == null || latestVersion == currentVersion)
            {
                var foundUpdateAvailable = false;

                // The second, paid-update query runs only when AllowSync is false. It also needs a
                // user request or the Always setting, so FreeUpdatesOnly never makes it
                // automatically.
                if (!_dekuUserManager.AllowSync)
                {
                    var shouldAutoPerformUpdateCheck = _dekuStateManager.AppStateSettings.AutoUpdateCheck == AutoUpdateCheck.Always;
                    if (userInitiated || shouldAutoPerformUpdateCheck)
                    {
                        // Reuses whichever connector the first query obtained, always through the
                        // unauthenticated call, with the last flag set to true.
                        response = await serverLogicConnector.GetUnauthenticatedUpdateInfoAsync(channel, _dekuUserManager.HasPerpetualLicense, true);
                        if (response.HasErrors())
                        {
                            logger.Warn(LogMessage.Create("Unsuccessful attempt to check for paid update: " + response.Errors.FirstOrDefault()));
                            _clientInfo.RemoveNotification(notificationId);
                            await _clientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification(NotificationType.Error, notificationId)
                            {
                                Title = _localizer["UpdateDialog.CheckFailed"]
                            });
                            OnUpdateFailed?.Invoke(this, EventArgs.Empty);
                            return;
                        }

                        updateInfo = response.Item;
                        latestVersion = updateInfo?.Version;
                        logger.Info(LogMessage.Create("Paid update on channel {0} retrieved version {1}.", channel, latestVersion == null ? "null" : latestVersion.ToString()));

                        // Only a strictly newer paid version is offered; a null, equal or lower
                        // result falls through to the up-to-date handling below.
                        if (latestVersion != null && latestVersion > currentVersion)
                        {
                            _clientInfo.RemoveNotification(notificationId);
                            foundUpdateAvailable = true;
                            // Both sides are cut to Major.Minor, so ignoring is per minor release.
                            // Latest 5.2.7 against ignored 5.2.1 compares 5.2 > 5.2, which is
                            // false, and the version is suppressed. Latest 5.3.0 compares 5.3 >
                            // 5.2 and is shown. A user request always shows it.
                            var major = new Version(latestVersion.Major, latestVersion.Minor);
                            Version ignorePaidUpdateVersion = null;
                            if (_dekuStateManager.AppStateSettings.IgnorePaidUpdateVersion != null)
                            {
                                ignorePaidUpdateVersion = new Version(_dekuStateManager.AppStateSettings.IgnorePaidUpdateVersion.Major, _dekuStateManager.AppStateSettings.IgnorePaidUpdateVersion.Minor);
                            }

                            if (userInitiated || ignorePaidUpdateVersion == null || major > ignorePaidUpdateVersion)
                            {
                                var title = _localizer["UpdateDialog.NewerVersionAvailable"];
                                var message = updateInfo.Message;
                                var confirmationButtonText = _localizer["UpdateDialog.LearnMore"];
                                _dekuContainerLocator.Current?.ShowUpdateDialog(
                                    latestVersion, title, message, confirmationButtonText, userInitiated, true,
                                    new Func<Task>(async () =>
                                    {
                                        // The paid dialog never downloads. It only opens
                                        // DownloadPage. For a signed-in user, the account's email
                                        // is appended as a query string, and Single needs exactly
                                        // one account with LastUserId.
                                        if (!string.IsNullOrEmpty(updateInfo.DownloadPage))
                                        {
                                            var email = "";
                                            if (_dekuStateManager.AppStateSettings.LastUserId != Account.LOCAL_USER_ID)
                                            {
                                                var account = _clientLogic.Accounts.Single(a => a.UserId == _dekuStateManager.AppStateSettings.LastUserId);
                                                email = "?" + nameof(email) + "=" + account.EmailAddress;
                                            }
                                            await _browserLauncher.OpenAsync(new Uri(updateInfo.DownloadPage + email));
                                        }
                                        else
                                        {
                                            logger.Error(LogMessage.Create($"DownloadPage was null for paid update to {latestVersion}"));
                                        }
                                    }));
                            }
                            else
                            {
                                logger.Info(LogMessage.Create($"Ignoring update message for version {latestVersion}"));
                            }
                        }
                    }
                }

                // Reached when the paid query was skipped or found nothing newer.
                if (!foundUpdateAvailable)
                {
                    if (userInitiated)
                    {
                        string title, description;
                        // A non-null version here means the server's answer was not newer than the
                        // running build; null means the channel offered no version at all.
                        if (latestVersion != null)
                        {
                            title = _localizer["UpdateDialog.UpToDate"];
                            description = _localizer["UpdateDialog.UpToDate", 1];
                        }
                        else
                        {
                            title = _localizer["UpdateDialog.NoVersionAvailableOnChannel"];
                            description = _localizer.Format("UpdateDialog.UpToDate", 1, channel.ToString());
                        }

                        _clientInfo.RemoveNotification(notificationId);
                        // Not awaited, unlike the error notices, so the method returns while the
                        // auto-hide is still pending.
                        _clientInfo.ShowNotificationAndAutoHideAsync(new VenusNotification(NotificationType.Info, notificationId)
                        {
                            Title = title,
                            Description = description
                        }).EnableExceptionLogging();
                    }
                    else
                    {
                        _clientInfo.RemoveNotification(notificationId);
                    }
                }

                return;
            }


            // IgnoreUpdateVersion is compared at full precision, not Major.Minor. With 3.1.4
            // ignored, 3.1.5 is shown and 3.1.4 is not, unless the user asked.
            if (userInitiated || _dekuStateManager.AppStateSettings.IgnoreUpdateVersion == null || (latestVersion > _dekuStateManager.AppStateSettings.IgnoreUpdateVersion))
            {
                // A latest version lower than current on the chosen channel still reaches this
                // dialog, titled as an earlier version.
                var isNewerVersion = latestVersion > currentVersion;
                var title = isNewerVersion
                    ? _localizer["UpdateDialog.NewerVersionAvailable"]
                    : _localizer["UpdateDialog.EarlierVersionAvailable"];
                var message = updateInfo.Message;

                var canDownloadInApp = SupportsFeedUrl && !string.IsNullOrEmpty(updateInfo.FeedUrl);
                // A downgrade on Windows with no download page and no in-app feed cannot be done
                // here. The message gets the manual-update text, and confirming opens the
                // troubleshooting page.
                var manualUpdateRequired = !isNewerVersion
                    && BackendPlatformInfo.IsWindows
                    && updateInfo.DownloadPage == null
                    && !canDownloadInApp;

                if (manualUpdateRequired)
                {
                    message = message + "\n\n" + _localizer["UpdateDialog.ManualUpdateRequired"];
                }

                var confirmationButtonText = _localizer["Button.Download"];
                // The button reads Learn More exactly when confirming will open DownloadPage
                // rather than download in the app.
                if (!string.IsNullOrEmpty(updateInfo.DownloadPage) && !canDownloadInApp)
                {
                    confirmationButtonText = _localizer["UpdateDialog.LearnMore"];
                }

                _dekuContainerLocator.Current?.ShowUpdateDialog(
                    latestVersion, title, message, confirmationButtonText, userInitiated, false,
                    new Func<Task>(async () =>
                    {
                        // The order of these checks decides what confirming does: manual help
                        // first, then the download page, and only then the in-app download.
                        if (manualUpdateRequired)
                        {
                            await _browserLauncher.OpenAsync(new Uri("https://www.vendor.example/products/app/update-troubleshooting"));
                            return;
                        }

                        if (!string.IsNullOrEmpty(updateInfo.DownloadPage) && !canDownloadInApp)
                        {
                            await _browserLauncher.OpenAsync(new Uri(updateInfo.DownloadPage));
                            return;
                        }

                        var downloadingTitle = _localizer["UpdateDialog.Downloading"];
                        // Shows 0 in the downloading text before DownloadUpdateAsync starts,
                        // reusing the notification id from the check.
                        UpdateNotificationProgress(notificationId, downloadingTitle, _localizer.Format("UpdateDialog.DownloadingProgress", 0.ToString("N0")));
                        try
                        {
                            if (await DownloadUpdateAsync(updateInfo, latestVersion, isExeInstall, notificationId, channel))
                            {
                                _clientInfo.RemoveNotification(notificationId);
                                _dekuContainerLocator.Current?.DisplayVenusSessionAlert(
                                    _localizer["UpdateDialog.Ready", 1],
                                    _localizer["UpdateDialog.Ready"],
                                    new[] { _localizer["Button.Yes"], _localizer["Button.No"] },
                                    new Func<Task>[]
                                    {
                                        async () =>
                                        {
                                            // Accepting installs at once. The No answer below
                                            // stores latestVersion as PendingUpdateVersion, so the
                                            // next user request takes the pending branch instead
                                            // of downloading again.
                                            if (await ApplyUpdateAsync(latestVersion, isExeInstall))
                                            {
                                                _dekuStateManager.AppStateSettings.LastVersionUpdatedTo = latestVersion;
                                                OnUpdateTriggered?.Invoke(this, EventArgs.Empty);
                                            }
                                            else
                                            {
                                                _dekuContainerLocator.Current?.DisplayVenusSessionAlert(
                                                    _localizer["UpdateDialog.Failed", 1],
                                                    _localizer["UpdateDialog.Failed"],
                                                    new[] { _localizer["Button.OK"] },
                                                    new Func<Task>[] { async () => OnUpdateFailed?.Invoke(this, EventArgs.Empty) });
                                            }
                                        },
                                        () => { _dekuStateManager.AppStateSettings.PendingUpdateVersion = latestVersion; OnApplyUpdateRejected?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
                                    });
                            }
                            else
                            {
                                // A false result from DownloadUpdateAsync only clears the progress
                                // notice; no alert is shown and no event is raised.
                                _clientInfo.RemoveNotification(notificationId);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception message is shown to the user in the download-failed
                            // alert, after the localized text.
                            logger.Warn(LogMessage.Create("{0}", ex));
                            _clientInfo.RemoveNotification(notificationId);
                            _dekuContainerLocator.Current?.DisplayVenusSessionAlert(
                                _localizer["UpdateDialog.DownloadFailed", 1] + "\n\n" + ex.Message,
                                _localizer["UpdateDialog.DownloadFailed"],
                                new[] { _localizer["Button.OK"] },
                                new Func<Task>[] { async () => OnUpdateFailed?.Invoke(this, EventArgs.Empty) });
                        }
                    }));
            }
            else
            {
                logger.Info(LogMessage.Create($"Ignoring update message for version {latestVersion}"));
            }
        }

        /// <summary>
        /// Creates a progress notification under the given id if none exists, otherwise rewrites
        /// its title and description in place. Subclasses can call it repeatedly during a download
        /// to refresh one notice.
        /// </summary>
        protected void UpdateNotificationProgress(Guid notificationId, string title, string description)
        {
            // Without client info there is nowhere to show progress, so the call is a no-op.
            if (_clientInfo == null) return;
            var notification = _clientInfo.GetNotification(notificationId);
            if (notification == null)
            {
                notification = new VenusNotification(NotificationType.Info, notificationId)
                {
                    Title = title,
                    Description = description,
                    IsProgressNotification = true
                };
                _clientInfo.AddNotification(notification);
            }
            else
            {
                // The existing notification object is changed directly; UpdateNotifications is
                // then called so the change is shown.
                notification.Title = title;
                notification.Description = description;
                _clientInfo.UpdateNotifications();
            }
        }
    }
}
