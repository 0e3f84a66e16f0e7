/*
 * Holds an immutable line-and-offset position, ordered by line and then by offset, and recomputes
 * it after text is deleted or inserted elsewhere. The adjust methods return this same instance
 * when the edit cannot move it and a new position otherwise, so callers must keep the result. The
 * length-based insertion overload reads the inserted text back from the Document and passes it to
 * the string overload, which does the arithmetic.
 */
using System;
using Keza.Model;

namespace Ixlerio.Model
{
	/// <summary>
	/// Represents a logical position in a document.
	/// </summary>
	public class TextPosition : IComparable, IEquatable<TextPosition>
	{
		public static readonly TextPosition Undefined = new TextPosition(-1, 0);
		public readonly int LogicalLineNumber;
		public readonly int Offset;

		public TextPosition(int logicalLineNumber, int offset)
		{
			LogicalLineNumber = logicalLineNumber; Offset = offset;
		}

		public static TextPosition FromPosition(TextPosition position, int deltaOffset)
		{
			return new TextPosition(position.LogicalLineNumber, position.Offset + deltaOffset);
		}

		public override string ToString()
		{
			return $"{LogicalLineNumber}:{Offset}";
		}

		public override bool Equals(object obj)
		{
			TextPosition TP = obj as TextPosition;
			if (TP == null) return false;
            return (LogicalLineNumber == TP.LogicalLineNumber && Offset == TP.Offset);
		}

		public override int GetHashCode()
		{
			// An offset of 65536 or more can share a hash with a position on another line.
			return LogicalLineNumber * 65536 + Offset;
		}

		#region IComparable Members
		public int CompareTo(object obj)
		{
			var TP = obj as TextPosition;
			// Line decides first, so 2:50 sorts before 3:0.
			if (LogicalLineNumber != TP.LogicalLineNumber)
				return LogicalLineNumber - TP.LogicalLineNumber;
			return Offset - TP.Offset;
		}
		#endregion

		#region IEquatable<TextPosition> Members
		public bool Equals(TextPosition other)
		{
			return (LogicalLineNumber == other.LogicalLineNumber) && (Offset == other.Offset);
		}
		#endregion

		public static bool operator >(TextPosition obj1, TextPosition obj2) => obj1.CompareTo(obj2) > 0;
		public static bool operator <(TextPosition obj1, TextPosition obj2) => obj1.CompareTo(obj2) < 0;
		public static bool operator >=(TextPosition obj1, TextPosition obj2) => obj1.CompareTo(obj2) >= 0;
		public static bool operator <=(TextPosition obj1, TextPosition obj2) => obj1.CompareTo(obj2) <= 0;
		public static bool operator ==(TextPosition obj1, TextPosition obj2)
		{
			if ((object)obj1 == (object)obj2) return true;
			if ((object)obj1 == null) return false;
			if ((object)obj2 == null) return false;
			return (obj1.LogicalLineNumber == obj2.LogicalLineNumber) && (obj1.Offset == obj2.Offset);
		}

		public static bool operator !=(TextPosition obj1, TextPosition obj2) => !(obj1 == obj2);

		/// <summary>
		/// Called when a part of the document is deleted.
		/// </summary>
		internal TextPosition AdjustForDeletion(TextPosition pos, int length)
		{
            // A position on another line, or at or before the deletion start, keeps its place.
            if (pos.LogicalLineNumber != LogicalLineNumber || pos.Offset >= Offset)
                return this;
            else
            {
                // If the deleted span reaches this offset, the position collapses to the deletion
                // start: deleting 5 at 3:8 moves 3:10 to 3:8, while deleting 4 at 3:2 moves it to
                // 3:6.
                if (pos.Offset + length >= Offset)
                    return new TextPosition(LogicalLineNumber, pos.Offset);
                else
                    return new TextPosition(LogicalLineNumber, Offset - length);
            }
        }

		internal TextPosition AdjustForDeletion(TextPosition pos, TextPosition deletedTo)
		{
            if (pos >= this)
                return this;
            // A position inside the deleted range, including its end, collapses to the start.
            if (this <= deletedTo)
                return pos;
            int offset;
            // Only the rest of deletedTo's line joins pos's line, so only a position on that line
            // changes its offset: deleting 3:4 to 5:6 turns 5:9 into 3:7.
            if (LogicalLineNumber == deletedTo.LogicalLineNumber)
            {
                int rel;
                if (pos.LogicalLineNumber != deletedTo.LogicalLineNumber)
                    rel = deletedTo.Offset - pos.Offset;
                else
                    rel = deletedTo.Offset - pos.Offset;
                offset = Offset - rel;
            }
            else
            {
                offset = Offset;
            }

            // Later lines move up by the number of removed line breaks.
            int dy = deletedTo.LogicalLineNumber - pos.LogicalLineNumber;
            return new TextPosition(LogicalLineNumber - dy, offset);
        }

        /// <summary>
        /// Called when insertion occurs at the specified position in the document.
        /// </summary>
        internal TextPosition AdjustForInsertion(TextPosition pos, int insertedTextLength, Document document)
		{
			if (pos > this)
				return this;

		    // Reads back insertedTextLength characters from pos, so the document must already
		    // contain the inserted text when this runs.
		    var to = document.CalculateTextPositionAtDistance(pos, insertedTextLength, false);
		    var text = document.GetTextRange(pos, to, false);

            return AdjustForInsertion(pos, text);
		}

        internal TextPosition AdjustForInsertion(TextPosition pos, string insertedText)
        {

            // A position exactly at pos still moves, since the text goes in front of it.
            if (pos > this)
                return this;

            int newlines = 0;
            int last = 0;
            int idx = -1;
            int w = 0;
            while (true)
            {
                // Counts line breaks and remembers where the last one is; only '\n' counts.
                idx = insertedText.IndexOf('\n', w);
                if (idx == -1)
                    break;

                w = idx + 1;
                newlines++;
                last = idx;
            }

            // Since pos is not after this, another line means an earlier one, which leaves this
            // offset unchanged.
            if (pos.LogicalLineNumber != LogicalLineNumber)
            {
                if (newlines == 0)
                    return this;
                else
                    return new TextPosition(LogicalLineNumber + newlines, Offset);
            }
            else
            {
                if (newlines == 0)
                    return new TextPosition(LogicalLineNumber, Offset + insertedText.Length);
                else
                {
                    // The position lands after the last inserted line: inserting "ab\ncd" at 2:3
                    // moves 2:7 to 3:6, as dx is 2 and d is 4.
                    var dx = insertedText.Length - last - 1;
                    var d = Offset - pos.Offset;
                    return new TextPosition(LogicalLineNumber + newlines, dx + d);
                }
            }
        }
    }
}
