using System.Collections.Generic;
using SkiaSharp;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers (SkiaSharpGraphics, SkiaSystemTypefaceManager,
    /// Keza's TypefaceManager and KezaSheet): finds emoji sequences and runs of characters the
    /// default typeface cannot draw, and picks typefaces for them.
    /// </summary>
    public sealed class SkiaTextHelper
    {
        public enum CharacterType
        {
            RegularCharacter,
            Emoji,
            ExtendedCharacter,
        }

        public struct CharacterGrouping
        {
            public CharacterType characterType;
            public int start;
            public int length;
        }

        /// <summary>Called once per run found, with its start index and length in chars.</summary>
        public delegate void TargetCharacterTypeFound(int index, int length);

        public static readonly SkiaTextHelper Instance = new SkiaTextHelper();

        public static SKTypeface DefaultTypeface => SKTypeface.Default;

        public SKFontManager DefaultFontManager => SKFontManager.Default;

        private SKTypeface emojiTypeface;

        /// <summary>
        /// The first installed typeface that has a glyph for 😀, else the default typeface.
        /// </summary>
        public SKTypeface GetEmojiTypeface()
        {
            return emojiTypeface ??= DefaultFontManager.MatchCharacter(0x1F600) ?? DefaultTypeface;
        }

        /// <summary>
        /// Emoji and extended-character runs, sorted by start; plain text between them is not
        /// listed, so an empty list means the text needs no fallback typeface.
        /// </summary>
        public List<CharacterGrouping> GetCharacterGroupings(string text)
        {
            var groupings = new List<CharacterGrouping>();
            var chars = text.ToCharArray();
            FindAllEmoji(text, (start, length) =>
            {
                groupings.Add(new CharacterGrouping { characterType = CharacterType.Emoji, start = start, length = length });
                for (int i = start; i < start + length; i++)
                {
                    chars[i] = ' ';
                }
            });
            FindAllExtendedCharacters(new string(chars), (start, length) =>
                groupings.Add(new CharacterGrouping { characterType = CharacterType.ExtendedCharacter, start = start, length = length }));
            groupings.Sort((x, y) => x.start - y.start);
            return groupings;
        }

        public bool ContainsEmojiGlyphs(string text)
        {
            bool found = false;
            FindAllEmoji(text, (start, length) => found = true);
            return found;
        }

        /// <summary>
        /// Reports each emoji sequence: a pictograph (or a symbol, digit, # or * followed by
        /// U+FE0F or a keycap) with its variation selectors, skin tones, tags and ZWJ-joined
        /// pictographs, or a pair of regional indicators (a flag).
        /// </summary>
        public void FindAllEmoji(string text, TargetCharacterTypeFound emojiFound)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            int i = 0;
            while (i < text.Length)
            {
                int cp = CodePointAt(text, i, out int size);
                int end = i + size;
                bool isEmoji = IsPictograph(cp) || (end < text.Length && (text[end] == '\uFE0F' || text[end] == '\u20E3') && IsTextDefaultEmoji(cp));
                if (!isEmoji)
                {
                    i = end;
                    continue;
                }

                if (IsRegionalIndicator(cp))
                {
                    if (end < text.Length && IsRegionalIndicator(CodePointAt(text, end, out int flagSize)))
                    {
                        end += flagSize;
                    }
                }
                else
                {
                    while (end < text.Length)
                    {
                        int next = CodePointAt(text, end, out int nextSize);
                        if (next == 0xFE0F || next == 0xFE0E || next == 0x20E3 || (next >= 0x1F3FB && next <= 0x1F3FF) || (next >= 0xE0020 && next <= 0xE007F))
                        {
                            end += nextSize;
                        }
                        else if (next == 0x200D && end + 1 < text.Length && IsPictograph(CodePointAt(text, end + 1, out int joinedSize)))
                        {
                            end += 1 + joinedSize;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                emojiFound(i, end - i);
                i = end;
            }
        }

        /// <summary>
        /// Reports each run of visible characters that the default typeface has no glyph for.
        /// </summary>
        public void FindAllExtendedCharacters(string text, TargetCharacterTypeFound charactersFound)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var typeface = DefaultTypeface;
            int runStart = -1;
            int i = 0;
            while (i < text.Length)
            {
                int cp = CodePointAt(text, i, out int size);
                bool extended = cp >= 0x250 && !char.IsWhiteSpace(text[i]) && !char.IsControl(text[i]) && !typeface.ContainsGlyph(cp);
                if (extended && runStart < 0)
                {
                    runStart = i;
                }
                else if (!extended && runStart >= 0)
                {
                    charactersFound(runStart, i - runStart);
                    runStart = -1;
                }
                i += size;
            }
            if (runStart >= 0)
            {
                charactersFound(runStart, text.Length - runStart);
            }
        }

        /// <summary>
        /// Keeps the given typeface when it can draw the character at index; otherwise asks the
        /// font manager for one that can, which may be null.
        /// </summary>
        public SKTypeface GetTypefaceForString(SKTypeface typeface, string fontFamily, int weight, SKFontStyleWidth width, SKFontStyleSlant slant, string[] bcp47, string text, int index)
        {
            int cp = CodePointAt(text, index, out _);
            if (typeface != null && typeface.ContainsGlyph(cp))
            {
                return typeface;
            }
            return DefaultFontManager.MatchCharacter(fontFamily, weight, (int)width, slant, bcp47, cp);
        }

        private static int CodePointAt(string text, int index, out int size)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                size = 2;
                return char.ConvertToUtf32(text[index], text[index + 1]);
            }
            size = 1;
            return text[index];
        }

        private static bool IsRegionalIndicator(int cp) => cp >= 0x1F1E6 && cp <= 0x1F1FF;

        /// <summary>Code points drawn as emoji even without U+FE0F.</summary>
        private static bool IsPictograph(int cp)
        {
            return (cp >= 0x1F000 && cp <= 0x1FAFF)
                || (cp >= 0x2600 && cp <= 0x27BF)
                || cp == 0x231A || cp == 0x231B || (cp >= 0x23E9 && cp <= 0x23F3) || (cp >= 0x23F8 && cp <= 0x23FA)
                || (cp >= 0x2B05 && cp <= 0x2B07) || cp == 0x2B1B || cp == 0x2B1C || cp == 0x2B50 || cp == 0x2B55;
        }

        /// <summary>Code points drawn as emoji only when U+FE0F or a keycap follows.</summary>
        private static bool IsTextDefaultEmoji(int cp)
        {
            return (cp >= '0' && cp <= '9') || cp == '#' || cp == '*'
                || cp == 0x00A9 || cp == 0x00AE || cp == 0x203C || cp == 0x2049 || cp == 0x2122 || cp == 0x2139
                || (cp >= 0x2194 && cp <= 0x21AA) || (cp >= 0x2300 && cp <= 0x23FF) || (cp >= 0x24C2 && cp <= 0x25FE)
                || (cp >= 0x2934 && cp <= 0x2935) || cp == 0x3030 || cp == 0x303D || cp == 0x3297 || cp == 0x3299;
        }
    }
}
