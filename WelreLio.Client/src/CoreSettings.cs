/*
 * Stores application state and user preferences as key-value settings through the SettingGroup
 * base, with each property mapping to one string key that is read with GetValue and written with
 * UpdateValue. InitializeAsync opens one connection and passes a default for every key, starting
 * all of them at once. ApplicationIsRunning caches the stored flag and records the elapsed run
 * time when the flag changes from true to false. Local API keys live in one dictionary setting;
 * each method that changes it reads the whole dictionary, modifies it, then assigns it back
 * through the setter so UpdateValue receives the change.
 */
using WelreLio.Client.Data;

namespace WelreLio.Client;

public class CoreSettings : SettingGroup
{
    /// <summary>
    /// Initial values for the TabPoolSizeMobile and TabPoolSize settings, passed in
    /// InitializeAsync.
    /// </summary>
    public const int DEFAULT_WEBVIEW_POOL_SIZE_MOBILE = 2;
    public const int DEFAULT_WEBVIEW_POOL_SIZE = 10;

    #region Setting Keys

    // Application
    private const string Application_DidAcceptEula = "application.didaccepteula";
    private const string Application_HasAcknowledgedPreAlphaWarning = "application.hasacknowledgedprealphawarning";
    private const string Application_IsRunning = "application.isrunning";
    private const string Application_SurvivedMinimalTime = "application.survivedminimaltime";
    private const string Application_ConsecutivePossibleStartupCrashes = "application.consecutivepossiblestartupcrashes";
    private const string Application_LastExitWasNormal = "application.lastexitwasnormal";
    private const string Application_LastRunTimeSeconds = "application.lastruntimeseconds";

    /// <summary>
    /// These two keys use the "application." prefix although their properties are declared with the
    /// preferences below.
    /// </summary>
    private const string Application_SchemaVersion = "application.schemaversion";
    private const string Application_MinAppVersion = "application.minappversion";

    // Preferences
    private const string Preferences_StockIconsResourceVersion = "preferences.stockiconsresourceversion";
    private const string Preferences_ThemesResourceVersion = "preferences.themesresourceversion";
    private const string Preferences_WelcomeBrainResourceVersion = "preferences.welcomebrainresourceversion";
    private const string Preferences_UserBrainDataDirectory = "preferences.userbraindatadirectory";
    private const string Preferences_UserWorkingDirectory = "preferences.userworkingdirectory";

    private const string Preferences_UseProxy = "preferences.useproxy";
    private const string Preferences_ProxyAddress = "preferences.proxyaddress";
    private const string Preferences_ProxyPort = "preferences.proxyport";
    private const string Preferences_ProxyAuthenticationRequired = "preferences.proxyauthenticationrequired";
    private const string Preferences_ProxyUsername = "preferences.proxyusername";
    private const string Preferences_ProxyPassword = "preferences.proxypassword";

    // Performance
    private const string Preferences_TabPoolSize = "preferences.tabpoolsize";
    /// <summary>
    /// A separate key from the desktop one, so the two pool sizes are stored and changed
    /// independently.
    /// </summary>
    private const string Preferences_TabPoolSize_Mobile = "preferences.tabpoolsize.mobile";

    // Orion
    private const string Orion_LocalApiKeys = "orion.localapikeys";

    #endregion

    /// <summary>
    /// Cached copy of the stored running flag. It stays null until the first read or write, so the
    /// getter reads storage once and the setter can skip redundant writes.
    /// </summary>
    private bool? _applicationIsRunning;
    /// <summary>
    /// Held only in memory and never stored; it exists only to compute LastRunTimeSeconds when the
    /// running flag turns false.
    /// </summary>
    public DateTime? StartRunningTime { get; private set; } = null;

    // Application
    public bool DidAcceptEula
    {
        get => GetValue<bool>(Application_DidAcceptEula);
        set => UpdateValue(Application_DidAcceptEula, value);
    }

    public bool HasAcknowledgedPreAlphaWarning
    {
        get => GetValue<bool>(Application_HasAcknowledgedPreAlphaWarning);
        set => UpdateValue(Application_HasAcknowledgedPreAlphaWarning, value);
    }

    // If this value was last saved as true, this is an indicator that the app restarted after a fatal error.
    public bool ApplicationIsRunning
    {
        get => _applicationIsRunning ??= GetValue<bool>(Application_IsRunning);
        set
        {
            if (value)
            {
                // This runs before the unchanged-value check, and ??= keeps the first start time,
                // so setting true again does not restart the clock.
                StartRunningTime ??= DateTime.UtcNow;
            }

            // On the first assignment the cache is null, and a bool never equals null, so the
            // value is written even if storage already holds it.
            if (value == _applicationIsRunning)
            {
                return;
            }

            _applicationIsRunning = value;
            if (!value)
            {
                if (StartRunningTime != null)
                {
                    // Example: a start at 10:00:00.0 UTC and a stop at 10:02:30.7 give 150.7
                    // seconds, which the int cast truncates to 150.
                    var runTime = DateTime.UtcNow - (DateTime)StartRunningTime;
                    UpdateValue(Application_LastRunTimeSeconds, (int)runTime.TotalSeconds);
                    StartRunningTime = null;
                }
                else
                {
                    // No start time was recorded in this process, for example because the true
                    // value came from storage rather than from this setter, so the run time is
                    // stored as 0.
                    UpdateValue(Application_LastRunTimeSeconds, 0);
                }
            }

            // Reached only on an actual change, in both directions, after any run-time update.
            UpdateValue(Application_IsRunning, value);
        }
    }

    // This will be false if something caused an unexpected exit to occur (force quit/exception thrown by one
    // of the xxxThread specializations/etc)
    public bool LastExitWasNormal
    {
        get => GetValue<bool>(Application_LastExitWasNormal);
        set => UpdateValue(Application_LastExitWasNormal, value);
    }
    
    public bool ApplicationSurvivedMinimalTime
    {
        get => GetValue<bool>(Application_SurvivedMinimalTime);
        set => UpdateValue(Application_SurvivedMinimalTime, value);

    }
    
    public int ConsecutivePossibleStartupCrashes
    {
        get => GetValue<int>(Application_ConsecutivePossibleStartupCrashes);
        set => UpdateValue(Application_ConsecutivePossibleStartupCrashes, value);
    }

    /// <summary>
    /// Read-only here. Only the ApplicationIsRunning setter and initialization write this key.
    /// </summary>
    public int LastRunTimeSeconds => GetValue<int>(Application_LastRunTimeSeconds);

    // Preferences
    public string StockIconsResourceVersion
    {
        get => GetValue<string>(Preferences_StockIconsResourceVersion);
        set => UpdateValue(Preferences_StockIconsResourceVersion, value);
    }

    public string ThemesResourceVersion
    {
        get => GetValue<string>(Preferences_ThemesResourceVersion);
        set => UpdateValue(Preferences_ThemesResourceVersion, value);
    }

    public string WelcomeBrainResourceVersion
    {
        get => GetValue<string>(Preferences_WelcomeBrainResourceVersion);
        set => UpdateValue(Preferences_WelcomeBrainResourceVersion, value);
    }

    public string MinAppVersion
    {
        get => GetValue<string>(Application_MinAppVersion);
        set => UpdateValue(Application_MinAppVersion, value);
    }

    public int SchemaVersion
    {
        get => GetValue<int>(Application_SchemaVersion);
        set => UpdateValue(Application_SchemaVersion, value);
    }

    public string? UserBrainDataDirectory
    {
        // Seeded as null in InitializeAsync, so callers must handle null until a directory is set.
        get => GetValue<string?>(Preferences_UserBrainDataDirectory);
        set => UpdateValue(Preferences_UserBrainDataDirectory, value);
    }

    public string? UserWorkingDirectory
    {
        get => GetValue<string?>(Preferences_UserWorkingDirectory);
        set => UpdateValue(Preferences_UserWorkingDirectory, value);
    }

    public bool UseProxy
    {
        get => GetValue<bool>(Preferences_UseProxy);
        set => UpdateValue(Preferences_UseProxy, value);
    }

    // Proxy Address without protocol or port.
    public string? ProxyAddress
    {
        get => GetValue<string?>(Preferences_ProxyAddress);
        set => UpdateValue(Preferences_ProxyAddress, value);
    }

    /// <summary>
    /// Stored as a string rather than an int, and null by default.
    /// </summary>
    public string? ProxyPort
    {
        get => GetValue<string?>(Preferences_ProxyPort);
        set => UpdateValue(Preferences_ProxyPort, value);
    }

    public bool ProxyAuthenticationRequired
    {
        get => GetValue<bool>(Preferences_ProxyAuthenticationRequired);
        set => UpdateValue(Preferences_ProxyAuthenticationRequired, value);
    }

    public string? ProxyUsername
    {
        get => GetValue<string?>(Preferences_ProxyUsername);
        set => UpdateValue(Preferences_ProxyUsername, value);
    }

    public string? ProxyPassword
    {
        get => GetValue<string?>(Preferences_ProxyPassword);
        set => UpdateValue(Preferences_ProxyPassword, value);
    }

    // The number of preloaded tabs. This is the number of tabs that are kept alive in the background to speed up tab 
    // switching. The actual number of tabs loaded may be more than this number as the user opens tabs in realtime.
    public int TabPoolSize
    {
        get => GetValue<int>(Preferences_TabPoolSize);
        set => UpdateValue(Preferences_TabPoolSize, value);
    }

    // Mobile platforms generally have more limited resources, hence this.
    public int TabPoolSizeMobile
    {
        get => GetValue<int>(Preferences_TabPoolSize_Mobile);
        set => UpdateValue(Preferences_TabPoolSize_Mobile, value);
    }

    // Dictionary: userId -> locally generated API key.
    public Dictionary<Guid, string> LocalApiKeys
    {
        // Returns the stored dictionary. The methods below change it and then assign it back, so
        // that UpdateValue is called with the new contents.
        get => GetValue<Dictionary<Guid, string>>(Orion_LocalApiKeys);
        set => UpdateValue(Orion_LocalApiKeys, value);
    }

    // Returns the existing local API key for the given user, or creates + persists a new one
    // (Guid.NewGuid().ToString("N"), no dashes) if none exists.
    public string GetOrCreateLocalApiKey(Guid userId)
    {
        var keys = LocalApiKeys;
        // A present entry whose value is null or empty counts as missing and is replaced by a new
        // key.
        if (keys.TryGetValue(userId, out var existing) && !string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        // The "N" format gives 32 hex digits with no dashes.
        var generated = Guid.NewGuid().ToString("N");
        keys[userId] = generated;
        // Reassigning the property is what passes the change to UpdateValue; the indexer write
        // above only changes the object in memory.
        LocalApiKeys = keys;
        return generated;
    }

    public string RegenerateLocalApiKey(Guid userId)
    {
        var keys = LocalApiKeys;
        // Unlike GetOrCreateLocalApiKey, this always replaces any existing key, so the previous
        // key stops matching in FindUserForLocalApiKey.
        var regenerated = Guid.NewGuid().ToString("N");
        keys[userId] = regenerated;
        LocalApiKeys = keys;
        return regenerated;
    }

    // Finds the user whose local API key equals the provided key (exact, case-sensitive match).
    public Guid? FindUserForLocalApiKey(string? apiKey)
    {
        // Returning early on null or empty input means an empty stored key can never match.
        if (string.IsNullOrEmpty(apiKey))
        {
            return null;
        }

        // A linear scan over every user's key. If two users held the same key, the first in
        // enumeration order would be returned.
        foreach (var (userId, key) in LocalApiKeys)
        {
            if (key == apiKey)
            {
                return userId;
            }
        }

        return null;
    }

    /// <summary>
    /// The base class receives the connection manager, and InitializeAsync reaches it through the
    /// inherited clientDataConnectionManager field.
    /// </summary>
    public CoreSettings(IClientDataConnectionManager clientDataConnectionManager) : base(clientDataConnectionManager)
    {
    }

    protected override async Task InitializeAsync()
    {
        // Because of await using, the connection is disposed only after Task.WhenAll finishes, so
        // it stays open for every init task that shares it.
        await using var conn = clientDataConnectionManager.GetConnection();

        // Every key gets its default here. SurvivedMinimalTime and LastExitWasNormal default to
        // true while IsRunning defaults to false, so a fresh store reads as a normal previous
        // exit. The tab pool sizes take the constants declared above, and LocalApiKeys starts as
        // an empty dictionary, which lets the API key methods index it without a null check.
        await Task.WhenAll(new List<Task>
        {
            InitNullableValueAsync(conn, Preferences_StockIconsResourceVersion, "0.0.0.0"),
            InitNullableValueAsync(conn, Preferences_ThemesResourceVersion, "0.0.0.0"),
            InitNullableValueAsync(conn, Preferences_WelcomeBrainResourceVersion, "0.0.0.0"),
            InitNonNullableValueAsync(conn, Application_SchemaVersion, 0),
            InitNonNullableValueAsync(conn, Application_LastRunTimeSeconds, 0),
            InitNullableValueAsync(conn, Application_MinAppVersion, "0.0.0.0"),
            InitNonNullableValueAsync(conn, Application_DidAcceptEula, false),
            InitNonNullableValueAsync(conn, Application_HasAcknowledgedPreAlphaWarning, false),
            InitNonNullableValueAsync(conn, Application_IsRunning, false),
            InitNonNullableValueAsync(conn, Application_SurvivedMinimalTime, true),
            InitNonNullableValueAsync(conn, Application_LastExitWasNormal, true),
            InitNullableValueAsync<string>(conn, Preferences_UserBrainDataDirectory, null),
            InitNullableValueAsync<string>(conn, Preferences_UserWorkingDirectory, null),
            InitNonNullableValueAsync(conn, Application_ConsecutivePossibleStartupCrashes, 0),
            InitNonNullableValueAsync(conn, Preferences_UseProxy, false),
            InitNullableValueAsync<string>(conn, Preferences_ProxyAddress, null),
            InitNullableValueAsync<string>(conn, Preferences_ProxyPort, null),
            InitNonNullableValueAsync(conn, Preferences_ProxyAuthenticationRequired, false),
            InitNullableValueAsync<string>(conn, Preferences_ProxyUsername, null),
            InitNullableValueAsync<string>(conn, Preferences_ProxyPassword, null),
            InitNonNullableValueAsync(conn, Preferences_TabPoolSize, DEFAULT_WEBVIEW_POOL_SIZE),
            InitNonNullableValueAsync(conn, Preferences_TabPoolSize_Mobile, DEFAULT_WEBVIEW_POOL_SIZE_MOBILE),
            InitNullableValueAsync(conn, Orion_LocalApiKeys, new Dictionary<Guid, string>())
        });
    }
}
