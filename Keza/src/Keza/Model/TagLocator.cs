/*
 * Holds position-and-text match records and rebuilds a string with the matched spans swapped for
 * computed replacements.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Keza.Model
{
    public class TagLocator
    {
        /// <summary>
        /// Copies the text before startAt, then appends each gap and replacement in turn. It stops
        /// after count replacements; a negative count never equals the tally, so every match is
        /// replaced. Matches must be in ascending, non-overlapping order at or after startAt. For
        /// text a&lt;b&gt;c with one match at index 1 of length 3, the result is a, then the
        /// replacement, then c.
        /// </summary>
        internal static string Replace(string text, List<TagMatch> matches, Func<TagMatch, string> replacement, int count = -1, int startAt = 0)
        {
            if (count == 0)
                return text;

            var stb = new StringBuilder();
            if (startAt > 0)
                stb.Append(text.Substring(0, startAt));

            var position = startAt;
            var replaced = 0;
            foreach (var match in matches)
            {
                stb.Append(text.Substring(position, match.Index - position));
                stb.Append(replacement(match));
                position = match.Index + match.Length;
                replaced++;
                if (replaced == count)
                    break;
            }

            stb.Append(text.Substring(position));
            return stb.ToString();
        }

        public class TextRange
        {
            public readonly int Index;
            public readonly string Value;
            public int Length => Value.Length;

            public TextRange(int index, string value)
            {
                Index = index;
                Value = value;
            }
        }

        public class TagMatch
        {
            public readonly TextRange[] Groups;
            /// <summary>
            /// Group 0 is the whole match; Index, Value and Length all read from it.
            /// </summary>
            public int Index => Groups[0].Index;
            public string Value => Groups[0].Value;
            public int Length => Groups[0].Length;

            public TagMatch(params TextRange[] groups)
            {
                Groups = groups;
            }
        }
    }
}
