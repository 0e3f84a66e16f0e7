/*
 * Keeps app store purchases in sync with the server from a background loop that Start launches.
 * Each pass gets the device's purchase data from the store and sends it to the server logic
 * connector. If the server confirms the result, the pass finishes pending store purchases and
 * refreshes the account info. Once one pass has succeeded, later passes skip the server unless the
 * subscription expires within the next 24 hours. The loop waits an hour after a success and a
 * growing backoff after a failure, counting failures in _consecutiveFailures, which only the loop
 * touches.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Cloud.Core;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Deku.Services
{
    public class AppStoreSubscriptionRenewalChecker
    {
        private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.AppStoreSubscriptionRenewalChecker");

        private static readonly TimeSpan _normalInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Backoff steps used in order after consecutive failures; the last entry repeats once the
        /// list is used up.
        /// </summary>
        private static readonly TimeSpan[] _failureBackoffs = new[]
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30)
        };
        private static readonly TimeSpan _nearExpiryWindow = TimeSpan.FromHours(24);

        private readonly IStoreService _storeService;
        private readonly IClientLogic _clientLogic;
        private readonly VulcanClientInfo _clientInfo;
        private readonly IUserManager _userManager;

        /// <summary>
        /// Set after the first pass that either found no device purchase data or completed a server
        /// sync; until then every logged-in pass contacts the store.
        /// </summary>
        private bool _hasSyncedAtLeastOnce;
        private int _consecutiveFailures;
        /// <summary>
        /// Set only on a completed server sync, so it stays unchanged when a pass finds no purchase
        /// data or is skipped as not near expiry.
        /// </summary>
        public DateTime? LastSuccessfulSync { get; private set; }

        public AppStoreSubscriptionRenewalChecker(
            IStoreService storeService,
            IClientLogic clientLogic,
            VulcanClientInfo clientInfo,
            IUserManager userManager)
        {
            _storeService = storeService;
            _clientLogic = clientLogic;
            _clientInfo = clientInfo;
            _userManager = userManager;
        }

        public void Start()
        {
            Task.Run(async () =>
            {
                // Delay first sync to allow auto-login and store initialization to complete.
                await Task.Delay(TimeSpan.FromSeconds(30));

                while (true)
                {
                    var success = await CheckForAppPurchasesViaServerAsync();
                    if (success)
                    {
                        _consecutiveFailures = 0;
                        await Task.Delay(_normalInterval);
                    }
                    else
                    {
                        // The index is clamped to the last step: the first failure waits 5 minutes
                        // (index 0), the second 15, and the third and every later one 30, until a
                        // success resets the count to zero.
                        var backoff = _failureBackoffs[Math.Min(_consecutiveFailures, _failureBackoffs.Length - 1)];
                        _consecutiveFailures++;
                        logger.Warn(LogMessage.Create($"AppStoreSubscriptionRenewalChecker backing off for {backoff.TotalMinutes}m after {_consecutiveFailures} consecutive failure(s)"));
                        await Task.Delay(backoff);
                    }
                }
            }).EnableExceptionLogging("AppStoreSubscriptionRenewalChecker.Start");
        }

        // The first successful sync always runs. After that, a sync only runs while the
        // subscription is close to expiring. A null response, a server error or
        // Item=false count as failure (return false).
        private async Task<bool> CheckForAppPurchasesViaServerAsync()
        {
            // Not being logged in counts as a failure, so the loop backs off instead of waiting
            // the full hour.
            if (!_clientInfo.IsLoggedIn)
                return false;

            // True only when ServicesUntil lies strictly between now and 24 hours from now; a
            // subscription that has already expired, or that ends in 30 hours, gives false.
            var hasRecentPurchase = _clientInfo.ServicesUntil > DateTime.UtcNow
                && _clientInfo.ServicesUntil < DateTime.UtcNow + _nearExpiryWindow;
            if (_hasSyncedAtLeastOnce && !hasRecentPurchase)
                return true; // nothing to do; not a failure

            var appPurchasesData = await _storeService.GetAppPurchasesDataAsync(false);

            // No purchase data on the device; nothing to sync.
            if (appPurchasesData is null)
            {
                _hasSyncedAtLeastOnce = true;
                return true;
            }

            var serverLogic = await _clientLogic.GetServerLogicConnectorAsync(_clientInfo.UserId);
            if (serverLogic is null)
            {
                logger.Warn(LogMessage.Create("AppStoreSubscriptionRenewalChecker: no server logic connector available"));
                return false;
            }

            var result = await serverLogic.HandleThirdPartyPurchasesAsync(appPurchasesData.OsType, appPurchasesData.Data);

            if (result is null)
            {
                logger.Warn(LogMessage.Create("event=iap.clientSync.fail reason=nullResponse"));
                return false;
            }

            if (!result.IsSuccess())
            {
                var errorDetail = result.Errors is not null ? string.Join("; ", result.Errors) : "(no error detail)";
                logger.Warn(LogMessage.Create($"event=iap.clientSync.fail reason=serverError errors={errorDetail}"));
                return false;
            }

            // Server may return Success=true with Item=false;
            // the sync did not actually apply.
            if (!result.Item)
            {
                logger.Warn(LogMessage.Create("event=iap.clientSync.fail reason=itemFalse — server reported success envelope with Item=false"));
                return false;
            }

            // Runs only after the server confirmed Item=true, so store purchases are finished and
            // account info refreshed only for a sync the server applied.
            await _storeService.FinishPendingPurchasesAsync();
            await _userManager.RefreshAccountInfoFromServerAsync(_clientInfo.UserId, false);

            _hasSyncedAtLeastOnce = true;
            LastSuccessfulSync = DateTime.UtcNow;
            logger.Info(LogMessage.Create($"event=iap.clientSync.success"));
            return true;
        }
    }
}
