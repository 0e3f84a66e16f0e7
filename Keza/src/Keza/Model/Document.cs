using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixlerio.Model;

namespace Keza.Model
{
    /// <summary>
    /// The text of a note as logical lines of markdown (or plain text). The whole text is one
    /// section, FirstSectionId. Every edit goes through InsertText/DeleteText, which record the
    /// inverse step for undo and tell the caches (UpdateCache* events) which lines changed.
    /// </summary>
    public partial class Document
    {
        readonly List<string> lines = new List<string> { "" };
        readonly List<Guid> lineIds = new List<Guid> { Guid.NewGuid() };
        readonly UndoManager undoManager;

        public Document(DocumentType documentType, bool isSingleLine = false)
        {
            DocumentType = documentType;
            IsSingleLine = isSingleLine;
            undoManager = new UndoManager(this);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public DocumentType DocumentType { get; set; }
        public bool IsSingleLine { get; }
        public bool IsReadOnly { get; set; }
        public bool IsMarkdown => DocumentType != DocumentType.Text;
        public bool IsText => DocumentType == DocumentType.Text;
        public Justification DefaultJustification { get; set; } = Justification.Default;
        public readonly object ChangesLock = new object();

        public Guid FirstSectionId { get; } = Guid.NewGuid();
        public Guid LastSectionId => FirstSectionId;

        public event EventHandler DocumentChanged;
        public event EventHandler<TextModifiedEventArgs> UpdateCacheLineModified;
        public event EventHandler<TextModifiedEventArgs> UpdateCacheLinesInserted;
        public event EventHandler<TextModifiedEventArgs> UpdateCachePreLinesInserted;
        public event EventHandler<TextModifiedEventArgs> UpdateCacheLinesRemoved;
        public event EventHandler<TextModifiedEventArgs> UpdateCacheLineRefresh;
        public event EventHandler<TextChangesSummaryEventArgs> UpdateTextPositions;

        public int LineCount => lines.Count;

        public string GetLogicalLine(int lineNumber) => lines[lineNumber];

        public int GetLogicalLineLength(int lineNumber) => lines[lineNumber].Length;

        public List<Guid> GetLineIdsSnapshot() => new List<Guid>(lineIds);

        public TextPosition GetLineStart(int lineNumber) => new TextPosition(lineNumber, 0);
        public TextPosition GetLineStart(TextPosition position) => GetLineStart(position.LogicalLineNumber);
        public TextPosition GetLineEnd(int lineNumber) => new TextPosition(lineNumber, lines[lineNumber].Length);
        public TextPosition GetLineEnd(TextPosition position) => GetLineEnd(position.LogicalLineNumber);

        #region Sections
        public Guid GetSectionId(TextPosition position) => FirstSectionId;
        public Guid GetSectionId(int logicalLineNumber) => FirstSectionId;
        public bool GetSectionIsSearchable(Guid sectionId) => true;
        public bool IsFirstLineInSection(int logicalLineNumber) => logicalLineNumber == 0;
        public bool IsFirstVisibleLine(int logicalLineNumber) => logicalLineNumber == 0;
        public TextPosition StartPosition(Guid sectionId) => new TextPosition(0, 0);
        public TextPosition EndPosition(Guid sectionId) => GetLineEnd(lines.Count - 1);

        public void GetSectionRange(Guid sectionId, bool includeBorders, out TextPosition start, out TextPosition end)
        {
            start = StartPosition(sectionId);
            end = EndPosition(sectionId);
        }

        public string GetSectionText(Guid sectionId) => string.Join("\n", lines);

        public int GetCharacterCount(Guid sectionId) => lines.Sum(l => l.Length) + lines.Count - 1;

        /// <summary>
        /// Replaces the section's text and clears the undo history. The caches hear of it as the
        /// old lines after the first removed, the new ones inserted and the first line modified,
        /// then DocumentChanged.
        /// </summary>
        public void SetSectionText(Guid sectionId, string text)
        {
            text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            var cursorState = new CursorState(new CursorInfo());
            int oldCount;
            lock (ChangesLock)
            {
                oldCount = lines.Count;
                lines.RemoveRange(1, oldCount - 1);
                lineIds.RemoveRange(1, oldCount - 1);
                lines[0] = "";
            }
            if (oldCount > 1)
                UpdateCacheLinesRemoved?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRemoved, 2, oldCount - 1, true, false, ActionSource.System, cursorState));
            var newLines = text.Split('\n');
            lock (ChangesLock)
            {
                lines[0] = newLines[0];
                lines.AddRange(newLines.Skip(1));
                lineIds.AddRange(newLines.Skip(1).Select(_ => Guid.NewGuid()));
                undoManager.Clear();
            }
            if (newLines.Length > 1)
            {
                var args = new TextModifiedEventArgs(TextModificationType.LineInserted, 1, newLines.Length - 1, true, false, ActionSource.System, cursorState);
                UpdateCachePreLinesInserted?.Invoke(this, args);
                UpdateCacheLinesInserted?.Invoke(this, args);
            }
            UpdateCacheLineModified?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineModified, 0, 1, true, true, ActionSource.System, cursorState));
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Lines outside the document are out of bounds.</summary>
        public bool IsOutOfBounds(int logicalLineNumber, bool includeSelectable = false) => logicalLineNumber < 0 || logicalLineNumber >= lines.Count;

        public bool IsOutOfBoundsRange(TextPosition start, TextPosition end) => IsOutOfBounds(start.LogicalLineNumber, false) || IsOutOfBounds(end.LogicalLineNumber, false);

        public List<TextRange> GetInBoundsRanges() => new List<TextRange> { new TextRange(StartPosition(FirstSectionId), EndPosition(FirstSectionId)) };

        public List<TextRange> GetInBoundsRangesForLine(int logicalLineNumber) => new List<TextRange> { new TextRange(GetLineStart(logicalLineNumber), GetLineEnd(logicalLineNumber)) };
        #endregion

        #region Positions
        /// <summary>Clamps a position into the document.</summary>
        public TextPosition ValidateTextPosition(TextPosition position, DirectionPreference directionPreference, bool hideSystemText, bool b1, bool b2, bool b3)
        {
            int line = Math.Max(0, Math.Min(position.LogicalLineNumber, lines.Count - 1));
            int offset = Math.Max(0, Math.Min(line == position.LogicalLineNumber ? position.Offset : (position.LogicalLineNumber < 0 ? 0 : int.MaxValue), lines[line].Length));
            return new TextPosition(line, offset);
        }

        /// <summary>
        /// The position distance characters after (or, when negative, before) from; a line break
        /// counts as one character. The result stops at the document's ends.
        /// </summary>
        public TextPosition CalculateTextPositionAtDistance(TextPosition from, int distance, bool stopAtBounds = true)
        {
            int line = from.LogicalLineNumber, offset = from.Offset;
            while (distance > 0)
            {
                int room = lines[line].Length - offset;
                if (distance <= room) { offset += distance; distance = 0; }
                else if (line + 1 < lines.Count) { distance -= room + 1; line++; offset = 0; }
                else { offset = lines[line].Length; distance = 0; }
            }
            while (distance < 0)
            {
                if (-distance <= offset) { offset += distance; distance = 0; }
                else if (line > 0) { distance += offset + 1; line--; offset = lines[line].Length; }
                else { offset = 0; distance = 0; }
            }
            return new TextPosition(line, offset);
        }

        public int GetDistanceBetweenTextPositions(TextPosition start, TextPosition end)
        {
            if (end < start)
                return -GetDistanceBetweenTextPositions(end, start);
            int distance = 0;
            for (int line = start.LogicalLineNumber; line < end.LogicalLineNumber; line++)
                distance += lines[line].Length + 1;
            return distance - start.Offset + end.Offset;
        }

        /// <summary>The position of a character index into GetSectionText.</summary>
        public TextPosition GetTextPositionFromRealIndex(int index) => CalculateTextPositionAtDistance(new TextPosition(0, 0), index, true);

        public string GetTextRange(TextPosition start, TextPosition end, bool replaceNewlineTags = false)
        {
            if (end < start)
                (start, end) = (end, start);
            string text;
            if (start.LogicalLineNumber == end.LogicalLineNumber)
                text = lines[start.LogicalLineNumber].Substring(start.Offset, end.Offset - start.Offset);
            else
            {
                var sb = new StringBuilder(lines[start.LogicalLineNumber].Substring(start.Offset));
                for (int line = start.LogicalLineNumber + 1; line < end.LogicalLineNumber; line++)
                    sb.Append('\n').Append(lines[line]);
                sb.Append('\n').Append(lines[end.LogicalLineNumber].Substring(0, end.Offset));
                text = sb.ToString();
            }
            return replaceNewlineTags ? MarkdownParseUtilities.ReplaceNewlineTags(text) : text;
        }

        /// <summary>The first position of text between start and end, or TextPosition.Undefined.</summary>
        public TextPosition FindPositionOfText(string text, TextPosition start, TextPosition end)
        {
            var range = GetTextRange(start, end, false);
            int index = range.IndexOf(text, StringComparison.Ordinal);
            return index < 0 ? TextPosition.Undefined : CalculateTextPositionAtDistance(start, index, true);
        }

        public bool IsStartOfWord(TextPosition position)
        {
            var line = lines[position.LogicalLineNumber];
            return position.Offset < line.Length && char.IsLetterOrDigit(line[position.Offset])
                && (position.Offset == 0 || !char.IsLetterOrDigit(line[position.Offset - 1]));
        }

        public bool IsMidWord(TextPosition position)
        {
            var line = lines[position.LogicalLineNumber];
            return position.Offset > 0 && position.Offset < line.Length
                && char.IsLetterOrDigit(line[position.Offset - 1]) && char.IsLetterOrDigit(line[position.Offset]);
        }
        #endregion

        #region Editing
        public TextPosition InsertText(TextPosition position, string text, CursorState cursorState, out bool documentChanged, out bool extraActionsTaken, bool ignoreBounds = false)
        {
            return InsertText(position, text, ActionSource.User, cursorState, out documentChanged, out extraActionsTaken, ignoreBounds, false);
        }

        public TextPosition InsertTextForAutomation(TextPosition position, string text, CursorState cursorState, out bool documentChanged, out bool extraActionsTaken, bool ignoreBounds = false)
        {
            return InsertText(position, text, ActionSource.Automation, cursorState, out documentChanged, out extraActionsTaken, ignoreBounds, false);
        }

        /// <summary>
        /// Inserts text ('\n' starts a new line) and returns the position after it. The inverse
        /// (a deletion) is stored for undo under actionSource.
        /// </summary>
        public TextPosition InsertText(TextPosition position, string text, ActionSource actionSource, CursorState cursorState, out bool documentChanged, out bool extraActionsTaken, bool ignoreBounds = false, bool isFinalInSeries = false)
        {
            extraActionsTaken = false;
            documentChanged = false;
            if (string.IsNullOrEmpty(text))
                return position;
            if (IsSingleLine)
                text = text.Replace("\n", " ");
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            TextPosition end;
            int lineNumber = position.LogicalLineNumber;
            var pieces = text.Split('\n');
            lock (ChangesLock)
            {
                var line = lines[lineNumber];
                var before = line.Substring(0, position.Offset);
                var after = line.Substring(position.Offset);
                if (pieces.Length == 1)
                {
                    lines[lineNumber] = before + text + after;
                    end = new TextPosition(lineNumber, position.Offset + text.Length);
                }
                else
                {
                    lines[lineNumber] = before + pieces[0];
                    var newLines = pieces.Skip(1).ToList();
                    newLines[newLines.Count - 1] += after;
                    lines.InsertRange(lineNumber + 1, newLines);
                    lineIds.InsertRange(lineNumber + 1, newLines.Select(_ => Guid.NewGuid()));
                    end = new TextPosition(lineNumber + newLines.Count, pieces[pieces.Length - 1].Length);
                }
                undoManager.StoreAction(UndoAction.Delete(position, text.Length, cursorState), actionSource);
            }
            documentChanged = true;
            UpdateTextPositions?.Invoke(this, TextChangesSummaryEventArgs.Inserted(position, text.Length));
            if (pieces.Length > 1)
            {
                var args = new TextModifiedEventArgs(TextModificationType.LineInserted, lineNumber + 1, pieces.Length - 1, true, false, actionSource, cursorState);
                UpdateCachePreLinesInserted?.Invoke(this, args);
                UpdateCacheLinesInserted?.Invoke(this, args);
            }
            UpdateCacheLineModified?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineModified, lineNumber, 1, true, true, actionSource, cursorState));
            return end;
        }

        public void DeleteText(TextPosition position, int length, CursorState cursorState, out bool documentChanged)
        {
            DeleteText(position, length, ActionSource.User, cursorState, out documentChanged);
        }

        public void DeleteText(TextPosition position, int length, ActionSource actionSource, CursorState cursorState, out bool documentChanged)
        {
            DeleteText(position, CalculateTextPositionAtDistance(position, length, true), actionSource, cursorState, out documentChanged);
        }

        public void DeleteText(TextPosition start, TextPosition end, CursorState cursorState, out bool documentChanged, bool ignoreBounds = false)
        {
            DeleteText(start, end, ActionSource.User, cursorState, out documentChanged);
        }

        /// <summary>
        /// Deletes from start to end, joining their lines. The inverse (an insertion of the removed
        /// text) is stored for undo under actionSource.
        /// </summary>
        public void DeleteText(TextPosition start, TextPosition end, ActionSource actionSource, CursorState cursorState, out bool documentChanged)
        {
            if (end < start)
                (start, end) = (end, start);
            documentChanged = false;
            if (start == end)
                return;
            int removedLines = end.LogicalLineNumber - start.LogicalLineNumber;
            lock (ChangesLock)
            {
                var removedText = GetTextRange(start, end, false);
                lines[start.LogicalLineNumber] = lines[start.LogicalLineNumber].Substring(0, start.Offset) + lines[end.LogicalLineNumber].Substring(end.Offset);
                lines.RemoveRange(start.LogicalLineNumber + 1, removedLines);
                lineIds.RemoveRange(start.LogicalLineNumber + 1, removedLines);
                undoManager.StoreAction(UndoAction.Insert(start, removedText, cursorState), actionSource);
            }
            documentChanged = true;
            UpdateTextPositions?.Invoke(this, TextChangesSummaryEventArgs.Deleted(start, end));
            if (removedLines > 0)
            {
                // lineModified is one past the first removed line for removals.
                UpdateCacheLinesRemoved?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRemoved, start.LogicalLineNumber + 2, removedLines, true, false, actionSource, cursorState));
            }
            UpdateCacheLineModified?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineModified, start.LogicalLineNumber, 1, true, true, actionSource, cursorState));
        }

        /// <summary>Asks the caches to redraw a line whose text did not change.</summary>
        public void RefreshLine(int lineNumber, ActionSource actionSource, CursorState cursorState)
        {
            UpdateCacheLineRefresh?.Invoke(this, new TextModifiedEventArgs(TextModificationType.LineRefresh, lineNumber, 1, false, true, actionSource, cursorState));
        }
        #endregion

        #region Undo
        public bool CanUndo => undoManager.CanUndo;
        public bool CanRedo => undoManager.CanRedo;
        public void ClearRedo() => undoManager.ClearRedo();
        public void PerformUndo(CursorState cursorState, Action<CursorState> setCursorState) => undoManager.PerformUndo(cursorState, setCursorState);
        public void PerformRedo(CursorState cursorState, Action<CursorState> setCursorState) => undoManager.PerformRedo(cursorState, setCursorState);
        public void StartGroupingActions(CursorState cursorState, string id, bool mergeWithPreviousAction = false) => undoManager.StartGroupingActions(cursorState, id, mergeWithPreviousAction);
        public void StopGroupingActions(CursorState cursorState, string id) => undoManager.StopGroupingActions(cursorState, id);
        public bool IsUndoGroupingActive => undoManager.IsGroupingActive;
        public string ActiveUndoGroup => undoManager.ActiveGroup;

        /// <summary>Called by the undo manager when the outermost group of edits closes.</summary>
        public void FinishedGroupingUndoActions()
        {
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Structure
        /// <summary>Whether the line lies inside a ``` fenced block (the fences included).</summary>
        public bool IsCode(int lineNumber) => GetCodeBlockStart(lineNumber) >= 0;

        int GetCodeBlockStart(int lineNumber)
        {
            if (!IsMarkdown || lineNumber < 0 || lineNumber >= lines.Count)
                return -1;
            int open = -1;
            for (int i = 0; i <= lineNumber; i++)
            {
                if (MarkdownParseUtilities.IsCodeRegionBorder(lines[i]))
                {
                    if (open < 0) open = i;
                    else if (i < lineNumber) open = -1;
                }
            }
            return open;
        }

        /// <summary>The language named after the opening fence ("```cs" gives "cs").</summary>
        public string GetCodeBlockLanguage(int lineNumber)
        {
            int start = GetCodeBlockStart(lineNumber);
            return start < 0 ? "" : lines[start].Trim().Substring(3).Trim();
        }

        public bool IsTable(int lineNumber) => IsMarkdown && lineNumber >= 0 && lineNumber < lines.Count && !IsCode(lineNumber) && MarkdownParseUtilities.IsPartOfTable(lines[lineNumber], out _);

        public bool IsHeading(int lineNumber) => IsMarkdown && !IsCode(lineNumber) && MarkdownParseUtilities.GetHeadingLevel(lines[lineNumber]) > 0;

        public bool IsRangeInTableCell(TextPosition start, TextPosition end)
        {
            if (start.LogicalLineNumber != end.LogicalLineNumber || !IsTable(start.LogicalLineNumber))
                return false;
            var indexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(lines[start.LogicalLineNumber], false);
            int column = MarkdownParseUtilities.GetColumnNumber(indexes, start.Offset);
            return column >= 0 && column < indexes.Length - 1 && column == MarkdownParseUtilities.GetColumnNumber(indexes, end.Offset);
        }

        /// <summary>
        /// Headings take their level (1-6); other non-empty lines sit below every heading, one
        /// level deeper per tab and quote. Empty lines are deepest, so they never end a block.
        /// </summary>
        public int GetOutlineLevel(int lineNumber)
        {
            var line = lines[lineNumber];
            if (!IsMarkdown || IsCode(lineNumber))
                return int.MaxValue;
            int heading = MarkdownParseUtilities.GetHeadingLevel(line);
            if (heading > 0)
                return heading;
            if (line.Trim().Length == 0)
                return int.MaxValue;
            MarkdownParseUtilities.GetParagraphType(line, IsTable(lineNumber), out _, out int quoteLevel, out _, out int tabCount);
            return 7 + tabCount + quoteLevel;
        }

        /// <summary>A line can collapse the lines below it when the next non-empty line is deeper.</summary>
        public bool LineCanCollapseOthers(int lineNumber)
        {
            int level = GetOutlineLevel(lineNumber);
            if (level == int.MaxValue)
                return false;
            for (int i = lineNumber + 1; i < lines.Count; i++)
            {
                int next = GetOutlineLevel(i);
                if (next == int.MaxValue)
                    continue;
                return next > level;
            }
            return false;
        }

        /// <summary>
        /// The line with its outline ancestors above it, and with the lines below it that are up
        /// to childLevels levels deeper. Without markdown marks, each line loses its heading or
        /// list marker. reverseEngineerSymbolicText is accepted for callers and changes nothing here.
        /// </summary>
        public string GetLineInOutlineContext(int lineNumber, int childLevels, bool includeMarkdownMarks = true, bool reverseEngineerSymbolicText = true)
        {
            var result = new List<int>();
            int level = GetOutlineLevel(lineNumber);
            int current = level;
            for (int i = lineNumber - 1; i >= 0 && current > 1; i--)
            {
                int l = GetOutlineLevel(i);
                if (l < current)
                {
                    result.Insert(0, i);
                    current = l;
                }
            }
            result.Add(lineNumber);
            if (childLevels > 0 && level != int.MaxValue)
            {
                var childDepths = new List<int>();
                for (int i = lineNumber + 1; i < lines.Count; i++)
                {
                    int l = GetOutlineLevel(i);
                    if (l == int.MaxValue)
                        continue;
                    if (l <= level)
                        break;
                    while (childDepths.Count > 0 && childDepths[childDepths.Count - 1] >= l)
                        childDepths.RemoveAt(childDepths.Count - 1);
                    childDepths.Add(l);
                    if (childDepths.Count <= childLevels)
                        result.Add(i);
                }
            }
            return string.Join("\n", result.Select(i => includeMarkdownMarks ? lines[i] : lines[i].Substring(MarkdownParseUtilities.GetAllPrefixesLength(lines[i], out _))));
        }
        #endregion
    }
}
