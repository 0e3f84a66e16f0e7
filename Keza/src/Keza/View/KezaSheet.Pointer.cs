/*
 * Turns pointer input on the text sheet into selections, edits and hover feedback. It also keeps
 * the link and math previews and the per-line markdown cleanup in step with cursor moves.
 * OnPointerMoved tracks how far the pointer has gone since the press and sends each move to one
 * active gesture: a drag within a selection, an image resize, a table control drag, a selection
 * handle drag or plain range selection. OnPointerUp finishes whichever gesture is active, in a
 * fixed priority; when no gesture is active, it treats the release as a click on a checkbox, link
 * or misspelled word. State such as imageResizingState, tableControlDraggingState,
 * selectionHandleBeingDragged and didDragToAdjustSelection carries a gesture from the moves to the
 * release. The selection helpers first build a new CursorState and only then apply it to
 * CursorInfo.
 */
using Keza.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
	public partial class KezaSheet : IKezaSheet, IDisposable
	{
		/// <summary>
		/// Ends a press by checking gestures in priority order and returning after the first that
		/// applies: drag within a selection, selection adjustment, image resize, column resize,
		/// column or row drag, and finally a plain click.
		/// </summary>
		public void OnPointerUp(float x, float y)
		{
			// Reset before the pressing check, so a release with no matching press still clears
			// the distance used to decide dragging.
			this.maxMoveDistanceWhilePointerDown = 0f;
			if (!this.IsPointerPressing)
			{
				return;
			}

			this.IsPointerPressing = false;
			this.selectionHandleBeingDragged = null;

			// A press that began inside a selection is a click when no selection drag followed,
			// and a drop otherwise; the drag feedback is cleared in both cases.
			if (this.IsDragStartedWithinSelection)
			{
				bool isClickWithinSelection = this.IsDragStartedWithinSelection && !this.IsDraggingSelection;
				this.IsDragStartedWithinSelection = false;
				if (isClickWithinSelection)
				{
					// The click is replayed here, on release, as a single click with no modifiers.
					this.ClickAt(x, y, 1, 0, false, false, false, false, out _);
				}
				else
				{
					this.CompleteInternalDragOperation();
				}
				this.SetDragFeedback(null, null);
				return;
			}

			if (this.didDragToAdjustSelection)
			{
				// A drag that changed the selection swaps its side once on release; the flag is
				// then cleared so the next press starts fresh.
				this.CursorInfo.SwapSelectionSide();
				this.didDragToAdjustSelection = false;
				return;
			}

			// On release the image's address text is rewritten with a new width percentage, and
			// the sequence's old rect is redrawn.
			if (this.imageResizingState.IsResizing)
			{
				this.SetNeedsDisplay(this.imageResizingState.Rect);
				TextSequence imageSequence = this.imageResizingState.SourceHandle.TextSequence;
				string sequenceText = imageSequence.Text;
				// Uses the first occurrence of the resource text in the sequence, so the text
				// before and after it is kept around the rewritten address.
				int resourceIndex = sequenceText.IndexOf(imageSequence.ResourceText);
				string textBefore = sequenceText.Substring(0, resourceIndex);
				string textAfter = sequenceText.Substring(resourceIndex + imageSequence.ResourceText.Length);
				ImageAddressInfo addressInfo = new ImageAddressInfo(imageSequence.ResourceText);
				// Rounds to the nearest multiple of 5 percent, capped at 100. Example: a size
				// product of 0.63 gives 12.6 + 0.5 = 13.1, truncated to 13, times 5 = 65; a
				// product of 1.4 is capped to 1, giving 20 × 5 = 100.
				int widthPercentage = (int)(Math.Min(1f, imageSequence.Image.MaxSizeRelativeToWidth * this.imageResizingState.SizeRatio) * 20f + 0.5) * 5;
				addressInfo.WidthPercentage = widthPercentage;
				// Replaces the whole sequence range from Position to PositionEnd with the rebuilt
				// text, so only the address changes.
				this.InsertTextReplacingRange(textBefore + addressInfo.Address + textAfter, imageSequence.Position, imageSequence.PositionEnd, out _, false);
				this.imageResizingState.Clear();
				return;
			}

			if (this.tableControlDraggingState.IsResizingColumn)
			{
				TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(this.tableControlDraggingState.SourceTableControl.TextPosition.LogicalLineNumber);
				TableAttributes tableAttributes = tableInfo.GetTableAttributes();
				int resizedColumn = this.tableControlDraggingState.SourceTableControl.Location.Column;
				// When the table is wider than the available width less one unit per column, every
				// column's width is written. The resized column gains DeltaX and its right
				// neighbour loses the same amount, so the total width stays the same.
				if (tableInfo.GetTableWidth() > this.AvailableWidth - tableInfo.Columns)
				{
					for (int column = 0; column < tableInfo.Columns; column++)
					{
						// Stored widths are the cached width less twice TableCellPadding. Example:
						// cached 120, padding 4, DeltaX 30 gives 112 + 30 = 142 for the resized
						// column; a neighbour cached at 100 gives 92 − 30 = 62.
						int columnWidth = tableInfo.GetColumnWidth(column) - this.TableCellPadding * 2;
						if (column == resizedColumn)
						{
							columnWidth += (int)this.tableControlDraggingState.DeltaX;
						}
						else if (column == resizedColumn + 1)
						{
							columnWidth -= (int)this.tableControlDraggingState.DeltaX;
						}
						tableAttributes.SetColumnWidth(column, columnWidth);
					}
				}
				else
				{
					// In a table that fits, only the dragged column is set, and the other columns
					// keep whatever attributes they already had.
					tableAttributes.SetColumnWidth(resizedColumn, tableInfo.GetColumnWidth(resizedColumn) - this.TableCellPadding * 2 + (int)this.tableControlDraggingState.DeltaX);
				}
				this.KezaOrganizer.SetTableAttributes(tableAttributes);
				this.SetNeedsDisplay(this.tableControlDraggingState.SourceTableControl.RectVisual);
				this.tableControlDraggingState.Clear();
				return;
			}

			if (this.tableControlDraggingState.IsDraggingColumnOrRow)
			{
				this.SetNeedsDisplay(this.tableControlDraggingState.GetFeedbackRect());
				TableControl sourceControl = this.tableControlDraggingState.SourceTableControl;
				// A press and release on a column or row control without moving selects that
				// entire column or row.
				if (this.tableControlDraggingState.IsClick)
				{
					TableInfo tableInfo = this.ViewInfoCache.GetTableInfo(sourceControl.TextPosition.LogicalLineNumber);
					int startColumn;
					int endColumn;
					int startRow;
					int endRow;
					if (sourceControl.IsColumnControl)
					{
						startRow = 0;
						endRow = tableInfo.Rows - 1;
						startColumn = endColumn = sourceControl.Location.Column;
					}
					else
					{
						// A row selection spans columns 1 through Columns − 2, leaving out the
						// first and last column indexes.
						startColumn = 1;
						endColumn = tableInfo.Columns - 2;
						startRow = endRow = sourceControl.Location.Row;
					}
					TextPosition selectionStart = tableInfo.GetCellRange(startColumn, startRow).Start;
					TextPosition selectionEnd = tableInfo.GetCellRange(endColumn, endRow).End;
					this.KezaOrganizer.SetSelection(selectionStart, selectionEnd, true);
				}
				else if (this.tableControlDraggingState.IsDragGoingToMoveColumnOrRow())
				{
					if (sourceControl.IsColumnControl)
					{
						int destinationColumn = this.tableControlDraggingState.GetDestinationColumn();
						// Moving past the source shifts later indexes down by one once the source
						// is taken out. Example: source 2 dropped at 5 becomes 4, a move of +2;
						// dropping at 1 stays 1, a move of −1.
						if (destinationColumn > sourceControl.Location.Column)
						{
							destinationColumn--;
						}
						// The column move passes Location.Column − 1 as its index, while the row
						// move below passes Location.Row unchanged.
						this.MoveTableColumn(sourceControl.TextPosition, sourceControl.Location.Column - 1, destinationColumn - sourceControl.Location.Column);
					}
					else
					{
						int destinationRow = this.tableControlDraggingState.GetDestinationRow();
						if (destinationRow > sourceControl.Location.Row)
						{
							destinationRow--;
						}
						this.MoveTableRow(sourceControl.TextPosition, sourceControl.Location.Row, destinationRow - sourceControl.Location.Row);
					}
				}
				this.tableControlDraggingState.Clear();
				return;
			}

			// Click actions run only when no drag happened and the press was marked actionable.
			// The hit test must land inside a sequence, not merely near it.
			if (!this.IsDragging && this.isActionableIfClick)
			{
				TextPosition position = this.sheetGeometry.GetTextPositionFromPoint(x, y, false, out TextSequence textSequence, out _, out bool isInsideSequence);
				if (textSequence != null && isInsideSequence)
				{
					// With the preference on and no selection, tapping a misspelled word selects
					// it instead of placing the caret, and nothing else runs.
					if (KezaPreferences.SelectIncorrectWordWhenTapped && this.CursorInfo != null && !this.CursorInfo.SelectionExists &&
					    textSequence.IsOffsetInMisspelledWord(position.Offset, out int wordStart, out int wordEnd))
					{
						TextPosition wordStartPosition = new TextPosition(position.LogicalLineNumber, wordStart);
						TextPosition wordEndPosition = new TextPosition(position.LogicalLineNumber, wordEnd);
						this.KezaOrganizer.SetSelection(wordStartPosition, wordEndPosition, false);
						return;
					}

					if (textSequence.IsSymbols)
					{
						if (textSequence.Text == "-" || textSequence.Text == "+")
						{
							// The checkbox toggles only if the press started on this same symbol,
							// so sliding onto a checkbox and releasing does nothing; either way
							// the release stops here.
							if (this.positionOfPressedCheckbox == textSequence.Position)
							{
								string toggledSymbol = textSequence.Text == "-" ? "+" : "-";
								// The one-character delete and the insert of the other symbol are
								// bracketed by grouping calls under the same key.
								this.StartGroupingActions("OnPointerUp", false);
								this.Document.DeleteText(textSequence.Position, TextPosition.FromPosition(textSequence.Position, 1), this.CursorState, out _, false);
								this.Document.InsertText(textSequence.Position, toggledSymbol, this.CursorState, out _, out _, false);
								this.StopGroupingActions("OnPointerUp");
							}
							return;
						}
					}
					else
					{
						if (textSequence.IsLink || textSequence.IsBrainLink)
						{
							// Uses the Control and Cmd states captured at pointer-down, not those
							// at release; without the modifiers a link click still returns so the
							// caret logic is skipped.
							if (this.AreModifiersForFollowLinkMet(this.isControlWhenPointerDowned, this.isCmdWhenPointerDowned))
							{
								this.KezaOrganizer.OnLinkClicked(textSequence.LinkText, x, y, position);
							}
							return;
						}

						if (textSequence.IsLinkText || textSequence.IsImplicitLinkText)
						{
							bool modifiersMet = this.AreModifiersForFollowLinkMet(this.isControlWhenPointerDowned, this.isCmdWhenPointerDowned);
							// For link text, WillFollowLink decides using the modifier result, so
							// a link may be followed with or without modifiers depending on that
							// rule.
							if (this.WillFollowLink(modifiersMet, textSequence))
							{
								this.KezaOrganizer.OnLinkClicked(textSequence.LinkText, x, y, position);
							}
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Fills the press state, shift-at-press and select mode from the sheet's current fields
		/// and forwards to the full overload.
		/// </summary>
		public void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
		{
			SKPoint pointerLocation = new SKPoint(x, y);
			this.OnPointerMoved(x, y, pointerLocation, this.IsPointerPressing, this.IsShiftDownAtPointerDown, this.PointerSelectMode, isShift, isControl, isAlt, isCmd, isScroll);
		}

		public void OnPointerExited()
		{
			// This clears only the backing flag; the getter still reports true while the
			// always-show preference is on.
			this.ShowCollapseButtons = false;
		}

		/// <summary>
		/// Handles both drags and hovering. Every path that reaches the end records the pointer's
		/// text position for the next hover comparison.
		/// </summary>
		public void OnPointerMoved(float x, float y, SKPoint pointerLocation, bool isPointerPressing, bool isShiftDownAtPointerDown,
			PointerSelectMode pointerSelectMode, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
		{
			this.lastPointerX = x;
			this.lastPointerY = y;
			// The press state is passed to the hit test, so drags and hovers may map the same
			// point to different positions.
			TextPosition pointerPosition = this.sheetGeometry.GetTextPositionFromPoint(x, y, isPointerPressing);

			if (isPointerPressing)
			{
				SKPoint moveVector = new SKPoint(this.PointerDownPoint.X - x, this.PointerDownPoint.Y - y);
				float moveDistance = moveVector.Length;
				// Read before the maximum distance is raised, so the check below can see the move
				// on which IsDragging first turns true.
				bool wasDragging = this.IsDragging;
				if (moveDistance > this.maxMoveDistanceWhilePointerDown)
				{
					this.maxMoveDistanceWhilePointerDown = moveDistance;
				}

				if (!this.IsDragging)
				{
					// This early return also skips storing lastPointerTextPosition at the end.
					return;
				}

				if (!wasDragging && this.IsDragging)
				{
					// At drag start the selected lines are redrawn so the selection can switch to
					// its drag appearance.
					this.SetNeedsDisplay(this.CursorState.SelectionStart.LogicalLineNumber, this.CursorState.SelectionEnd.LogicalLineNumber);
					// A press on a draggable range turns that range into the selection, with
					// Select at its end, before the drag is reported.
					if (this.PressedOnDraggableRange != null)
					{
						this.BeginPossibleCursorChange();
						this.CursorInfo.Left = this.PressedOnDraggableRange.Start;
						this.CursorInfo.Right = this.PressedOnDraggableRange.End;
						this.CursorInfo.Select = this.PressedOnDraggableRange.End;
						this.EndPossibleCursorChange(false, false);
						this.IsDragStartedWithinSelection = true;
					}

					if (this.IsDragStartedWithinSelection)
					{
						this.KezaOrganizer.OnDragStarted(new TextRange(this.CursorInfo.SelectionStart, this.CursorInfo.SelectionEnd));
					}
				}

				if (this.IsDragStartedWithinSelection)
				{
					this.OnPointerDrag(x, y);
				}
				else if (this.positionOfPressedCheckbox == null)
				{
					if (this.imageResizingState.IsResizing)
					{
						// The old rect is invalidated before the update and the new one after, so
						// the previous frame is erased and the new one drawn.
						this.SetNeedsDisplay(this.imageResizingState.Rect);
						this.imageResizingState.DragTo(x, y);
						this.SetNeedsDisplay(this.imageResizingState.Rect);
					}
					else if (this.tableControlDraggingState.IsDragging)
					{
						this.SetNeedsDisplay(this.tableControlDraggingState.GetFeedbackRect());
						this.tableControlDraggingState.DragTo(x, y);
						this.SetNeedsDisplay(this.tableControlDraggingState.GetFeedbackRect());
					}
					else if (this.selectionHandleBeingDragged != null)
					{
						this.BeginPossibleCursorChange();
						SKRect cursorRect = this.sheetGeometry.GetCursorRectFromTextPosition(pointerPosition);
						// The gap above or below the line grows with line spacing beyond 0.9.
						// Example: spacing 1.5 and a cursor 20 high give 12, plus half height 10,
						// so the target is offset 22 from y.
						float lineGap = (this.KezaOrganizer.LineSpacing - 0.9f) * cursorRect.Height;
						float halfCursorHeight = cursorRect.Height / 2f;
						if (this.selectionHandleBeingDragged.WhichEndOfSelection == SelectionHandle.SelectionEnd.Start)
						{
							TextPosition selectionEnd = this.KezaOrganizer.CursorState.SelectionEnd;
							TextPosition latestStart = this.Document.CalculateTextPositionAtDistance(selectionEnd, -1, true);
							// The start handle probes above the finger with the BothBottom style
							// and below it otherwise; the end handle below always probes above.
							float targetY = KezaPreferences.SelectionDragHandles == SelectionDragHandlesStyle.BothBottom
								? y - halfCursorHeight - lineGap
								: y + halfCursorHeight + lineGap;
							// pointerPosition is reassigned here, so the shifted position, not the
							// raw one, is stored as the last pointer position.
							TextPosition newStart = pointerPosition = this.sheetGeometry.GetTextPositionFromPoint(x, targetY, true);
							// The start may come no later than one character before the end, so
							// the selection never collapses or inverts.
							if (pointerPosition > latestStart)
							{
								newStart = latestStart;
							}
							this.KezaOrganizer.SetSelection(newStart, selectionEnd, false);
						}
						else
						{
							TextPosition selectionStart = this.KezaOrganizer.CursorState.SelectionStart;
							TextPosition earliestEnd = this.Document.CalculateTextPositionAtDistance(selectionStart, 1, true);
							float targetY = y - halfCursorHeight - lineGap;
							TextPosition newEnd = pointerPosition = this.sheetGeometry.GetTextPositionFromPoint(x, targetY, true);
							// The end is kept at least one character after the start, for the same
							// reason.
							if (newEnd < earliestEnd)
							{
								newEnd = earliestEnd;
							}
							this.KezaOrganizer.SetSelection(selectionStart, newEnd, false);
						}
						this.EndPossibleCursorChange(true, true);
					}
					else if (!this.Document.GetOutOfBoundsLinkAtCursor(this.CursorState, out _))
					{
						this.BeginPossibleCursorChange();
						// A drag after a shift-press moves only Left/Right to the pointer and
						// leaves Select as the anchor; otherwise Select follows the pointer by
						// mode.
						if (!isShiftDownAtPointerDown)
						{
							this.UpdateSelectionBasedOnPointerDrag(x, y, pointerSelectMode);
						}
						else
						{
							this.CursorInfo.Left = this.CursorInfo.Right = pointerPosition;
						}
						// OR-ed so the flag stays set once any move in this press changes the
						// cursor; OnPointerUp consumes and clears it.
						this.didDragToAdjustSelection |= this.EndPossibleCursorChange(false, true);
					}
				}
			}
			else
			{
				// Hovering: the cursor shape is picked only while the pointer is in the visible
				// rect, and the math preview and link popup take precedence over text.
				InteractionControl hoveredControl = this.interactionControlsManager.GetInteractionControlFromPoint(x, y);
				if (this.KezaWrapperView.GetVisibleRect().Contains(pointerLocation.X, pointerLocation.Y))
				{
					if (this.mathPreviewRect.Contains(x, y))
					{
						this.KezaWrapperView.SetCursor(CursorType.Arrow);
					}
					else if (this.linkTargetPopupRect.Contains(x, y))
					{
						this.KezaWrapperView.SetCursor(CursorType.PointingHand);
					}
					else
					{
						this.sheetGeometry.GetTextPositionFromPoint(x, y, false, out TextSequence hoveredSequence, out _, out bool isInsideSequence);
						if (hoveredSequence != null && isInsideSequence)
						{
							// Hover uses the live modifier keys, so the hand cursor appears or
							// disappears as keys change.
							bool modifiersMet = this.AreModifiersForFollowLinkMet(isControl, isCmd);
							bool willFollowLink = this.WillFollowLink(modifiersMet, hoveredSequence);
							if (hoveredSequence.IsLink || hoveredSequence.IsBrainLink)
							{
								this.KezaWrapperView.SetCursor(CursorType.PointingHand);
							}
							else if ((hoveredSequence.IsLinkText || hoveredSequence.IsImplicitLinkText) && willFollowLink)
							{
								this.KezaWrapperView.SetCursor(CursorType.PointingHand);
							}
							else if (hoveredSequence.IsSymbols && (hoveredSequence.Text == "-" || hoveredSequence.Text == "+"))
							{
								this.KezaWrapperView.SetCursor(CursorType.Arrow);
							}
							else
							{
								this.KezaWrapperView.SetCursor(this.KezaOrganizer.DoNotShowTextCursor ? CursorType.Arrow : CursorType.IBeam);
							}
						}
						else
						{
							this.KezaWrapperView.SetCursor(this.KezaOrganizer.DoNotShowTextCursor ? CursorType.Arrow : CursorType.IBeam);
						}

						// Any interaction control under the pointer overrides the text-based
						// choice with an arrow.
						if (hoveredControl != null)
						{
							this.KezaWrapperView.SetCursor(CursorType.Arrow);
						}
					}

					// The line highlight is updated only in multi-line documents, for moves not
					// caused by scrolling, and only when the logical line differs from the last
					// one.
					if (!this.Document.IsSingleLine && !isScroll)
					{
						if (this.lastPointerTextPosition == null || this.lastPointerTextPosition.LogicalLineNumber != pointerPosition.LogicalLineNumber)
						{
							this.lastHighlightedLine = pointerPosition.LogicalLineNumber;
							if (!this.KezaOrganizer.DisableLineHighlightOnHover && KezaPreferences.HighlightLinesOnHover &&
							    !this.Document.IsOutOfBounds(this.lastHighlightedLine, true))
							{
								this.HighlightLogicalLine(this.lastHighlightedLine);
							}
						}
					}
				}

				if (KezaPreferences.AlwaysShowOutlineCollapseButtons || this.KezaWrapperView.GetVisibleRect().Contains(pointerLocation.X, pointerLocation.Y))
				{
					// With hover display enabled, the buttons show only while x, measured from
					// XOffset, is inside the collapse margin.
					if (KezaPreferences.AlwaysShowOutlineCollapseButtons ||
					    (KezaPreferences.ShowCollapseButtonsOnMouseOver && x - this.XOffset < KezaViewConstants.ShowCollapseControlsInMargin))
					{
						// −1 means no line's button is hovered; it is used when the line under the
						// pointer cannot collapse others.
						int hoveredCollapseLine = -1;
						if (this.Document.LineCanCollapseOthers(pointerPosition.LogicalLineNumber))
						{
							hoveredCollapseLine = pointerPosition.LogicalLineNumber;
						}
						this.SetHoveredCollapseButtonLine(hoveredCollapseLine);
						this.ShowCollapseButtons = true;
					}
					else
					{
						this.ShowCollapseButtons = false;
					}
				}

				// Both kinds of control are tracked through SetHoveredTableControl, and anything
				// else clears the hover.
				if (hoveredControl is TableInsertCommandButton insertCommandButton)
				{
					this.SetHoveredTableControl(insertCommandButton);
				}
				else if (hoveredControl is TableControl tableControl)
				{
					this.SetHoveredTableControl(tableControl);
				}
				else
				{
					this.SetHoveredTableControl(null);
				}
			}

			this.lastPointerTextPosition = pointerPosition;
		}

		/// <summary>
		/// Scans every drop position of the section and returns the one whose absolute text
		/// distance to the pointer is smallest. Ties keep the earlier position because the test is
		/// strict, and an empty list returns null.
		/// </summary>
		private TextPosition GetClosestDropPosition(Guid sectionId, float x, float y)
		{
			List<TextPosition> dropPositions = this.Document.GetDropPositions(sectionId);
			TextPosition pointerPosition = this.sheetGeometry.GetTextPositionFromPoint(x, y, false);
			int closestDistance = int.MaxValue;
			TextPosition closestPosition = null;
			foreach (TextPosition dropPosition in dropPositions)
			{
				int distance = Math.Abs(this.Document.GetDistanceBetweenTextPositions(dropPosition, pointerPosition));
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closestPosition = dropPosition;
				}
			}
			return closestPosition;
		}

		/// <summary>
		/// The always-show preference forces the getter to true; the setter stores only the hover
		/// state.
		/// </summary>
		private bool ShowCollapseButtons
		{
			get
			{
				return KezaPreferences.AlwaysShowOutlineCollapseButtons || this.showCollapseButtons;
			}
			set
			{
				// Compares with the backing field, so repeated sets during hovering skip the full
				// redraw.
				if (value == this.showCollapseButtons)
				{
					return;
				}

				this.showCollapseButtons = value;
				if (!this.showCollapseButtons)
				{
					// Hiding forgets the hovered line, so the next show redraws its hover rect
					// afresh.
					this.lastHoveredCollapseButtonLine = -1;
				}
				this.SetNeedsDisplay(0, true, 0f);
			}
		}

		/// <summary>
		/// Redraws the old and new hovered lines' highlight rects; −1 stands for no line and is
		/// never redrawn.
		/// </summary>
		private void SetHoveredCollapseButtonLine(int lineNum)
		{
			if (this.lastHoveredCollapseButtonLine == lineNum)
			{
				return;
			}

			if (this.lastHoveredCollapseButtonLine != -1)
			{
				this.SetNeedsDisplay(this.GetLineHighlightRect(this.lastHoveredCollapseButtonLine));
			}

			if (lineNum != -1)
			{
				this.SetNeedsDisplay(this.GetLineHighlightRect(lineNum));
			}

			this.lastHoveredCollapseButtonLine = lineNum;
		}

		private void SetHoveredTableControl(TableControl tableControl)
		{
			// Compared by reference, so a different control object on the same cell still counts
			// as a change.
			if (ReferenceEquals(this.lastHoveredTableControl, tableControl))
			{
				return;
			}

			// Controls whose line number is −1 are not redrawn.
			if (this.lastHoveredTableControl != null && this.lastHoveredTableControl.TextPosition.LogicalLineNumber != -1)
			{
				this.SetNeedsDisplay(this.lastHoveredTableControl.RectVisual);
			}

			if (tableControl != null && tableControl.TextPosition.LogicalLineNumber != -1)
			{
				this.SetNeedsDisplay(tableControl.RectVisual);
			}

			this.lastHoveredTableControl = tableControl;
		}

		public void DeselectWhitespaceAndPunctuation()
		{
			this.Deselect(true, true);
		}

		public void DeselectWhitespace()
		{
			this.Deselect(true, false);
		}

		/// <summary>
		/// Trims leading and trailing whitespace and/or punctuation from a selection. It returns
		/// the input instance when the selection is empty or holds nothing but trimmed characters.
		/// Example: in "a hello, b" selecting offsets 1–9 with both flags gives 2–7, "hello".
		/// </summary>
		private CursorState Deselect(CursorState cursorState, bool whitespace, bool punctuation)
		{
			if (cursorState.SelectionStart == cursorState.SelectionEnd)
			{
				return cursorState;
			}

			bool isSelectAtStart = cursorState.SelectionStart == cursorState.Select;
			bool hasRange = cursorState.Left != cursorState.Right;
			TextPosition start = cursorState.SelectionStart;
			TextPosition end = cursorState.SelectionEnd;

			// Walks start forward while it sits at a line end or on a trimmed character, so line
			// breaks are always skipped.
			for (; start < end; start = this.Document.CalculateTextPositionAtDistance(start, 1, true))
			{
				string line = this.Document.GetLogicalLine(start.LogicalLineNumber);
				if (start.Offset < line.Length &&
				    (!whitespace || !WordBreaker.IsWhitespace(line[start.Offset])) &&
				    (!punctuation || !WordBreaker.IsPunctuation(line[start.Offset])))
				{
					break;
				}
			}

			if (start >= end)
			{
				return cursorState;
			}

			// Walks end back while it sits at offset 0 or the character before it is trimmed.
			while (end > start)
			{
				string line = this.Document.GetLogicalLine(end.LogicalLineNumber);
				if (end.Offset > 0 &&
				    (!whitespace || !WordBreaker.IsWhitespace(line[end.Offset - 1])) &&
				    (!punctuation || !WordBreaker.IsPunctuation(line[end.Offset - 1])))
				{
					break;
				}
				end = this.Document.CalculateTextPositionAtDistance(end, -1, true);
			}

			if (end <= start)
			{
				return cursorState;
			}

			// Validation nudges start left and end right, off positions the document does not
			// allow.
			start = this.Document.ValidateTextPosition(start, DirectionPreference.Left, false, false, false, false);
			end = this.Document.ValidateTextPosition(end, DirectionPreference.Right, false, false, false, false);

			CursorInfo newCursorInfo = new CursorInfo();
			// Keeps Select on the same side as before. A range selection keeps its range;
			// otherwise Left and Right collapse at the end opposite Select, matching the input's
			// shape.
			newCursorInfo.Select = isSelectAtStart ? start : end;
			if (hasRange)
			{
				newCursorInfo.Left = start;
				newCursorInfo.Right = end;
			}
			else
			{
				newCursorInfo.Left = newCursorInfo.Right = isSelectAtStart ? end : start;
			}
			return new CursorState(newCursorInfo);
		}

		private void Deselect(bool whitespace, bool punctuation)
		{
			// Applies the trim to the live cursor and marks the ideal caret X for recomputation so
			// vertical moves start from the new position.
			CursorState newCursorState = this.Deselect(this.CursorState, whitespace, punctuation);
			if (newCursorState == this.CursorState)
			{
				return;
			}

			this.BeginPossibleCursorChange();
			this.CursorInfo.Set(newCursorState);
			this.EndPossibleCursorChange(false, true);
			this.ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
		}

		/// <summary>
		/// Finds the word next to a caret with no selection and leaves newCursorState null when
		/// nothing should be selected. endAfterWordStart and startBeforeWordEnd show whether the
		/// caret ends the previous word or starts the next one.
		/// </summary>
		private void GetAdjacentTextPositions(CursorState cursorState, bool doNothingIfSurroundedByWhitespaceOrTablePipes, bool skipAnimation, out CursorState newCursorState)
		{
			newCursorState = null;
			if (cursorState.SelectionExists)
			{
				logger.Info(LogMessage.Create("Attempting to select adjacent text while a selection already exists. Ignoring."));
				return;
			}

			TextPosition position = cursorState.SelectionStart;
			string line = this.Document.GetLogicalLine(position.LogicalLineNumber);

			if (doNothingIfSurroundedByWhitespaceOrTablePipes)
			{
				// Line start and line end count as whitespace, so an empty line or an isolated
				// caret selects nothing.
				bool isWhitespaceBefore = position.Offset == 0 || WordBreaker.IsWhitespace(line[position.Offset - 1]);
				bool isWhitespaceAfter = position.Offset == line.Length || WordBreaker.IsWhitespace(line[position.Offset]);
				if (isWhitespaceBefore && isWhitespaceAfter)
				{
					return;
				}

				bool isPipeBefore = position.Offset > 0 && line[position.Offset - 1] == '|';
				bool isPipeAfter = position.Offset < line.Length && line[position.Offset] == '|';
				if (isPipeBefore && isPipeAfter)
				{
					return;
				}
			}

			// At offset 0 the start is the caret itself instead of a word move, which could
			// otherwise step onto the previous line.
			TextPosition wordStart = position.Offset == 0 ? position : this.MovePositionByWordUnvalidated(position, -1, true);
			TextPosition wordEnd = this.MovePositionByWordUnvalidated(position, 1, true);
			wordStart = this.KezaOrganizer.ValidateTextPosition(wordStart, DirectionPreference.Left, this.HideSystemText, false, false, false);
			wordEnd = this.KezaOrganizer.ValidateTextPosition(wordEnd, DirectionPreference.Right, this.HideSystemText, false, false, false);
			TextPosition endAfterWordStart = this.MovePositionByWordUnvalidated(wordStart, 1, true);
			endAfterWordStart = this.KezaOrganizer.ValidateTextPosition(endAfterWordStart, DirectionPreference.Right, this.HideSystemText, false, false, false);
			TextPosition startBeforeWordEnd = this.MovePositionByWordUnvalidated(wordEnd, -1, true);
			startBeforeWordEnd = this.KezaOrganizer.ValidateTextPosition(startBeforeWordEnd, DirectionPreference.Left, this.HideSystemText, false, false, false);

			CursorInfo newCursorInfo = new CursorInfo();
			bool isSurroundedByHiddenText = false;
			// The caret ends one word and starts another. Hidden neighbours are found by
			// validating the positions one before and one after; a position that moves is hidden.
			if (position == startBeforeWordEnd && position == endAfterWordStart)
			{
				bool isHiddenBefore = this.KezaOrganizer.ValidateTextPosition(TextPosition.FromPosition(position, -1), DirectionPreference.None, this.HideSystemText, false, false, false) != TextPosition.FromPosition(position, -1);
				bool isHiddenAfter = this.KezaOrganizer.ValidateTextPosition(TextPosition.FromPosition(position, 1), DirectionPreference.None, this.HideSystemText, false, false, false) != TextPosition.FromPosition(position, 1);
				if (isHiddenBefore && isHiddenAfter)
				{
					// Hidden text on both sides gives no selection at all.
					isSurroundedByHiddenText = true;
				}
				else if (isHiddenBefore)
				{
					newCursorInfo.Left = position;
					newCursorInfo.Right = wordEnd;
					newCursorInfo.Select = position;
				}
				else if (isHiddenAfter)
				{
					newCursorInfo.Left = wordStart;
					newCursorInfo.Right = position;
					newCursorInfo.Select = wordStart;
				}
				else if (position.Offset > 0 && WordBreaker.IsWordCharacter(line[position.Offset - 1]))
				{
					newCursorInfo.Left = wordStart;
					newCursorInfo.Right = position;
					newCursorInfo.Select = wordStart;
				}
				else
				{
					newCursorInfo.Left = position;
					newCursorInfo.Right = wordEnd;
					newCursorInfo.Select = position;
				}
			}
			else if (position == endAfterWordStart)
			{
				newCursorInfo.Left = wordStart;
				newCursorInfo.Right = position;
				newCursorInfo.Select = wordStart;
			}
			else if (position == startBeforeWordEnd)
			{
				newCursorInfo.Left = position;
				newCursorInfo.Right = wordEnd;
				newCursorInfo.Select = position;
			}
			else
			{
				// The caret is inside a word, so the whole word from wordStart to wordEnd is
				// selected, with Select at its left edge.
				newCursorInfo.Left = wordStart;
				newCursorInfo.Right = wordEnd;
				newCursorInfo.Select = wordStart;
			}

			if (!isSurroundedByHiddenText)
			{
				newCursorState = new CursorState(newCursorInfo);
			}
		}

		public void SelectAdjacentText(bool doNothingIfSurroundedByWhitespaceOrTablePipes, bool skipAnimation = false)
		{
			this.GetAdjacentTextPositions(this.CursorState, doNothingIfSurroundedByWhitespaceOrTablePipes, skipAnimation, out CursorState newCursorState);
			if (newCursorState != null)
			{
				// Animation is skipped only on request, and the ideal caret X is refreshed as in
				// Deselect.
				this.SetCursorState(newCursorState, !skipAnimation);
				this.ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
			}
		}

		/// <summary>
		/// Moves Select toward the pointer while the anchor, the selection end opposite Select,
		/// stays put. Word and line modes snap outward, away from the anchor.
		/// </summary>
		private void UpdateSelectionBasedOnPointerDrag(float x, float y, PointerSelectMode pointerSelectMode)
		{
			TextPosition pointerPosition = this.sheetGeometry.GetTextPositionFromPoint(x, y, false);
			TextPosition anchor = this.CursorInfo.SelectionStart;
			if (this.CursorInfo.SelectionStart == this.CursorInfo.Select)
			{
				anchor = this.CursorInfo.SelectionEnd;
			}

			TextPosition newSelect;
			if (KezaPreferences.DisablePointerSelectModes)
			{
				newSelect = pointerPosition;
			}
			else
			{
				switch (pointerSelectMode)
				{
					case PointerSelectMode.Word:
						if (pointerPosition < anchor)
						{
							newSelect = this.MovePositionByWordUnvalidated(pointerPosition, -1, true);
						}
						else
						{
							newSelect = this.MovePositionByWordUnvalidated(pointerPosition, 1, true);
						}
						break;
					case PointerSelectMode.Line:
						if (pointerPosition < anchor)
						{
							newSelect = this.MovePositionByLine(pointerPosition, -1);
						}
						else
						{
							newSelect = this.MovePositionByLine(pointerPosition, 1);
						}
						break;
					default:
						newSelect = pointerPosition;
						break;
				}
			}

			// The direction preference comes from the old Select relative to Left/Right: right
			// when past Right, left when before Left, and none when inside the range.
			DirectionPreference direction = this.CursorInfo.Select > this.CursorInfo.Right
				? DirectionPreference.Right
				: this.CursorInfo.Select < this.CursorInfo.Left ? DirectionPreference.Left : DirectionPreference.None;
			this.CursorInfo.Select = this.KezaOrganizer.ValidateTextPosition(newSelect, direction, this.HideSystemText, false, false, false);
		}

		/// <summary>
		/// Invalidates the previous popup rect first. A position outside the document's lines only
		/// clears the popup.
		/// </summary>
		private void RefreshDisplayForLinkPreview(TextPosition position)
		{
			if (this.linkTargetPopupRect != SKRect.Empty)
			{
				this.SetNeedsDisplay(this.linkTargetPopupRect);
			}

			if (position.LogicalLineNumber < 0 || position.LogicalLineNumber >= Document.LineCount)
			{
				return;
			}


			GetLinkAt(position, out var _, out var linkDestination, out var linkStartPosition,
				out var linkEndPosition, out var isSectionHeaderLinkBroken);

			if (!string.IsNullOrEmpty(linkDestination))
			{
				// Not null, so we need a preview
				SKRect newRect = this.DrawLinkTargetPopupWindow(null, linkDestination, linkStartPosition, linkEndPosition);
				this.SetNeedsDisplay(newRect);
			}
		}
		/// <summary>
		/// Works like the link version: the old preview rect is invalidated, and a new one is added
		/// only when there is math at the position.
		/// </summary>
		private void RefreshDisplayForMathPreview(TextPosition position)
		{
			if (this.mathPreviewRect != SKRect.Empty)
			{
				this.SetNeedsDisplay(this.mathPreviewRect);
			}

			if (position.LogicalLineNumber < 0 || position.LogicalLineNumber >= Document.LineCount)
			{
				return;
			}

			string mathEquation = this.GetMathAt(position);
			if (mathEquation != null)
			{
				// Not null, so we need a preview
				SKRect newRect = this.DrawMathPreview(null, mathEquation, position);
				this.SetNeedsDisplay(newRect);
			}
		}

		/// <summary>
		/// Runs after each cursor move. It restarts the caret blink timing, updates the link and
		/// math previews when their positions change, and then tries the pending line cleanup.
		/// </summary>
		private void CursorMoved()
		{
			this.lastCursorMoveTime = DateTime.UtcNow;
			this.isCursorHidden = false;

			if (this.ViewInfoCache != null)
			{
				TextPosition linkPreviewPosition = TextPosition.Undefined;
				// A link preview is shown only for a caret, not a selection. The caret must be at
				// neither edge of the link, unless the link is a broken section header link.
				if (!this.CursorState.SelectionExists)
				{
					this.GetLinkAt(this.CursorState.SelectionStart, out _, out string linkDestination, 
						out var linkStartPosition, out var linkEndPosition, out var isSectionHeaderLinkBroken);
					if (!string.IsNullOrEmpty(linkDestination))
					{
						if ((this.CursorState.SelectionStart != linkStartPosition &&
						     this.CursorState.SelectionEnd != linkEndPosition) || isSectionHeaderLinkBroken)
						{
							linkPreviewPosition = this.CursorState.SelectionStart;
						}
					}
				}

				// The popup is redrawn only when its position changes, so caret moves within the
				// same link do not repaint it.
				if (linkPreviewPosition != this.linkTargetPopupPosition)
				{
					this.RefreshDisplayForLinkPreview(linkPreviewPosition);
					this.linkTargetPopupPosition = linkPreviewPosition;
				}


				int lineNumber = this.CursorState.Left.LogicalLineNumber;
				string line = this.Document.GetLogicalLine(lineNumber);
				if (line != null)
				{
					TextPosition newMathPreviewPosition = TextPosition.Undefined;
					// Only the first math match on the caret line whose group 2 span contains the
					// caret counts, and both ends are inclusive.
					foreach (Match match in MarkdownParseUtilities.MathRx.Matches(line))
					{
						TextPosition startPos = new TextPosition(lineNumber, match.Groups[2].Index);
						TextPosition endPos = new TextPosition(lineNumber, match.Groups[2].Index + match.Groups[2].Length);
						if (startPos <= this.CursorState.Left && endPos >= this.CursorState.Left)
						{
							newMathPreviewPosition = startPos;
							break;
						}
					}

					if (newMathPreviewPosition != this.mathPreviewPosition)
					{
						// Both the newly previewed line and the previously previewed line, if it
						// still exists, are refreshed in the layout cache before the preview is
						// redrawn.
						if (newMathPreviewPosition != TextPosition.Undefined)
						{
							this.ViewInfoCache.RefreshLine(newMathPreviewPosition.LogicalLineNumber);
						}

						if (this.mathPreviewPosition != TextPosition.Undefined)
						{
							line = this.Document.GetLogicalLine(this.mathPreviewPosition.LogicalLineNumber);
							if (line != null)
							{
								this.ViewInfoCache.RefreshLine(this.mathPreviewPosition.LogicalLineNumber);
							}
						}
						this.RefreshDisplayForMathPreview(newMathPreviewPosition);
						this.mathPreviewPosition = newMathPreviewPosition;
					}
				}
			}

			// Cleanup runs last, after the previews have been updated for the new cursor position.
			this.CleanupCursorLine(false, ActionSource.User);
		}

		/// <summary>
		/// Rewrites a line the cursor has left, for user actions in markdown documents only.
		/// Passing ignoreCursorLine forces cleanup even while the cursor is still on that line.
		/// </summary>
		public void CleanupCursorLine(bool ignoreCursorLine, ActionSource actionSource)
		{
			if (!this.Document.IsMarkdown ||
			    this.LineThatMayNeedCleanup == -1 ||
				actionSource != ActionSource.User)
			{
				return;
			}
			
			// The cursor is now on a different line, we can cleanup the line we were just on
			if (ignoreCursorLine || this.LineThatMayNeedCleanup != this.CursorState.SelectionStart.LogicalLineNumber)
			{
				int lineNumber = this.LineThatMayNeedCleanup;
				// The pending line is cleared before any edit, so each line is cleaned at most
				// once even if the edits below move the cursor.
				this.LineThatMayNeedCleanup = -1;

				bool isEmpty = this.Document.GetLogicalLineLength(lineNumber) == 0;
				bool isCode = this.Document.IsCode(lineNumber);
				bool isOutOfBounds = this.Document.IsOutOfBounds(lineNumber, false);
				bool isReadOnly = this.Document.IsReadOnlyPosition(this.Document.GetLineStart(lineNumber), true, false);
				bool isMarkdownDisabled = !this.Document.IsMarkdownEnabled(this.Document.GetLineStart(lineNumber));
				// Empty, code, out-of-bounds, read-only and markdown-disabled lines are left
				// untouched.
				if (!isEmpty && !isCode && !isMarkdownDisabled && !isOutOfBounds && !isReadOnly)
				{
					// The helpers below take a caret at column 0 of the line, which tells them
					// which line to work on.
					CursorInfo lineStartCursorInfo = new CursorInfo();
					lineStartCursorInfo.Left = lineStartCursorInfo.Right = lineStartCursorInfo.Select = new TextPosition(lineNumber, 0);
					CursorState lineStartCursorState = new CursorState(lineStartCursorInfo);

					string logicalLine;
					bool replaced;

					// Each step reads the line again and writes it only when the text differs,
					// because an earlier step may already have changed it.
					if (this.KezaOrganizer.CreateFormattingPlaceholders)
					{
						logicalLine = this.Document.GetLogicalLine(lineNumber);
						if (logicalLine.Contains(Document.FormattingPlaceholder))
						{
							logicalLine = logicalLine.Replace(Document.FormattingPlaceholder, "");
							this.InsertTextReplacingRange(logicalLine, this.Document.GetLineStart(lineNumber), 
								this.Document.GetLineEnd(lineNumber), out replaced, false, true);
						}
					}

					logicalLine = this.KezaOrganizer.FtlHelper.RepairMarkdownTagsWithInvalidWhitespaceAdjacency(lineStartCursorState);
					if (this.Document.GetLogicalLine(lineNumber) != logicalLine)
					{
						this.InsertTextReplacingRange(logicalLine, this.Document.GetLineStart(lineNumber), 
							this.Document.GetLineEnd(lineNumber), out replaced, false, true);
					}

					// Unneeded escapes are removed only while system text is hidden.
					if (this.KezaOrganizer.HideSystemText)
					{
						logicalLine = this.KezaOrganizer.FtlHelper.RemoveUnneededEscapeCharacters(lineStartCursorState);
						if (this.Document.GetLogicalLine(lineNumber) != logicalLine)
						{
							this.InsertTextReplacingRange(logicalLine, this.Document.GetLineStart(lineNumber), 
								this.Document.GetLineEnd(lineNumber), out replaced, false, true);
						}
					}
				}
			}
		}

		public float TotalHeight
		{
			get
			{
				if (this.ViewInfoCache == null)
				{
					return 0f;
				}
				// The height has a floor of 1 once a cache exists. Example: an empty cache with
				// zero margins reports 1, not 0.
				return Math.Max(1f, this.ViewInfoCache.TotalHeight + this.MarginTop + this.MarginBottom);
			}
		}

		/// <summary>
		/// Passes straight through to ViewInfoCache, with no null check.
		/// </summary>
		public DateTime PendingDocumentHeightChangedDateTime
		{
			get
			{
				return this.ViewInfoCache.PendingDocumentHeightChangedDateTime;
			}
			set
			{
				this.ViewInfoCache.PendingDocumentHeightChangedDateTime = value;
			}
		}
	}
}
