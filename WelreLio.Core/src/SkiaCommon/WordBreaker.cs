using System.Globalization;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers in Keza (line breaking, word and sentence
    /// navigation, spell-check word scanning): character classes and where a line may break.
    /// </summary>
    public static class WordBreaker
    {
        public static bool IsWhitespace(char c) => char.IsWhiteSpace(c);

        public static bool IsWhitespace(string text)
        {
            foreach (var c in text)
            {
                if (!IsWhitespace(c))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsPunctuation(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

        public static bool IsBreakingOrPunctuation(char c) => IsWhitespace(c) || IsPunctuation(c);

        /// <summary>Letters, digits, combining marks and '_' belong to words.</summary>
        public static bool IsWordCharacter(char c)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || char.IsSurrogate(c))
            {
                return true;
            }
            var category = char.GetUnicodeCategory(c);
            return category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.EnclosingMark;
        }

        /// <summary>Punctuation that stays inside a word, such as the apostrophe in "don't".</summary>
        public static bool IsJoining(char c) => c == '\'' || c == '\u2019' || c == '_' || c == '\u200C' || c == '\u200D';

        public static bool IsEndOfSentenceCharacter(char c)
        {
            return c == '.' || c == '!' || c == '?' || c == '\u2026' || c == '\u3002' || c == '\uFF01' || c == '\uFF1F' || c == '\uFF0E';
        }

        /// <summary>
        /// Characters of scripts written without spaces (CJK ideographs, kana, Hangul syllables),
        /// where each character is a word of its own.
        /// </summary>
        public static bool IsSingleCharacterWord(char c)
        {
            return (c >= '\u2E80' && c <= '\u2FDF') || (c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u4DBF')
                || (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\uAC00' && c <= '\uD7AF') || (c >= '\uF900' && c <= '\uFAFF');
        }

        public static bool IsRTL(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        /// <summary>Left is the character before offset, right the one at it; '\0' past either end.</summary>
        public static void GetLeftRightCharacters(string line, int offset, out char left, out char right)
        {
            left = offset > 0 && offset - 1 < line.Length ? line[offset - 1] : '\0';
            right = offset >= 0 && offset < line.Length ? line[offset] : '\0';
        }

        /// <summary>Removes the invisible bidirectional marks and embedding controls.</summary>
        public static string RemoveUndirectedCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var result = new System.Text.StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (!(c == '\u061C' || c == '\u200E' || c == '\u200F' || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069')))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Whether a line may end between char1 and char2: after whitespace or a hyphen, and
        /// around space-less script characters; never inside a surrogate pair, before a
        /// combining mark or next to a zero-width joiner.
        /// </summary>
        public static bool AllowBreak(char char1, char char2)
        {
            if (char.IsLowSurrogate(char2) || char1 == '\u200D' || char2 == '\u200D' || IsWhitespace(char2))
            {
                return false;
            }
            var category = char.GetUnicodeCategory(char2);
            if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.EnclosingMark)
            {
                return false;
            }
            if (IsWhitespace(char1))
            {
                return true;
            }
            if (IsSingleCharacterWord(char1) || IsSingleCharacterWord(char2))
            {
                return !IsPunctuation(char2);
            }
            return (char1 == '-' || char1 == '\u2010' || char1 == '\u2013' || char1 == '\u2014' || char1 == '/') && IsWordCharacter(char2);
        }

        /// <summary>
        /// Returns the start of text that goes on the current line when at most cut characters
        /// fit: whitespace right at cut hangs on this line; otherwise the last allowed break at
        /// or before cut. With no allowed break isMidWordBreak is set and the text is cut at cut
        /// (or, when allowMidWordBreak is false, returned whole).
        /// </summary>
        public static string BreakText(string text, int cut, bool allowMidWordBreak, out bool isMidWordBreak)
        {
            isMidWordBreak = false;
            if (cut >= text.Length)
            {
                return text;
            }

            int end = cut;
            while (end < text.Length && IsWhitespace(text[end]))
            {
                end++;
            }
            if (end > cut)
            {
                return text.Substring(0, end);
            }

            for (int i = cut; i > 0; i--)
            {
                if (AllowBreak(text[i - 1], text[i]))
                {
                    return text.Substring(0, i);
                }
            }

            isMidWordBreak = true;
            return allowMidWordBreak ? text.Substring(0, cut) : text;
        }
    }
}
