using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Keza
{
    /// <summary>
    /// Recognizes phrases in the notes text (for example thought names or misspellings).
    /// Subclasses answer IsRecognizedAsync; sheets register recognize actions for all recognizers
    /// at once, which run again when a recognizer's knowledge changes (RecognitionChanged).
    /// </summary>
    public abstract class TextRecognizer
    {
        public enum CacheMode
        {
            Auto,
            ReadOnly,
            ReadWrite,
            IgnoreCache,
            UpdateCache,
            Never,
        }

        public enum PhraseStatus
        {
            None,
            Initial,
            TooShort,
            Ignored,
            Recognized,
            NotRecognized,
            Unrecognized,
            Complete,
        }

        static readonly List<Action> recognizeActions = new List<Action>();

        public abstract Task<(PhraseStatus status, object? metaInfo)> IsRecognizedAsync(string phrase, CacheMode cacheMode);

        public static void AddRecognizeAction(Action action)
        {
            lock (recognizeActions)
                recognizeActions.Add(action);
        }

        public static void RemoveRecognizeAction(Action action)
        {
            lock (recognizeActions)
                recognizeActions.Remove(action);
        }

        /// <summary>Runs every registered recognize action, so visible lines are recognized again.</summary>
        protected void RecognitionChanged()
        {
            List<Action> actions;
            lock (recognizeActions)
                actions = new List<Action>(recognizeActions);
            foreach (var action in actions)
                action();
        }
    }
}
