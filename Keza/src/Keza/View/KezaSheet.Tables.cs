/*
 * Applies text formatting to the current selection, edits and reshapes markdown tables, and
 * classifies cursor positions against word and sentence boundaries. Formatting runs through the
 * main organizer's FtlHelper, or, when table cells are selected, cell by cell through a
 * sub-organizer whose rewritten text is written back with TableEditor.PerformAction. Table
 * commands find the table through ViewInfoCache, collect zero-based cell locations and send each
 * one to PerformTableEditorAction. Merging depends on IsMergeableTablesInSelection finding the
 * blank lines between tables, and GetRangeEnclosingPosition builds on the boundary tests and the
 * LeftOrUp/RightOrDown mappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SkiaSharp;
using WelreLio.SkiaCommon;
using Ixlerio.Model;
using Ixlerio.View;
using Keza.Model;

namespace Keza.View
{
	public partial class KezaSheet : IKezaSheet, IDisposable
	{
		/// <summary>
		/// Passes null for the six leading formatting arguments and an empty string for the last
		/// one. The table-cell branch makes the identical call on each cell's sub-organizer, so
		/// both paths have the same effect.
		/// </summary>
		public void RemoveFontSizeFromSelection()
		{
			// Runs before the table check so that AreTableCellsSelected sees the cursor state this
			// call leaves behind.
			CreateSelectionToApplyFormatting();

			if (AreTableCellsSelected(CursorState))
			{
				// A null flag type skips the first pass in PerformActionOnMultipleTableCells, so
				// the second lambda argument is always null here.
				PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) =>
				{
					subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, "");
				});
			}
			else
			{
				KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, "");
			}
		}

		/// <summary>
		/// Cell selections go through PerformActionOnMultipleTableCells, which works out one
		/// turn-off decision that is shared by every cell. Any other selection is formatted in
		/// place inside a single action group.
		/// </summary>
		private void ApplyFormatting(ToggleFormatFlagType flagType)
		{
			CreateSelectionToApplyFormatting();

			if (AreTableCellsSelected(CursorState))
			{
				PerformActionOnMultipleTableCells(flagType, (subOrganizer, forceTurnOffFormatFlagType) =>
				{
					subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, flagType, forceTurnOffFormatFlagType: forceTurnOffFormatFlagType);
				});
			}
			else
			{
				StartGroupingActions("ApplyFormatting");
				// With no selection and placeholders enabled, the placeholder text is inserted and
				// selected so the flag has text to attach to. The cursor is then collapsed to its
				// end.
				if (!CursorState.SelectionExists && KezaOrganizer.CreateFormattingPlaceholders)
				{
					TextPosition start = CursorState.SelectionStart;
					TextPosition end = InsertTextReplacingSelection(Model.Document.FormattingPlaceholder, out _, out _);
					KezaOrganizer.SetSelection(start, end);
					KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, flagType);
					// Collapses the selection to its end, leaving the caret after the formatted
					// placeholder rather than selecting it.
					KezaOrganizer.SetSelection(CursorState.SelectionEnd, CursorState.SelectionEnd);
				}
				else
				{
					KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, flagType);
				}
				StopGroupingActions("ApplyFormatting");
				// Marks the remembered horizontal cursor position as stale because the text on the
				// line has just been rewritten.
				ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
			}
		}

		/// <summary>
		/// Works in two passes over the same cells. The first pass, run only when flagType is
		/// given, decides whether the flag should be turned off for all cells. The second pass
		/// rewrites each cell through a sub-organizer. GetSelectedCells gives columns that the
		/// loops shift down by one. For example, minCol=2 and maxCol=3 visit columns 1 and 2. Rows
		/// are taken inclusively from minRow to maxRow.
		/// </summary>
		private void PerformActionOnMultipleTableCells(ToggleFormatFlagType? flagType, Action<IKezaOrganizer, bool?> action)
		{
			KezaOrganizer.GetSelectedCells(CursorState.SelectionStart, CursorState.SelectionEnd, out int minCol, out int minRow, out int maxCol, out int maxRow);
			int tableLine = CursorState.SelectionStart.LogicalLineNumber;
			Model.TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, tableLine, (tableEditor) =>
			{
				// Stays null when no cell is examined. Otherwise it holds the value from the last
				// cell checked, and a missing dictionary key counts as false.
				bool? turnOffAllForFormatFlagType = null;

				if (flagType != null)
				{
					for (int col = minCol - 1; col < maxCol; col++)
					{
						for (int row = minRow; row <= maxRow; row++)
						{
							string cellText = Model.MarkdownParseUtilities.ReplaceNewlineTags(tableEditor.GetCell(col, row));
							// Cells that are empty, or that hold nothing but a cursor marker, take
							// no part in the decision.
							if (!string.IsNullOrEmpty(cellText) && cellText != "[/cursor/]" && cellText != "[/cursorEnd/]")
							{
								cellText = cellText.Replace("[/cursor/]", "");
								cellText = cellText.Replace("[/cursorEnd/]", "");
								KezaUtilities.PerformActionOnTextUsingSubOrganizer(cellText, false, (subOrganizer) =>
								{
									var ftls = subOrganizer.FtlHelper.CopyFormattedObjectsWithinCursorRange(subOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(subOrganizer.CursorState), includeCursors: !subOrganizer.CursorState.SelectionExists);
									var turnOffDic = subOrganizer.FtlHelper.GetTurnOffFormatFlagTypeDictionary(ftls, subOrganizer.CursorState);
									// Each examined cell overwrites the shared value. The loops
									// below stop at the first false, so the result is false if any
									// cell says false and true only if every examined cell says
									// true.
									turnOffAllForFormatFlagType = turnOffDic.ContainsKey((ToggleFormatFlagType)flagType) ? turnOffDic[(ToggleFormatFlagType)flagType] : false;
								});
								if (turnOffAllForFormatFlagType != null && turnOffAllForFormatFlagType == false)
								{
									break;
								}
							}
						}
						if (turnOffAllForFormatFlagType != null && turnOffAllForFormatFlagType == false)
						{
							break;
						}
					}
				}

				// Second pass: every non-empty cell is rewritten, and each one receives the
				// decision from the first pass.
				for (int col = minCol - 1; col < maxCol; col++)
				{
					for (int row = minRow; row <= maxRow; row++)
					{
						var text = tableEditor.GetCell(col, row);
						if (!string.IsNullOrEmpty(text) && text != "[/cursor/]" && text != "[/cursorEnd/]")
						{
							// The start marker is moved to the very beginning of the cell and the
							// end marker to the very end, so the sub-organizer's selection covers
							// the whole cell.
							var cellContainsStartCursor = text.Contains("[/cursor/]");
							if (cellContainsStartCursor)
							{
								text = text.Replace("[/cursor/]", "");
								text = text.Insert(0, "[/cursor/]");
							}
							var cellContainsEndCursor = text.Contains("[/cursorEnd/]");
							if (cellContainsEndCursor)
							{
								text = text.Replace("[/cursorEnd/]", "");
								text = text.Insert(text.Length, "[/cursorEnd/]");
							}
							text = Model.MarkdownParseUtilities.ReplaceNewlineTags(text);
							KezaUtilities.PerformActionOnTextUsingSubOrganizer(text, cellContainsStartCursor | cellContainsEndCursor, (subOrganizer) =>
							{
								action.Invoke(subOrganizer, turnOffAllForFormatFlagType);
								string replacementText = subOrganizer.Document.GetSectionText(subOrganizer.Document.FirstSectionId).Replace("\n", Model.MarkdownParseUtilities.NewlineTag);
								// The markers are added again at the start and end of the
								// rewritten text so the cell keeps its cursor marks after SetCell.
								if (cellContainsStartCursor)
								{
									replacementText = replacementText.Insert(0, "[/cursor/]");
								}
								if (cellContainsEndCursor)
								{
									replacementText = replacementText.Insert(replacementText.Length, "[/cursorEnd/]");
								}
								tableEditor.SetCell(col, row, replacementText);
							});
						}
					}
				}
			});
		}

		public void ApplyFormattingToSelection(ToggleFormatFlagType flagType) => ApplyFormatting(flagType);

		/// <summary>
		/// Sends a fixed set of reset values: Undefined flag, Normal paragraph, Default
		/// justification, two zeros, two empty strings and two empty colors. Cell selections get
		/// the same call on each cell.
		/// </summary>
		public void RemoveFormattingFromSelection()
		{
			CreateSelectionToApplyFormatting();

			if (AreTableCellsSelected(CursorState))
			{
				PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) =>
				{
					subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, ToggleFormatFlagType.Undefined, ParagraphType.Normal, Justification.Default, 0, 0, "", "", SKColor.Empty, SKColor.Empty);
				});
			}
			else
			{
				KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, ToggleFormatFlagType.Undefined, ParagraphType.Normal, Justification.Default, 0, 0, "", "", SKColor.Empty, SKColor.Empty);
			}
		}

		/// <summary>
		/// Delegates to sheetGeometry using only the selection start and end.
		/// </summary>
		public bool AreTableCellsSelected(Model.CursorState cursorState)
		{
			return sheetGeometry.AreTableCellsSelected(cursorState.SelectionStart, cursorState.SelectionEnd);
		}


		/// <summary>
		/// Builds pipe-delimited text with one line per selected row and a pipe after every cell.
		/// For example, a 2×2 selection with cells a, b / c, d gives "|a|b|\n|c|d|". The
		/// TableEditor is created with setupForEdits: false and is only read from. Cell text is
		/// appended exactly as stored.
		/// </summary>
		internal string GetTextForSelectedTableCells()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("|");
			Model.TableEditor tableEditor = new Model.TableEditor(CursorState.SelectionStart.LogicalLineNumber, KezaOrganizer, GetTableInfo(CursorState.SelectionStart.LogicalLineNumber), setupForEdits: false);

			KezaOrganizer.GetSelectedCells(CursorState.SelectionStart, CursorState.SelectionEnd, out int minCol, out int minRow, out int maxCol, out int maxRow);

			for (int row = minRow; row <= maxRow; row++)
			{
				if (row != minRow)
				{
					sb.Append("\n|");
				}
				for (int col = minCol - 1; col < maxCol; col++)
				{
					sb.Append(tableEditor.GetCell(col, row) + "|");
				}
			}

			return sb.ToString();
		}


		/// <summary>
		/// Wraps the column move in TableEditor.PerformAction for the table found at the source
		/// line.
		/// </summary>
		internal void MoveTableColumn(TextPosition source, int column, int delta)
		{
			Model.TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, source.LogicalLineNumber, (tableEditor) =>
			{
				tableEditor.MoveColumn(column, delta);
			});
		}

		/// <summary>
		/// Same wrapping as MoveTableColumn, for rows.
		/// </summary>
		internal void MoveTableRow(TextPosition source, int row, int delta)
		{
			Model.TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, source.LogicalLineNumber, (tableEditor) =>
			{
				tableEditor.MoveRow(row, delta);
			});
		}

		/// <summary>
		/// Finds the table at the position, or failing that on the line above, and throws if
		/// neither line belongs to a table. JustifyTable edits the prefix on the table's first line
		/// directly. Every other command becomes a list of zero-based cell locations applied inside
		/// one PerformAction.
		/// </summary>
		internal void ExecuteTableCommand(TextPosition position, TableEditCommand tableEditCommand, object extraData = null)
		{
			TableInfo tableInfo = ViewInfoCache.GetTableInfo(position.LogicalLineNumber);
			if (tableInfo == null)
			{
				tableInfo = ViewInfoCache.GetTableInfo(position.LogicalLineNumber - 1);
				if (tableInfo == null)
				{
					throw new InvalidOperationException($"No table found at {position}");
				}
			}

			// Only the prefix on the table's start line changes. An existing prefix is deleted
			// when the current justification is neither Unknown nor Default. A new prefix is
			// inserted unless the target is Left or Default, so both of those end with no prefix.
			// For example, going from Center to Left deletes the center tag and inserts nothing.
			if (tableEditCommand == TableEditCommand.JustifyTable)
			{
				var desiredJustification = (Justification)extraData!;
				var currentJustification = Model.MarkdownParseUtilities.GetJustification(Document.GetLogicalLine(tableInfo.StartLine), out string _);
				var currentPerfix = Model.MarkdownParseUtilities.GetJustificationTag(currentJustification);
				var desiredPrefix = Model.MarkdownParseUtilities.GetJustificationTag(desiredJustification);

				if (!string.Equals(currentPerfix, desiredPrefix))
				{
					Document.StartGroupingActions(CursorState, "ExecuteTableCommand");

					TextPosition position2 = new TextPosition(tableInfo.StartLine, 0);
					if (currentJustification != Justification.Unknown && currentJustification != Justification.Default)
					{
						Document.DeleteText(position2, currentPerfix.Length, CursorState, out bool _);
					}
					if (desiredJustification != Justification.Left && desiredJustification != Justification.Default)
					{
						Document.InsertText(position2, desiredPrefix, CursorState, out bool _, out bool _);
					}

					Document.StopGroupingActions(CursorState, "ExecuteTableCommand");
				}
			}
			else
			{
				List<Model.TableCellLocation> cellLocationList = new List<Model.TableCellLocation>();
				// Cell moves apply to every selected cell. A minCol of -1 means no cell range is
				// selected, so only the cell under the position is moved. Column col - 1 turns the
				// inclusive range minCol..maxCol into the same zero-based columns as the other
				// loops.
				if (tableEditCommand == TableEditCommand.MoveCellRight || tableEditCommand == TableEditCommand.MoveCellLeft || tableEditCommand == TableEditCommand.MoveCellDown || tableEditCommand == TableEditCommand.MoveCellUp)
				{
					KezaOrganizer.GetSelectedCells(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd, out int minCol, out int minRow, out int maxCol, out int maxRow);
					if (minCol == -1)
					{
						cellLocationList.Add(GetCellLocationAtPosition(position, tableInfo));
					}
					else
					{
						int column;
						for (int row = minRow; row <= maxRow; row++)
						{
							for (int col = minCol; col <= maxCol; col++)
							{
								column = col - 1;
								Model.TableCellLocation tableCell = new Model.TableCellLocation(column, row, KezaOrganizer.CursorState.SelectionStart.LogicalLineNumber);
								cellLocationList.Add(tableCell);
							}
						}
					}
				}
				else
				{
					cellLocationList.Add(GetCellLocationAtPosition(position, tableInfo));
				}

				Model.TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, tableInfo.StartLine, (tableEditor) =>
				{
					// Right and down moves handle the highest column or row first, so cells closer
					// to the far edge move before the ones behind them. Left and up keep the
					// list's row-major, ascending order.
					if (tableEditCommand == TableEditCommand.MoveCellRight)
					{
						cellLocationList = cellLocationList.OrderByDescending(c => c.Column).ToList();
					}
					if (tableEditCommand == TableEditCommand.MoveCellDown)
					{
						cellLocationList = cellLocationList.OrderByDescending(c => c.Row).ToList();
					}

					foreach (Model.TableCellLocation cellLocation in cellLocationList)
					{
						PerformTableEditorAction(tableEditCommand, tableEditor, cellLocation.Column, cellLocation.Row, extraData);
					}
				});
			}
		}

		/// <summary>
		/// Duplicate commands insert at index + 1 with duplicate: true, so the copy sits right
		/// after the source. Justify commands cast extraData to Justification, so it must hold that
		/// enum. Unknown throws, and a value with no case here does nothing.
		/// </summary>
		private void PerformTableEditorAction(TableEditCommand tableEditCommand, Model.TableEditor tableEditor, int column, int row, object extraData)
		{
			switch (tableEditCommand)
			{
				case TableEditCommand.InsertColumn:
					tableEditor.InsertColumn(column);
					break;
				case TableEditCommand.DuplicateColumn:
					tableEditor.InsertColumn(column + 1, duplicate: true);
					break;
				case TableEditCommand.DeleteColumn:
					tableEditor.DeleteColumn(column);
					break;
				case TableEditCommand.InsertRow:
					tableEditor.InsertRow(row);
					break;
				case TableEditCommand.DuplicateRow:
					tableEditor.InsertRow(row + 1, duplicate: true);
					break;
				case TableEditCommand.DeleteRow:
					tableEditor.DeleteRow(row);
					break;
				case TableEditCommand.MoveColumnLeft:
					tableEditor.MoveColumn(column, -1);
					break;
				case TableEditCommand.MoveColumnRight:
					tableEditor.MoveColumn(column, 1);
					break;
				case TableEditCommand.MoveRowUp:
					tableEditor.MoveRow(row, -1);
					break;
				case TableEditCommand.MoveRowDown:
					tableEditor.MoveRow(row, 1);
					break;
				case TableEditCommand.MoveCellLeft:
					tableEditor.MoveCellLeft(column, row);
					break;
				case TableEditCommand.MoveCellRight:
					tableEditor.MoveCellRight(column, row);
					break;
				case TableEditCommand.MoveCellUp:
					tableEditor.MoveCellUp(column, row);
					break;
				case TableEditCommand.MoveCellDown:
					tableEditor.MoveCellDown(column, row);
					break;
				case TableEditCommand.JustifyColumn:
					tableEditor.JustifyColumn(column, (Justification)extraData);
					break;
				case TableEditCommand.JustifyRow:
					tableEditor.JustifyRow(row, (Justification)extraData);
					break;
				case TableEditCommand.Unknown:
					throw new Exception($"Unable to execute table edit command - TableEditCommand: {tableEditCommand}");
			}
		}

		private Model.TableCellLocation GetCellLocationAtPosition(TextPosition position, TableInfo tableInfo)
		{
			int column = tableInfo.GetTableColumnNumber(position);
			if (column == -1)
			{
				column = 1;
			}
			column--;
			int row = tableInfo.GetTableRowNumber(position);
			if (row == -1)
			{
				row = (tableInfo.EndLine - tableInfo.StartLine) + 1;
			}

			return new Model.TableCellLocation(column, row, tableInfo.StartLine);
		}

		/// <summary>
		/// The first insert adds an empty line after the current line. The second inserts at the
		/// end of that empty line, so two blank lines end up between this line and the rest of the
		/// table, all within one action group.
		/// </summary>
		public void SplitTable(TextPosition position)
		{
			Document.StartGroupingActions(CursorState, "SplitTable");

			string currentText = Document.GetLogicalLine(position.LogicalLineNumber);
			Document.InsertText(new TextPosition(position.LogicalLineNumber, currentText.Length), "\n", CursorState, out _, out _);

			string nextText = Document.GetLogicalLine(position.LogicalLineNumber + 1);
			Document.InsertText(new TextPosition(position.LogicalLineNumber + 1, nextText.Length), "\n", CursorState, out _, out _);

			Document.StopGroupingActions(CursorState, "SplitTable");
		}


		/// <summary>
		/// Needs a selection with more than two table lines. Every non-table line between the
		/// lowest and highest table line must be blank. Any blank line is recorded and makes the
		/// result true, while the first non-blank one makes it false and stops the scan. With no
		/// gap lines at all, the result stays false.
		/// </summary>
		public bool IsMergeableTablesInSelection(out List<int> tableLines, out List<int> emptyLinesBetweenTables)
		{
			emptyLinesBetweenTables = new List<int>();
			tableLines = new List<int>();

			/* Check if there are multiple tables in the selction, but not all the lines are tables. */
			bool mergeableTablesInSelection = false;
			if (CursorState.SelectionExists)
			{
				Document.GetTableRegionsInRange(CursorState.SelectionStart, CursorState.SelectionEnd, out tableLines);
				if (tableLines.Count > 2)
				{
					for (int lineNum = tableLines.Min(); lineNum < tableLines.Max(); lineNum++)
					{
						string lineText = Document.GetLogicalLine(lineNum);

						if (!tableLines.Contains(lineNum))
						{
							if (lineText == string.Empty || string.IsNullOrWhiteSpace(lineText))
							{
								/* Empty line. */
								emptyLinesBetweenTables.Add(lineNum);
								mergeableTablesInSelection = true;
							}
							else
							{
								/* Non-empty line, so there are not multiple mergeable tables. */
								mergeableTablesInSelection = false;
								break;
							}
						}
					}
				}
			}

			return mergeableTablesInSelection;
		}

		public void MergeTablesInSelection()
		{
			bool mergeableTablesInSelection = IsMergeableTablesInSelection(out List<int> tableLines, out List<int> emptyLineNums);
			if (mergeableTablesInSelection)
			{
				/* Determine the number of columns that the merged table will have. */
				int maxCols = 0;

				// The selection may begin or end partway through a table, so the first and last
				// table lines come from GetTableInfo's start and end lines rather than from the
				// selection edges.
				int selectionStartLineNum = KezaOrganizer.CursorState.SelectionStart.LogicalLineNumber;
				int selectionEndLineNum = KezaOrganizer.CursorState.SelectionEnd.LogicalLineNumber;

				int firstTableLineNum = -1;
				for (int i = selectionStartLineNum; i <= selectionEndLineNum; i++)
				{
					if (Document.IsTable(i))
					{
						firstTableLineNum = GetTableInfo(i).StartLine;
						break;
					}
				}

				int lastTableLineNum = -1;
				for (int i = selectionEndLineNum; i >= selectionStartLineNum; i--)
				{
					if (Document.IsTable(i))
					{
						lastTableLineNum = GetTableInfo(i).EndLine;
						break;
					}
				}

				/* Get the largest column count for any of the tables. */
				foreach (int lineNum in tableLines)
				{
					var tableInfo = GetTableInfo(lineNum);
					maxCols = Math.Max(tableInfo.Columns, maxCols);
				}

				Document.StartGroupingActions(CursorState, "MergeTablesInSelection");
				/* Add extra cell delimiters to some of the merged table lines, if they are smaller than the column number for the merged table. */
				for (int lineNum = firstTableLineNum; lineNum <= lastTableLineNum; lineNum++)
				{
					string lineText = Document.GetLogicalLine(lineNum);
					// The column count comes from the column indexes minus one. Shorter lines are
					// padded with pipes at their end; for example, with maxCols = 4, a 2-column
					// line gets "||" appended.
					int columns = Model.MarkdownParseUtilities.GetColumnIndexesFromTableLine(lineText, false).Length - 1;
					if (maxCols > columns)
					{
						int colsToAdd = maxCols - columns;
						InsertTextReplacingRange(new string('|', colsToAdd), new TextPosition(lineNum, lineText.Length), new TextPosition(lineNum, lineText.Length), out _);
					}
				}

				/* Replace each table line after the first with its justification prefix. */
				foreach (int lineNum in tableLines)
				{
					string lineText = Document.GetLogicalLine(lineNum);
					var justification = Model.MarkdownParseUtilities.GetJustification(lineText, out string prefix);
					// The smallest table line number is left alone; every other line is replaced
					// from offset 0 to its end.
					if (lineNum != tableLines.Min())
					{
						if (justification != Justification.Default || justification != Justification.Unknown)
						InsertTextReplacingRange(prefix, new TextPosition(lineNum, 0), new TextPosition(lineNum, lineText.Length), out bool _);
					}
				}

				/* Remove the empty lines that were between tables. */
				int emptyLinesRemoved = 0;
				foreach (int lineNum in emptyLineNums)
				{
					int newLineNum = lineNum - emptyLinesRemoved;
					InsertTextReplacingRange("", new TextPosition(newLineNum, 0), new TextPosition(newLineNum + 1, 0), out _);
					emptyLinesRemoved++;
				}

				Document.StopGroupingActions(CursorState, "MergeTablesInSelection");
			}
		}

		/// <summary>
		/// Validates the position before it is used. Without extendSelection the anchor (Select)
		/// moves too, which collapses the selection. Left and Right always take the same validated
		/// position, inside a Begin/EndPossibleCursorChange bracket.
		/// </summary>
		public void MoveCursor(TextPosition position, bool extendSelection, bool triggerScroll)
		{
			BeginPossibleCursorChange();

			TextPosition validatedPosition = KezaOrganizer.ValidateTextPosition(position, DirectionPreference.None, HideSystemText);

			if (!extendSelection)
			{
				CursorInfo.Select = validatedPosition;
			}

			CursorInfo.Left = CursorInfo.Right = validatedPosition;

			if (triggerScroll)
			{
				MaybeScrollBasedOnCursorLocation();
			}

			EndPossibleCursorChange(false, true);
		}

		/// <summary>
		/// Sets anchor, Left and Right to the start of the first section directly, without
		/// validation or the change bracket used by MoveCursor.
		/// </summary>
		public void MoveCursorToFirstValidDocumentPosition()
		{
			CursorInfo.Left = CursorInfo.Right = CursorInfo.Select = Document.StartPosition(Document.FirstSectionId);
		}

		/// <summary>
		/// Looks only at the characters on either side of the offset. LeftWord is true at the end
		/// of a word (word character on the left, non-word on the right) and RightWord at the start
		/// of one. The sentence commands use end-of-sentence characters in the same way. Any other
		/// command gives false.
		/// </summary>
		public bool IsPositionAtBoundaryInDirection(TextPosition position, MoveCursorCommand command)
		{
			WordBreaker.GetLeftRightCharacters(Document.GetLogicalLine(position.LogicalLineNumber), position.Offset, out char left, out char right);

			if (command == MoveCursorCommand.LeftWord)
			{
				return WordBreaker.IsWordCharacter(left) && !WordBreaker.IsWordCharacter(right);
			}
			else if (command == MoveCursorCommand.RightWord)
			{
				return !WordBreaker.IsWordCharacter(left) && WordBreaker.IsWordCharacter(right);
			}
			else if (command == MoveCursorCommand.LeftSentence)
			{
				return WordBreaker.IsEndOfSentenceCharacter(left) && !WordBreaker.IsEndOfSentenceCharacter(right);
			}
			else if (command == MoveCursorCommand.RightSentence)
			{
				return !WordBreaker.IsEndOfSentenceCharacter(left) && WordBreaker.IsEndOfSentenceCharacter(right);
			}

			return false;
		}

		/// <summary>
		/// A boundary counts as inside the unit. Otherwise a sentence needs non-whitespace on both
		/// sides and a word needs word characters on both sides. Other commands give false.
		/// </summary>
		public bool IsPositionWithinTextUnitInDirection(TextPosition position, MoveCursorCommand command)
		{
			if (IsPositionAtBoundaryInDirection(position, command))
			{
				return true;
			}

			WordBreaker.GetLeftRightCharacters(Document.GetLogicalLine(position.LogicalLineNumber), position.Offset, out char left, out char right);

			if (command == MoveCursorCommand.LeftSentence || command == MoveCursorCommand.RightSentence)
			{
				return !WordBreaker.IsWhitespace(left) && !WordBreaker.IsWhitespace(right);
			}
			else if (command == MoveCursorCommand.LeftWord || command == MoveCursorCommand.RightWord)
			{
				return WordBreaker.IsWordCharacter(left) && WordBreaker.IsWordCharacter(right);
			}

			return false;
		}

		/// <summary>
		/// Maps each horizontal or vertical command to its left/up counterpart, so Right and Left
		/// both become Left. Commands without a case are returned unchanged.
		/// </summary>
		private MoveCursorCommand LeftOrUp(MoveCursorCommand command)
		{
			switch (command)
			{
				case MoveCursorCommand.LeftCharacter:
					return MoveCursorCommand.LeftCharacter;
				case MoveCursorCommand.RightCharacter:
					return MoveCursorCommand.LeftCharacter;
				case MoveCursorCommand.LeftWord:
					return MoveCursorCommand.LeftWord;
				case MoveCursorCommand.RightWord:
					return MoveCursorCommand.LeftWord;
				case MoveCursorCommand.LeftSentence:
					return MoveCursorCommand.LeftSentence;
				case MoveCursorCommand.RightSentence:
					return MoveCursorCommand.LeftSentence;
				case MoveCursorCommand.UpParagraph:
					return MoveCursorCommand.UpParagraph;
				case MoveCursorCommand.DownParagraph:
					return MoveCursorCommand.UpParagraph;
				case MoveCursorCommand.UpLine:
					return MoveCursorCommand.UpLine;
				case MoveCursorCommand.DownLine:
					return MoveCursorCommand.UpLine;
				default:
					return command;
			}
		}

		/// <summary>
		/// Mirror of LeftOrUp, mapping to the right/down counterpart.
		/// </summary>
		private MoveCursorCommand RightOrDown(MoveCursorCommand command)
		{
			switch (command)
			{
				case MoveCursorCommand.LeftCharacter:
					return MoveCursorCommand.RightCharacter;
				case MoveCursorCommand.RightCharacter:
					return MoveCursorCommand.RightCharacter;
				case MoveCursorCommand.LeftWord:
					return MoveCursorCommand.RightWord;
				case MoveCursorCommand.RightWord:
					return MoveCursorCommand.RightWord;
				case MoveCursorCommand.LeftSentence:
					return MoveCursorCommand.RightSentence;
				case MoveCursorCommand.RightSentence:
					return MoveCursorCommand.RightSentence;
				case MoveCursorCommand.UpParagraph:
					return MoveCursorCommand.DownParagraph;
				case MoveCursorCommand.DownParagraph:
					return MoveCursorCommand.DownParagraph;
				case MoveCursorCommand.UpLine:
					return MoveCursorCommand.DownLine;
				case MoveCursorCommand.DownLine:
					return MoveCursorCommand.DownLine;
				default:
					return command;
			}
		}

		/// <summary>
		/// Returns an empty range at the position unless it lies within a word or sentence unit.
		/// Otherwise it moves both ways by that unit. No move is made in a direction where the
		/// position already sits at the section's start or end. The two results are ordered so that
		/// start ≤ end.
		/// </summary>
		public void GetRangeEnclosingPosition(TextPosition position, MoveCursorCommand command, out TextPosition start, out TextPosition end)
		{
			start = position;
			end = position;

			if (!IsPositionWithinTextUnitInDirection(position, command))
			{
				return;
			}

			TextPosition lineStart, lineEnd;
			Document.GetSectionRange(Document.GetSectionId(position.LogicalLineNumber), false, out lineStart, out lineEnd);

			MoveCursorCommand commandLeft = LeftOrUp(command);
			MoveCursorCommand commandRight = RightOrDown(command);

			TextPosition leftPosition = position == lineStart ? position : GetTextPositionAfterMoveCursorCommand(commandLeft, position);

			TextPosition rightPosition = position == lineEnd ? position : GetTextPositionAfterMoveCursorCommand(commandRight, position);


			if (leftPosition <= rightPosition)
			{
				start = leftPosition;
				end = rightPosition;
			}
			else
			{
				start = rightPosition;
				end = leftPosition;
			}
		}
	}
}
