namespace WelreLio.Sys;

/// <summary>
/// Looks up the user interface text for a localization id, in the current language with English
/// as the fallback.
/// </summary>
public interface ILocalizer
{
    bool IsInitialized { get; }

    Dictionary<string, string[]> LocalizationDict { get; set; }

    Dictionary<string, string[]> FallbackLocalizationDict { get; set; }

    string this[string id, int stringIndex = 0] { get; }

    string Format(string localizationId, object firstParameter, params object[] additionalParameters);

    string Format(string localizationId, int stringIndex, object firstParameter, params object[] additionalParameters);

    Dictionary<string, string[]> GetStringsByPrefix(string prefix);
}

/// <summary>
/// A localizer that lives for the whole process, so singletons may hold it.
/// </summary>
public interface ILocalizerSingleton : ILocalizer
{
}
