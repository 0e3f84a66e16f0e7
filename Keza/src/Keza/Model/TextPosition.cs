/*
 * Small types around text positions: a plain line and offset carrier, an exception type, and a
 * range with containment and clamping helpers.
 */
using System;
using System.Collections.Generic;
using Ixlerio.Model;

namespace Keza.Model
{
    public class TextPositionDTO
    {
        public int LogicalLineNumber { get; set; }
        public int Offset { get; set; }
    }

    public class TextPositionException : Exception
    {
        public TextPositionException(string message) : base(message)
        {
        }
    }

    public class TextRange
    {
        public TextPosition Start;
        public TextPosition End;

        public TextRange(TextPosition start, TextPosition end)
        {
            Start = start;
            End = end;
        }

        public override string ToString()
        {
            return $"[TextRange {Start} -- {End}]";
        }

        /// <summary>
        /// Clamps the position into the range, assuming Start is not after End.
        /// </summary>
        public TextPosition GetClosestContainedPosition(TextPosition textPosition)
        {
            if (textPosition < Start)
                return Start;
            if (textPosition > End)
                return End;
            return textPosition;
        }

        /// <summary>
        /// Inclusive at both ends, unlike ContainsExcludingBorders, which rejects the ends
        /// themselves.
        /// </summary>
        public bool Contains(TextPosition textPosition)
        {
            return textPosition >= Start && textPosition <= End;
        }

        public bool ContainsExcludingBorders(TextPosition textPosition)
        {
            return textPosition > Start && textPosition < End;
        }

        /// <summary>
        /// Returns the first matching index, so a position on a border shared by two ranges reports
        /// the earlier one; returns -1 when none contains it.
        /// </summary>
        public static int GetRangeNumberContainingPosition(TextPosition textPosition, List<TextRange> textRanges)
        {
            for (var i = 0; i < textRanges.Count; i++)
            {
                if (textRanges[i].Contains(textPosition))
                    return i;
            }

            return -1;
        }
    }
}
