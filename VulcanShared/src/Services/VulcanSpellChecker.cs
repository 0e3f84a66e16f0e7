/*
 * Spell checking here runs a Hunspell word list together with a set of custom words that is
 * checked first. An instance does nothing useful until Init supplies the word list: while it is
 * null, every word counts as correct, suggestions are empty and ignored words are dropped.
 * LearnWord writes the word to a file and then adds it to the custom set, while IgnoreWord only
 * adds it to the set. SpellCheckerResult carries a checker, or an error message when there is
 * none, back to the code that asked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeCantSpell.Hunspell;
using System.IO;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace VulcanShared.Services
{
    public class VulcanSpellChecker : IDisposable
    {
        private static readonly ILogger logger =
            LogManager.GetLogger(nameof(VulcanShared) + "." + nameof(Services) + "." + nameof(VulcanSpellChecker));

        private WordList _wordList = null;
        private readonly BackendPlatformInfo _backendPlatformInfo;
        private readonly VulcanSpellCheckerManager _vulcanSpellCheckerManager;
        private readonly string _dictionaryPath;
        public string LanguageCode { get; private set; }
        private HashSet<string> _customWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public VulcanSpellChecker(BackendPlatformInfo backendPlatformInfo, string dictionaryPath, VulcanSpellCheckerManager vulcanSpellCheckerManager)
        {
            _backendPlatformInfo = backendPlatformInfo;
            _vulcanSpellCheckerManager = vulcanSpellCheckerManager;
            _dictionaryPath = dictionaryPath;
        }

        /// <summary>
        /// The caller's set is stored as the same instance, not a copy, so later LearnWord and
        /// IgnoreWord calls add to that set and Dispose clears it.
        /// </summary>
        public void Init(string language, WordList wordList, HashSet<string> customWords)
        {
            LanguageCode = language;
            _wordList = wordList;
            _customWords = customWords;
        }

        public void LearnWord(string word)
        {
            // On Vulcan this throws before any file access.
            if (_backendPlatformInfo.IsVulcan)
            {
                throw new InvalidOperationException("LearnWord cannot be called on Vulcan. Custom dictionary file is per-user and should only be used on Deku.");
            }

            if (_wordList == null || _dictionaryPath == null)
                return;

            // Save to user custom dict file
            string customDictPath = Path.Combine(_dictionaryPath, "custom-dict.txt");
            // The word reaches the in-memory set only after the file write succeeds, so a failed
            // write leaves it still marked as misspelled.
            bool saveSuccess = false;
            try
            {
                if (!File.Exists(customDictPath))
                {
                    File.WriteAllLines(customDictPath, new string[] { word }, Encoding.UTF8);
                }
                else
                {
                    File.AppendAllLines(customDictPath, new string[] { word }, Encoding.UTF8);
                }
                saveSuccess = true;
            }
            catch (Exception err)
            {
                logger.Error(LogMessage.Create("Error writing or appending to user custom word file, file: " + customDictPath + "\n" + err.Message));
            }

            if (saveSuccess)
            {
                _customWords.Add(word);
            }
        }


        /// <summary>
        /// Unlike LearnWord, the word goes only into the in-memory set and is not written to
        /// custom-dict.txt.
        /// </summary>
        public void IgnoreWord(string word)
        {
            if (_wordList == null)
                return;

            _customWords.Add(word);
        }

        public void Dispose()
        {
            _wordList = null;
            _customWords.Clear();
        }

        /// <summary>
        /// Custom words are looked up before the apostrophe trim, so they must match the word
        /// exactly, though case does not matter with the default comparer.
        /// </summary>
        public bool IsSpelledCorrectly(string word)
        {
            if (_wordList == null || word == "WelreLio" || word == "TeamBrain")
                return true;

            if (_customWords.Contains(word))
                return true;

            // One trailing straight or curly apostrophe is dropped before the word-list check, so
            // "dogs'" is checked as "dogs".
            if (word.EndsWith("’") || word.EndsWith("'"))
                word = word.Remove(word.Length - 1);

            return _wordList.Check(word);
        }

        public List<string> GetCorrectionSuggestions(string word)
        {
            if (_wordList == null)
                return new List<string>();

            return _wordList.Suggest(word).ToList();
        }
    }

    /// <summary>
    /// IsSuccess is true only when SpellChecker is set, so a result without a checker counts as a
    /// failure.
    /// </summary>
    public class SpellCheckerResult
    {
        public VulcanSpellChecker SpellChecker { get; set; }

        // Indicates whether initialization was successful.
        public bool IsSuccess => SpellChecker != null;

        // Optional message to present to the user if initialization fails.
        public string ErrorMessage { get; set; }

        public string LanguageCode { get; set; }

        // Indicates whether a notification should be shown (e.g., a success message or an error).
        public bool ShouldShowNotification { get; set; } = true;
    }

}
