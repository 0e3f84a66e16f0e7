/*
 * Runs find and replace over the sheet and handles pointer presses, drags and cancels on it. A
 * query is turned into a regex, and each logical line is matched separately. The matches go into
 * `searchResults`, keyed by line number, as pairs of start offset and inclusive end offset. Those
 * pairs drive selecting the next or previous hit and replacing one hit or all of them.
 * `OnPointerDown` records press state that `OnPointerDrag`, `CancelRequested` and
 * `CompleteInternalDragOperation` read later. Related helpers build background rectangles, decide
 * whether a click follows a link, and start the overlay-image animation.
 */
using Keza.Model;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using WelreLio.Sys.Logging;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View {
    public partial class KezaSheet : IKezaSheet, IDisposable {

		/// <summary>
		/// Treats any ParagraphType whose numeric value lies between H1 and H6 inclusive as a
		/// heading.
		/// </summary>
		bool IsHeading(ParagraphType paragraphType) {
			return paragraphType >= ParagraphType.H1 && paragraphType <= ParagraphType.H6;
		}

		/// <summary>
		/// Plain-text search: the target is escaped, so regex metacharacters in it match literally.
		/// </summary>
		public void Search(string targetString, bool searchTags, bool caseSensitive, bool wholeWordsOnly) {
			Search(targetString, searchTags, false, caseSensitive, wholeWordsOnly);
		}

		/// <summary>
		/// The pattern is used unchanged, and whole-words-only is forced off, so match group 2 is
		/// never consulted for these results.
		/// </summary>
		public void SearchWithRegEx(string regExString, bool searchTags, bool caseSensitive) {
			Search(regExString, searchTags, true, caseSensitive, false);
		}

		/// <summary>
		/// Returns quietly when there is no search or no hit; otherwise it looks for the next or
		/// previous hit and wraps around the document.
		/// </summary>
		public void SelectSearch(SearchDirection direction) {
			if (!IsSearchActive || SearchResultCount == 0) {
				return;
			}

			BeginPossibleCursorChange();

			bool isNext = direction == SearchDirection.Next;
			// Starting forward from the selection end, or backward from the selection start, steps
			// past the hit that is already selected.
			TextPosition textPosition = isNext ? CursorInfo.SelectionEnd : CursorInfo.SelectionStart;
			bool found = false;

			int searchStep = isNext ? 1 : -1;
			int endIndex = isNext ? Document.LineCount : -1;

			while (!found) {
				// The first pass starts on the cursor's line; after a wrap, `textPosition` is the
				// document start or end, so the whole document is scanned.
				for (int i = textPosition.LogicalLineNumber; isNext ? i < endIndex : i > endIndex; i += searchStep) {
					if (searchResults.ContainsKey(i)) {
						List<Tuple<int, int>> rangesInLine = searchResults[i];
						// Reverse for backward search
						if (!isNext) {
							// Reverses a copy so the list stored in `searchResults` keeps its
							// ascending order.
							rangesInLine = new List<Tuple<int, int>>(rangesInLine);
							rangesInLine.Reverse();
						}

						foreach (var range in rangesInLine) {
							// Only the starting line filters by offset. Forward skips hits that
							// begin before the cursor; backward skips hits that begin at or after
							// it. Example: selection 2..5, forward from offset 5 skips the hit at
							// 2 and takes the one at 7.
							if (textPosition.LogicalLineNumber == i && ((isNext && range.Item1 < textPosition.Offset) || (!isNext && range.Item1 >= textPosition.Offset))) {
								continue;
							}
							// The stored end is inclusive, so the selection end is one past it:
							// the pair (3, 6) selects offsets 3 up to 7.
							CursorInfo.Select = CursorInfo.Left = new TextPosition(i, range.Item1);
							// Named confusingly... Right is the last character of the range being selected, not a range start.
							CursorInfo.Right = new TextPosition(i, range.Item2 + 1);
							found = true;
							break;
						}
						if (found) {
							break;
						}
					}
				}
				// Nothing found before the document edge: restart from the opposite end and scan
				// again.
				if (!found) {
					if (isNext) {
						textPosition = Document.StartPosition(Document.FirstSectionId);
					} else {
						textPosition = Document.EndPosition(Document.LastSectionId);
					}
				}
			}

			MaybeScrollBasedOnCursorLocation();

			EndPossibleCursorChange(false, true);
			HighlightCursorLocation();
		}

		/// <summary>
		/// Stores the options, builds the pattern, and re-matches every line so `searchResults`
		/// reflects the new query.
		/// </summary>
		private void Search(string targetString, bool searchTags, bool isRegEx, bool caseSensitive, bool wholeWordsOnly) {
			SearchTags = searchTags;
			SearchCaseSensitive = caseSensitive;
			SearchWholeWordsOnly = wholeWordsOnly;
			if (isRegEx) {
				SearchRxString = targetString;
			} else if (SearchWholeWordsOnly) {
				// Whole-word form: "cat" becomes (\W|^)(cat)(\W|$). Group 2 is the word itself,
				// which `HighlightSearchResults` reads instead of the whole match.
				SearchRxString = @"(\W|^)(" + Regex.Escape(targetString) + ")(\\W|$)";
			} else {
				SearchRxString = Regex.Escape(targetString);
			}
			// A null or empty target leaves `SearchRx` null, which makes `IsSearchActive` false
			// and clears every line's results in the loop below.
			if (string.IsNullOrEmpty(targetString)) {
				SearchRx = null;
			} else {
				// 0 is RegexOptions.None, so case is respected.
				SearchRx = new Regex(SearchRxString, SearchCaseSensitive ? 0 : RegexOptions.IgnoreCase);
			}

			// Remembered so that replacing a hit later knows whether tag text was part of what
			// matched.
			wasSearchDoneWithSearchTags = searchTags;

			// Each call first drops the line's old entry, so results from a previous query never
			// survive.
			for (int i = 0; i < Document.LineCount; i++) {
				HighlightSearchResults(i);
			}
			SetNeedsDisplay(0, Document.LineCount - 1);
		}

		private void HighlightSearchResults(int logicalLineNumber) {
			// Flattens every TextLine group of the logical line, in order, so the line is matched
			// as one text.
			List<AutoDisposingList<TextLine>> groups = ViewInfoCache.GetTextLineGroups(logicalLineNumber);

			List<TextLine> textLines = new List<TextLine>();
			foreach (AutoDisposingList<TextLine> group in groups) {
				foreach (TextLine textLine in group) {
					textLines.Add(textLine);
				}
			}

			HighlightSearchResults(textLines, logicalLineNumber);
		}

		/// <summary>
		/// Re-keys `searchResults` after `delta` lines are inserted (positive) or removed
		/// (negative) at `logicalLineNumber`.
		/// </summary>
		private void ShiftSearchResults(int logicalLineNumber, int delta) {
			if (delta < 0) {
				for (int i = 0; i < -delta; i++) {
					var lineNumber = logicalLineNumber + i;
					if (searchResults.ContainsKey(lineNumber)) {
						searchResults.Remove(lineNumber);
					}
				}
			}

			if (delta > 0) {
				for (int i = Document.LineCount - 1; i > logicalLineNumber; i--) {
					if (searchResults.ContainsKey(i)) {
						var results = searchResults[i];
						searchResults[i + delta] = results;
						searchResults.Remove(i);
					}
				}
			} else {
				// Walks upward because each entry moves to a lower key. The bound runs |delta|
				// lines past LineCount.
				for (int i = logicalLineNumber; i < Document.LineCount - delta; i++) {
					if (searchResults.ContainsKey(i)) {
						var results = searchResults[i];
						searchResults[i + delta] = results;
						searchResults.Remove(i);
					}
				}
			}
		}

		/// <summary>
		/// Acts only when the selection is exactly a stored hit. Tag text is excluded from the
		/// replacement when the search skipped tags.
		/// </summary>
		public bool ReplaceSelectedSearchResult(string text) {
			if (!IsSearchResultSelected) {
				return false;
			}

			int lineNumber = CursorInfo.SelectionStart.LogicalLineNumber;
			// ReplaceRangeWithText returns true on every path, so false comes only from the check
			// above. The line is re-matched afterwards so its hit list matches the new text.
			if (ReplaceRangeWithText(CursorInfo.SelectionStart, CursorInfo.SelectionEnd, text, !wasSearchDoneWithSearchTags)) {
				HighlightSearchResults(lineNumber);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Walks every hit from the start of the document, replacing each in turn. All of the edits
		/// sit in one action group.
		/// </summary>
		public int ReplaceAllSearchResults(string text) {
			if (!IsSearchActive) {
				return 0;
			}

			Document.StartGroupingActions(CursorState, "ReplaceAllSearchResults", false);

			MoveCursor(MoveCursorCommand.StartOfDocument, false, false);

			int resultCount = 0;
			// The first hit is compared against the start of the section that holds the cursor.
			TextPosition previousFoundPosition = Document.StartPosition(Document.GetSectionId(CursorState.Left));

			while (true) {
				if (!IsSearchResultSelected) {
					SelectSearch(SearchDirection.Next);
				}

				// A hit that begins before the previous one means `SelectSearch` wrapped back to
				// the start, so the pass is complete.
				if (!IsSearchResultSelected || CursorInfo.SelectionStart < previousFoundPosition) {
					break;
				}

				ReplaceSelectedSearchResult(text);

				resultCount++;

				// Moving the cursor to the selection end left by the replacement makes the next
				// forward scan skip hits that begin before it on that line.
				previousFoundPosition = CursorState.SelectionEnd;
				MoveCursor(previousFoundPosition, false, false);
			}
			Document.StopGroupingActions(CursorState, "ReplaceAllSearchResults");

			return resultCount;
		}

		/// <summary>
		/// Use for case of replacing search results.  This will remove any system text and text with img tags unless excludeTags is false
		/// </summary>
		private bool ReplaceRangeWithText(TextPosition start, TextPosition end, string text, bool excludeTags) {
			bool documentChanged;
			if (!excludeTags) {
				this.InsertTextReplacingRange(text, start, end, out documentChanged);
			} else {
				// The lines scanned are the ones the current selection spans, which are read from
				// CursorInfo rather than from `start` and `end`.
				int firstLine = CursorInfo.SelectionStart.LogicalLineNumber;
				int lastLine = CursorInfo.SelectionEnd.LogicalLineNumber;

				List<TextSequence> textSequences = new List<TextSequence>();
				for (int i = firstLine; i <= lastLine; i++) {
					List<AutoDisposingList<TextLine>> groups = ViewInfoCache.GetTextLineGroups(i);
					foreach (AutoDisposingList<TextLine> group in groups) {
						foreach (TextLine textLine in group) {
							textSequences.AddRange(textLine.GetTextSequences());
						}
					}
				}

				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				foreach (TextSequence textSequence in textSequences) {
					// Only sequences in [start, end) count. The loop stops at the first sequence
					// at or past `end`, so later ones are not examined.
					if (textSequence.Position < start) {
						continue;
					}

					if (textSequence.Position >= end) {
						break;
					}

					// System and image sequences inside the range are kept and appended after the
					// new text, so replacing a hit does not delete them.
					if (textSequence.IsSystem || textSequence.IsImage) {
						stringBuilder.Append(textSequence.Text);
					}
				}

				// Groups the insert and the tag cleanup below as one action.
				StartGroupingActions("ReplaceRangeWithText", false);

				this.InsertTextReplacingRange(text + stringBuilder?.ToString(), start, end, out documentChanged);

				if (stringBuilder.Length > 0) {
					// Cleans up formatting on each line the new text spans. For "a\nb" that is the
					// start line and the line after it.
					int numLines = text.Split(new string[] { "\n" }, StringSplitOptions.None).Length;
					for (int i = 0; i < numLines; i++) {
						this.Document.RemoveRedundantFormattingTags(start.LogicalLineNumber + i, this.CursorState);
					}
				}

				StopGroupingActions("ReplaceRangeWithText");
			}
			return true;
		}

		public void ClearSearch() {
			// `isRegEx` is true so the null target goes straight into SearchRxString without being
			// escaped; the null target also clears `SearchRx`.
			Search(null, false, true, true, false);
		}

		/// <summary>
		/// Summed on every read across all lines that have results.
		/// </summary>
		public int SearchResultCount {
			get {
				int result = 0;
				foreach (List<Tuple<int, int>> val in searchResults.Values) {
					result += val.Count;
				}
				return result;
			}
		}
		public bool IsSearchActive {
			get {
				return SearchRx != null;
			}
		}

		/// <summary>
		/// True only when some hit on the selection-start line begins at the selection start and
		/// its inclusive end plus one equals the selection end offset. The pair (4, 8) matches a
		/// selection of 4..9.
		/// </summary>
		public bool IsSearchResultSelected {
			get {
				if (!IsSearchActive) {
					return false;
				}

				if (!searchResults.ContainsKey(CursorInfo.SelectionStart.LogicalLineNumber)) {
					return false;
				}

				foreach (var result in searchResults[CursorInfo.SelectionStart.LogicalLineNumber]) {
					if (result.Item1 == CursorInfo.SelectionStart.Offset && result.Item2 + 1 == CursorInfo.SelectionEnd.Offset) {
						return true;
					}
				}

				return false;
			}
		}

		private void HighlightSearchResults(List<TextLine> textLines, int logicalLineNumber) {
			// Guarded by `searchResultsLock` while this line's entry is rebuilt.
			lock (searchResultsLock) {
				// The old entry is removed first, so an inactive search or an unsearchable section
				// leaves the line without results.
				if (searchResults.ContainsKey(logicalLineNumber)) {
					searchResults.Remove(logicalLineNumber);
				}

				if (!IsSearchActive) {
					return;
				}

				if (!Document.GetSectionIsSearchable(Document.GetSectionId(logicalLineNumber))) {
					return;
				}

				string textForSearch = GetTextForSearch(SearchTags, textLines, out var plainTextIndex);
				var matches = SearchRx.Matches(textForSearch);

				if (matches.Count > 0) {
					var ranges = new List<Tuple<int, int>>();
					foreach (Match match in matches) {
						// In whole-word mode only group 2 counts, so the surrounding non-word
						// characters are not selected.
						int searchStart = SearchWholeWordsOnly ? match.Groups[2].Index : match.Index;
						int length = SearchWholeWordsOnly ? match.Groups[2].Length : match.Length;
						// Zero-length matches, which patterns such as "a*" can produce, are
						// ignored.
						if (length == 0) {
							continue;
						}
						// Without tags, match indexes point into the filtered text and are mapped
						// back through `plainTextIndex`. A system "**" at offset 0 followed by
						// "cat" gives index [2,3,4], so a match at 0 of length 3 becomes (2, 4).
						int plainTextSearchStart = SearchTags ? searchStart : plainTextIndex[searchStart];
						int plainTextSearchEnd = SearchTags ? searchStart + length - 1 : plainTextIndex[searchStart + length - 1];
						// A hit is kept only when an in-bounds range of the line wholly contains
						// it; each such range adds the pair.
						foreach (var draggableRange in Document.GetInBoundsRangesForLine(logicalLineNumber).ToList()) {
							if (plainTextSearchStart >= draggableRange.Start.Offset && plainTextSearchEnd <= draggableRange.End.Offset) {
								ranges.Add(new Tuple<int, int>(plainTextSearchStart, plainTextSearchEnd));
							}
						}
					}

					// Stored even when every match was filtered out, in which case the list is
					// empty.
					searchResults[logicalLineNumber] = ranges;
				}
			}
		}

		/// <summary>
		/// Builds the text a line is matched against. With tags, every sequence is concatenated and
		/// `plainTextIndex` stays null.
		/// </summary>
		private string GetTextForSearch(bool includeTags, List<TextLine> textLines, out List<int> plainTextIndex) {
			var stringBuilder = new System.Text.StringBuilder();
			plainTextIndex = null;
			if (includeTags) {
				foreach (var textLine in textLines) {
					foreach (var textSequence in textLine.GetTextSequences().ToList()) {
						stringBuilder.Append(textSequence.Text);
					}
				}
			} else {
				plainTextIndex = new List<int>();
				int plainTextOffset = 0;
				foreach (var textLine in textLines) {
					foreach (var textSequence in textLine.GetTextSequences().ToList()) {
						// Each kept character records its own document offset, so the index stays
						// right across the sequences that are skipped.
						plainTextOffset = textSequence.Position.Offset;
						// System, image, link and brain-link sequences are left out of plain-text
						// matching.
						if (textSequence.IsSystem || textSequence.IsImage || textSequence.IsLink || textSequence.IsBrainLink) {
							continue;
						}
						stringBuilder.Append(textSequence.Text);
						for (int j = 0; j < textSequence.Text.Length; j++) {
							plainTextIndex.Add(plainTextOffset + j);
						}
					}
				}
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// A section background spans the full sheet width. An empty or inverted vertical span adds
		/// nothing.
		/// </summary>
		private void EndSection(Guid sectionId, float top, float bottom) {
			if (top < bottom) {
				var rect = new SKRect(XOffset, top, XOffset + Width, bottom);
				backgroundAreaManager.AddBackgroundArea(rect, sectionId);
			}
		}

		private void EndParagraphType(ParagraphType paragraphType, int blockquoteLevel, float top, float bottom) {
			if (top < bottom) {
				// Both sides are indented by NormalTextSize × BlockquoteIndentSize × level, so
				// level 0 gives no indent. The rectangle is then inflated by fixed margins.
				float indent = NormalTextSize * KezaViewConstants.BlockquoteIndentSize * blockquoteLevel;
				var rect = new SKRect(marginLeft + XOffset + indent, top, marginLeft + XOffset + AvailableWidth - indent, bottom);
				rect.Inflate(KezaViewConstants.BackgroundAreaRectWidthInflate, KezaViewConstants.BackgroundAreaRectHeightInflate);
				backgroundAreaManager.AddBackgroundArea(rect, paragraphType);
			}
		}

		public void OnPointerDrag(float x, float y) {
			// Kept in `lastDragPosition` for `CompleteInternalDragOperation`.
			lastDragPosition = sheetGeometry.GetTextPositionFromPoint(x, y, false, out var tokenAtCursorLocation, out var onText, out var onBlank);

			// A drag that began inside the selection only moves the drop feedback. An
			// out-of-bounds selection snaps to the closest drop position within its own section.
			if (IsDragStartedWithinSelection) {
				if (Document.IsOutOfBounds(CursorState.SelectionStart.LogicalLineNumber, true)) {
					Guid sectionId = Document.GetSectionId(CursorState.SelectionStart);
					SetDragFeedback(GetClosestDropPosition(sectionId, x, y), null);
				} else {
					SetDragFeedback(KezaOrganizer.ValidateTextPosition(lastDragPosition, DirectionPreference.None, HideSystemText), null);
				}
			} else {
				SetDragFeedback(null, null);
				BeginPossibleCursorChange();
				// Otherwise Select, Left and Right are all set to the validated position under the
				// pointer.
				CursorInfo.Select = CursorInfo.Left = CursorInfo.Right = KezaOrganizer.ValidateTextPosition(lastDragPosition, DirectionPreference.None, HideSystemText);
				EndPossibleCursorChange(false, true);
				ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
			}

		}

		/// <summary>
		/// With RequireModifiedKeyToFollowLinkWhenEditing set, returns whether the modifier (Cmd or
		/// Ctrl, per UseCmdKeyToOpenLinks) is held. Without it, an unmodified click returns true
		/// and a modified one returns false.
		/// </summary>
		private bool AreModifiersForFollowLinkMet(bool isControl, bool isCmd) {
			if (KezaPreferences.RequireModifiedKeyToFollowLinkWhenEditing || (KezaWrapperView.UseCmdKeyToOpenLinks ? isCmd : isControl)) {
				if (KezaPreferences.RequireModifiedKeyToFollowLinkWhenEditing) {
					return KezaWrapperView.UseCmdKeyToOpenLinks ? isCmd : isControl;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Determines if neither keys match the required modifiers of Provide Context Menu or Follow Link.  These must not match to allow for click -> cursor behavior, not click -> context menu behavior (which is the default obviously)
		/// </summary>
		private bool WillFollowLink(bool modifierRequirementMet, TextSequence clickedSequence) {
			// The nested checks are reached only when `modifierRequirementMet` equals
			// (ClickingLinksInNotes == FollowsLink). Then a non-image sequence, unless it is out
			// of bounds with link icons hidden, yields Document.IsReadOnly. Every other case
			// yields true.
			if (modifierRequirementMet || KezaPreferences.ClickingLinksInNotes != ClickingLinksInNotesPreferences.FollowsLink) {
				if (!modifierRequirementMet || KezaPreferences.ClickingLinksInNotes == ClickingLinksInNotesPreferences.FollowsLink) {
					if (!clickedSequence.IsImage) {
						if (!clickedSequence.IsOutOfBounds || !KezaPreferences.HideLinkIconsWhenOutOfBounds) {
							return Document.IsReadOnly;
						}
					}
				}
			}
			return true;
		}

		public void AnimateOverlayImage(SKImage image, SKRect start, SKRect end, float seconds) {
			// Disposes the previous image when it is replaced by a different one; the same image
			// passed again is kept.
			if (overlayImage != null && overlayImage != image) {
				overlayImage.Dispose();
			}

			overlayImage = image;
			// Both times are in UTC, and the current rect begins at `start`.
			startOverlayImageRectTime = DateTime.UtcNow;
			endOverlayImageRectTime = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
			overlayImageRect = srcOverlayImageRect = start;
			destOverlayImageRect = end;
		}

		public void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, SKPoint pointerLocation, out bool didActionResult) {
			// A click on the link-target popup takes precedence; when a URL is found there, it
			// goes to the wrapper view along with the modifier result.
			if (!interactiveControlsOnly && linkTargetPopupRect.Contains(x, y)) {
				bool isImage;
				GetLinkAt(linkTargetPopupPosition, out _, out var url, out _, out _, out isImage);
				if (url != null) {
					bool modifiersForFollowLinkMet = AreModifiersForFollowLinkMet(isControl, isCmd);
					KezaWrapperView.OnLinkClicked(url, x, y, linkTargetPopupPosition, modifiersForFollowLinkMet);
					didActionResult = true;
					return;
				}
			}
			var position = sheetGeometry.GetTextPositionFromPoint(x, y, false, out var tokenAtCursorLocation, out var onText, out var onBlank);

			// Resets the per-press state. `cursorStateBeforePointerDown` is what `CancelRequested`
			// restores.
			PointerDownPoint = new SKPoint(x, y);
			maxMoveDistanceWhilePointerDown = 0;
			isActionableIfClick = !isShift && !interactiveControlsOnly;
			isControlWhenPointerDowned = isControl;
			positionOfPressedCheckbox = null;
			isCmdWhenPointerDowned = isCmd;
			didActionResult = false;
			PressedOnDraggableRange = null;
			cursorStateBeforePointerDown = new CursorState(CursorInfo);

			var interactionControl = interactionControlsManager.GetInteractionControlFromPoint(x, y);

			// Button 1 takes the context-menu path, which consults MoveCursorOnRightClick.
			if (buttonNumber == 1) {
				bool didMoveCursor = false;
				// A press inside the existing selection keeps it. Outside it, a table control
				// opens its own menu, and otherwise the cursor may move first.
				if (!(CursorInfo.SelectionExists && CursorInfo.SelectionStart <= position && CursorInfo.SelectionEnd >= position)) {
					if (interactionControl is TableControl) {
						var tableControl = interactionControl as TableControl;
						KezaOrganizer.ShowTableContextMenu?.Invoke(pointerLocation.X, pointerLocation.Y, tableControl);
						didActionResult = true;
						return;
					}

					if (KezaPreferences.MoveCursorOnRightClick) {
						BeginPossibleCursorChange();
						// On an out-of-bounds link the whole link range is selected, with Left at
						// its start and Select and Right at its end.
						if (Document.GetOutOfBoundsLinkAtPosition(position, out var range, out _, DirectionPreference.None)) {
							CursorInfo.Left = range.Start;
							CursorInfo.Select = CursorInfo.Right = range.End;
							didMoveCursor = EndPossibleCursorChange(false, false);
						} else if (!Document.IsOutOfBounds(position.LogicalLineNumber)) {
							CursorInfo.Select = CursorInfo.Left = CursorInfo.Right = KezaOrganizer.ValidateTextPosition(position, DirectionPreference.None, HideSystemText);

							didMoveCursor = EndPossibleCursorChange(false, true);
						}
					}
				}

				var recognizedText = GetRecognizedTextInfoAtPosition(position);

				// When the cursor did not move, the menu opens at once. With large touch targets
				// it opens only if there is a link, recognized text or a selection.
				if (!didMoveCursor) {
					string linkText = null;
					if (tokenAtCursorLocation != null && onText) {
						if (tokenAtCursorLocation.IsLinkText || tokenAtCursorLocation.IsImplicitLinkText) {
							linkText = tokenAtCursorLocation.LinkText;
						}
					}

					if (!KezaPreferences.ShouldUseLargeTouchTargets || linkText != null || recognizedText != null || CursorInfo.SelectionExists) {
						KezaWrapperView.ShowContextMenu(pointerLocation.X, pointerLocation.Y, position, recognizedText, linkText);
						didActionResult = true;
						return;
					}
				} else {
					// When the cursor moved, the menu is deferred 20 ms, plus AniCursorTimeLong if
					// cursor animation is on, and its inputs are parked in the Pending fields.
					int delay = 20;
					if (KezaPreferences.AnimateCursorMovement) {
						delay += KezaViewConstants.AniCursorTimeLong;
					}
					showContextMenuTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(delay);
					PendingContextMenuPoint = pointerLocation;
					PendingContextMenuTextPosition = position;
					PendingContextMenuRecognizedTextInfo = recognizedText;
					PendingContextMenuLinkText = null;
					if (tokenAtCursorLocation != null && onText) {
						if (tokenAtCursorLocation.IsLinkText || tokenAtCursorLocation.IsImplicitLinkText) {
							PendingContextMenuLinkText = tokenAtCursorLocation.LinkText;
						}
					}
				}
				return;
			} else if (!isShift && interactionControl != null) {
				// In interactive-controls-only mode, only draggable controls react.
				if (interactiveControlsOnly && !interactionControl.IsDraggable) {
					didActionResult = false;
					return;
				}

				if (interactionControl is ResizeHandle) {
					// Redraws the old resize area before the handle is replaced.
					if (imageResizingState.IsResizing) {
						SetNeedsDisplay(imageResizingState.Rect);
					}

					imageResizingState.SourceHandle = interactionControl as ResizeHandle;
					imageResizingState.StartDrag(x, y);
					SetNeedsDisplay(imageResizingState.Rect);
					IsPointerPressing = true;
					didActionResult = true;
					return;
				} else if (interactionControl is SelectionHandle) {
					selectionHandleBeingDragged = interactionControl as SelectionHandle;
					IsPointerPressing = true;
					didActionResult = true;
					return;
				} else if (interactionControl is CollapseButton) {
					var collapseButton = interactionControl as CollapseButton;
					KezaOrganizer.ToggleCollapse(collapseButton.LogicalLineNumber);
					didActionResult = true;
					return;
				} else if (interactionControl is TableResizeColumnHandle || interactionControl is MainTableControl) {
					tableControlDraggingState.StartDrag(interactionControl as TableControl, x, y);
					SetNeedsDisplay(tableControlDraggingState.GetFeedbackRect());
					IsPointerPressing = true;
					didActionResult = true;
					return;
				} else if (interactionControl is TableInsertCommandButton) {
					var ti = interactionControl as TableInsertCommandButton;
					TextPosition po = ti.TextPosition;
					if (ti.IsColumnControl) {
						ExecuteTableCommand(po, TableEditCommand.InsertColumn);
					} else {
						ExecuteTableCommand(po, TableEditCommand.InsertRow);
					}
					didActionResult = true;
					return;
				} else if (interactionControl is TableButton) {
					var tableButton = interactionControl as TableButton;
					KezaOrganizer.TableButtonClicked?.Invoke(x, y, tableButton);
					didActionResult = true;
					return;
				}
			}

			if (interactiveControlsOnly) {
				return;
			}

			// An unshifted single press inside the selection arms a drag of the selected text,
			// which `OnPointerDrag` then tracks.
			if (!isShift && clickCount == 1 && CursorInfo.SelectionExists && CursorInfo.SelectionStart <= position && CursorInfo.SelectionEnd >= position) {
				IsPointerPressing = true;
				IsDragStartedWithinSelection = true;
				return;
			}

			if (imageResizingState.IsResizing) {
				SetNeedsDisplay(imageResizingState.Rect);
				imageResizingState.Clear();
			}

			// If we're not dragging or resizing, then it must be a cursor operation.  Treat it that way, possibly extending selection with shift.
			IsPointerPressing = true;
			IsShiftDownAtPointerDown = isShift;
			Document.GetDraggableRangeAtPosition(position, out PressedOnDraggableRange);

			lastPointerY = y;

			// A "-" or "+" symbol token is recorded as a pressed checkbox, and the press ends
			// without moving the cursor.
			if (tokenAtCursorLocation != null && onText == true && tokenAtCursorLocation.IsSymbols) {
				if (tokenAtCursorLocation.Text == "-" || tokenAtCursorLocation.Text == "+") {
					positionOfPressedCheckbox = tokenAtCursorLocation.Position;
					didActionResult = true;
					return;
				}
			}

			// Out-of-bounds lines do not place the cursor.
			if (!Document.IsOutOfBounds(position.LogicalLineNumber)) {
				ClickAt(x, y, clickCount, buttonNumber, isShift, isControl, isAlt, isCmd, out didActionResult);
			}
        }

		/// <summary>
		/// Recomputes the hit position and sets the cursor from the click count. Shift keeps the
		/// Select anchor, so the selection is extended.
		/// </summary>
		private void ClickAt(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, out bool didActionResult) {
			didActionResult = false;

			var position = sheetGeometry.GetTextPositionFromPoint(x, y, false, out var tokenAtCursorLocation, out var onText, out var onBlank);
			logger.Debug(LogMessage.Create($"PointerDown at {position} Level {Document.GetOutlineLevel(position.LogicalLineNumber)} Cell {sheetGeometry.GetTableCellLocation(position)}"));

			BeginPossibleCursorChange();

			// Clicking an image selects the whole image token.
			if (tokenAtCursorLocation != null && tokenAtCursorLocation.IsImage && onText) {
				CursorInfo.Left = tokenAtCursorLocation.Position;
				CursorInfo.Right = TextPosition.FromPosition(tokenAtCursorLocation.Position, tokenAtCursorLocation.Text.Length);
				if (!isShift) {
					CursorInfo.Select = CursorInfo.Left;
				}

				// On Android, this line will cause us to bail immediately out of our memory eating loop upon a first pointer down.  This case never gets hit on the later pointer-down.
				if (KezaOrganizer.OnImageClicked(tokenAtCursorLocation.ResourceText, x, y, position, clickCount)) {
					IsPointerPressing = false;
				}

				didActionResult = true;

			} else {

				switch (clickCount) {
				case 2:
					PointerSelectMode = PointerSelectMode.Word;
					break;
				case 3:
					PointerSelectMode = PointerSelectMode.Line;
					break;
				default:
					PointerSelectMode = PointerSelectMode.Character;
					break;
				}

				// A double click selects adjacent text. A triple click spans from one line back to
				// one line forward, with the ends validated leftward and rightward.
				if (clickCount > 1 && !isShift) {
					if (clickCount == 2) {
						SelectAdjacentText(true);
					} else {
						var start = MovePositionByLine(position, -1);
						var end = MovePositionByLine(position, +1);
						start = KezaOrganizer.ValidateTextPosition(start, DirectionPreference.Left, HideSystemText);
						end = KezaOrganizer.ValidateTextPosition(end, DirectionPreference.Right, HideSystemText);
						CursorInfo.Left = start;
						CursorInfo.Right = end;
						CursorInfo.Select = start;
					}
				} else {
					CursorInfo.Left = CursorInfo.Right = KezaOrganizer.ValidateTextPosition(position, DirectionPreference.None, HideSystemText, false, false, true);
					if (!isShift) {
						CursorInfo.Select = CursorInfo.Left;
					}
				}
			}

			EndPossibleCursorChange(false, true);
			ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
		}

		public void CancelRequested() {
			SetDragFeedback(null, null);
			// Ends any press: clears handle, drag, resize and table-drag state, redraws what they
			// covered, and restores the cursor saved at pointer down.
			if (IsPointerPressing) {
				IsPointerPressing = false;
				selectionHandleBeingDragged = null;
				if (IsDragStartedWithinSelection) {
					SetNeedsDisplay(CursorState.SelectionStart.LogicalLineNumber, CursorState.SelectionEnd.LogicalLineNumber);
					IsDragStartedWithinSelection = false;
				}
				if (imageResizingState.IsResizing) {
					SetNeedsDisplay(imageResizingState.Rect);
					imageResizingState.Clear();
				}
				if (tableControlDraggingState.IsDragging) {
					SetNeedsDisplay(tableControlDraggingState.SourceTableControl.RectVisual);
					tableControlDraggingState.Clear();
				}
				SetCursorState(cursorStateBeforePointerDown);
			}
		}

		// Within a section or between sections.
		public bool CompleteInternalDragOperation() {
			// Returns true whenever a drag was in progress, whether or not anything was dropped,
			// and clears the drop feedback in both branches.
			if (IsDragging) {
				if (DragDestination != null) {
					IsPointerPressing = false;
					IsDragStartedWithinSelection = false;

					if (lastDragPosition >= CursorState.SelectionStart && lastDragPosition <= CursorState.SelectionEnd) {
						// Don't do anything.  Dragging out of section and back in - but don't consider it a drag - just cancel.
						SetNeedsDisplay(CursorState.SelectionStart.LogicalLineNumber, CursorState.SelectionEnd.LogicalLineNumber);
					} else if (Document.IsOutOfBounds(CursorState.SelectionStart.LogicalLineNumber)) {
						KezaOrganizer.OnDraggedToDropPosition(DragDestination, new TextRange(CursorState.SelectionStart, CursorState.SelectionEnd));
					} else {

						Document.StartGroupingActions(CursorState, "CompleteInternalDragOperation", false);
						// The text is read before inserting. The copy is inserted at the
						// destination first, and the source is deleted afterwards, all within one
						// action group.
						string textRange = Document.GetTextRange(CursorState.SelectionStart, CursorState.SelectionEnd, false);

						Document.InsertText(DragDestination, textRange, CursorState, out bool documentChanged, out bool documentChangedDueToSystemTextRemoval);
						var selectionStart = CursorInfo.SelectionStart;
						var selectionEnd = CursorInfo.SelectionEnd;
						BeginPossibleCursorChange();
						CursorInfo.Left = DragDestination;
						CursorInfo.Right = DragDestination;
						// Selects the inserted copy: Left and Right sit at the destination, and
						// Select lies the copy's length beyond it.
						CursorInfo.Select = Document.CalculateTextPositionAtDistance(DragDestination, textRange.Length);

						EndPossibleCursorChange(false, true);
						// Deleting the source turns the copy into a move. This happens within a
						// section, or between sections when MoveTextWhenDraggingBetweenSections is
						// set.
						if (KezaPreferences.MoveTextWhenDraggingBetweenSections || Document.GetSectionId(DragDestination) == Document.GetSectionId(selectionStart)) {
							Document.DeleteText(selectionStart, selectionEnd, CursorState, out documentChangedDueToSystemTextRemoval);
						}

						Document.StopGroupingActions(CursorState, "CompleteInternalDragOperation");
					}
				}

				SetDragFeedback(null, null);

				return true;
			} else {
				SetDragFeedback(null, null);
				return false;
			}
		}
	}
}
