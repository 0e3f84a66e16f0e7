/*
 * Provides the shared app operations behind ICoreAppActions: password and external login, creating
 * and deleting brains, creating thoughts with the right follow-up navigation, and opening links.
 * Login results come from IUserManager, and CompleteLogin then records the account in the shared
 * VulcanClientInfo and logs the login activity; ExternalLoginAsync calls CompleteLogin itself on
 * success. Navigation is not done here but handed to the On* callbacks, which the hosting platform
 * must assign before the matching method runs, or that method throws InvalidOperationException.
 * BackendPlatformInfo.IsVulcan decides whether tab operations fall back to plain navigation.
 */
using System.Net;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Client.ShadowPlex;
using WelreLio.Sys;
using VulcanShared.Model;
using static VulcanShared.Model.VulcanClientInfo;
using VulcanShared.Services.ExternalAuth;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Services
{
    public class CoreAppActions : ICoreAppActions
    {
        private readonly IUserManager _userManager;
        private readonly VulcanClientInfo _clientInfo;
        private readonly BrainProvider _brainProvider;
        private readonly IActivityLogger _activityLogger;
        private readonly IAppStateManager _appStateManager;
        private readonly BackendPlatformInfo _backendPlatformInfo;
        /// <summary>
        /// Optional, so it can be null; ExternalLoginAsync checks for that before use.
        /// </summary>
        private readonly IExternalAuthExchangeService? _exchangeService;

        /// <summary>
        /// Platform-assigned handlers; each method below that needs one throws
        /// InvalidOperationException while it is null.
        /// </summary>
        public Func<NavigateToBrainEventArgs, Task>? OnNavigateToBrain { get; set; }
        public Func<Guid, Task>? OnCloseTab { get; set; }
        public Func<Guid, Guid, Task>? OnActivateThought { get; set; }
        public Func<Task>? OnExecuteBrainBoxCommand { get; set; }
        public Func<string, Task>? OnOpenBrainLink { get; set; }

        public CoreAppActions(
            IUserManager userManager,
            VulcanClientInfo clientInfo,
            BrainProvider brainProvider,
            IActivityLogger activityLogger,
            IAppStateManager appStateManager,
            BackendPlatformInfo backendPlatformInfo,
            IExternalAuthExchangeService? exchangeService = null)
        {
            _userManager = userManager;
            _clientInfo = clientInfo;
            _brainProvider = brainProvider;
            _activityLogger = activityLogger;
            _appStateManager = appStateManager;
            _backendPlatformInfo = backendPlatformInfo;
            _exchangeService = exchangeService;
        }

        public async Task<LoginResult> LoginAsync(string username, string password, string ipAddress, IPAddress? remoteIpAddress, Guid clientId)
        {
            // The session is built from the caller's ipAddress string and clientId, with
            // AppBrowser as the authentication source.
            var response = await _userManager.AuthenticateAsync(
                UserSession.NewVulcanSession(ipAddress, clientId), username, password, "", remoteIpAddress, AuthenticationSourceType.AppBrowser);

            return new LoginResult
            {
                Success = response.IsSuccess(),
                RequiresTwoFactor = response.IsSuccess() && response.IsTwoFactorAuthEnabled,
                LoginResponse = response
            };
        }

        public void CompleteLogin(LoginResponse response, Guid clientId, bool isNewUser = false)
        {
            // Assumes the response carries a UserId. The activity task is not awaited; it is
            // handed to EnableExceptionLogging with a label naming this method.
            _clientInfo.CreateAccount(response, isNewUser);
            _activityLogger.UserLoginAsync(response.UserId!.Value, clientId).EnableExceptionLogging(nameof(CoreAppActions) + "." + nameof(CompleteLogin));
        }

        public async Task<ExternalLoginExchangeResult> ExternalLoginAsync(ExternalLoginResult loginResult)
        {
            // Without an exchange service the call fails at once with an error message, and
            // nothing is logged or completed.
            if (_exchangeService == null)
                return new ExternalLoginExchangeResult(false, null, false, AuthenticationTokenId: null, ErrorMessage: "External auth exchange service not available on this platform.");

            var exchange = await _exchangeService.ExchangeAsync(loginResult);

            // Both checks are needed: with null AccountInfo the first comparison is null != Empty,
            // which is true. External-login activity is logged whenever an account with a
            // non-empty id came back, whether or not the exchange succeeded.
            if (exchange.AccountInfo?.UserId != Guid.Empty && exchange.AccountInfo != null)
                _activityLogger.ExternalLoginAsync(exchange.AccountInfo.UserId, _clientInfo.ClientId).EnableExceptionLogging(nameof(CoreAppActions) + "." + nameof(ExternalLoginAsync) + ".ExternalLogin");

            if (exchange.Success)
            {
                // On success the token id is assumed present; the resulting LoginResponse goes
                // through CompleteLogin with the exchange's IsNewUser flag and this client's id,
                // but only the exchange result is returned.
                var loginResponse = await _userManager.AuthenticateExternalLoginAsync(exchange.AccountInfo!, exchange.AuthenticationTokenId!.Value);
                CompleteLogin(loginResponse, _clientInfo.ClientId, exchange.IsNewUser);
            }

            return exchange;
        }

        public async Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId)
        {
            return await _exchangeService!.LinkExternalIdentityAsync(pendingLinkStateId);
        }

        public async Task<Guid> CreateBrainAsync(string brainName, Guid userId)
        {   
            var brainId = await _brainProvider.CreateBrainAsync(brainName, userId);
            // The new id is stored in app state as the last created brain before it is returned.
            _appStateManager.SetLastCreatedBrain(brainId);
            return brainId;
        }

        public async Task<List<Thought>> CreateThoughtAsync(
            BrainContext brainContext,
            string thoughtName,
            Guid sourceThoughtId = default,
            LinkRelation linkRelation = LinkRelation.NoValue,
            Guid? typeId = null,
            bool isPlexVisible = false,
            NavState? navState = null)
        {
            // True only when navState exists and says the new thought will already be visible
            // after the refresh; with no navState it is false.
            var suppressPivot = navState?.WillNewThoughtBeVisibleAfterRefresh(sourceThoughtId, linkRelation) ?? false;
            // Example: navState null and linkRelation NoValue gives suppressPivot false and
            // activate true; a linked thought is activated only if the user setting asks for it.
            var activate = !suppressPivot && (linkRelation == LinkRelation.NoValue || _clientInfo.UserSettings.ActivateLastCreatedThought);
            var autoCapitalize = _clientInfo.UserSettings.AutoCapitalizeThoughtNameOnCreation;
            // The source thought is passed only when a link relation is given; otherwise
            // Guid.Empty is sent and the thought is created unlinked.
            var response = await brainContext.CreateThoughtAsync(
                linkRelation != LinkRelation.NoValue ? sourceThoughtId : Guid.Empty, linkRelation, thoughtName, ThoughtKind.Normal, typeId, autoCapitalize, true, activate);

            // Failure or a missing thought list yields an empty list, which callers such as
            // E2ETestService treat as failure.
            if (!response.IsSuccess() || response.Thoughts == null)
                return new List<Thought>();

            if (suppressPivot)
            {
                // navState is non-null here because suppressPivot is only true when it exists. An
                // unexpanded source that is not the active thought gets expanded; otherwise the
                // graph's current active thought is re-activated without publishing.
                if (sourceThoughtId != Guid.Empty && sourceThoughtId != brainContext.ActiveThoughtId && !navState!.IsThoughtExpanded(sourceThoughtId))
                    await navState!.ExpandThoughtAsync(sourceThoughtId);
                else
                    await navState!.ActivateThoughtAsync(navState.Graph.ActiveThought.Id, publish: false);
            }
            else if (!activate && isPlexVisible && sourceThoughtId != Guid.Empty && sourceThoughtId != brainContext.ActiveThoughtId)
            {
                // When the new thought is not activated but the plex is showing, the view pivots
                // to the source thought unless it is already active.
                await brainContext.ActivateThoughtAsync(sourceThoughtId);
            }

            return response.Thoughts;
        }

        public async Task DeleteBrainAsync(Guid brainId, Guid userId, bool isDeleteLocal)
        {
            // E2ETestService passes BackendPlatformInfo.IsDeku as this flag.
            if (isDeleteLocal)
                await _brainProvider.DeleteLocalBrainAsync(brainId, userId);
            else
                await _brainProvider.DeleteRemoteBrainAsync(brainId, userId);
        }

        public async Task OpenBrainAsync(Guid brainId)
        {
            if (OnNavigateToBrain == null)
                throw new InvalidOperationException("NavigateToBrain not set by platform");

            // Opens at welrelio's default position, with no tab info in the route.
            var route = Utils.GetBrainRoute(brainId, default, default, default, default, default, alwaysAddTabInfo: false);

            // The route carries only the brain id, and openedFromBrains mirrors whether the
            // backend is Vulcan.
            await OnNavigateToBrain(new NavigateToBrainEventArgs(route, openedFromBrains: _backendPlatformInfo.IsVulcan));
        }

        public async Task CloseTabAsync(Guid tabId)
        {
            // This platform has no tabs to close, so closing goes back to welrelio list instead.
            if (_backendPlatformInfo.IsVulcan)
                await (OnNavigateToBrain ?? throw new InvalidOperationException("NavigateToBrain not set by platform")).Invoke(
                    new NavigateToBrainEventArgs("/brains", openedFromBrains: true));
            else
                await (OnCloseTab ?? throw new InvalidOperationException("CloseTab not set by platform")).Invoke(tabId);
        }

        /// <summary>
        /// Delegates entirely to OnActivateThought; TryOpenBrainThoughtLinkAsync also relies on it
        /// for same-brain links.
        /// </summary>
        public async Task ActivateThoughtAsync(Guid brainId, Guid thoughtId)
        {
            await (OnActivateThought ?? throw new InvalidOperationException("ActivateThought not set by platform")).Invoke(brainId, thoughtId);
        }

        public async Task<bool> TryOpenBrainThoughtLinkAsync(string url, Guid currentBrainId)
        {
            // Classifies the URL against the current brain and, through the out parameters, yields
            // the linked brain and thought ids.
            var target = CoreUtilities.ClassifyBrainThoughtLink(url, currentBrainId, out var linkedBrainId, out var linkedThoughtId);
            switch (target)
            {
                case BrainLinkTarget.NotABrainLink:
                    // False tells the caller the URL is not a brain link and must be handled some
                    // other way.
                    return false;
                case BrainLinkTarget.DifferentBrain:
                    // Another brain's link is passed on whole as the URL, not as the parsed ids.
                    await (OnOpenBrainLink ?? throw new InvalidOperationException("OpenBrainLink not set by platform")).Invoke(url);
                    break;
                case BrainLinkTarget.SameBrain:
                // SameBrain and any unrecognised value both activate the parsed thought, so
                // OnActivateThought must be set.
                default:
                    await ActivateThoughtAsync(linkedBrainId, linkedThoughtId);
                    break;
            }
            // True for every brain link, whichever branch handled it.
            return true;
        }

        public async Task ExecuteBrainBoxCommandAsync()
        {
            await (OnExecuteBrainBoxCommand ?? throw new InvalidOperationException("ExecuteBrainBoxCommand not set by platform")).Invoke();
        }
    }
}
