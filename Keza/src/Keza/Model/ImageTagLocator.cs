/*
 * Scans text for image tags shaped like ![...](...) and returns each as a TagMatch. Each match
 * holds three ranges with their start offsets: the whole tag, the text between "![" and "](", and
 * the text between "](" and ")". Replace runs the inherited replacement over those matches.
 */
using System;
using System.Collections.Generic;

namespace Keza.Model
{
    public class ImageTagLocator : TagLocator
    {
        public static List<TagMatch> Matches(string text)
        {
            var matches = new List<TagMatch>();
            if (text == null)
            {
                return matches;
            }
            // Each pass searches from start. A missing "![", "](" or ")" ends the scan, because no
            // later complete tag can follow.
            var start = 0;
            while(true)
            {
                var markerStartIndex = text.IndexOf("![", start);
                if (markerStartIndex == -1)
                {
                    break;
                }
                var markerEndIndex = text.IndexOf("](", markerStartIndex);
                if (markerEndIndex == -1)
                {
                    break;
                }
                var endCharIndex = text.IndexOf(")", markerEndIndex);
                if (endCharIndex == -1)
                {
                    break;
                }
                var lineEndAfterStart = text.IndexOf('\n', markerStartIndex);
                if (lineEndAfterStart > markerStartIndex && lineEndAfterStart < endCharIndex)
                {
                    // if there is a line-ending between the start and the end, then this is not a valid image. proceed from after the marker start
                    start = markerStartIndex + 1;
                    continue;
                }
                var openParenIndex = text.IndexOf('(', markerEndIndex + 2);
                // A further '(' after the first address character and before the closing ")" also
                // rejects the candidate, so nested parentheses are not taken as one tag.
                if (openParenIndex > markerEndIndex + 2 && openParenIndex < endCharIndex)
                {
                    start = markerStartIndex + 1;
                    continue;
                }

                // For "see ![cat](a.png) now", "![" is at 4, "](" at 9 and ")" at 16, giving
                // "![cat](a.png)" at 4, "cat" at 6 and "a.png" at 11.
                var tagMatch = new TagMatch(new TextRange(markerStartIndex, text.Substring(markerStartIndex, endCharIndex - markerStartIndex + 1)),
                                            new TextRange(markerStartIndex + 2, text.Substring(markerStartIndex + 2, markerEndIndex - (markerStartIndex + 2))),
                                            new TextRange(markerEndIndex + 2, text.Substring(markerEndIndex + 2, endCharIndex - (markerEndIndex + 2))));
                matches.Add(tagMatch);
                // Scanning continues after the closing ")", so matches never overlap.
                start = endCharIndex + 1;
            }
            return matches;
        }

        public static string Replace(string text, Func<TagMatch, string> p, int count = -1, int startAt = 0)
        {
            return Replace(text, Matches(text), p, count, startAt);
        }
    }
}
