/*
 * Lists the languages a user can pick, one member each, with Undefined first. No member has an
 * explicit value, so each one takes its position: Undefined is 0, Afrikaans is 1, and so on up to
 * Zulu at 78, which makes 79 members in all. Adding, removing or reordering a member renumbers
 * every member after it. That changes the meaning of any integer of this type already stored or
 * compared elsewhere.
 */
namespace WelreLio.Core.Model
{
    /// <summary>
    /// Members follow alphabetical order by English name, with the two exceptions noted below.
    /// Because values are implicit, fitting a new language into that order shifts the numbers of
    /// everything after it.
    /// </summary>
    public enum LanguageSelection
    {
        /// <summary>
        /// Undefined is 0, so default(LanguageSelection) and an uninitialized field both read as
        /// Undefined rather than as a real language.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        Undefined,

        /// <summary>
        /// Afrikaans is the first real language, value 1, one past Undefined.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        Afrikaans,

        [System.Reflection.Obfuscation(Exclude=true)]
        Albanian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Arabic,

        [System.Reflection.Obfuscation(Exclude=true)]
        Armenian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Awadhi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Azerbaijani,

        [System.Reflection.Obfuscation(Exclude=true)]
        Basque,

        [System.Reflection.Obfuscation(Exclude=true)]
        Belarusian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Bengali,

        [System.Reflection.Obfuscation(Exclude=true)]
        Bhojpuri,

        [System.Reflection.Obfuscation(Exclude=true)]
        Bosnian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Bulgarian,

        /// <summary>
        /// Mandarin (13) and Cantonese (14) sit between Bulgarian and Catalan, the place a single
        /// Chinese entry would take alphabetically.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        Mandarin,

        [System.Reflection.Obfuscation(Exclude=true)]
        Cantonese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Catalan,

        [System.Reflection.Obfuscation(Exclude=true)]
        Croatian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Czech,

        [System.Reflection.Obfuscation(Exclude=true)]
        Danish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Dutch,

        /// <summary>
        /// English is 20: Undefined takes 0, and the twenty members Afrikaans through Dutch take 0
        /// plus 1 to 20, so English lands on 20.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        English,

        [System.Reflection.Obfuscation(Exclude=true)]
        Estonian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Finnish,

        [System.Reflection.Obfuscation(Exclude=true)]
        French,

        [System.Reflection.Obfuscation(Exclude=true)]
        Galician,

        [System.Reflection.Obfuscation(Exclude=true)]
        Georgian,

        [System.Reflection.Obfuscation(Exclude=true)]
        German,

        [System.Reflection.Obfuscation(Exclude=true)]
        Greek,

        [System.Reflection.Obfuscation(Exclude=true)]
        Gujarati,

        [System.Reflection.Obfuscation(Exclude=true)]
        Hebrew,

        [System.Reflection.Obfuscation(Exclude=true)]
        Hindi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Hungarian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Icelandic,

        [System.Reflection.Obfuscation(Exclude=true)]
        Indonesian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Irish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Italian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Japanese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Javanese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Kannada,

        [System.Reflection.Obfuscation(Exclude=true)]
        Kazakh,

        [System.Reflection.Obfuscation(Exclude=true)]
        Konkani,

        [System.Reflection.Obfuscation(Exclude=true)]
        Korean,

        [System.Reflection.Obfuscation(Exclude=true)]
        Kyrgyz,

        [System.Reflection.Obfuscation(Exclude=true)]
        Latvian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Lithuanian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Macedonian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Maithili,

        [System.Reflection.Obfuscation(Exclude=true)]
        Malay,

        [System.Reflection.Obfuscation(Exclude=true)]
        Maltese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Marathi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Mongolian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Nepali,

        [System.Reflection.Obfuscation(Exclude=true)]
        Norwegian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Oriya,

        [System.Reflection.Obfuscation(Exclude=true)]
        Pashto,

        /// <summary>
        /// Farsi (55) follows Pashto (54) and precedes Polish (56), the place Persian would take
        /// alphabetically, not the place of F.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        Farsi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Polish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Portuguese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Punjabi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Romanian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Russian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Sanskrit,

        [System.Reflection.Obfuscation(Exclude=true)]
        Serbian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Sindhi,

        [System.Reflection.Obfuscation(Exclude=true)]
        Sinhala,

        [System.Reflection.Obfuscation(Exclude=true)]
        Slovak,

        [System.Reflection.Obfuscation(Exclude=true)]
        Slovenian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Spanish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Swedish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Tamil,

        [System.Reflection.Obfuscation(Exclude=true)]
        Thai,

        [System.Reflection.Obfuscation(Exclude=true)]
        Turkish,

        [System.Reflection.Obfuscation(Exclude=true)]
        Ukrainian,

        [System.Reflection.Obfuscation(Exclude=true)]
        Urdu,

        [System.Reflection.Obfuscation(Exclude=true)]
        Uzbek,

        [System.Reflection.Obfuscation(Exclude=true)]
        Vietnamese,

        [System.Reflection.Obfuscation(Exclude=true)]
        Welsh,

        [System.Reflection.Obfuscation(Exclude=true)]
        Yoruba,

        /// <summary>
        /// Zulu is the last member, value 78. A language appended after it would get 79 and leave
        /// every existing number unchanged.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude=true)]
        Zulu
    }
}
