/*
 * Decides whether a phrase counts as spelled correctly, for Keza's text recognition. Checks run in
 * a fixed order. If checking is disabled or there are no checkers, the phrase is Recognized. Next
 * comes a cache lookup governed by cacheMode. Then an empty phrase is Ignored. An all-upper-case
 * phrase, a phrase containing a digit, or a phrase in the user's ignore list is Recognized.
 * Otherwise the phrase is Recognized if any checker accepts it. Every computed result is cached by
 * exact phrase text. If the checkers or ignored words change, ClearCache must be called or old
 * answers keep being returned.
 */
using Keza;
using Keza.View;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeCantSpell.Hunspell;

namespace VulcanShared.Services
{
    /// <summary>
    /// Text recognizer that flags misspelled phrases using VulcanSpellChecker.
    /// </summary>
    public class SpellCheckTextRecognizer : Keza.TextRecognizer
    {
        private List<VulcanSpellChecker> SpellCheckers;
        private HashSet<string> UserIgnoredWords; //- words the user has chosen to ignore
        /// <summary>
        /// With a minimum of 1, only the empty string is reported as Ignored.
        /// </summary>
        private const int MinPhraseLength = 1;
        private SimpleCache<string, Tuple<PhraseStatus, object?>> phraseCache = new SimpleCache<string, Tuple<PhraseStatus, object?>>(5000);

        public bool IsEnabled { get; set; } = true;

        public SpellCheckTextRecognizer(List<VulcanSpellChecker> spellCheckers, HashSet<string> userIgnoredWords)
        {
            SpellCheckers = spellCheckers;
            UserIgnoredWords = userIgnoredWords;
        }

        public void ClearCache() => phraseCache.Clear();

        public override Task<(PhraseStatus status, object? metaInfo)> IsRecognizedAsync(string originalPhrase, CacheMode cacheMode)
        {
            object? metaInfo = null;
            // This early answer is not cached. Results computed while disabled therefore never
            // linger after re-enabling.
            if (!IsEnabled || SpellCheckers == null || SpellCheckers.Count == 0)
            {
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo:metaInfo));
            }

            // Auto reads the cache and then writes the result. ReadOnly reads only, and reports a
            // miss as Recognized without checking. Any other mode skips the read, always
            // recomputes, and overwrites the cached entry.
            if (cacheMode == CacheMode.Auto || cacheMode == CacheMode.ReadOnly)
            {
                Tuple<PhraseStatus, object?>? t;
                if (phraseCache.TryGetValue(originalPhrase, out t))
                {
                    metaInfo = t.Item2;
                    return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((t.Item1, metaInfo));
                }

                if (cacheMode == CacheMode.ReadOnly)
                {
                    return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo));
                }
            }

            if (originalPhrase.Length < MinPhraseLength)
            {
                phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Ignored, null));
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Ignored, metaInfo));
            }

            // A phrase equal to its invariant upper-case form passes, for example "NASA". So does
            // text with no cased letters, such as "-", since upper-casing leaves it unchanged.
            if (originalPhrase.ToUpper(CultureInfo.InvariantCulture) == originalPhrase)
            {
                phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Recognized, null));
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo));
            }

            if (originalPhrase.Any(char.IsDigit))
            {
                phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Recognized, null));
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo));
            }

            // The match uses the set's own comparer, so whether "Foo" also matches an ignored
            // "foo" depends on how the set was built.
            if (UserIgnoredWords.Contains(originalPhrase))
            {
                phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Recognized, null));
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo));
            }

            var isRecognized = false;
            // The first checker that accepts the phrase ends the loop. For example, with two
            // dictionaries loaded, a word known only to the second still passes.
            foreach(var spellChecker in SpellCheckers)
            {
                if (spellChecker.IsSpelledCorrectly(originalPhrase))
                {
                    isRecognized = true;
                    break;
                }
            }

            if (!isRecognized)
            {
                phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Unrecognized, null));
                return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Unrecognized, metaInfo));
            }

            phraseCache.Set(originalPhrase, new Tuple<PhraseStatus, object?>(PhraseStatus.Recognized, null));
            return Task.FromResult<(PhraseStatus status, object? originalPhrase)>((PhraseStatus.Recognized, metaInfo));
        }
    }
}
