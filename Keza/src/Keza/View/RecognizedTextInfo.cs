/*
 * Holds a recognized phrase in three forms. RecognizedTextInfo has start and end text positions
 * and an object id, and a settable DTO counterpart keeps the id as a string. A pending form
 * records integer phrase bounds plus a list of integer-and-TextSequence pairs.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using Keza.Model;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public class RecognizedTextInfo
    {
        public readonly TextPosition Start;
        public readonly TextPosition End;
        public readonly object Id;
        public readonly string Phrase;

        public RecognizedTextInfo(TextPosition start, TextPosition end, string phrase, object id)
        {
            Start = start;
            End = end;
            Phrase = phrase;
            Id = id;
        }
    }

    public class RecognizedTextInfoDTO
    {
        public TextPositionDTO Start { get; set; }
        public TextPositionDTO End { get; set; }
        public string Id { get; set; }
        public string Phrase { get; set; }
    }

    public class PendingRecognizedTextInfo
    {
        public readonly int PhraseStart;
        public readonly int PhraseEnd;
        public readonly object Id;
        public readonly string Phrase;
        /// <summary>
        /// readonly fixes only the list reference; the list stays shared with the caller that
        /// passed it in and can still be changed.
        /// </summary>
        public readonly List<Tuple<int, TextSequence>> SequenceEndIndexes;

        public PendingRecognizedTextInfo(int phraseStart, int phraseEnd, object id, string phrase, List<Tuple<int, TextSequence>> sequenceEndIndexes)
        {
            PhraseStart = phraseStart;
            PhraseEnd = phraseEnd;
            Id = id;
            Phrase = phrase;
            SequenceEndIndexes = sequenceEndIndexes;
        }
    }
}
