/*
 * Immutable event payload for a text modification. It bundles the modification type, the line and
 * count involved, two flags, the action source and a cursor state. The constructor only copies its
 * arguments into readonly fields.
 */
using System;
using Keza;
using Keza.Model;

namespace Ixlerio.Model
{
    public class TextModifiedEventArgs : EventArgs
    {
        public readonly int lineModified;
        public readonly int count;
        public readonly bool isTextModified;
        public readonly bool isFinalInSeries;
        public readonly CursorState cursorState;
        public readonly ActionSource actionSource;
        public readonly TextModificationType textModificationType;

        /// <summary>
        /// No argument is checked, so a negative line or count passes through unchanged.
        /// </summary>
        public TextModifiedEventArgs(TextModificationType textModificationType, int lineModified, int count, bool isTextModified, bool isFinalInSeries, ActionSource actionSource, CursorState cursorState)
        {
            this.textModificationType = textModificationType;
            this.lineModified = lineModified;
            this.count = count;
            this.isTextModified = isTextModified;
            this.isFinalInSeries = isFinalInSeries;
            this.actionSource = actionSource;
            this.cursorState = cursorState;
        }
    }
}
