using Venus;

namespace Deku.Services;

// Provides locale specific information for Venus to be able to correctly render and sort things
public class DekuLocalizerHelper : ILocalizerHelper
{
    /// <summary>
    /// Returns the system language when it is supported, and falls back to en-US when that lookup
    /// returns null or empty.
    /// </summary>
    public string GetDefaultLanguageCode()
    {
        var defaultLanguage = WelreLio.Core.Localization.GetSupportedSystemLanguageCode();
        if (string.IsNullOrEmpty(defaultLanguage))
        {
            // since we don't bundle MAUI resource strings in vulcan
            // we need to set default language to english since en-US resources files aren't part of vulcan
            // see issue #25807
            defaultLanguage = "en-US";
        }

        return defaultLanguage;
    }
}
