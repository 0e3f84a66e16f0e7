using Ixlerio.Model;

namespace Keza.Model
{
    /// <summary>
    /// The editable cursor of a sheet. Left and Right are the two sides of the caret (equal unless
    /// the caret spans hidden text); Select is the anchor of the selection, which runs from the
    /// anchor to the far side of the caret. MarkStart/MarkEnd hold text still being composed (IME).
    /// </summary>
    public class CursorInfo
    {
        public TextPosition Left = TextPosition.Undefined;
        public TextPosition Right = TextPosition.Undefined;
        public TextPosition Select = TextPosition.Undefined;
        public TextPosition MarkStart;
        public TextPosition MarkEnd;
        public bool JustTypedSomething;

        public TextPosition SelectionStart => Select < Left ? Select : Left;
        public TextPosition SelectionEnd => Select > Right ? Select : Right;
        public bool SelectionExists => Select < Left || Select > Right;
        public bool MarkedTextExists => MarkStart != null && MarkEnd != null && MarkStart != MarkEnd;

        public void Set(CursorState cursorState)
        {
            Left = cursorState.Left;
            Right = cursorState.Right;
            Select = cursorState.Select;
            MarkStart = cursorState.MarkStart;
            MarkEnd = cursorState.MarkEnd;
        }

        public void UnmarkText()
        {
            MarkStart = null;
            MarkEnd = null;
        }

        /// <summary>The anchor moves to the far end of the selection and the caret to where the anchor was.</summary>
        public void SwapSelectionSide()
        {
            var anchor = Select;
            if (anchor < Left)
                Select = Right;
            else if (anchor > Right)
                Select = Left;
            else
                return;
            Left = Right = anchor;
        }
    }

    /// <summary>
    /// An unchangeable snapshot of a CursorInfo, handed to the document and to event handlers.
    /// </summary>
    public class CursorState
    {
        public CursorState(CursorInfo cursorInfo)
        {
            Left = cursorInfo.Left;
            Right = cursorInfo.Right;
            Select = cursorInfo.Select;
            MarkStart = cursorInfo.MarkStart;
            MarkEnd = cursorInfo.MarkEnd;
        }

        public TextPosition Left { get; }
        public TextPosition Right { get; }
        public TextPosition Select { get; }
        internal TextPosition MarkStart { get; }
        internal TextPosition MarkEnd { get; }

        public TextPosition SelectionStart => Select < Left ? Select : Left;
        public TextPosition SelectionEnd => Select > Right ? Select : Right;
        public bool SelectionExists => Select < Left || Select > Right;
        public bool IsUndefined => Left.Equals(TextPosition.Undefined);

        public override string ToString() => $"[CursorState L{Left} R{Right} S{Select}]";
    }
}
