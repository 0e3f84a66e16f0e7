using System.Collections.Concurrent;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

/// <summary>
/// Localizer that reads the configured DefaultLanguage on every access, so it is initialized from
/// the start.
/// </summary>
public class CoreConfigurationLocalizer(CoreConfiguration coreConfiguration) : ILocalizerSingleton
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.CoreConfigurationLocalizer");

    public bool IsInitialized => true;

    private readonly CoreConfiguration _coreConfiguration = coreConfiguration;

    private readonly string _formatErrorString = "Localization.Format ? ";
    
    // Cache for GetStringsByPrefix results, keyed by prefix
    // Cache is invalidated when LocalizationDict changes
    private readonly ConcurrentDictionary<string, Dictionary<string, string[]>> _prefixCache = new();
    private LanguageSelection? _lastCachedLanguage;

    /// <summary>
    /// Read live from the configuration, so a language change takes effect on the next lookup.
    /// </summary>
    protected LanguageSelection DefaultLanguage => _coreConfiguration.DefaultLanguage;
    public virtual Dictionary<string, string[]> LocalizationDict
    {
        get => Localization.GetDict(DefaultLanguage);
        // Read-only; the dictionaries come from Localization and cannot be replaced here.
        set => throw new NotSupportedException();
    }
    public Dictionary<string, string[]> FallbackLocalizationDict
    {
        get => Localization.GetDict(LanguageSelection.English);
        set => throw new NotSupportedException();
    }

    public virtual string this[string id, int stringIndex = 0]
    {
        get
        {
            var text = Localization.GetText(id, stringIndex, DefaultLanguage);
            
            return text;
        }
    }

    /// <summary>
    /// Uses string index 0.
    /// </summary>
    public string Format(string localizationId, object firstParameter, params object[] additionalParameters)
    {
        return Format(localizationId, 0, firstParameter, additionalParameters);
    }

    public string Format(string localizationId, int stringIndex, object firstParameter, params object[] additionalParameters)
    {
        try
        {
            // Puts the first parameter ahead of the rest, so { 0 } in the template is
            // firstParameter.
            var parameters = new object[additionalParameters.Length + 1];
            parameters[0] = firstParameter;
            additionalParameters.CopyTo(parameters, 1);
            
            return string.Format(this[localizationId, stringIndex], parameters);
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"String format exception for localizationId \"{localizationId}\", string index {stringIndex}. \nException: {e}"));
            
            // Returns a marked error string instead of throwing, so a bad template or argument
            // count never breaks the caller's UI text.
            return _formatErrorString + localizationId + " : " + stringIndex + ". Parameters: " + firstParameter + ", " + additionalParameters + ". Message: " + e.Message;
        }
    }
    
    /// <summary>
    /// Gets all localized strings that start with the specified prefix (case-insensitive),
    /// excluding entries containing .NoSearch.
    /// Results are cached by prefix and invalidated when LocalizationDict changes.
    /// </summary>
    /// <param name="prefix">Prefix to match (case-insensitive)</param>
    /// <returns>Dictionary of matching key-value pairs (cached)</returns>
    public virtual Dictionary<string, string[]> GetStringsByPrefix(string prefix)
    {
        // A null or empty prefix gives a new empty dictionary that is not cached.
        if (string.IsNullOrEmpty(prefix))
            return new Dictionary<string, string[]>();
        
        // Invalidate cache if default language changed, so we re-filter with the current language.
        // Compare enum by value: DefaultLanguage is a LanguageSelection.
        var currentLanguage = DefaultLanguage;

        // Clears the whole cache when the language changes. Concurrent callers may both clear the
        // cache and store entries, which only causes a rebuild.
        if (_lastCachedLanguage != currentLanguage)
        {
            _prefixCache.Clear();
            _lastCachedLanguage = currentLanguage;
        }
        
        // Check cache first — key must stay English Id. Language-dependent view built on retrieval.
        if (_prefixCache.TryGetValue(prefix, out var cached))
            return cached;

        // Build filtered result with current language
        var result = new Dictionary<string, string[]>();
        var localizationDict = LocalizationDict;
        if (localizationDict != null)
        {
            // Prefix match ignores case, so "menu" and "Menu" are cached separately but give the
            // same keys.
            foreach (var kvp in localizationDict.Where(kvp =>
                         kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                         !kvp.Key.Contains(".NoSearch."))) // ".NoSearch." (with dots) to avoid false positives
            {
                // Stores the array instances from the language dictionary, so they are not copied.
                result[kvp.Key] = kvp.Value;
            }
        }
        
        // Cache and return
        _prefixCache[prefix] = result;
        // The same cached dictionary is returned to every caller for that prefix.
        return result;
    }
}
