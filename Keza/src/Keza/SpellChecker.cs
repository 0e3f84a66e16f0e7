using System;
using System.Collections.Generic;
using WeCantSpell.Hunspell;

namespace Keza
{
    /// <summary>
    /// Checks words against a Hunspell dictionary (WeCantSpell.Hunspell). Until a dictionary is
    /// set, every word counts as spelled correctly. Sheets register spellcheck actions for all
    /// spell checkers at once; they run again whenever a dictionary changes.
    /// </summary>
    public class SpellChecker
    {
        WordList wordList;
        static readonly List<Action> spellcheckActions = new List<Action>();

        public SpellChecker()
        {
        }

        public SpellChecker(WordList wordList)
        {
            this.wordList = wordList;
        }

        public static SpellChecker FromFiles(string dictionaryFilePath, string affixFilePath) => new SpellChecker(WordList.CreateFromFiles(dictionaryFilePath, affixFilePath));

        public WordList WordList
        {
            get => wordList;
            set
            {
                wordList = value;
                List<Action> actions;
                lock (spellcheckActions)
                    actions = new List<Action>(spellcheckActions);
                foreach (var action in actions)
                    action();
            }
        }

        public bool IsSpelledCorrectly(string word) => wordList == null || wordList.Check(word);

        public static void AddSpellcheckAction(Action action)
        {
            lock (spellcheckActions)
                spellcheckActions.Add(action);
        }

        public static void RemoveSpellcheckAction(Action action)
        {
            lock (spellcheckActions)
                spellcheckActions.Remove(action);
        }
    }
}
