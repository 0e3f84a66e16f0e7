// :set tabstop=4 : shiftwidth=4 : expandtab :

using System.Collections.Concurrent;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Model;

namespace VulcanShared
{
	/// <summary>
	/// Client-specific localizer that uses the user's language preference from VulcanClientInfo.
	/// This replaces the static Localization.GetCurrentLanguage() for Avalonia applications.
	/// </summary>
	public class ClientInfoLocalizer : CoreConfigurationLocalizer
	{
		/// <summary>
		/// Static so all instances share one logger.
		/// </summary>
		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.ClientInfoLocalizer");
		private readonly ILocalizerHelper _localizerHelper;
		private readonly VulcanClientInfo? _clientInfo;
		private readonly BackendPlatformInfo _backendPlatformInfo;
		
		// Client-specific caching
		private readonly ConcurrentDictionary<string, Dictionary<string, string[]>> _clientPrefixCache = new();
		/// <summary>
		/// Language the prefix cache was built for; a mismatch clears the cache on the next prefix
		/// lookup.
		/// </summary>
		private LanguageSelection? _lastClientCachedLanguage;

	/// <summary>
	/// Creates a new ClientInfoLocalizer that uses the user's language preference from VulcanClientInfo.
	/// </summary>
	/// <param name="clientInfo">The client info containing user language preference. Can be null during early initialization.</param>
	/// <param name="clientLogic">The client logic used to check if accounts are available. Can be null if not available.</param>
	/// <param name="localizerHelper">The localizer helper for platform-specific language detection.</param>
	/// <param name="backendPlatformInfo">Platform info for Android-specific checks.</param>
	/// <param name="coreConfiguration">Core configuration for model attribute localization.</param>
	public ClientInfoLocalizer(
		VulcanClientInfo clientInfo,
		IClientLogic clientLogic,
		ILocalizerHelper localizerHelper,
		BackendPlatformInfo backendPlatformInfo,
		CoreConfiguration coreConfiguration) : base(coreConfiguration)
	{
		_localizerHelper = localizerHelper;
		_clientInfo = clientInfo;
		_backendPlatformInfo = backendPlatformInfo;
		
		// Note: SetAutoDetectLanguage() is now called early, right after Localization.Init(),
		// to ensure it happens before any other code tries to access strings.
		// Here we only check if we need to save the detected language to user settings.
		if (_clientInfo != null && _clientInfo.UserSettings.AutoDetectLanguage)
		{
			//Android-specific: We should only proceed if clientLogic exists OR not on Android
			// This handles the early initialization case where clientInfo exists but accounts may not be loaded yet
			if (_backendPlatformInfo.IsDeku && clientLogic?.Accounts == null)
			{
				// On Deku with no accounts loaded yet, saving is skipped here and must happen on a
				// later call.
				return; // Skip detection/saving - will be called again when accounts are available
			}
			// Only runs when auto-detect is on, so a language the user picked by hand is not
			// overwritten.
			AutoDetectAndSetUserLanguage();
		}
	}
	
	/// <summary>
	/// Gets the current language based on user settings.
	/// </summary>
	private LanguageSelection LanguageSelection
	{
		get
		{
			// Core should already be initialized from LocalizationInitializer.Setup()
			if (_clientInfo != null)
			{
				// The stored user choice wins; device detection is used only when no client info
				// exists.
				return _clientInfo.UserSettings.LanguageSelection;
			}

			string requestedLangCode;
			return GetAutoDetectLanguage(out requestedLangCode);
		}
	}
	/// <summary>
	/// Gets the localization dictionary for the current language.
	/// </summary>
	public override Dictionary<string, string[]> LocalizationDict => Localization.GetDict(LanguageSelection);
	
	/// <summary>
	/// Gets a localized string by ID, optionally with an offset index.
	/// Uses the user's language preference from VulcanClientInfo.
	/// </summary>
	public override string this[string id, int stringIndex = 0]
	{
		get
		{
			return Localization.GetText(id, stringIndex, LanguageSelection);
		}
	}

	/// <summary>
	/// Gets the language selection for the detected language with region fallback.
	/// This handles cases like "en-CA" -> "en-US", "fr-CH" -> "fr-FR", "de-AT" -> "de-CH", "vi-1" -> "vi".
	/// </summary>
	/// <param name="requestedLangCode">Output parameter containing the requested language code</param>
	/// <returns>The actual language selection that was used</returns>
	private LanguageSelection GetAutoDetectLanguage(out string requestedLangCode)
	{
		// Null helper or null code both become empty, which drops through to the default language.
		requestedLangCode = _localizerHelper?.GetDefaultLanguageCode() ?? "";
		if (!string.IsNullOrEmpty(requestedLangCode))
		{
			return Localization.GetLanguageFromCode(requestedLangCode!);
		}
		
		// Try default language first (should be English in most cases)
		var defaultLangCode = Localization.GetLocalizationCode(DefaultLanguage);
		// A null code means DefaultLanguage has no localization entry, so the hard English
		// fallback is used instead.
		if (defaultLangCode != null)
		{
			requestedLangCode = defaultLangCode;
			return DefaultLanguage;
		}

		// Final fallback to English (US)
		requestedLangCode = "en-US";
		// Last resort so a LanguageSelection is always returned and requestedLangCode is never
		// empty.
		return LanguageSelection.English;
	}
	
	/// <summary>
	/// Auto-detects language from device locale and saves it to user settings.
	/// Handles regional variations and falls back to default language.
	/// Uses platform-specific language detection logic.
	/// </summary>
	private void AutoDetectAndSetUserLanguage()
	{
		if (_clientInfo == null) 	
			return;

		var languageToUse = GetAutoDetectLanguage(out var requestedLangCode);
		
		// Nothing is loaded or saved when the detected language already matches the setting.
		if (languageToUse == _clientInfo.UserSettings.LanguageSelection)
		{
			return;
		}
		
		// Ensure the detected language is loaded (it may have failed initial loading if on main thread)
		Localization.EnsureLanguageLoaded(_backendPlatformInfo, requestedLangCode);
		
		// Update user settings with the detected language (SetUserSettingAndSave saves automatically)
		try
		{
			// Runs after EnsureLanguageLoaded so the saved language has its strings available.
			_clientInfo.SetUserSettingAndSave(UserSettingType.LanguageSelection, languageToUse);
		}
		catch (Exception ex)
		{
			// Log error but don't throw - language detection failure shouldn't break app startup
			logger?.Error(LogMessage.Create($"Ignoring exception saving user settings during language detection: {ex}"));
		}
	}
	
	/// <summary>
	/// Returns translations for all strings starting with the given prefix, using smart caching.
	/// This method gets prefix filtering + client-specific caching.
	/// </summary>
	public override Dictionary<string, string[]> GetStringsByPrefix(string prefix)
	{
		// Empty or null prefix returns an uncached empty result rather than every string.
		if (string.IsNullOrEmpty(prefix))
			return new Dictionary<string, string[]>();
		
		// Check if language changed and clear cache if needed
		var currentLanguage = LanguageSelection;
		// Read once per call so the cache check and the dictionary used below agree on the
		// language.
		if (_lastClientCachedLanguage != currentLanguage)
		{
			_clientPrefixCache.Clear();
			_lastClientCachedLanguage = currentLanguage;
		}
		
		// Check client cache first
		if (_clientPrefixCache.TryGetValue(prefix, out var cached))
			return cached;
		
		// Cache miss - filter and cache for this client
		var result = new Dictionary<string, string[]>();
		var dict = LocalizationDict;
		if (dict != null)
		{
			// Prefix match ignores case; keys containing ".NoSearch." are always excluded from
			// results.
			foreach (var kvp in dict.Where(kvp => 
				kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && 
				!kvp.Key.Contains(".NoSearch.")))
			{
				result[kvp.Key] = kvp.Value;
			}
		}
		// Empty results are cached too, so repeated misses do not rescan the dictionary.
		_clientPrefixCache[prefix] = result;
		return result;
	}
}
}
