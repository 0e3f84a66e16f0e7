using System.Text.RegularExpressions;
using Keza;
using Keza.View;
using WelreLio.Core;
using WelreLio.Core.Model;

namespace WelreLio.Client.Notes;

/// <summary>
/// Recognizes thought names of a brain in note text: a phrase is recognized when a thought of
/// the brain has it as name (with FullMatches exactly, otherwise also in its other singular or
/// plural form); the thought's id is the meta info. Answers are kept in the phrase cache.
/// </summary>
public class ThoughtTextRecognizer : TextRecognizer
{
    // Single words too common to stand for a thought when IgnoreCommonWords is set.
    static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "be", "but", "by", "can", "do", "for", "from", "had", "has", "have",
        "he", "her", "his", "i", "if", "in", "into", "is", "it", "its", "me", "my", "no", "not", "of", "on", "or",
        "our", "she", "so", "that", "the", "their", "them", "then", "there", "these", "they", "this", "to", "up",
        "was", "we", "were", "what", "when", "which", "who", "will", "with", "you", "your",
    };

    private readonly BrainContext _brainContext;
    private readonly SimpleCache<string, Tuple<PhraseStatus, object>> _phraseCache;

    public NotesMentionedThoughtNamesPreferences NotesMentionedThoughtNames { get; set; } = NotesMentionedThoughtNamesPreferences.FullMatches;
    public bool IgnoreCommonWords { get; set; }

    public ThoughtTextRecognizer(BrainContext brainContext, SimpleCache<string, Tuple<PhraseStatus, object>> phraseCache)
    {
        _brainContext = brainContext;
        _phraseCache = phraseCache;
    }

    /// <summary>
    /// Auto, ReadOnly and ReadWrite read the cache (a ReadOnly miss is NotRecognized); every mode
    /// but ReadOnly and Never stores the answer.
    /// </summary>
    public override async Task<(PhraseStatus status, object? metaInfo)> IsRecognizedAsync(string phrase, CacheMode cacheMode)
    {
        if ((cacheMode is CacheMode.Auto or CacheMode.ReadOnly or CacheMode.ReadWrite) && _phraseCache.TryGetValue(phrase, out var cached))
            return (cached.Item1, cached.Item2);
        if (cacheMode == CacheMode.ReadOnly)
            return (PhraseStatus.NotRecognized, null);

        (PhraseStatus, object?) result;
        if (NotesMentionedThoughtNames == NotesMentionedThoughtNamesPreferences.None)
            result = (PhraseStatus.Ignored, null);
        else if (phrase.Trim().Length < 2)
            result = (PhraseStatus.TooShort, null);
        else if ((IgnoreCommonWords || NotesMentionedThoughtNames == NotesMentionedThoughtNamesPreferences.IgnoreCommonWords) && CommonWords.Contains(phrase.Trim()))
            result = (PhraseStatus.Ignored, null);
        else
        {
            var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) { phrase.Trim() };
            if (NotesMentionedThoughtNames != NotesMentionedThoughtNamesPreferences.FullMatches)
                names.Add(CoreUtilities.GetOtherPhrasePluralOrSingular(phrase.Trim(), out _));
            var thought = (await _brainContext.SearchForThoughtsAsync(phrase, false, 10))
                .FirstOrDefault(t => names.Contains(t.CleanedUpName));
            result = thought != null ? (PhraseStatus.Recognized, thought.Id) : (PhraseStatus.NotRecognized, null);
        }

        if (cacheMode is not (CacheMode.ReadOnly or CacheMode.Never))
            _phraseCache.Set(phrase, new Tuple<PhraseStatus, object>(result.Item1, result.Item2!));
        return result;
    }
}

/// <summary>Finds the thought names a line of text mentions.</summary>
public static class TextRecognitionProcessor
{
    /// <summary>Longest run of words tried as one name.</summary>
    private const int MaxWordsInName = 6;

    private static readonly Regex WordRx = new(@"\w+");

    /// <summary>
    /// The mentions in the line, left to right, each the longest run of words (separated only by
    /// spaces) that names a thought other than <paramref name="excludeThoughtId"/>; Start and End
    /// are column offsets (End exclusive), Id the thought's id. Cancelled is true when the token
    /// stopped the scan early.
    /// </summary>
    public static async Task<(List<(int Start, int End, string Phrase, object Id)> Matches, bool Cancelled)> RecognizeThoughtMentionsAsync(
        string line, ThoughtTextRecognizer recognizer, TextRecognizer.CacheMode cacheMode, Guid excludeThoughtId, CancellationToken cancellationToken)
    {
        var matches = new List<(int Start, int End, string Phrase, object Id)>();
        var words = WordRx.Matches(line).ToList();
        for (var i = 0; i < words.Count; i++)
        {
            // The longest run of words first; a run stops at anything but spaces between words.
            var last = i;
            while (last + 1 < words.Count && last - i + 1 < MaxWordsInName
                   && string.IsNullOrWhiteSpace(line[(words[last].Index + words[last].Length)..words[last + 1].Index]))
                last++;
            for (var j = last; j >= i; j--)
            {
                if (cancellationToken.IsCancellationRequested)
                    return (matches, true);
                var start = words[i].Index;
                var end = words[j].Index + words[j].Length;
                var phrase = line[start..end];
                var (status, id) = await recognizer.IsRecognizedAsync(phrase, cacheMode);
                if (status == TextRecognizer.PhraseStatus.Recognized && id is Guid thoughtId && thoughtId != excludeThoughtId)
                {
                    matches.Add((start, end, phrase, thoughtId));
                    i = j;
                    break;
                }
            }
        }
        return (matches, false);
    }
}
