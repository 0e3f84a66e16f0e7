/*
 * Records one undoable step: an inserted text, a deleted length, or a group start or stop marker,
 * each with the cursor state at that time. The factory methods decide which fields apply.
 * Insertions carry text and deletions a length, while group markers carry an id and no position.
 * AdjustIfPositionAfter lets later line shifts move a stored action and its cursor state together.
 */
using Ixlerio.Model;
namespace Keza.Model
{
    public class UndoAction
    {
        public readonly UndoActionType UndoActionType;
        public readonly string TextToInsert;
        public readonly int DeleteLength;
        internal string GroupId;

        public TextPosition Position { get; private set; }
        public CursorState CursorState { get; set; }

        public static UndoAction Delete(TextPosition pos, int length, CursorState cursorState)
        {
            return new UndoAction(UndoActionType.DeleteText, pos, null, length, cursorState);
        }

        public static UndoAction Insert(TextPosition pos, string text, CursorState cursorState)
        {
            return new UndoAction(UndoActionType.InsertText, pos, text, 0, cursorState);
        }

        public static UndoAction StartGroup(CursorState cursorState, string id)
        {
            // Group markers have a null position, so AdjustIfPositionAfter and IsPositionInRange
            // skip the position for them.
            return new UndoAction(UndoActionType.StartGroup, null, null, 0, cursorState) { GroupId = id };
        }

        public static UndoAction StopGroup(CursorState cursorState, string id)
        {
            return new UndoAction(UndoActionType.StopGroup, null, null, 0, cursorState) { GroupId = id };
        }

        private UndoAction(UndoActionType undoActionType, TextPosition position, string textToInsert, int deleteLength, CursorState cursorState)
        {
            this.UndoActionType = undoActionType;
            this.Position = position;
            this.TextToInsert = textToInsert;
            this.DeleteLength = deleteLength;
            this.CursorState = cursorState;
        }

        /// <summary>
        /// Adds deltaLines to the line of the position and of each cursor point at or after start,
        /// leaving offsets unchanged. For example, with start (5, 0) and delta 2, position (7, 3)
        /// becomes (9, 3). A new CursorState is built only when a cursor point moved. The result
        /// reports whether anything changed.
        /// </summary>
        public bool AdjustIfPositionAfter(TextPosition start, int deltaLines)
        {
            var changed = false;
            if (Position != null && Position >= start)
            {
                Position = new TextPosition(Position.LogicalLineNumber + deltaLines, Position.Offset);
                changed = true;
            }

            var cursorInfo = new CursorInfo();
            var cursorChanged = false;
            cursorInfo.Set(CursorState);
            if (cursorInfo.Left >= start)
            {
                cursorInfo.Left = new TextPosition(cursorInfo.Left.LogicalLineNumber + deltaLines, cursorInfo.Left.Offset);
                cursorChanged = true;
            }

            if (cursorInfo.Right >= start)
            {
                cursorInfo.Right = new TextPosition(cursorInfo.Right.LogicalLineNumber + deltaLines, cursorInfo.Right.Offset);
                cursorChanged = true;
            }

            if (cursorInfo.Select >= start)
            {
                cursorInfo.Select = new TextPosition(cursorInfo.Select.LogicalLineNumber + deltaLines, cursorInfo.Select.Offset);
                cursorChanged = true;
            }

            if (cursorChanged)
            {
                CursorState = new CursorState(cursorInfo);
            }

            return changed || cursorChanged;
        }

        /// <summary>
        /// Inclusive at both ends; an action without a position is never in range.
        /// </summary>
        public bool IsPositionInRange(TextPosition start, TextPosition end)
        {
            if (Position == null)
                return false;

            return Position >= start && Position <= end;
        }

        public override string ToString()
        {
            return $"{UndoActionType} @ {Position} Text:{TextToInsert} DeleteLength:{DeleteLength} GroupId:{GroupId}";
        }
    }
}
