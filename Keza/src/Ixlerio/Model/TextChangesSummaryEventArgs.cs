/*
 * Describes one text edit as either an insertion of a given length at a position or a deletion
 * from position to deletedToPosition. The private constructor leaves the Inserted and Deleted
 * factories as the only ways to build one.
 */
using System;

namespace Ixlerio.Model
{
    public class TextChangesSummaryEventArgs : EventArgs
    {
        public readonly TextPosition position;
        public readonly int insertedTextLength;
        public readonly TextPosition deletedToPosition;

        public bool IsDeletion
        {
            get {
                // Inserted passes the same position twice, which makes this false; a Deleted call
                // whose end equals its start also reads as not a deletion.
                return deletedToPosition != position;
            }
        }

        private TextChangesSummaryEventArgs(TextPosition position, TextPosition deletedToPosition, int insertedTextLength)
        {
            this.position = position;
            this.deletedToPosition = deletedToPosition;
            this.insertedTextLength = insertedTextLength;
        }

        public static TextChangesSummaryEventArgs Inserted(TextPosition position, int insertedTextLength)
        {
            return new TextChangesSummaryEventArgs(position, position, insertedTextLength);
        }

        public static TextChangesSummaryEventArgs Deleted(TextPosition position, TextPosition deletedToPosition)
        {
            return new TextChangesSummaryEventArgs(position, deletedToPosition, 0);
        }
    }
}
