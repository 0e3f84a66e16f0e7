/*
 * Finds links shaped like [text](address) that are not images, and returns each as a TagMatch of
 * the whole link, the bracket text and the address. Replace applies the inherited replacement to
 * those matches.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Keza.Model
{
    public class LinkTagLocator : TagLocator
    {
        static readonly string LinkRxString = @"(?<!!)\[((?:(?:[^\n\]])|(?:\\\]))*)\]\(\s*(((?!\]\()[!#$&-;=?-\[\]{}_a-z~]|%[0-9a-f]{2})*)(?<!\))(\s+""([^""]*)"")?\s*\)";
        static readonly Regex LinkRx = new Regex(LinkRxString, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static List<TagMatch> Matches(string text)
        {
            // Image tags are first overwritten with runs of 'x' so the pattern cannot match inside
            // them. Indices found in the masked copy are then used on the original text, which
            // relies on each replacement keeping the tag's length.
            var replaced = ImageTagLocator.Replace(text, m=>new string('x', m.Length));
            var matches = LinkRx.Matches(replaced);
            var tagMatches = new List<TagMatch>();
            foreach (Match match in matches)
            {
                var tagMatch = new TagMatch(new TextRange(match.Index, text.Substring(match.Index, match.Value.Length)),
                                            new TextRange(match.Groups[1].Index, text.Substring(match.Groups[1].Index, match.Groups[1].Value.Length)),
                                            new TextRange(match.Groups[2].Index, text.Substring(match.Groups[2].Index, match.Groups[2].Value.Length)));
                tagMatches.Add(tagMatch);
            }
            return tagMatches;
        }

        public static string Replace(string text, Func<TagMatch, string> p, int count = -1, int startAt = 0)
        {
            return Replace(text, Matches(text), p, count, startAt);
        }
    }
}
