/*
 * Holds the per-client session state for the Vulcan front end on top of ClientInfo's
 * cached-property storage: the signed-in Account, user settings, recent searches and thoughts,
 * clipboard state, session brain-setting overrides and notifications. Setting or first reading
 * Account runs PrepareAccountForUse, which starts the settings load, points the meta-brain event
 * subscriptions at the user's meta brain and starts keyboard shortcut loading. Keyboard bindings,
 * toolbar config and AI scripts config are attachments in that meta brain and are reached only
 * through GetMetaBrainContextToPerformActionAsync. They are reloaded when a meta-brain sync ends
 * or an attachment change event arrives. Single setting changes go through a debouncer to the user
 * metadata manager, and notification changes are written back through Set and announced by
 * NotificationsChanged.
 */
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Search;
using System.Collections.Concurrent;
using VulcanShared.Commands;
using VulcanShared.Controls.Dialogs.Settings;
using VulcanShared.Services;
using Microsoft.AspNetCore.Http;
using Endpoint = WelreLio.Client.Model.Endpoint;
using System.Diagnostics;
using WelreLio.Core.Data;
using WelreLio.Client.Sync;
using WelreLio.Core.FileSystem;
using Venus;
using Venus.Model;

namespace VulcanShared.Model;

public class VulcanClientInfo : ClientInfo
{
    /// <summary>
    /// Raised after each notification change below; UpdateNotifications raises it without changing
    /// anything. This is a public field rather than an event, so any code holding the instance can
    /// also invoke or replace it.
    /// </summary>
    public EventHandler NotificationsChanged;
    /// <summary>
    /// Raised by ResetInputBindingsToDefaultAsync and UpdateKeyboardShortcutsAsync.
    /// LoadKeyboardShortcutsAsync does not raise it, so a reload caused by sync or an attachment
    /// change does not notify listeners on its own.
    /// </summary>
    public EventHandler KeyboardShortcutsChanged;

    private readonly IClientLogic _clientLogic;
    private readonly IAllowProProvider _allowProProvider;
    private readonly IUserManager _userManager;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly GeolocationService _geolocationService;
    private readonly EventBus _eventBus;
    private readonly IUserSessionCache _userSessionCache;
    private readonly CloudConfiguration _cloudConfiguration;
    private readonly BrainDataManager _brainDataManager;
    private readonly UserMetaDataManager _userMetaDataManager;
    private readonly ShortUseBrainContextCache _shortUseBrainContextCache;
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;
    private readonly VulcanCommandManager _vulcanCommandManager;
    private readonly KeyboardShortcutMapper _keyboardShortcutMapper;
    private readonly ICoreBlobStore _coreBlobStore;
    private readonly IClientSyncOrchestrator _clientSyncOrchestrator;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDeviceSettings _deviceSettings;
    /// <summary>
    /// Null means the list has not yet been read from cached storage. The VenusNotifications getter
    /// loads it on first access and turns a missing value into an empty list.
    /// </summary>
    private List<VenusNotification> _venusNotifications = null;
    /// <summary>
    /// Each work item carries the user id captured when the change was queued. A save that runs
    /// after an account switch therefore still targets the user who made the change.
    /// </summary>
    private readonly Debouncer<(Guid UserId, UserSettingType SettingType, string Value)> _settingSaveDebouncer;
    private Stopwatch _commonSettingsStopwatch;

    private static readonly ILogger logger = LogManager.GetLogger(typeof(VulcanClientInfo).FullName);

    /// <summary>
    /// Only the background task in EnforceConcurrentUsageLicense sets this, and only to true;
    /// nothing in this class sets it back to false.
    /// </summary>
    public bool IsExceedingLicense { get; private set; }

    /// <summary>
    /// The constructor stores its dependencies and builds the settings debouncer. It then
    /// subscribes to account-change and sync-end events and starts the background IP and country
    /// refresh. The subscriptions made here are removed again in Dispose.
    /// </summary>
    public VulcanClientInfo(
        IClientLogic clientLogic,
        IHttpContextAccessor httpContextAccessor,
        SmartCacheFactory smartCacheFactory,
        IAllowProProvider allowProProvider,
        BackendPlatformInfo backendPlatformInfo,
        IUserManager userManager,
        CoreFilePathResolver coreFilePathResolver,
        VulcanConfiguration vulcanConfiguration,
        GeolocationService geoLocationService,
        EventBus eventBus,
        IUserSessionCache userSessionCache,
        CloudConfiguration cloudConfiguration,
        BrainDataManager brainDataManager,
        UserMetaDataManager userMetaDataManager,
        ShortUseBrainContextCache shortUseBrainContextCache,
        ApplicationFilePathResolver applicationFilePathResolver,
        ICoreBlobStore coreBlobStore,
        VulcanCommandManager vulcanCommandManager,
        KeyboardShortcutMapper keyboardShortcutMapper,
        IClientSyncOrchestrator clientSyncOrchestrator,
        IServiceProvider serviceProvider,
        IDeviceSettings? deviceSettings = null)
        : base(httpContextAccessor, smartCacheFactory, backendPlatformInfo, coreFilePathResolver, vulcanConfiguration)
    {
        _clientLogic = clientLogic;
        _allowProProvider = allowProProvider;
        _userManager = userManager;
        _backendPlatformInfo = backendPlatformInfo;
        _geolocationService = geoLocationService;
        _eventBus = eventBus;
        _userSessionCache = userSessionCache;
        _cloudConfiguration = cloudConfiguration;
        _brainDataManager = brainDataManager;
        _userMetaDataManager = userMetaDataManager;
        _shortUseBrainContextCache = shortUseBrainContextCache;
        _applicationFilePathResolver = applicationFilePathResolver;
        _vulcanCommandManager = vulcanCommandManager;
        _keyboardShortcutMapper = keyboardShortcutMapper;
        _coreBlobStore = coreBlobStore;
        _clientSyncOrchestrator = clientSyncOrchestrator;
        _serviceProvider = serviceProvider;
        _deviceSettings = deviceSettings;

        // Save failures are logged and swallowed inside the callback, so callers of
        // SetUserSettingAndSave never see an exception from the write. Work is queued with the
        // setting type name as its key.
        _settingSaveDebouncer = new Debouncer<(Guid UserId, UserSettingType SettingType, string Value)>(500, async workItem =>
        {
            try
            {
                await _userMetaDataManager.SaveUserSettingAsync(workItem.UserId, workItem.SettingType, workItem.Value);
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Exception saving user settings will be ignored: {e}"));
            }
        }, true);

        // The handler clears the cached _account for this client. PrepareAccountForUse fires this
        // same event for this ClientId, so the instance also reacts to its own account switches.
        // After the handler runs, the next Account read takes the storage path again and calls
        // PrepareAccountForUse with equal old and new ids, so no further event is fired.
        _eventBus.SubscribeToAccountChanged(ClientId, AccountChangedEventHandlerAsync);
        // SyncEndedHandler ignores every brain except the user's meta brain.
        _clientSyncOrchestrator.SyncEnded += SyncEndedHandler;

        // Only starts work and does not wait for it. The language load after it runs synchronously
        // in the constructor.
        StartBackgroundSetup(httpContextAccessor);

        // Hackily handle the case of a brand new install having no language code(they will download the script at a later point)
        Localization.EnsureLanguageLoaded(backendPlatformInfo, Localization.GetLocalizationCode(UserSettings.LanguageSelection));
    }

    /// <summary>
    /// To preserve object creation time, constuctor should be lightweight and non blocking. 
    /// </summary>
    private void StartBackgroundSetup(IHttpContextAccessor httpContextAccessor)
    {
        if (!_backendPlatformInfo.IsDeku) // Can introduce unknown side effects and only used for server
        {
            // Set IP address and country code for user
            Task.Run(() =>
            {
                // Compares the stored address with the connection's remote address. Country is
                // cleared and looked up again only when the two differ, so a new request from the
                // same address makes no geolocation call. A missing HttpContext or connection
                // yields a null address, and that null is stored.
                var currentIpAddress = IpAddress;
                var newIpAddress = httpContextAccessor.HttpContext?.Connection?.RemoteIpAddress?.ToString();
                if (newIpAddress != currentIpAddress)
                {
                    IpAddress = newIpAddress;

                    // Force regeneration next time its accessed.
                    Country = "";
                    // Runs on the same background thread. Country is blanked just before this
                    // call, so readers in between see an empty string rather than the old country.
                    SetUserCountryCode();
                }
            }).EnableExceptionLogging();
        }
    }

    private void SetUserCountryCode()
    {
        try
        {
            // If IpAddress is null, the ToString call throws. That case lands in the catch below
            // like any lookup failure and stores the "??" marker.
            Country = _geolocationService.GetGeolocation(IpAddress.ToString());
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Failed to get country code from IP address '{IpAddress}': {e.Message}"));
            Country = "??"; // Should be unknown which sets empty;
        }
    }

    /// <summary>
    /// Setting Account to null goes through the setter: it loads default settings, drops the
    /// meta-brain subscriptions, and fires an account-changed event if a user was signed in.
    /// </summary>
    protected override void Clear()
    {
        Account = null;
        // Cancellable notifications are asked to cancel before the list is emptied. The
        // cancellations are not awaited.
        ClearNotifications();

        base.Clear();
    }

    /// <summary>
    /// The guest snapshot must be taken before Account is assigned, because
    /// CaptureGuestSettingsSnapshot returns null once an account exists. Reading
    /// loginResponse.UserId.Value throws InvalidOperationException when the response has no user
    /// id.
    /// </summary>
    public void CreateAccount(LoginResponse loginResponse, bool isNewUser = false)
    {
        var guestSnapshot = CaptureGuestSettingsSnapshot();

        Account = new Account()
        {
            AccountKeyInt = 99,
            AuthenticationTokenId = Guid.Empty,
            EmailAddress = loginResponse.Email,
            EndpointId = Guid.Empty,
            FirstName = loginResponse.FirstName,
            GroupIds = new(),
            LastName = loginResponse.LastName,
            Id = Guid.Empty,
            IsAuthenticated = true,
            IsVerified = loginResponse.IsVerified,
            IsTwoFactorAuthEnabled = loginResponse.IsTwoFactorAuthEnabled,
            UserId = loginResponse.UserId.Value,
            Username = loginResponse.Username
        };

        // Migration runs only when isNewUser is true, and it is not awaited, so this method
        // returns before any guest setting is copied.
        ScheduleGuestSettingsMigration(guestSnapshot, isNewUser);
    }

    /// <summary>
    /// Unlike CreateAccount, this path always marks the account verified, replaces null GroupIds
    /// with an empty collection and leaves IsTwoFactorAuthEnabled at its default.
    /// </summary>
    public void CreateAccountFromFullInfo(FullAccountInfo accountInfo, bool isNewUser = false)
    {
        var guestSnapshot = CaptureGuestSettingsSnapshot();

        Account = new Account()
        {
            AccountKeyInt = 99,
            AuthenticationTokenId = Guid.Empty,
            EmailAddress = accountInfo.EmailAddress,
            EndpointId = Guid.Empty,
            FirstName = accountInfo.FirstName,
            GroupIds = accountInfo.GroupIds ?? [],
            LastName = accountInfo.LastName,
            Id = Guid.Empty,
            IsAuthenticated = true,
            IsVerified = true,
            UserId = accountInfo.UserId,
            Username = accountInfo.Username
        };

        ScheduleGuestSettingsMigration(guestSnapshot, isNewUser);
    }

    /// <summary>
    /// IsVerified and IsTwoFactorAuthEnabled keep their defaults here. An unverified sign-up is
    /// always treated as a new user, so its guest settings are migrated whenever a snapshot exists.
    /// </summary>
    public void CreateUnverifiedAccount(LoginResponse loginResponse)
    {
        var guestSnapshot = CaptureGuestSettingsSnapshot();

        Account = new()
        {
            AccountKeyInt = 99,
            AuthenticationTokenId = Guid.Empty,
            EmailAddress = loginResponse.Email,
            EndpointId = Guid.Empty,
            FirstName = loginResponse.FirstName,
            GroupIds = new(),
            LastName = loginResponse.LastName,
            Id = Guid.Empty,
            IsAuthenticated = true,
            UserId = loginResponse.UserId.Value,
            Username = loginResponse.Username
        };

        ScheduleGuestSettingsMigration(guestSnapshot, isNewUser: true);
    }

    /// <summary>
    /// A snapshot is taken only for an offline guest: no Account and the device allows offline
    /// access. Every other caller gets null, which disables migration.
    /// </summary>
    private UserSettings? CaptureGuestSettingsSnapshot()
    {
        if (Account is not null || _deviceSettings?.AllowOfflineAccess != true)
            return null;

        try
        {
            // A JSON round trip gives an independent copy. Later edits to, or replacement of,
            // UserSettings by LoadUserSettingsAsync do not reach the snapshot. Any serialization
            // failure is logged and returns null, which skips migration.
            return JsonConvert.DeserializeObject<UserSettings>(JsonConvert.SerializeObject(UserSettings));
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to snapshot guest UserSettings: {e}"));
            return null;
        }
    }

    private void ScheduleGuestSettingsMigration(UserSettings? guestSnapshot, bool isNewUser)
    {
        if (guestSnapshot is null || !isNewUser)
            return;

        // Not awaited; EnableExceptionLogging is attached to the task instead.
        MigrateGuestSettingsAfterAccountSetAsync(guestSnapshot).EnableExceptionLogging();
    }

    private async Task MigrateGuestSettingsAfterAccountSetAsync(UserSettings guestSnapshot)
    {
        // Runs after Account is set. Force the settings load for the new user to land first so we don't write over the result.
        await LoadUserSettingsAsync();

        // UserId is read again after the load. If the account was cleared in the meantime, the
        // check below stops the copy, so nothing is written under an empty or local guest id.
        var newUserId = UserId;
        if (newUserId == Guid.Empty || newUserId == Account.LOCAL_USER_ID)
            return;

        // Walks every setting type with the same skip rule as LoadUserSettingsAsync. The
        // UserSettings property is found by the enum member's name. Every non-null guest value
        // overwrites the value just loaded for the new user; it is not compared with that value or
        // with the default.
        foreach (UserSettingType settingType in Enum.GetValues<UserSettingType>())
        {
            if (settingType == UserSettingType.Unknown || UserSettings.DictionaryTypes.Contains(settingType))
                continue;

            var prop = guestSnapshot.GetType().GetProperty(settingType.ToString());
            if (prop is null)
                continue;

            var guestVal = prop.GetValue(guestSnapshot);
            if (guestVal is null)
                continue;

            // Uses the same StringEnumConverter serialization as SetUserSettingAndSave, so enum
            // values are stored as names and LoadUserSettingsAsync reads them back the same way.
            // Each save is awaited one at a time and bypasses the debouncer.
            var serializedValue = JsonConvert.SerializeObject(guestVal, new StringEnumConverter());
            await _userMetaDataManager.SaveUserSettingAsync(newUserId, settingType, serializedValue);
            UpdateUserSettingBySettingType(settingType, guestVal);
        }

        // A single change event fires after the whole loop rather than one per setting.
        UserSettingsChanged?.Invoke(this, true);
    }

    public async Task RefreshInternalModeAsync()
    {
        var isInternal = false;
        try
        {
            var endpoint = await _clientLogic.GetEndpointByIdAsync(Endpoint.ENDPOINT_DEAULT_CLOUD);
            // Internal mode is on only when the default cloud endpoint's value equals
            // INTERNAL_URL, ignoring case. Any exception, including a null endpoint, leaves the
            // flag false.
            isInternal = string.Equals(endpoint.Value, Endpoint.INTERNAL_URL, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            logger.Warn(LogMessage.Create($"Failed to refresh internal mode flag: {e.Message}"));
        }

        SetInternalMode(isInternal);
    }

    private bool _isInternalMode;

    public bool IsInternalMode => _isInternalMode;

    /// <summary>
    /// InternalModeChanged fires only when the flag actually flips, so repeated refreshes with the
    /// same result raise nothing.
    /// </summary>
    private void SetInternalMode(bool value)
    {
        if (_isInternalMode == value)
            return;

        _isInternalMode = value;
        InternalModeChanged?.Invoke(this, value);
    }

    private bool _isEmbed;

    /// <summary>
    /// The setter ignores false. Once true, IsEmbed stays true for the lifetime of the instance.
    /// </summary>
    public bool IsEmbed
    {
        get => _isEmbed;
        set
        {
            if (value)
                _isEmbed = true;
        }
    }

    public Guid? SharedThoughtId { get; set; }

    public string SharedPageUsername { get; set; }

    public bool SharedPageRequiresLogin { get; set; }

    public bool IsSharedPage => SharedThoughtId.HasValue;

    public event EventHandler<bool> InternalModeChanged;
    public event EventHandler<bool> UserSettingsChanged;
    public event EventHandler<bool> PresentationModeChanged;
    public event EventHandler TallTitleBarChanged;

    public void NotifyPresentationModeChanged(bool value)
    {
        PresentationModeChanged?.Invoke(this, value);
    }

    public void NotifyTallTitleBarChanged()
    {
        TallTitleBarChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsAccountLoaded { get; private set; } = false;

    [CachedProperty]
    public Account Account
    {
        get
        {
            // We don't acquire a lock because we should be done waiting if IsAccountLoaded is true. Also don't want
            // to introduce perforance issues.
            if (IsAccountLoaded)
                return _account;

            _commonSettingsStopwatch?.Start();
            // Reached on every read while IsAccountLoaded is false, for example after
            // AccountChangedEventHandlerAsync has run. Each such read restarts the settings load
            // and resubscribes the meta-brain handlers through PrepareAccountForUse.
            var account = Get<Account>(nameof(Account), false);
            var userId = account?.UserId ?? Guid.Empty;
            _commonSettingsStopwatch?.Stop();

            // We're getting the accunt from the cached property, so we don't have a previus saved userId.
            PrepareAccountForUse(account, userId, userId);
            return account;
        }

        set
        {
            // The old id comes from the _account field rather than the getter, so the setter does
            // not read storage. If the field was cleared by AccountChangedEventHandlerAsync,
            // oldUserId is Empty. For example, signed in as A and then setting Account to B after
            // that clear fires the change event with Empty as the old id, not A.
            var oldUserId = _account?.UserId ?? Guid.Empty;
            var userId = value?.UserId ?? Guid.Empty;

            Set(nameof(Account), value);
            PrepareAccountForUse(value, userId, oldUserId);
        }
    }

    /// <summary>
    /// Guards the notification list in AddNotification, RemoveNotification and the Notifications
    /// snapshot. The other notification methods work on the list without taking it.
    /// </summary>
    private object _venusNotificationsLock = new object();
    /// <summary>
    /// Kept only in memory and not stored through Set. AddNotification uses it to force re-added
    /// dismissed notifications to be hidden and read. Clear does not empty it.
    /// </summary>
    private readonly HashSet<Guid> _dismissedNotificationIds = new();

    [CachedProperty]
    public bool IsMarketingCampaignProcessed
    {
        get => Get<bool>(nameof(IsMarketingCampaignProcessed));
        set => Set(nameof(IsMarketingCampaignProcessed), value);
    }

    /// <summary>
    /// Maps command name to its bindings. An empty dictionary is treated as not loaded by
    /// GetInputBindingsAsync, WriteCustomInputBindingsToFileAsync and
    /// UpdateCustomInputBindingsOnVersionChangeAsync. Loads replace it wholesale, while
    /// RestoreSystemShortcuts and the version-change merge edit it in place.
    /// </summary>
    Dictionary<string, List<KeyboardInputBinding>> _inputBindings = new();
    // Serializes prepare/load/unload handoffs for the loaded account state. This section must not await.
    private readonly object _accountPreparationLock = new();
    private Account _account;
    /// <summary>
    /// Acts both as a mutex and as an "already loading" signal: LoadKeyboardShortcutsAsync reads
    /// CurrentCount before waiting to decide whether to skip its own load.
    /// </summary>
    private readonly SemaphoreSlim _loadKeyboardShortcutsLock = new(1, 1);

    /// <summary>
    /// Words the user has chosen to ignore for the current Vulcan session.
    /// Stored case-insensitively.
    /// </summary>
    public HashSet<string> IgnoredSpellcheckWords { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs for both the setter and the unloaded getter path. Every follow-up task is started
    /// without awaiting because the lock section must not await. The handlers are unsubscribed
    /// under the previous _userMetaBrainId before the new id is computed. This keeps repeated calls
    /// from piling up duplicate subscriptions.
    /// </summary>
    private void PrepareAccountForUse(Account account, Guid userId, Guid oldUserId)
    {
        lock (_accountPreparationLock)
        {
            // No awaited operations are allowed in this section.
            _account = account;
            IsAccountLoaded = true;

            // We are a background process started from a non-awaitable context (Account get property)
            LoadUserSettingsAsync().EnableExceptionLogging();

            _eventBus.UnsubscribeFromSecondDataChanged(_userMetaBrainId, MetaBrainDataChangedHandlerAsync);
            _eventBus.UnsubscribeFromDataChanged(_userMetaBrainId, UserMetaBrainDataChangedHandlerAsync);

            if (userId != Guid.Empty)
            {
                // The meta brain id is derived from the user id. For an empty user id it keeps its
                // previous value, but no handlers are attached to it.
                _userMetaBrainId = UserMetaBrainHelper.GetBrainId(userId);
                _eventBus.SubscribeToSecondDataChanged(_userMetaBrainId, MetaBrainDataChangedHandlerAsync);

                _userMetaDataManager.SyncUserMetaBrainAsync(userId).EnableExceptionLogging();
                LoadKeyboardShortcutsAsync().EnableExceptionLogging();

                // A null LastVersionSeen counts as older than any version under Version's
                // comparison operators, so a first run also sets the pending flag.
                // SyncEndedHandler consumes the flag on the next meta-brain sync. LastVersionSeen
                // is not updated anywhere in this class.
                var lastVersionSeen = LastVersionSeen;
                logger.Info(
                    LogMessage.Create(
                        $"PrepareAccountForUse: ApplicationVersion={_backendPlatformInfo.ApplicationVersion}, LastVersionSeen={lastVersionSeen?.ToString() ?? "null"}"));

                if (_backendPlatformInfo.ApplicationVersion > lastVersionSeen)
                {
                    _isPendingShortcutsUpdateOnVersionChange = true;
                }

                _eventBus.SubscribeToDataChanged(_userMetaBrainId, UserMetaBrainDataChangedHandlerAsync);
            }

            // The getter path passes the same id twice, so only a real switch made through the
            // setter (including sign-out to Empty) fires the event.
            if (userId != oldUserId)
            {
                _eventBus.FireAccountChangedAsync(new AccountChangedEventArgs(ClientId, userId, oldUserId)).EnableExceptionLogging();
            }
        }
    }

    //hack we need a better method of verifyng the logout working this is work around for login logout weirdness
    //should never need to call this method otherwise
    public void RefreshAccount()
    {
        // A user missing from the user manager, or disabled, is signed out locally through Clear,
        // which fires the account-changed event.
        if (Account != null)
        {
            CommonUser commonUser = _userManager.GetUserById(Account.UserId);
            if (commonUser == null || !commonUser.IsEnabled)
            {
                Clear();
                return;
            }
            // needed for user profile changes
            var accountDataUpdate = Account;
            // The fresh profile fields are copied onto the existing Account object. It is then
            // assigned back so the setter stores it and runs PrepareAccountForUse again. The id is
            // unchanged, so no account-changed event fires, but settings, meta-brain sync and
            // shortcuts are loaded again.
            accountDataUpdate.EmailAddress = commonUser.EmailAddress;
            accountDataUpdate.IsVerified = commonUser.IsVerified;
            accountDataUpdate.IsTwoFactorAuthEnabled = commonUser.IsTwoFactorAuthEnabled;
            accountDataUpdate.Username = commonUser.Username;
            accountDataUpdate.FirstName = commonUser.FirstName;
            accountDataUpdate.LastName = commonUser.LastName;
            Account = accountDataUpdate;

            EnforceConcurrentUsageLicense();
        }
    }

    /// <summary>
    /// Enforce the concurrent license limit if logged into the Enterpise Server.
    /// </summary>
    public void EnforceConcurrentUsageLicense()
    {
        // Returns immediately outside the enterprise server. Elsewhere the work runs on the thread
        // pool and this method returns before it finishes, so callers cannot await the license
        // result.
        if (!_cloudConfiguration.IsEnterpriseServer)
        {
            return;
        }

        Task.Run(async () =>
        {
            // Try to get an existing session.
            var userSession = await _userSessionCache.GetSessionAsync(ClientId);
            // The session is looked up by ClientId. A missing session is created with the current
            // IpAddress and user. An existing one is rewritten only when its user differs, so an
            // unchanged session is not saved again before the status update.
            if (userSession is null)
            {
                // Create a new session if there is no session with the logged in user id.
                userSession = UserSession.NewVulcanSession(IpAddress, ClientId);
                userSession.UserId = UserId;
                await _userSessionCache.SetSessionAsync(userSession, true);
            }
            else if (userSession.UserId != UserId)
            {
                userSession.UserId = UserId;
                await _userSessionCache.SetSessionAsync(userSession, false);
            }

            // Only a successful status with IsExceedingLicense raises the flag. A failed call or a
            // non-exceeding result leaves it as it was.
            var accountStatus = await _userManager.UpdateAccountStatusAsync(userSession);
            if (accountStatus.IsSuccess() &&
                accountStatus.Item.IsExceedingLicense)
            {
                IsExceedingLicense = true;
            }
        }).EnableExceptionLogging();
    }

    [CachedProperty]
    public string IpAddress { get => Get<string>(nameof(IpAddress)); private set => Set(nameof(IpAddress), value); }

    [CachedProperty]
    public string Country { get => Get<string>(nameof(Country)); private set => Set(nameof(Country), value); }

    [CachedProperty]
    public Version LastVersionSeen
    {
        get => Get<Version>(nameof(LastVersionSeen));
        set => Set(nameof(LastVersionSeen), value);
    }

    /// <summary>
    /// With no Account, an offline-enabled device reports LOCAL_USER_ID and any other device
    /// reports Guid.Empty. Methods here that check only for Empty, such as SetUserSettingAndSave
    /// and LoadUserSettingsAsync, therefore still run for the local guest id. The
    /// dictionary-setting methods check Account and return early.
    /// </summary>
    public Guid UserId
    {
        get
        {
            if (Account == null)
            {
                // We're in offline mode and the user has opted into a local brains only account. Return the local user Id.
                if ((_deviceSettings?.AllowOfflineAccess ?? false) is true)
                    return Account.LOCAL_USER_ID;
                else
                    return Guid.Empty;
            }

            return Account.UserId;
        }
    }

    [CachedProperty]
    public bool AllowPro
    {
        get => Get<bool>(nameof(AllowPro));
        private set => Set(nameof(AllowPro), value);
    }

    /// <summary>
    /// Compared against DateTime.UtcNow. The default DateTime value of an unset expiry gives false.
    /// </summary>
    public bool AllowProServices => ServicesUntil > DateTime.UtcNow;

    [CachedProperty]
    public DateTime ServicesUntil
    {
        get => Get<DateTime>(nameof(ServicesUntil));
        private set => Set(nameof(ServicesUntil), value);
    }

    /// <summary>
    /// No account gives false. On Deku only the services expiry counts; elsewhere the user's
    /// country must also pass the geolocation check.
    /// </summary>
    public bool AllowAiServices
    {
        get
        {
            if (Account == null) 
                return false;
            if (_backendPlatformInfo.IsDeku)
                return AllowProServices;
            return AllowProServices && UserIsInOpenAiSupportedCountry;
        }
    }

    public bool UserIsInOpenAiSupportedCountry
    {
        get
        {
            if (Account == null)
                return false;
            // Country may be empty, null or the "??" failure marker when no lookup has succeeded.
            // Each of these is passed through unchanged to the geolocation service.
            return _geolocationService.IsOpenAiSupportedCountry(Country);
        }
    }

    private UserSettings _userSettings;

    [CachedProperty]
    public UserSettings UserSettings
    {
        get
        {
            // Memoized in _userSettings after the first read. A missing stored value is replaced
            // by a new default object, which is written back through the setter. The setter
            // updates both the field and cached storage, so later reads skip storage.
            if (_userSettings != null)
                return _userSettings;

            _commonSettingsStopwatch?.Start();
            var val = Get<UserSettings>(nameof(UserSettings));
            if (val == null)
            {
                val = new UserSettings();
                UserSettings = val;
            }

            _userSettings = val;
            _commonSettingsStopwatch?.Stop();
            return val;
        }
        set
        {
            _userSettings = value;
            Set(nameof(UserSettings), value);
        }
    }

    [CachedProperty]
    public List<UserSearch> RecentSearches
    {
        get
        {
            // A null stored list is replaced by an empty one and saved. Unlike RecentThoughts, no
            // ToList copy is made here.
            var val = Get<List<UserSearch>>(nameof(RecentSearches));
            if (val == null)
            {
                val = [];
                RecentSearches = val;
            }

            return val;
        }
        set => Set(nameof(RecentSearches), value);
    }

    [CachedProperty]
    public string RecentSearchInfo
    {
        get => Get<string>(nameof(RecentSearchInfo));
        private set => Set(nameof(RecentSearchInfo), value);
    }

    [CachedProperty]
    public UserSearch LastUserSearch
    {
        get => Get<UserSearch>(nameof(LastUserSearch));
        set => Set(nameof(LastUserSearch), value);
    }

    [CachedProperty]
    public List<RecentThoughtInfo> RecentThoughts
    {
        get
        {
            // Both getter and setter copy with ToList, so callers edit their own copy and must
            // assign it back for the change to stick. Assigning null stores null, and the next
            // read turns it into a saved empty list.
            var val = Get<List<RecentThoughtInfo>>(nameof(RecentThoughts));
            if (val == null)
            {
                val = [];
                RecentThoughts = val;
            }

            return val.ToList();
        }
        set => Set(nameof(RecentThoughts), value?.ToList());
    }

    [CachedProperty]
    public ThoughtClipboardBundle LastCopiedThoughtClipboardBundle
    {
        get => Get<ThoughtClipboardBundle>(nameof(LastCopiedThoughtClipboardBundle));
        set => Set(nameof(LastCopiedThoughtClipboardBundle), value);
    }

    [CachedProperty]
    public string LastCopiedThoughtName
    {
        get => Get<string>(nameof(LastCopiedThoughtName));
        set => Set(nameof(LastCopiedThoughtName), value);
    }

    [CachedProperty]
    public string LastCopiedThoughtMarkdown
    {
        get => Get<string>(nameof(LastCopiedThoughtMarkdown));
        set => Set(nameof(LastCopiedThoughtMarkdown), value);
    }

    [CachedProperty]
    public LinkPropertiesClipboard LastCopiedLinkProperties
    {
        get => Get<LinkPropertiesClipboard>(nameof(LastCopiedLinkProperties));
        set => Set(nameof(LastCopiedLinkProperties), value);
    }

    [CachedProperty]
    public bool IsVerificationEmailSent
    {
        get => Get<bool>(nameof(IsVerificationEmailSent));
        set => Set(nameof(IsVerificationEmailSent), value);
    }

    [CachedProperty]
    public CaptureExtensionParameters CaptureExtensionParameters
    {
        get => Get<CaptureExtensionParameters>(nameof(CaptureExtensionParameters));
        set => Set(nameof(CaptureExtensionParameters), value);
    }

    [CachedProperty]
    public SettingsDialog.TabType LastOpenedSettingsTab
    {
        // Read as a nullable so a missing stored value falls back to the UserGeneral tab.
        get => Get<SettingsDialog.TabType?>(nameof(LastOpenedSettingsTab)) ?? SettingsDialog.TabType.UserGeneral;
        set => Set(nameof(LastOpenedSettingsTab), value);
    }

    /// <summary>
    /// On Vulcan the front-end URL's domain is returned without consulting the account. Elsewhere
    /// the result is empty when there is no account, no endpoint for the user, or a blank endpoint
    /// value.
    /// </summary>
    public async Task<string> GetBrainThoughtLinkRemoteHostAsync()
    {
        if (_backendPlatformInfo.IsVulcan)
        {
            // We're running off the same servers has the front end. Similar to the hypertext stuff over in the HandleThoughtLinkAsync method in 
            // VulcanWeb.razor. Since this is vulcan, we purposely do not want to include the subdomain.
            return Utils.GetDomain(_cloudConfiguration.FrontEndBaseUrl);
        }

        if (Account == null) return string.Empty;

        var endpoint = await _clientLogic.GetEndpointByUserIdAsync(Account.UserId);

        var remoteHost = string.Empty;
        if (endpoint != null && !string.IsNullOrWhiteSpace(endpoint.Value))
        {
            // We're running from a backup salve server so return just the domain
            remoteHost = Utils.GetDomain(endpoint.Value);
            if (string.IsNullOrWhiteSpace(remoteHost))
            {
                // Used when an endpoint value exists but GetDomain yields a blank result, so a
                // configured endpoint never produces an empty host.
                remoteHost = "api.cloud.example";
            }
        }
        return remoteHost;
    }

    /// <summary>
    /// Remove drops an existing equal entry so the search moves to the front instead of appearing
    /// twice. At most one entry is trimmed from the end per call, so a list at the cap stays at the
    /// cap.
    /// </summary>
    public void AddUserSearch(UserSearch userSearch)
    {
        List<UserSearch> searches = RecentSearches;
        searches.Remove(userSearch);
        searches.Insert(0, userSearch);

        if (searches.Count > VulcanConstants.MAX_RECENT_SEARCHES)
            searches.RemoveAt(searches.Count - 1);

        RecentSearches = searches;
    }

    /// <summary>
    /// Gets the recent searches, with the last search at the front, followed by the other recent searches. There are no duplicates in the list.
    /// </summary>
    public List<UserSearch> GetRecentSearches()
    {
        // The last search goes first. The loop then adds every recent search that compares unequal
        // to it under the != operator, so that one is not listed twice.
        var list = new List<UserSearch>();

        if (LastUserSearch != null)
            list.Add(LastUserSearch);

        foreach (var s in RecentSearches)
        {
            if (s != LastUserSearch)
                list.Add(s);
        }

        return list;
    }

    /// <summary>
    /// Clears last search, and all recent searches.
    /// </summary>
    public void ClearRecentSearches()
    {
        // Setting RecentSearches to null makes its next read store and return a fresh empty list.
        LastUserSearch = null;
        RecentSearches = null;
    }

    /// <summary>
    /// Removes the specified search from the recent search list.
    /// </summary>
    public void RemoveRecentSearch(UserSearch search)
    {
        // Matches by QueryText only, not the equality AddUserSearch uses, and removes just the
        // first match. The list is copied before editing and copied again on assignment.
        var searches = new List<UserSearch>(RecentSearches);
        int index = searches.FindIndex(s => s.QueryText == search.QueryText);
        if (index != -1)
            searches.RemoveAt(index);

        RecentSearches = new(searches);
    }

    public void AddUserSearchInfo(List<string> searchInfo)
    {
        // New lines are appended after the existing text, and a null RecentSearchInfo appends
        // nothing. The truncation below keeps the first MAX characters. Once the text is full,
        // newly added lines are cut off while older ones stay. For example, a stored text already
        // at the limit plus "abc\n" ends up unchanged.
        var sb = new System.Text.StringBuilder();
        sb.Append(RecentSearchInfo);

        foreach (var info in searchInfo)
        {
            sb.Append(info + '\n');
        }

        // Limit it to be 25k in length
        if (sb.Length > VulcanConstants.MAX_RECENT_SEARCH_INFO_LENGTH)
            sb.Remove(VulcanConstants.MAX_RECENT_SEARCH_INFO_LENGTH, sb.Length - VulcanConstants.MAX_RECENT_SEARCH_INFO_LENGTH);

        RecentSearchInfo = sb.ToString();
    }

    public void AddRecentThought(RecentThoughtInfo thought)
    {
        var recentThoughts = RecentThoughts;

        // SingleOrDefault throws InvalidOperationException if the stored list already holds two
        // entries with this Id. A single match is moved to the front rather than duplicated.
        var existing = recentThoughts.SingleOrDefault(t => t.Id == thought.Id);
        if (existing != null)
            recentThoughts.Remove(existing);

        recentThoughts.Insert(0, thought);

        // The list is capped at 16 entries, and the oldest entry at the end is dropped.
        if (recentThoughts.Count > 16)
            recentThoughts.RemoveAt(recentThoughts.Count - 1);

        RecentThoughts = recentThoughts;
    }

    public List<RecentThoughtInfo> GetRecentThoughts()
    {
        return RecentThoughts;
    }

    public void ClearRecentThoughts()
    {
        RecentThoughts = null;
    }

    /// <summary>
    /// Finds the UserSettings property by the enum member's name and sets it in place on the
    /// memoized object; nothing is persisted here. Unknown throws ArgumentException. A setting type
    /// with no matching property is only logged. A value of the wrong type makes SetValue throw.
    /// </summary>
    void UpdateUserSettingBySettingType(UserSettingType settingType, object settingValue)
    {
        if (settingType == UserSettingType.Unknown)
            throw new ArgumentException("settingType cannot be Unknown.");

        var type = UserSettings.GetType();
        var prop = type.GetProperty(settingType.ToString());
        
        if (prop != null)
        {
            prop.SetValue(UserSettings, settingValue);
        }
        else
        {
            logger.Error(LogMessage.Create($"Failed to find property {settingType} in UserSettings."));
        }    
    }

    /// <summary>
    /// The in-memory value is updated before any check, so an Empty user keeps the change locally
    /// without saving it. LOCAL_USER_ID is not Empty, so an offline guest's changes are queued for
    /// that id.
    /// </summary>
    public void SetUserSettingAndSave(UserSettingType userSettingType, object value)
    {
        UpdateUserSettingBySettingType(userSettingType, value);

        if (userSettingType == UserSettingType.Unknown)
            return;
        var userId = UserId;
        if (userId == Guid.Empty)
            return;

        var serializedValue = JsonConvert.SerializeObject(value, new StringEnumConverter());
        // Serialized with StringEnumConverter so LoadUserSettingsAsync can read enum values back
        // by name.
        _settingSaveDebouncer.AddWork(userSettingType.ToString(), (userId, userSettingType, serializedValue));
    }

    /// <summary>
    /// Counts load failures over the instance's lifetime and is never reset. The first failure is
    /// swallowed and every later one is rethrown. After the first failure, the method still
    /// refreshes AllowPro and ServicesUntil and raises UserSettingsChanged. From the second failure
    /// on, it throws before those steps.
    /// </summary>
    private int _failuresToLoadUserSettings;

    /// <summary>
    /// This method is called when settings are changed in the settings dialog, or when the user logs in. It loads the settings from the server and sets the user settings on the client info.
    /// When settings are changed in the settings page, the change is saved to the server and then this method is called.
    /// </summary>
    private async Task LoadUserSettingsAsync()
    {
        // With no user, the settings and AllowPro are reset to defaults and listeners are told.
        // ServicesUntil is left as it was.
        if (UserId == Guid.Empty)
        {
            AllowPro = false;
            UserSettings = new UserSettings();
            UserSettingsChanged?.Invoke(this, true);
            return;
        }

        // The title bar value is captured before the reload, defaulting to true when no settings
        // object is memoized yet. This lets the title bar be notified only when the value really
        // changes.
        var oldTallTitleBar = _userSettings?.TallTitleBar ?? true;

        try
        {
            // Values are collected into a fresh object and assigned in one step. Readers of
            // UserSettings never see a half-loaded mix, and a setting that fails to load keeps the
            // class default.
            var userSettings = new UserSettings();
            foreach (UserSettingType settingType in Enum.GetValues(typeof(UserSettingType)))
            {
                // Skip setting types that are not supposed to be loaded directly into UserSettings.
                if (settingType == UserSettingType.Unknown || UserSettings.DictionaryTypes.Contains(settingType))
                    continue;

                // One awaited fetch per setting type, run one after another. A null result is
                // logged and skipped. A blank string skips the conversion below without logging
                // and also keeps the default.
                var settingValue = await _userMetaDataManager.GetUserSettingAsync(UserId, settingType);
                if (settingValue == null)
                {
                    logger.Error(LogMessage.Create($"Getting user setting {settingType} returned null."));
                    continue;
                }

                var settingClassType = UserSettings.GetSettingValueType(settingType);
                object convertedSettingValue = null;
                if (!string.IsNullOrWhiteSpace(settingValue))
                {
                    try
                    {
                        // Only JsonException falls back to Utils.ChangeValueTypeInvariant on the
                        // raw text. Any other exception reaches the outer catch and counts as a
                        // load failure.
                        convertedSettingValue = JsonConvert.DeserializeObject(settingValue, settingClassType, new StringEnumConverter());
                    }
                    catch (JsonException)
                    {
                        try
                        {
                            convertedSettingValue = Utils.ChangeValueTypeInvariant(settingValue, settingClassType);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(LogMessage.Create($"Failed to convert user setting {settingType} with value {settingValue} to type {settingClassType}. \nException: {ex}"));
                            continue;
                        }
                    }
                    // Reached when the stored text is the JSON literal null, or when conversion
                    // yields null. That setting keeps its default.
                    if (convertedSettingValue == null)
                    {
                        logger.Error(LogMessage.Create($"Failed to deserialize user setting {settingType} with value {settingValue}."));
                        continue;
                    }

                    var prop = userSettings.GetType().GetProperty(settingType.ToString());
                    if (prop != null)
                    {
                        // The setting values from the database are strings since we store the JSON data in a text column. Convert it to the proper type and add it to the user settings object.
                        if (prop.PropertyType.IsInstanceOfType(convertedSettingValue))
                        {
                            prop.SetValue(userSettings, convertedSettingValue);
                        }
                        else
                        {
                            logger.Error(LogMessage.Create($"Failed to load user setting. Setting type {settingType} expected {prop.PropertyType}, got {convertedSettingValue?.GetType()}"));
                        }
                    }
                    else
                    {
                        logger.Error(LogMessage.Create($"Failed to find property {settingType} in UserSettings."));
                    }               
                }
            }

            // Assigning through the setter updates the memoized field and cached storage together.
            UserSettings = userSettings;

            // The title bar is notified both through the event and, when an IDekuBridge is
            // registered, through the bridge. GetService returns null when none is registered, so
            // the bridge call is skipped.
            if (userSettings.TallTitleBar != oldTallTitleBar)
            {
                NotifyTallTitleBarChanged();
                _serviceProvider.GetService<IDekuBridge>()?.TitleBarSettingsChanged();
            }
        }
        catch (Exception)
        {
            _failuresToLoadUserSettings++;
            if (_failuresToLoadUserSettings > 1) // Only on the first try the settings might be missing if the user is just signing up.
                throw;
        }

        // Pro access and the services expiry are refreshed after a successful load or a swallowed
        // first failure. The change event is raised last, so listeners see them already set.
        AllowPro = _allowProProvider.GetAllowPro(UserId);
        ServicesUntil = _allowProProvider.GetServicesExpiry(UserId);
        
        UserSettingsChanged?.Invoke(this, true);
    }

    /// <summary>
    /// Save string data associcate with UserId, UserSettingType, and the entityId in the meta brain. Creates the UserSettingType in the meta brain if needed.
    /// </summary>
    public async Task SaveSettingDictionaryValueAsync(UserSettingType userSettingType, Guid entityId, string value)
    {
        // These dictionary-setting methods check Account rather than UserId, so an offline guest
        // without an Account returns early here even though UserId would be LOCAL_USER_ID.
        if (Account == null || userSettingType == UserSettingType.Unknown)
            return;

        await _userMetaDataManager.SaveSettingDictionaryValueAsync(UserId, userSettingType, entityId, value);
    }

    /// <summary>
    /// Get string data associcate with UserId, UserSettingType, and the entityId in the meta brain. The user setting field, instance and data object need to exist already. 
    /// Returns null if the UserSettingType is not setup or the account is null. Returns an empty string if there is no value for the entityId but the UserSettingType is setup.
    /// </summary>
    public async Task<string> GetSettingDictionaryValueAsync(UserSettingType userSettingType, Guid entityId)
    {
        // Null signals no account or an Unknown type, as distinct from the empty string the
        // manager returns for a missing entry.
        if (Account == null || userSettingType == UserSettingType.Unknown) 
            return null;

        return await _userMetaDataManager.GetSettingDictionaryValueAsync(UserId, userSettingType, entityId);
    }

    /// <summary>
    ///  Gets all string values for the UserId and UserSettingType. The user setting field, instance and data object need to exist already. 
    /// </summary>
    public async Task<List<string>> GetAllSettingDictionaryValuesAsync(UserSettingType userSettingType)
    {
        if (Account == null || userSettingType == UserSettingType.Unknown) 
            return new List<string>();

        return await _userMetaDataManager.GetAllSettingDictionaryValuesAsync(UserId, userSettingType);
    }

    /// <summary>
    /// Gets all entityId -> string dictionary entries for the UserId and UserSettingType.
    /// </summary>
    public async Task<Dictionary<Guid, string>> GetAllSettingDictionaryEntriesAsync(UserSettingType userSettingType)
    {
        if (Account == null || userSettingType == UserSettingType.Unknown)
            return new Dictionary<Guid, string>();

        return await _userMetaDataManager.GetAllSettingDictionaryEntriesAsync(UserId, userSettingType);
    }

    /// <summary>
    /// Delete a value from the UserSettingType dictionary for the user.
    /// </summary>
    public async Task DeleteSettingDictionaryValueAsync(UserSettingType userSettingType, Guid entityId)
    {
        if (Account == null || userSettingType == UserSettingType.Unknown) 
            return;

        await _userMetaDataManager.DeleteSettingDictionaryValueAsync(UserId, userSettingType, entityId);
    }

    /// <summary>
    /// Migrate a legacy note theme from an old entity ID to a new one (User -> Brain rename).
    /// Removes the legacy entry and saves the value under the new ID.
    /// </summary>
    public async Task MigrateLegacyNoteThemeAsync(UserSettingType userSettingType, Guid oldEntityId, Guid newEntityId, string newValue)
    {
        if (Account == null || userSettingType == UserSettingType.Unknown)
            return;

        await _userMetaDataManager.MigrateLegacyNoteThemeAsync(UserId, userSettingType, oldEntityId, newEntityId, newValue);
    }

    /// <summary>
    /// Set by PrepareAccountForUse when the application version is newer than LastVersionSeen. It
    /// is cleared only when the version-change merge reaches its end. If the bindings attachment is
    /// missing, the flag stays set and the next meta-brain sync tries the merge again.
    /// </summary>
    private bool _isPendingShortcutsUpdateOnVersionChange = false;
    /// <summary>
    /// Merges the bundled default bindings into the user's custom set. Only commands absent from
    /// the custom set get defaults, and only default bindings that no command already uses are
    /// added. For example, if a new command defaults to Ctrl+K and Ctrl+K is already bound
    /// elsewhere, the new command stays unbound. A command that already exists gains no new
    /// defaults.
    /// </summary>
    private async Task UpdateCustomInputBindingsOnVersionChangeAsync()
    {
        // LoadKeyboardShortcutsAsync returns without loading when another load holds its
        // semaphore. Bindings loaded by that concurrent run are visible once it returns, but
        // _inputBindings may still be empty if that load did not complete.
        if (_inputBindings.Count == 0)
            await LoadKeyboardShortcutsAsync();

        await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
        {
            // Without the attachment there is nothing to merge into, and the pending flag is left
            // set.
            var attachment = await metaBrainContext.GetBrainAttachmentAsync("customInputBindings.txt");
            if (attachment == null)
            {
                logger.Info(LogMessage.Create("Unable to update custom input bindings on version change. Attachment does not exist."));
                return;
            }

            var isChanged = false;
            var readAttachmentResponse = await _coreBlobStore.ReadAttachmentAsync(metaBrainContext.Brain.AccessContext, attachment);
            if (readAttachmentResponse.Stream != null)
            {
                // Runs first so the default-binding pass below already sees the migrated bindings and treats the migrated commands as present.
                // On the isChanged path, the final UpdateKeyboardShortcutsAsync persists the migrated set.
                await using (var migrationStream = readAttachmentResponse.Stream)
                {
                    // The migration reads the attachment stream directly. A null result means
                    // nothing needed migrating, and the bindings loaded earlier stay in use. A
                    // non-null result replaces _inputBindings with the parsed migrated lines and
                    // forces a save at the end.
                    var migration = _vulcanCommandManager.MigrateLegacyShortcutLines(readAttachmentResponse.Stream);
                    if (migration is not null)
                    {
                        foreach (var msg in migration.LogMessages)
                            logger.Info(LogMessage.Create(msg));
                        logger.Info(LogMessage.Create($"Legacy shortcut migration: {migration.MappedCount} migrated, {migration.DroppedCount} dropped."));

                        await using (var migratedStream = migration.CreateStream())
                            _inputBindings = _vulcanCommandManager.GetInputBindingsFromConfig(migratedStream);

                        isChanged = true;
                    }
                }
            }

            // This is the same dictionary as _inputBindings, not a copy, so the additions below
            // change the live bindings even before the save.
            var customInputBindings = _inputBindings;
            var defaultInputBindings = new Dictionary<string, List<KeyboardInputBinding>>();
            await using (var stream = File.OpenRead(_applicationFilePathResolver.ResolveDefaultInputBindingsFilePath()))
            {
                defaultInputBindings = _vulcanCommandManager.GetInputBindingsFromConfig(stream);
            }

            foreach (var kvp in defaultInputBindings)
            {
                var commandName = kvp.Key;
                var defaultBindings = kvp.Value;

                if (!customInputBindings.ContainsKey(commandName))
                {
                    foreach (var defaultBinding in defaultBindings)
                    {
                        // Uses List.Contains, so KeyboardInputBinding equality decides whether a
                        // default is already taken. RestoreSystemShortcuts compares Key and
                        // Modifiers directly instead.
                        var exists = customInputBindings.Values.Any(customBindingList =>
                            customBindingList.Contains(defaultBinding));

                        if (!exists)
                        {
                            // The list is created only when the first free default is added, so a
                            // command whose defaults are all taken gets no empty entry.
                            if (!customInputBindings.ContainsKey(commandName))
                                customInputBindings[commandName] = new List<KeyboardInputBinding>();
                            
                            customInputBindings[commandName].Add(defaultBinding);
                            logger.Info(LogMessage.Create($"Added keyboard input binding for {commandName}"));
                            isChanged = true;
                        }
                    }
                }
            }

            if (isChanged)
            {
                // Saving through UpdateKeyboardShortcutsAsync writes the attachment as a user
                // action and raises KeyboardShortcutsChanged.
                await UpdateKeyboardShortcutsAsync(customInputBindings);
            }
            _isPendingShortcutsUpdateOnVersionChange = false;
        });        
    }

    private async Task LoadKeyboardShortcutsAsync()
    {
        // Read before waiting. A caller that finds another load in progress waits for that load to
        // release the semaphore, then returns without loading again.
        var wasAlreadyLoading = _loadKeyboardShortcutsLock.CurrentCount == 0;
        await _loadKeyboardShortcutsLock.WaitAsync();
        try
        {
            if (wasAlreadyLoading)
                return;

            await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
            {
                var loadedCustomShortcuts = false;
                Stream stream = null;
                // The custom attachment takes priority. An attachment that exists but cannot be
                // read is logged, and the bundled defaults are loaded instead.
                var attachment = await metaBrainContext.GetBrainAttachmentAsync("customInputBindings.txt");
                if (attachment != null)
                {
                    var readAttachmentResponse = await _coreBlobStore.ReadAttachmentAsync(metaBrainContext.Brain.AccessContext, attachment);
                    if (readAttachmentResponse.Stream == null)
                    {
                        logger.Error(LogMessage.Create("Failed to read custom keyboard shortcuts attachment."));
                    }
                    else
                    {
                        stream = readAttachmentResponse.Stream;
                        loadedCustomShortcuts = true;
                    }
                }

                // The default file is used both when the user has no custom attachment and when it
                // could not be read. System-shortcut restoration below applies only to custom
                // bindings.
                if (!loadedCustomShortcuts)
                {
                    var defaultInputBindingsFile = _applicationFilePathResolver.ResolveDefaultInputBindingsFilePath();
                    stream = File.OpenRead(defaultInputBindingsFile);
                }

                if (stream == null)
                {
                    logger.Error(LogMessage.Create("Failed to read default keyboard shortcuts attachment."));
                    return;
                }

                await using (stream)
                {
                    _inputBindings = _vulcanCommandManager.GetInputBindingsFromConfig(stream);
                }

                // Restoration runs inside the meta-brain action. Its save acquires a second
                // short-use context for the same brain and is saved as a non-user action. No
                // KeyboardShortcutsChanged event is raised from this load.
                if (loadedCustomShortcuts)
                {
                    // Restore system shortcuts when the user re-assigns their bindings over them.
                    if (RestoreSystemShortcuts())
                        await SaveCustomInputBindingsAsync(isUserAction: false);
                }
            });
        }
        finally
        {
            _loadKeyboardShortcutsLock.Release();
        }
    }

    private bool RestoreSystemShortcuts()
    {
        // Reconciles _inputBindings against the system defaults and returns true when anything
        // changed. Each system binding is taken off any other command that does not also list it
        // as its own system default, then added to its owner if missing. For example, Ctrl+Tab
        // bound by the user to a search command is moved back to MainMenu.File.NextTab.
        var systemDefaults = _vulcanCommandManager.GetSystemShortcutDefaults();
        var anyChanges = false;

        // Hardcoded tab-switch bindings, layered on top of the system defaults.
        var tabKey = KeyboardKey.AllKeys.Single(k => k.ConfigurationString == "Tab");
        // The tab bindings are added to the defaults dictionary just obtained.
        // KeyboardKey.AllKeys.Single on the line above throws if there is no key, or more than one
        // key, whose configuration string is "Tab".
        AddHardcodedBinding(systemDefaults, "MainMenu.File.NextTab",
            new KeyboardInputBinding(KeyboardKeyModifiers.Ctrl, tabKey));
        AddHardcodedBinding(systemDefaults, "MainMenu.File.PreviousTab",
            new KeyboardInputBinding(KeyboardKeyModifiers.Ctrl | KeyboardKeyModifiers.Shift, tabKey));

        // Bindings match on Key plus Modifiers throughout this loop rather than on
        // KeyboardInputBinding equality.
        foreach (var (systemCommand, systemBindings) in systemDefaults)
        {
            foreach (var systemBinding in systemBindings)
            {
                // Check all commands except the one we are restoring
                foreach (var kvp in _inputBindings)
                {
                    if (kvp.Key == systemCommand)
                        continue;

                    // Skip stealing from commands that also declare this exact binding as their own system default, so shared shortcuts
                    // can coexist instead of fighting each other on every startup.
                    if (systemDefaults.TryGetValue(kvp.Key, out var otherSystemBindings)
                        && otherSystemBindings.Any(b => b.Key == systemBinding.Key && b.Modifiers == systemBinding.Modifiers))
                        continue;

                    var bindingInOtherCommand = kvp.Value.FirstOrDefault(b => b.Key == systemBinding.Key && b.Modifiers == systemBinding.Modifiers);
                    if (bindingInOtherCommand != null)
                    {
                        kvp.Value.Remove(bindingInOtherCommand);
                        logger.Info(LogMessage.Create($"Removed system shortcut from {kvp.Key} (belongs to {systemCommand})"));
                        anyChanges = true;
                    }
                }

                // Add to the correct command if missing
                if (!_inputBindings.TryGetValue(systemCommand, out var bindings))
                {
                    bindings = new List<KeyboardInputBinding>();
                }

                // TryGetValue above yields a throwaway empty list for an unbound command. The
                // dictionary entry is created only when a binding is actually added.
                if (!bindings.Any(b => b.Key == systemBinding.Key && b.Modifiers == systemBinding.Modifiers))
                {
                    if (!_inputBindings.ContainsKey(systemCommand))
                        _inputBindings[systemCommand] = new List<KeyboardInputBinding>();
                    
                    _inputBindings[systemCommand].Add(systemBinding);
                    logger.Info(LogMessage.Create($"Restored system shortcut for {systemCommand}"));
                    anyChanges = true;
                }
            }
        }
        return anyChanges;
    }

    // Idempotent: only adds the binding if a command isn't bound to that exact (key, modifiers) pair.
    private static void AddHardcodedBinding(Dictionary<string, List<KeyboardInputBinding>> systemDefaults,
        string commandId, KeyboardInputBinding binding)
    {
        if (!systemDefaults.TryGetValue(commandId, out var bindings))
        {
            bindings = new List<KeyboardInputBinding>();
            systemDefaults[commandId] = bindings;
        }

        if (!bindings.Any(b => b.Key == binding.Key && b.Modifiers == binding.Modifiers))
            bindings.Add(binding);
    }

    /// <summary>
    /// The defaults replace every custom binding. They are saved as a non-user action while the
    /// file stream is still open, and listeners are notified only after the save succeeds.
    /// </summary>
    public async Task ResetInputBindingsToDefaultAsync()
    {
        var defaultInputBindingsFile = _applicationFilePathResolver.ResolveDefaultInputBindingsFilePath();
        await using (var stream = File.OpenRead(defaultInputBindingsFile))
        {
            _inputBindings = _vulcanCommandManager.GetInputBindingsFromConfig(stream);
            await SaveCustomInputBindingsAsync(isUserAction: false);
        }

        KeyboardShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the already-loaded input bindings directly (command name -> list of bindings).
    /// Returns an empty dictionary if keyboard shortcuts have not been loaded yet.
    /// </summary>
    public Dictionary<string, List<KeyboardInputBinding>> GetLoadedInputBindings()
    {
        // Returns the live dictionary, not a copy. Edits made through it change the in-memory
        // bindings without saving or raising KeyboardShortcutsChanged.
        return _inputBindings;
    }

    /// <summary>
    /// Returns all input bindings as a dictionary mapping command names to their keyboard input bindings.
    /// Loads bindings if they haven't been loaded yet.
    /// </summary>
    public async Task<Dictionary<string, List<KeyboardInputBinding>>> GetInputBindingsAsync()
    {
        // A load failure is logged and answered with a fresh empty dictionary, leaving the stored
        // bindings untouched. An empty result can also come back when a concurrent load did not
        // fill _inputBindings.
        if (_inputBindings.Count == 0)
        {
            try
            {
                await LoadKeyboardShortcutsAsync();
            }
            catch (Exception)
            {
                logger.Warn(LogMessage.Create("Failed to load keyboard shortcuts."));
                return new Dictionary<string, List<KeyboardInputBinding>>();
            }
        }
        return _inputBindings;
    }

    /// <summary>
    /// Updates the input bindings with new ones and saves them.
    /// </summary>
    /// <param name="newInputBindings">The new input bindings to apply.</param>
    public async Task UpdateKeyboardShortcutsAsync(Dictionary<string, List<KeyboardInputBinding>> newInputBindings)
    {
        // The caller's dictionary becomes the live instance without copying. If the save throws,
        // the in-memory bindings are already replaced and KeyboardShortcutsChanged is not raised.
        _inputBindings = newInputBindings;
        await SaveCustomInputBindingsAsync(isUserAction: true);

        KeyboardShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Produces one line per binding in the form command|Keyboard[shortcut], with the label mapped
    /// through KeyboardShortcutMapper.ToAbstract. Null bindings and bindings with an empty label
    /// are skipped. A command with no bindings produces no line, so after a reload it is absent
    /// from the dictionary altogether.
    /// </summary>
    private List<string> GetAbstractShortcutLinesFromInputBindings(Dictionary<string, List<KeyboardInputBinding>> inputBindings)
    {
        var lines = new List<string>();
        foreach (var kvp in inputBindings)
        {
            var commandName = kvp.Key;
            var bindings = kvp.Value;

            foreach (var binding in bindings)
            {
                if (binding == null)
                    continue;

                var label = VulcanCommandManager.GetStringFromInputBinding(binding);
                if (string.IsNullOrEmpty(label))
                    continue;

                var abstractShortcut = _keyboardShortcutMapper.ToAbstract(label);
                lines.Add($"{commandName}|Keyboard[{abstractShortcut}]");
            }
        }

        return lines;
    }

    private async Task SaveCustomInputBindingsAsync(bool isUserAction)
    {
        var shortcutLines = GetAbstractShortcutLinesFromInputBindings(_inputBindings);

        // With no lines to write, the method returns without touching the meta brain, and any
        // existing attachment keeps its previous content.
        if (shortcutLines.Count == 0)
            return;

        // Ok to write a file to the meta brain since this is a infrequent user actions in settings. Plus we need the
        // file to sync to the phone.
        await GetMetaBrainContextToPerformActionAsync(async (metaBrainContext) =>
        {
            // Lines are joined with Environment.NewLine and encoded as UTF-8, the same layout
            // LoadKeyboardShortcutsAsync parses.
            var fileBytes = System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, shortcutLines));
            await using var stream = new MemoryStream(fileBytes);

            // Creates the attachment on first save and updates it afterwards. A failed result
            // throws with its first error, and that exception propagates out of
            // GetMetaBrainContextToPerformActionAsync after the context is released.
            var attachment = await metaBrainContext.GetBrainAttachmentAsync("customInputBindings.txt");
            if (attachment == null)
            {
                var result = await metaBrainContext.CreateBrainAttachmentAsync("customInputBindings.txt", stream);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to create keyboard shortcuts attachment {result.Errors[0]}");
                }
            }
            else
            {
                var result = await metaBrainContext.UpdateBrainAttachmentAsync(attachment, stream, isUserAction);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to save keyboard shortcuts attachment {result.Errors[0]}");
                }
            }
        });
    }

    /// <summary>
    /// Writes the custom input bindings to a specified file path.
    /// </summary>
    /// <param name="filePath">The path to the file where bindings should be written.</param>
    public async Task WriteCustomInputBindingsToFileAsync(string filePath)
    {
        // The file is produced by File.WriteAllLinesAsync, which creates or overwrites it, one
        // abstract line per binding with the same content as the meta-brain attachment.
        if (_inputBindings.Count == 0)
            await LoadKeyboardShortcutsAsync();

        var abstractLines = GetAbstractShortcutLinesFromInputBindings(_inputBindings);
        await File.WriteAllLinesAsync(filePath, abstractLines);
    }

    // --- Toolbar Config ---

    public event EventHandler ToolbarConfigChanged;
    public event EventHandler LanguageChanged;

    /// <summary>
    /// Raises the toolbar event as well, so toolbar subscribers also refresh when the language
    /// changes.
    /// </summary>
    public void NotifyLanguageChanged()
    {
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        ToolbarConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An empty Menus collection is treated as not loaded, so GetToolbarConfigAsync loads again on
    /// each call while the saved config has no menus.
    /// </summary>
    CustomToolbarConfig _customToolbarConfig = new();

    /// <summary>
    /// Returns the already-loaded toolbar config directly (may have empty Menus if not yet loaded).
    /// </summary>
    public CustomToolbarConfig GetLoadedToolbarConfig()
    {
        return _customToolbarConfig;
    }

    /// <summary>
    /// Returns the current toolbar config, loading it if needed.
    /// </summary>
    public async Task<CustomToolbarConfig> GetToolbarConfigAsync()
    {
        // A load failure is logged and answered with a fresh default config. The field keeps
        // whatever it held before.
        if (_customToolbarConfig.Menus.Count == 0)
        {
            try
            {
                await LoadToolbarConfigAsync();
            }
            catch (Exception)
            {
                logger.Warn(LogMessage.Create("Failed to load toolbar config."));
                return new();
            }
        }
        return _customToolbarConfig;
    }

    /// <summary>
    /// Updates the toolbar config and saves it.
    /// </summary>
    public async Task UpdateToolbarConfigAsync(CustomToolbarConfig config)
    {
        // Listeners are told before the save runs, unlike the reset methods, which notify after
        // saving. If the save throws, listeners have already seen the new config.
        _customToolbarConfig = config;
        ToolbarConfigChanged?.Invoke(this, EventArgs.Empty);
        await SaveToolbarConfigAsync();
    }

    /// <summary>
    /// Resets a single toolbar menu to its defaults.
    /// </summary>
    public async Task ResetToolbarToDefaultAsync(string menuPrefixId)
    {
        // Only the named menu's definition is removed; every other customized menu is kept and
        // saved.
        _customToolbarConfig.RemoveMenuDefinition(menuPrefixId);
        await SaveToolbarConfigAsync();
        ToolbarConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets all toolbar menus to their defaults.
    /// </summary>
    public async Task ResetAllToolbarsToDefaultAsync()
    {
        _customToolbarConfig = new CustomToolbarConfig();
        await SaveToolbarConfigAsync();
        ToolbarConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadToolbarConfigAsync()
    {
        await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
        {
            var attachment = await metaBrainContext.GetBrainAttachmentAsync("customToolbarConfig.json");
            // A missing attachment resets to a fresh default config. An unreadable one is logged
            // and the previous config is kept. No event is raised here, so callers raise
            // ToolbarConfigChanged themselves.
            if (attachment != null)
            {
                var readAttachmentResponse = await _coreBlobStore.ReadAttachmentAsync(metaBrainContext.Brain.AccessContext, attachment);
                if (readAttachmentResponse.Stream == null)
                {
                    logger.Error(LogMessage.Create("Failed to read custom toolbar config attachment."));
                }
                else
                {
                    await using (var stream = readAttachmentResponse.Stream)
                    {
                        _customToolbarConfig = CustomToolbarConfig.FromStream(readAttachmentResponse.Stream);
                    }
                }
            }
            else
            {
                _customToolbarConfig = new CustomToolbarConfig();
            }
        });
    }

    private async Task SaveToolbarConfigAsync()
    {
        // Serialized before the meta-brain context is acquired, so the saved bytes reflect the
        // config as it was when the save began. Updates are always marked as user actions.
        var json = _customToolbarConfig.ToJson();
        var fileBytes = System.Text.Encoding.UTF8.GetBytes(json);

        await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
        {
            await using var stream = new MemoryStream(fileBytes);

            var attachment = await metaBrainContext.GetBrainAttachmentAsync("customToolbarConfig.json");
            if (attachment == null)
            {
                var result = await metaBrainContext.CreateBrainAttachmentAsync("customToolbarConfig.json", stream);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to create toolbar config attachment: {result.Errors[0]}");
                }
            }
            else
            {
                var result = await metaBrainContext.UpdateBrainAttachmentAsync(attachment, stream, true);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to save toolbar config attachment: {result.Errors[0]}");
                }
            }
        });
    }

    // --- AI Scripts Config ---

    public event EventHandler AiScriptsConfigChanged;

    /// <summary>
    /// An empty Scripts collection is treated as not loaded and triggers LoadAiScriptsConfigAsync
    /// on the next GetAiScriptsConfigAsync call.
    /// </summary>
    AiScriptsConfig _aiScriptsConfig = new();

    // Guards the load/save window against concurrent prebuilt-reconcile and UpdateAiScriptsConfigAsync.
    private readonly SemaphoreSlim _aiScriptsConfigLock = new(1, 1);

    public AiScriptsConfig GetLoadedAiScriptsConfig() => _aiScriptsConfig;

    public async Task<AiScriptsConfig> GetAiScriptsConfigAsync()
    {
        // The emptiness check runs outside the lock. A failed load is logged and answered with a
        // new empty config while the field keeps its previous value.
        if (_aiScriptsConfig.Scripts.Count == 0)
        {
            try
            {
                await LoadAiScriptsConfigAsync();
            }
            catch (Exception)
            {
                logger.Warn(LogMessage.Create("Failed to load AI scripts config."));
                return new();
            }
        }
        return _aiScriptsConfig;
    }

    /// <summary>
    /// Replacement, notification and save all happen while the lock is held.
    /// MetaBrainDataChangedHandlerAsync skips reloading AI scripts while the lock is taken, so the
    /// change event from this save does not reload the config.
    /// </summary>
    public async Task UpdateAiScriptsConfigAsync(AiScriptsConfig config)
    {
        await _aiScriptsConfigLock.WaitAsync();
        try
        {
            _aiScriptsConfig = config;
            AiScriptsConfigChanged?.Invoke(this, EventArgs.Empty);
            await SaveAiScriptsConfigCoreAsync(timestampOverrideForCreate: null);
        }
        finally
        {
            _aiScriptsConfigLock.Release();
        }
    }

    /// <summary>
    /// Wipes the saved scripts and re-seeds from the bundled prebuilts. Use when a user has pre-launch experimental scripts and needs a clean slate that must win over incoming
    /// sync from other devices.
    /// </summary>
    public async Task ResetAiScriptsToDefaultAsync()
    {
        await _aiScriptsConfigLock.WaitAsync();
        try
        {
            // The timestamp override is null here. Only the initial seeding in
            // LoadAiScriptsConfigAsync passes the epoch timestamp, and it applies only when the
            // attachment has to be created.
            _aiScriptsConfig = PrebuiltScriptReconciler.CreateFromPrebuilts();
            AiScriptsConfigChanged?.Invoke(this, EventArgs.Empty);
            await SaveAiScriptsConfigCoreAsync(timestampOverrideForCreate: null);
        }
        finally
        {
            _aiScriptsConfigLock.Release();
        }
    }

    private async Task LoadAiScriptsConfigAsync()
    {
        // The lock covers the load, the prebuilt reconcile and the save of the reconciled state.
        bool needsSave;
        // Both flags are set inside the meta-brain action and read after it returns. If no context
        // could be acquired, the action never runs and both stay false, so nothing is saved.
        bool createdFromPrebuilts;
        await _aiScriptsConfigLock.WaitAsync();
        try
        {
            needsSave = false;
            createdFromPrebuilts = false;
            await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
            {
                var attachment = await metaBrainContext.GetBrainAttachmentAsync("aiScripts.json");
                if (attachment != null)
                {
                    var readAttachmentResponse = await _coreBlobStore.ReadAttachmentAsync(metaBrainContext.Brain.AccessContext, attachment);
                    if (readAttachmentResponse.Stream == null)
                    {
                        logger.Error(LogMessage.Create("Failed to read AI scripts config attachment."));
                    }
                    else
                    {
                        await using (var stream = readAttachmentResponse.Stream)
                        {
                            _aiScriptsConfig = AiScriptsConfig.FromStream(readAttachmentResponse.Stream!);
                        }

                        // Reconcile changes the loaded config in place and reports whether it
                        // changed anything. An unchanged config is not written back. An unreadable
                        // attachment is logged and the previous in-memory config is kept.
                        if (PrebuiltScriptReconciler.Reconcile(_aiScriptsConfig)) needsSave = true;
                    }
                }
                else
                {
                    // With no attachment, the config is seeded from the bundled prebuilts and
                    // always saved. The USER_SETTINGS_EPOCH timestamp is passed for that create.
                    _aiScriptsConfig = PrebuiltScriptReconciler.CreateFromPrebuilts();
                    createdFromPrebuilts = true;
                    needsSave = true;
                }
            });

            // Save the post-reconcile state inside the same scope as the mutation.
            if (needsSave)
                await SaveAiScriptsConfigCoreAsync(createdFromPrebuilts ? UserMetaBrainHelper.USER_SETTINGS_EPOCH : null);
        }
        finally
        {
            _aiScriptsConfigLock.Release();
        }
    }

    /// <summary>
    /// Every caller (UpdateAiScriptsConfigAsync, ResetAiScriptsToDefaultAsync and
    /// LoadAiScriptsConfigAsync) holds _aiScriptsConfigLock while calling this, which keeps the
    /// serialized state and the lock-based skip in MetaBrainDataChangedHandlerAsync consistent.
    /// </summary>
    private async Task SaveAiScriptsConfigCoreAsync(DateTime? timestampOverrideForCreate)
    {
        var json = _aiScriptsConfig.ToJson();
        var fileBytes = System.Text.Encoding.UTF8.GetBytes(json);

        await GetMetaBrainContextToPerformActionAsync(async metaBrainContext =>
        {
            await using var stream = new MemoryStream(fileBytes);

            var attachment = await metaBrainContext.GetBrainAttachmentAsync("aiScripts.json");
            if (attachment == null)
            {
                // The timestamp override reaches only the create call. Updating an existing
                // attachment ignores it and always marks the write as a user action.
                var result = await metaBrainContext.CreateBrainAttachmentAsync("aiScripts.json", stream, timestampOverrideForCreate);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to create AI scripts config attachment: {result.Errors[0]}");
                }
            }
            else
            {
                var result = await metaBrainContext.UpdateBrainAttachmentAsync(attachment, stream, isUserAction: true);
                if (!result.IsSuccess())
                {
                    throw new Exception($"Failed to save AI scripts config attachment: {result.Errors[0]}");
                }
            }
        });
    }

    private async Task MetaBrainDataChangedHandlerAsync(object sender, DataChangedEventArgs e)
    {
        // Only attachment changes are handled here; field changes go to
        // UserMetaBrainDataChangedHandlerAsync. A change without attachments (the meta brain's
        // own settings, written while the brain context cache loads it) needs no context.
        if (e.Evictor.Attachments == null || e.Evictor.Attachments.Count == 0)
            return;

        // Each changed attachment id is looked up in the meta brain, and its type flags decide
        // which config reloads. Attachments that no longer resolve, or match no flag, are ignored.
        // A keyboard reload raises no event here, while toolbar and AI script reloads raise
        // theirs.
        await GetMetaBrainContextToPerformActionAsync(async brainContext =>
        {
            foreach (var attachmentId in e.Evictor.Attachments)
            {
                var attachment = await brainContext.GetAttachmentAsync(attachmentId.Id);
                if (attachment != null)
                {
                    if (attachment.IsKeyboardShortcutsFile)
                    {
                        await LoadKeyboardShortcutsAsync();
                    }
                    else if (attachment.IsToolbarConfigFile)
                    {
                        await LoadToolbarConfigAsync();
                        ToolbarConfigChanged?.Invoke(this, EventArgs.Empty);
                    }
                    // While the lock is held the change is this client's own save, whose commit
                    // raises this event; waiting for the lock there would never end.
                    else if (attachment.IsAiScriptsFile && _aiScriptsConfigLock.CurrentCount > 0)
                    {
                        await LoadAiScriptsConfigAsync();
                        AiScriptsConfigChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Any field definition or instance change reloads every user setting. Attachment-only changes
    /// are left to MetaBrainDataChangedHandlerAsync.
    /// </summary>
    private async Task UserMetaBrainDataChangedHandlerAsync(object sender, DataChangedEventArgs e)
    {
        if (e.Evictor.FieldDefinitions.Count > 0 || e.Evictor.FieldInstances.Count > 0)
        {
            // Refreshes DataObject-shaped user preferences.
            await LoadUserSettingsAsync();
        }
    }


    /// <summary>
    /// Acquires a short-use BrainContext for the user's meta brain, invokes the action, and releases the context.
    /// </summary>
    private async Task GetMetaBrainContextToPerformActionAsync(Func<BrainContext, Task> func)
    {
        if (Account == null) // Should never be null, but just once place to check.
            return;

        // Uses the meta brain id chosen by PrepareAccountForUse. When no context is available, the
        // failure is logged and the action is skipped silently. Callers such as the Load methods
        // then leave their state unchanged, and their awaiters see normal completion.
        var metaBrainContext = await _shortUseBrainContextCache.TryGetBrainContextAsync(_userMetaBrainId, UserId);
        if (metaBrainContext == null)
        {
            logger.Error(LogMessage.Create($"Failed to get brain context to perform action for brain {_userMetaBrainId}"));
            return;
        }

        try
        {
            // An exception from the action propagates to the caller after the finally block has
            // released the context.
            await func.Invoke(metaBrainContext);
        }
        finally
        {
            await _shortUseBrainContextCache.ReleaseBrainContextAsync(metaBrainContext);
        }
    }

    /// <summary>
    /// Guid.Empty until a non-empty user is prepared. It keeps the last user's value after
    /// sign-out, although the handlers are unsubscribed then.
    /// </summary>
    private Guid _userMetaBrainId;

    /// <summary>
    /// Only syncs of the current meta brain matter. When a version-change merge is pending, it
    /// replaces the normal reload on that sync, and toolbar and AI scripts are not reloaded.
    /// ContinueWith without options runs its continuation however the load finishes, so the change
    /// events fire even when a load failed.
    /// </summary>
    private void SyncEndedHandler(object sender, SyncJobStartingOrEndingEventArgs e)
    {
        if (e.ClientSyncJob.BrainId != _userMetaBrainId)
            return;

        if (_isPendingShortcutsUpdateOnVersionChange)
        {
            UpdateCustomInputBindingsOnVersionChangeAsync().EnableExceptionLogging();
        }
        else
        {
            LoadKeyboardShortcutsAsync().EnableExceptionLogging();
            LoadToolbarConfigAsync().ContinueWith(_ =>
                ToolbarConfigChanged?.Invoke(this, EventArgs.Empty)).EnableExceptionLogging();
            LoadAiScriptsConfigAsync().ContinueWith(_ =>
                AiScriptsConfigChanged?.Invoke(this, EventArgs.Empty)).EnableExceptionLogging();
        }
        
    }

    /// <summary>
    /// Brain settings overrides. These are local overrides that take precedence over the original brain settings
    /// within the current browser session.
    /// </summary>
    [CachedProperty]
    public List<BrainSetting> BrainSettingOverrides
    {
        get
        {
            // Memoized like UserSettings. The first read loads from storage and saves an empty
            // list when nothing is stored, and the setter updates both the field and storage.
            if(_brainSettingOverrides != null)
                return _brainSettingOverrides;

            _commonSettingsStopwatch?.Start();
            var val = Get<List<BrainSetting>>(nameof(BrainSettingOverrides));
            if (val == null)
            {
                val = new List<BrainSetting>();
                BrainSettingOverrides = val;
            }

            _brainSettingOverrides = val;
            _commonSettingsStopwatch?.Stop();
            return val;
        }
        set
        {
            _brainSettingOverrides = value;
            Set(nameof(BrainSettingOverrides), value);
        }
    }

    /// <summary>
    /// Wraps the single key and value in a dictionary and shares every rule of
    /// SetBrainSettingsAsync, including its return value.
    /// </summary>
    public async Task<bool> SetBrainSettingAsync(BrainContext brainContext, BrainSettingKey key, string val, TabState tabState, bool alwaysOverride)
    {
        var settings = new Dictionary<BrainSettingKey, string>
        {
            { key, val }
        };
        return await SetBrainSettingsAsync(brainContext, settings, tabState, alwaysOverride);
    }

    /// <summary>
    /// Sets welrelio settings for the current tab and persists them to welrelio.
    /// </summary>
    /// <returns>Returns true if the settings were applied the tab only, and false if they were set in welrelio.</returns>
    public async Task<bool> SetBrainSettingsAsync(BrainContext brainContext, Dictionary<BrainSettingKey, string> settingsToUpdate, TabState tabState, bool alwaysOverride)
    {
        // The list is copied, but the BrainSetting objects inside are shared. Changing Value on an
        // existing entry below is therefore already visible through the old list before the
        // reassignment.
        var brainSettings = BrainSettingOverrides != null ? new List<BrainSetting>(BrainSettingOverrides) : new List<BrainSetting>();

        bool wasTabOnly = true;
        
        // Session-only overrides are used when forced or when welrelio is read-only. Otherwise the
        // settings are written to welrelio and any matching session overrides are dropped.
        if (alwaysOverride || !brainContext.Brain.AccessContext.CanWrite)
        {
            // Update in mem brain settings
            foreach (var (key, val) in settingsToUpdate)
            {
                // SingleOrDefault throws if the overrides already hold two entries for the same
                // brain and key; otherwise an existing override is updated in place or a new one
                // is appended.
                var brainSetting = brainSettings.SingleOrDefault(s => s.BrainId == brainContext.BrainId && s.GetBrainSettingKey() == key);
                if (brainSetting != null)
                {
                    brainSetting.Value = val;
                }
                else
                {
                    brainSetting = BrainSetting.CreateNew(brainContext.BrainId, key);
                    brainSetting.Value = val;
                    brainSettings.Add(brainSetting);
                }
            }

            BrainSettingOverrides = brainSettings;
        }
        else // Save to welrelio
        {
            // After the persistent write, session overrides for the same brain and keys are
            // removed so the saved values take effect. For example, a session override Theme=dark
            // on brain B is dropped when Theme=light is saved to B. The overrides are reassigned
            // only when something was removed.
            await brainContext.SetBrainSettingsAsync(settingsToUpdate);
            wasTabOnly = false;

            // Remove any non-persisted brain settings, as they are now persisted in welrelio
            if (brainSettings.RemoveAll(s => (s.BrainId == brainContext.BrainId) && settingsToUpdate.ContainsKey(s.GetBrainSettingKey())) > 0)
            {
                BrainSettingOverrides = brainSettings;
            }
        }

        // Tab overrides are applied on both paths, but only for keys listed in
        // TabOverridableSettingKeys. The tab's settings cache is then invalidated so the next read
        // picks them up.
        if (tabState != null)
        {
            // Update tab settings
            foreach (var (key, val) in settingsToUpdate)
            {
                if (WelreLio.Core.BrainSettings.TabOverridableSettingKeys.Contains(key))
                {
                    var tabBrainSetting = tabState.TabBrainSettingsOverrides.SingleOrDefault(s => s.BrainId == brainContext.BrainId && s.GetBrainSettingKey() == key);
                    if (tabBrainSetting != null)
                    {
                        tabBrainSetting.Value = val;
                    }
                    else
                    {
                        tabBrainSetting = BrainSetting.CreateNew(brainContext.BrainId, key);
                        tabBrainSetting.Value = val;
                        tabState.TabBrainSettingsOverrides.Add(tabBrainSetting);
                    }
                }
            }

            tabState.InvalidateBrainSettingsCache();
        }

        // True means the change lives only in session or tab overrides. False means it was written
        // to the brain itself.
        return wasTabOnly;
    }

    private List<BrainSetting> _brainSettingOverrides;

    #region Venus Notifications

    /// <summary>
    /// Removes duplicate Ids, keeping the first occurrence, and drops null entries. The result is
    /// saved back only when the count changed. Lists with zero or one entry skip this pass, so a
    /// lone null entry stays.
    /// </summary>
    private void LoadVenusNotifications()
    {
        _venusNotifications = Get<List<VenusNotification>>(nameof(VenusNotifications));
        if (_venusNotifications != null && _venusNotifications.Count > 1)
        {
            var seen = new HashSet<Guid>();
            var deduped = new List<VenusNotification>(_venusNotifications.Count);
            foreach (var n in _venusNotifications)
            {
                if (n is not null && seen.Add(n.Id))
                    deduped.Add(n);
            }
            if (deduped.Count != _venusNotifications.Count)
            {
                _venusNotifications = deduped;
                SaveVenusNotifications();
            }
        }
    }

    private void SaveVenusNotifications()
    {
        Set(nameof(VenusNotifications), _venusNotifications);
    }

    [CachedProperty]
    public List<VenusNotification> VenusNotifications
    {
        get
        {
            // Loading fills the field directly, so the list returned here is the live instance.
            // The notification methods below edit it and then store it through
            // SaveVenusNotifications.
            if (_venusNotifications == null)
            {
                LoadVenusNotifications();
                _venusNotifications ??= new List<VenusNotification>();
            }
            return _venusNotifications;
        }
    }

    public IReadOnlyList<VenusNotification> Notifications
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // add or remove notifications.
            lock (_venusNotificationsLock)
            {
                return VenusNotifications.ToList();
            }
        }
    }

    /// <summary>
    /// Each of these properties takes its own snapshot, so reading several of them in a row can
    /// reflect different list states.
    /// </summary>
    public bool HasNotifications => Notifications.Count > 0;
    public bool HasUnreadNotifications => Notifications.Any(n => !n.IsRead);
    public int NotificationsCount => Notifications.Count;
    public int UnreadNotificationsCount => Notifications.Count(n => !n.IsRead);
    public bool HasUnreadLowPriorityNotifications => Notifications.Any(n => n.IsLowPriority && !n.IsRead);
    public int UnreadStandardNotificationsCount => Notifications.Count(n => !n.IsLowPriority && !n.IsRead);

    public void AddNotification(VenusNotification venusNotification)
    {
        // A notification dismissed earlier in this session comes back hidden and read. The flags
        // are set on the caller's object itself.
        if (_dismissedNotificationIds.Contains(venusNotification.Id))
        {
            venusNotification.IsHidden = true;
            venusNotification.IsRead = true;
        }

        lock (_venusNotificationsLock)
        {
            var notifications = VenusNotifications;
            int keepIndex = -1;
            // Scans from the end and keeps only the lowest-index copy of this Id. For example,
            // [X(a), Y, X(b)] with a new X(c) keeps index 2 first, then finds index 0, removes
            // index 2 and keeps 0. The result is [X(c), Y]. A notification with a new Id is
            // inserted at the front.
            for (int i = notifications.Count - 1; i >= 0; i--)
            {
                if (notifications[i]?.Id == venusNotification.Id)
                {
                    if (keepIndex == -1)
                        keepIndex = i;
                    else
                        notifications.RemoveAt(keepIndex);
                    keepIndex = i;
                }
            }
            if (keepIndex >= 0)
            {
                notifications[keepIndex] = venusNotification;
            }
            else
            {
                notifications.Insert(0, venusNotification);
            }
        }

        // Saving and notifying happen after the lock is released, so listeners run outside it.
        SaveVenusNotifications();
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public VenusNotification GetNotification(Guid notificationId)
    {
        // Reads the live list without taking the notification lock.
        return VenusNotifications.FirstOrDefault(n => n.Id == notificationId);
    }

    /// <summary>
    /// Hiding also marks the notification read. A missing Id changes nothing and raises no event.
    /// </summary>
    public void HideNotification(Guid notificationId)
    {
        var notification = VenusNotifications.FirstOrDefault(n => n.Id == notificationId);
        if (notification != null)
        {
            notification.IsHidden = true;
            notification.IsRead = true;
            SaveVenusNotifications();
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Marks every notification as hidden. Does not touch IsRead so badge counts (HasUnreadNotifications,
    /// UnreadNotificationsCount, UnreadStandardNotificationsCount) continue to reflect the notifications.
    /// </summary>
    public void HideAllNotifications()
    {
        foreach (var notification in VenusNotifications)
        {
            notification.IsHidden = true;
        }

        SaveVenusNotifications();
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearNotifications(bool cancelBackgroundProcesses = true)
    {
        if (cancelBackgroundProcesses)
        {
            foreach (var notification in VenusNotifications)
            {
                if (notification.IsCancellable)
                {
                    notification.CancelRequestedAsync().EnableExceptionLogging();
                }
            }
        }

        // Empties the live list instance rather than replacing it, so anything holding a reference
        // to VenusNotifications sees it empty too.
        VenusNotifications.Clear();
        SaveVenusNotifications();
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveNotification(Guid notificationId)
    {
        var notification = VenusNotifications.FirstOrDefault(n => n.Id == notificationId);
        if (notification != null)
        {
            RemoveNotification(notification);
        }
    }

    /// <summary>
    /// The Id is remembered only in memory, so a later AddNotification with the same Id arrives
    /// already hidden and read.
    /// </summary>
    public void DismissNotification(Guid notificationId)
    {
        _dismissedNotificationIds.Add(notificationId);
        RemoveNotification(notificationId);
    }

    /// <summary>
    /// Removes the given object from the live list under the lock, then saves and notifies.
    /// </summary>
    private void RemoveNotification(VenusNotification venusNotification)
    {
        lock (_venusNotificationsLock)
        {
            VenusNotifications.Remove(venusNotification);
        }

        SaveVenusNotifications();
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleNotificationRead(Guid notificationId)
    {
        var notification = VenusNotifications.FirstOrDefault(n => n.Id == notificationId);
        if (notification != null)
        {
            notification.IsRead = !notification.IsRead;
            SaveVenusNotifications();
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void UpdateNotifications()
    {
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Progress notifications are removed one at a time, each with its own save and event. Every
    /// remaining notification is then hidden with its read state unchanged.
    /// </summary>
    public void ResetNotifications()
    {
        var progressNotifications = VenusNotifications.Where(n => n.IsProgressNotification).ToList();
        foreach (var notification in progressNotifications)
        {
            RemoveNotification(notification);
        }
        HideAllNotifications();
    }

    public async Task ShowNotificationAndAutoDismissAsync(VenusNotification notification, int duration = 3000)
    {
        AddNotification(notification);
        await Task.Delay(duration);
        // Removes by Id after the delay. If AddNotification replaced the object with another one
        // of the same Id in the meantime, that replacement is removed instead. The Id is not added
        // to the dismissed set.
        RemoveNotification(notification.Id);
    }

    /// <summary>
    /// Same flow as the auto-dismiss variant, except the notification stays in the list, hidden and
    /// read.
    /// </summary>
    public async Task ShowNotificationAndAutoHideAsync(VenusNotification notification, int duration = 3000)
    {
        AddNotification(notification);
        await Task.Delay(duration);
        HideNotification(notification.Id);
    }

    #endregion

    /// <summary>
    /// Logs the user out, clears the client info, and signs the user out in the database.
    /// </summary>
    public async Task LogoutAsync()
    {
        // Server sign-out is awaited before the session removal starts. If it throws, Clear is
        // skipped and the local state stays signed in. Session removal is not awaited.
        var userId = Account?.UserId ?? Guid.Empty;
        if (userId != Guid.Empty)
        {
            await _clientLogic.SignOutAccountAsync(userId);
            _userSessionCache.RemoveSessionAsync(userId, ClientId).EnableExceptionLogging();
        }

        // Runs even when no user was signed in, so local state and notifications are always reset
        // by a completed logout.
        Clear();
    }

    public bool VerifyLoggedIn(NavigationManager navigationManager, VenusSession venusSession)
    {
        if (IsLoggedIn)
            return true;

        var uri = new Uri(navigationManager.Uri);
        // A page already at the login route with a returnUrl is not redirected again. For example,
        // from /notes/1 the target is /login/?returnUrl=%2Fnotes%2F1, escaped with
        // Uri.EscapeDataString.
        if (!uri.PathAndQuery.StartsWith("/login/?returnUrl="))
        {
            // Redirects the user to the login page.
            navigationManager.NavigateTo("/login/?returnUrl=" + Uri.EscapeDataString(uri.PathAndQuery), forceLoad: false);
        }

        return false;
    }

    public bool IsLoggedIn => Account != null;

    /// <summary>
    /// Throws when no ClientInfo exists for the id, or when the one found is not a
    /// VulcanClientInfo.
    /// </summary>
    public static VulcanClientInfo ForClientId(Guid clientId) // Use this rather then ClientInfo.ForClientId to properly cast to ClientInfo
    {
        return ClientInfo.ForClientId(clientId) as VulcanClientInfo ?? throw new Exception("ClientInfo not found for clientId " + clientId);
    }

    /// <summary>
    /// Runs under the same lock as PrepareAccountForUse, so it cannot interleave with an account
    /// being prepared. The next Account read reloads the account from cached storage.
    /// </summary>
    private async Task AccountChangedEventHandlerAsync(object sender, AccountChangedEventArgs e)
    {
        lock (_accountPreparationLock)
        {
            _account = null;
            IsAccountLoaded = false;
        }
    }

    public override void Dispose()
    {
        _eventBus.UnsubscribeFromAccountChanged(ClientId, AccountChangedEventHandlerAsync);

        // The lock keeps this from interleaving with PrepareAccountForUse swapping
        // _userMetaBrainId, so the handlers are removed from the brain they were attached to.
        lock (_accountPreparationLock)
        {
            _eventBus.UnsubscribeFromSecondDataChanged(_userMetaBrainId, MetaBrainDataChangedHandlerAsync);
            _eventBus.UnsubscribeFromDataChanged(_userMetaBrainId, UserMetaBrainDataChangedHandlerAsync);
        }

        _clientSyncOrchestrator.SyncEnded -= SyncEndedHandler;
        base.Dispose();
    }
}
