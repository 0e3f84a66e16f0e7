namespace Venus;

// applications implement this to supply the user's default language.
public interface ILocalizerHelper
{
    // returns the ISO code of the user's default language, such as "en-gb".  Applications may do this in any way that makes sense for them, such as reading from a database.
    string GetDefaultLanguageCode();
}
