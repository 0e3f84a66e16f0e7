using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Keza.Model;
using SkiaSharp;
using WelreLio.SkiaCommon;
using WelreLio.Sys.Logging;
using static Keza.Model.MarkdownParseUtilities;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
	public partial class KezaSheet : IKezaSheet, IDisposable
	{
		/// <summary>Download an image from a web address or copy an image from a local file,
		/// if it's not already in a valid location, then either way insert a reference to it in
		/// the document at the indicated location.</summary>
		/// <param name="address">Address (URL) of the image or path name of the file.</param>
		/// <param name="insertPosition">Position in layout to insert the picture.</param>
		/// <param name="isRemoteImage">True to attempt to treat the address as a web URL instead of a path name.</param>
		/// <param name="ext">The extension of the file to retrieve or null if not known.</param>
		/// <param name="imageName">[out] The name of the new image, if a remote address is picked, that cannot be determined until after the image is loaded, so assume it's an invalid name for the time being.</param>
		/// <param name="ImageSavedLocally">Delegate to invoke after the image is saved locally.</param>
		/// <returns>Path for the image</returns>
		private string SetupImageRetrievalAndInsertion(string address, TextPosition insertPosition, bool isRemoteImage, string ext, out string imageName, Action<string> ImageSavedLocally)
		{
			// if not a remote image and the address is a relative path, don't copy it and just refer to it as it is
			if (!isRemoteImage)
			{
				try
				{
					// A relative local path is used as it is, with no copy made.
					if (!Path.IsPathRooted(address))
					{
						imageName = Path.GetFileNameWithoutExtension(address);
						return address;
					}
				}
				catch (Exception)
				{
					// We get this when the given address is not valid
					logger.Warn(LogMessage.Create("Ignoring invalid address: " + address));
					// An empty image name together with a null path tells the caller the address
					// was rejected.
					imageName = "";
					return null;
				}
			}

			// first, check to see if the image is already saved and if so, just reference it
			var basePath = Document.GetBasePath(insertPosition).Replace('\\', '/');
			// The image is already stored under this document's image folder, so the path is
			// returned relative to the base path and nothing is copied.
			if (address.Replace('\\', '/').StartsWith(basePath + "/" + KezaOrganizer.ImagePrefixForStorage))
			{
				imageName = Path.GetFileNameWithoutExtension(address);
				return address.Substring(basePath.Length + 1);
			}

			// generate a name for the new file
			var imageGuidName = Guid.NewGuid();
			var relativeDestFile = $"{KezaOrganizer.ImagePrefixForStorage}/{imageGuidName}{ext}";
			var destFile = Path.Combine(basePath, relativeDestFile);

			// if we download the image then read it from the new file
			if (isRemoteImage)
			{
				// attempt to dowload the image
				KezaUtilities.DownloadFileAsync(address, false, destFile, () =>
				{
					// Runs after the download finishes; it completes the image's load and then
					// notifies the caller with the absolute path.
					var img = KezaImageManager.Instance.GetImageForAddress(relativeDestFile, basePath);
					img?.AttemptToFinishLoadingLocalImage(0);

					ImageSavedLocally?.Invoke(destFile);
				});

				// Stays empty unless the address ends with the known extension (which starts
				// with its dot); then the file name without that extension is taken.
				imageName = "";

				// set the name to something close the more natural name, if possible
				if (ext != null && address.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
				{
					imageName = address.Substring(address.LastIndexOf('/') + 1);
					imageName = imageName.Substring(0, imageName.Length - ext.Length);
				}
			}
			// just reference the local file path, possibly moving it first to the new name
			else
			{
				// try to locate it?
				if (!File.Exists(address) && KezaOrganizer.LocateMissingFile != null)
				{
					// LocateMissingFile may return null, in which case the original address is
					// still passed to the copy.
					var newLocation = KezaOrganizer.LocateMissingFile(address);
					if (newLocation != null)
					{
						address = newLocation;
					}
				}

				// do the copy
				KezaUtilities.CopyFileAsync(address, destFile, () =>
				{
					var img = KezaImageManager.Instance.GetImageForAddress(relativeDestFile, basePath);
					img?.AttemptToFinishLoadingLocalImage(0);

					ImageSavedLocally?.Invoke(destFile);
				});

				// The name comes from the source file, while the stored copy uses the GUID name.
				imageName = Path.GetFileNameWithoutExtension(address);
			}

			// Both the remote and the copied case return the path relative to the base path,
			// before the async write has finished.
			return relativeDestFile;
		}

		/// <summary>
		/// Replaces the given target with the given replacement text, and adjusts the cursor, if the string to replace is unchanged.
		/// </summary>
		/// <returns>true if the text was replaced.</returns>
		private bool ReplaceTextIfUnmovedAndAdjustCursor(int lineNum, int targetStartIndex, string target, string replacement)
		{
			// text hasn't moved so we can replace it
			var logicalLine = Document.GetLogicalLine(lineNum);
			// Substring throws when the target would run past the end of the line; callers must
			// pass an index that lies within it.
			if (logicalLine.Substring(targetStartIndex, target.Length) == target)
			{
				var targetEnd = new TextPosition(lineNum, targetStartIndex);
				// Groups the delete and insert so that a single undo reverts the whole
				// replacement.
				StartGroupingActions(nameof(ReplaceTextIfUnmovedAndAdjustCursor), false);
				Document.DeleteText(targetEnd, target.Length, CursorState, out _);
				Document.InsertText(targetEnd, replacement, CursorState, out _, out _);
				StopGroupingActions(nameof(ReplaceTextIfUnmovedAndAdjustCursor));
				return true;
			}
			// text moved and needs manual fixing if still in the window
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Replaces the given target with the given replacement text and adjusts the cursor location
		/// assuming the replacement is at the target location.
		/// </summary>
		private void ReplaceTextAndAdjustCursor(int lineNum, string target, string replacement)
		{
			// IndexOf returns -1 when the target is absent, and the Substring check in the callee
			// then throws.
			int targetStartIndex = Document.GetLogicalLine(lineNum).IndexOf(target, StringComparison.Ordinal);
			ReplaceTextIfUnmovedAndAdjustCursor(lineNum, targetStartIndex, target, replacement);
		}

		public void PerformUndo()
		{
			if (!Document.CanUndo)
				return;

			// Scroll only after the undo has moved the cursor, so the view follows the restored
			// position.
			Document.PerformUndo(CursorState, SetCursorStateCallbackForUndoRedoOperations);
			MaybeScrollBasedOnCursorLocation();
		}

		public void PerformRedo()
		{
			if (!Document.CanRedo)
				return;

			Document.PerformRedo(CursorState, SetCursorStateCallbackForUndoRedoOperations);
			MaybeScrollBasedOnCursorLocation();
		}

		/// <summary>Break the document into overlapping text line groups and return them as a list.</summary>
		/// <param name="logicalLineNumber">Logical line number to create text lines for.</param>
		/// <param name="disableWordWrap">True to not wrap.</param>
		/// <param name="cursorIndexOnLine">This is the position of the cursor in the logical line, or -1 if the cursor is not on that line.</param>
		/// <returns>A list of AutoDisposingLists of TextLines broken by width availability.</returns>
		/// <remarks><para>Thread safe.</para></remarks>
		internal List<AutoDisposingList<TextLine>> GetTextLineGroups(int logicalLineNumber, bool disableWordWrap, int cursorIndexOnLine = -1)
		{
			var retVal = new List<AutoDisposingList<TextLine>>();

			if (Document.IsHidden(logicalLineNumber) || KezaOrganizer.IsHidden(logicalLineNumber, true))
				return retVal; // don't show hidden lines

			// process normal text elements
			Document.GetParagraphFromLogicalLine(logicalLineNumber, out var line, out var prevLine, out var nextLine);

			// track if we have a table being displayed
			var isTable = Document.IsTable(logicalLineNumber);

			// the groups of text to lay out, one per table column
			String[] lineGroups;
			TableInfo table = null;
			if (isTable)
			{
				table = ViewInfoCache?.GetTableInfo(logicalLineNumber);
				lineGroups = GetColumnsFromTableLine(line);
				// Table cells are laid out alone, so neighbouring paragraph text is cleared.
				prevLine = "";
				nextLine = "";
			}
			else
			{
				lineGroups = new[] { line };
			}

			// process each text line group
			for (int i = 0; i < lineGroups.Length; i++)
			{
				var lineGroupForParagraph = lineGroups[i];

				// determine column width for each cell
				int columnWidth = sheetGeometry.GetGroupWidth(logicalLineNumber, i);

				// determine position on line
				int curPosOnLine = 0;
				// Adds one character for each column separator before this cell to get the cell's
				// offset in the logical line.
				for (int j = 0; j < i; j++)
					curPosOnLine += lineGroups[j].Length + 1;

				// determine column justification if a table
				var justification = Justification.Default;
				if (isTable && table != null)
				{
					justification = table.GetColumnJustfication(i);
				}

				// split into new lines at tags, and create text lines for each one
				var newLines = new AutoDisposingList<TextLine>();
				// In Markdown, each cell is split again at newline tags, and every piece is laid
				// out as its own run of wrapped lines.
				var lineTmp = Document.DocumentType == DocumentType.Markdown ? KezaUtilities.SplitUsingGroup(NewlineTagRx, lineGroupForParagraph, 1) : new[] { lineGroupForParagraph };
				foreach (var text in lineTmp)
				{
					var textLines = GetTextLines(text, prevLine, nextLine, columnWidth, logicalLineNumber, curPosOnLine, i, justification, disableWordWrap, cursorIndexOnLine);

					// Advances the offset past this piece and its newline tag so that the next
					// piece's positions line up with the logical line.
					curPosOnLine += text.Length + NewlineTag.Length;

					// add to new lines
					foreach (var textLine in textLines)
						newLines.Add(textLine);

					// The lines have moved into newLines; the source list is cleared so they are
					// not reached through both lists.
					textLines.Clear();
				}

				// add list of lines to return value
				retVal.Add(newLines);
			}
			return retVal;
		}

		/// <summary>Process all format flags BEFORE the stop index, updating formatStatus and flagNum, until the last flag is processed.</summary>
		/// <param name="toggleFormatFlags">The set of format flags to process.</param>
		/// <param name="stopIndex">The stop index BEFORE which we will process the format flags.</param>
		/// <param name="formatStatus">[out] The format status updated with the format flags up through the stopIndex flag.</param>
		/// <param name="lastToggleFormatFlag">[out] The last flag that was processed.</param>
		/// <param name="flagNum">[out] A flag number to the first unprocessed flag (if it's processing empty flags).</param>
		private static void ProcessFormatFlags(List<ToggleFormatFlag> toggleFormatFlags, int stopIndex, out FormatStatus formatStatus, out ToggleFormatFlag lastToggleFormatFlag, out int flagNum)
		{
			formatStatus = new FormatStatus();
			flagNum = 0;
			lastToggleFormatFlag = ToggleFormatFlag.Empty;
			while (flagNum < toggleFormatFlags.Count)
			{
				// Flags at or past stopIndex stay unprocessed, and flagNum then points at the
				// first of them.
				if (toggleFormatFlags[flagNum].position >= stopIndex)
					break;

				formatStatus.ProcessFlag(toggleFormatFlags[flagNum]);
				lastToggleFormatFlag = toggleFormatFlags[flagNum];
				flagNum++;
			}
		}

		/// <summary>Create a list of TextLines sufficient to wrap the given text to the sheet's available width, including TextSequences and their shared format.</summary>
		/// <param name="text">Text string to add.</param>
		/// <param name="previousTextInParagraph">Text from the previous logical line in a multi-line paragraph, or "" if none is defined, or if not a multi-line paragraph.</param>
		/// <param name="nextTextInParagraph">Text from the next logical line in a multi-line paragraph, or "" if none is defined, or if not a multi-line paragraph.</param>
		/// <param name="availableWidth">Maximum available width for the new TextLines.</param>
		/// <param name="logicalLineNumber">Logical line number that this TextLine will represent.</param>
		/// <param name="startOffset">The offset of the substring of the document logical line number that the text string param represents, used to set the correct TextPosition within the document.</param>
		/// <param name="groupNumber">A zero-based column number where all columns are given the same column number in the rendered table.</param>
		/// <param name="defaultJustification">The justification to use if the line doesn't specify one.</param>
		/// <param name="disableWordWrap">True to not do any line breaking.</param>
		/// <param name="cursorIndexOnLine">The index on the line to start the cursor at (or -1 if no tag).</param>
		/// <returns>Text lines that may have additional TextSequence objects appended to them later.</returns>
		/// <remarks><para>Thread safe.</para></remarks>
		public AutoDisposingList<TextLine> GetTextLines(string text, string previousTextInParagraph, string nextTextInParagraph, int availableWidth,
			int logicalLineNumber, int startOffset, int groupNumber, Justification defaultJustification, bool disableWordWrap, int cursorIndexOnLine = -1)
		{
			bool isMarkdown = Document.IsMarkdown;
			bool isCode = Document.IsCode(logicalLineNumber);
			var codeBlockLanguage = isCode ? Document.GetCodeBlockLanguage(logicalLineNumber) : "";

			// track if we have a table being displayed
			var isTable = Document.IsTable(logicalLineNumber);

			int listLevel = 0, headingLevel = 0;
			var justification = Justification.Default;
			ParagraphType ttype;
			if (isMarkdown)
			{
				int prefixEndPos;
				ttype = isCode ? ParagraphType.Code :
					MarkdownParseUtilities.GetParagraphType(text, isTable, out justification, out listLevel, out headingLevel, out prefixEndPos, KezaOrganizer.GetJustification);
			}
			else
			{
				ttype = ParagraphType.Normal;
			}

			// honor explicitly set to normal if not specified on a line
			if (justification == Justification.Default)
				justification = defaultJustification;

			// find any format flags
			int procZoom = ZoomLevel;

			// compute table scale and adjust the zoom level if this line is part of a table
			var scale = 1.0f;
			var table = ViewInfoCache?.GetTableInfo(logicalLineNumber);
			if (table != null)
			{
				scale = table.TableScale;
			}
			// The zoom is scaled by the table scale and rounded to the nearest integer; for
			// example, zoom 100 at scale 0.75 gives 75.
			procZoom = (int)((ZoomLevel * scale) + 0.5f);

			// Note: the last testCursorPos is set so we will be in the state of the previous text sequence (returned by cursorState.PrevSequence)
			List<ToggleFormatFlag> toggleFormatFlags = MarkdownParseUtilities.FindToggleFormatFlags(text, previousTextInParagraph, nextTextInParagraph, ttype, listLevel, headingLevel, Document.FormatTagInfos,
				Document.DocumentType != DocumentType.Text, cursorIndexOnLine != -1 /* cursor visible */, KezaOrganizer.AllowEditingMath ? cursorIndexOnLine : -1);
			// Flag positions are measured in the text of the previous line, one separator, and
			// then this text. For example, with a 5-character previous line, index 0 of text is
			// flag position 6.
			ParagraphSpanInfo paragraphSpanInfo = new ParagraphSpanInfo(toggleFormatFlags, previousTextInParagraph.Length + 1, text.Length);

			// process format flags up to and including position 0 (to process any at that position)
			int position = previousTextInParagraph.Length + 1;
			ProcessFormatFlags(toggleFormatFlags, position, out var formatStatus, out var lastToggleFormatFlag, out var flagNum);

			// determine where we should start space stripping for tabs
			var lastHangingSpacePosition = isCode || !isMarkdown || isTable ? 0 : MarkdownParseUtilities.GetLeadingMarginCharacters(text.Substring(headingLevel)) + headingLevel;

			// determine margins
			float leftFirstLineIndent = 0, leftOtherLinesIndent = 0, rightIndent = 0;
			var tabCount = 0;
			if (isMarkdown)
			{
				tabCount = MarkdownParseUtilities.GetTabCount(text);
				MarkdownParseUtilities.GetIndents(ttype, tabCount, listLevel, isTable, out leftFirstLineIndent, out leftOtherLinesIndent, out rightIndent);

				// adjust indents for scaling due to tables
				leftFirstLineIndent *= scale;
				leftOtherLinesIndent *= scale;
				rightIndent *= scale;
			}

			var textLines = new AutoDisposingList<TextLine>();

			// track the last time we added an empty line so we can detect infinite loops
			int lastAddedEmptyLineStartPos = -1;
			int lastFlagProcessStatus = -1;
			int errorRetryAttempts = 0;
			int lastLoopError = 0;
			var curLineNumber = 0;

			// track the last sequence we put on the last line so we can break the next line properly
			TextSequence prevSequence = null;
			TextSequence lastSequence = null;

			while (true)
			{
				// add a new empty line - will be cleaned up if it isn't used
				var textLine = new TextLine(ttype, tabCount, listLevel, justification, availableWidth, groupNumber, textLines.Count == 0 ? null : textLines[textLines.Count - 1], codeBlockLanguage);

				// this keeps track if we've done width computations yet for the first sequence
				bool performedWidthComputations = false;

				// this keeps track of the remaining width on the current line before wrapping
				var remainingWidthOnLine = (float)availableWidth;

				// process all flags for a new line
				TextSequence thisSequence = null;
				int endSequencePos;
				while (true)
				{
					// setup end of sequence before the next toggle flag, or the end of text, whichever comes first
					endSequencePos = text.Length;
					if (flagNum < toggleFormatFlags.Count)
					{
						int newPosition = toggleFormatFlags[flagNum].position - position;
						if (newPosition < text.Length)
							endSequencePos = newPosition;
					}

					// add currently specified style sequence from the current line position to the next toggle format position
					string sequenceString;
					// Runs when the end of this run moved or no run exists yet on this line;
					// otherwise the loop only advances the format flags below.
					if (endSequencePos != curLineNumber || thisSequence == null)
					{
						// create text sequence and apply paragraph properties
						sequenceString = text.Substring(curLineNumber, endSequencePos - curLineNumber);
						thisSequence = new TextSequence(sequenceString, formatStatus, ttype,
							new TextPosition(logicalLineNumber, startOffset + curLineNumber), lastToggleFormatFlag.linkText, lastToggleFormatFlag.resourceText, procZoom, prevSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
						paragraphSpanInfo.Apply(thisSequence, startOffset);

						// setup indenting if we didn't do it already
						if (!performedWidthComputations)
						{
							performedWidthComputations = true;

							// figure out width of isInsert (based on normal text)
							if (curLineNumber == 0)
								textLine.LeftMargin += leftFirstLineIndent * NormalTextSize;
							else
								textLine.LeftMargin += leftOtherLinesIndent * NormalTextSize;
							textLine.RightMargin = rightIndent * NormalTextSize;

							// adjust for initial margins
							remainingWidthOnLine -= textLine.LeftMargin + textLine.RightMargin;

							// force minimum available width - anything less is too small to really matter we'll just let things wrap
							if (remainingWidthOnLine < KezaViewConstants.MinimumWidthForWordWrapping)
								remainingWidthOnLine = KezaViewConstants.MinimumWidthForWordWrapping;
						}

						// strip off any remaining hanging spaces
						if (lastHangingSpacePosition > 0)
						{
							// Strips no more than this run holds; any remaining strip count
							// carries over to the following runs.
							var stripCount = Math.Min(thisSequence.Text.Length, lastHangingSpacePosition);
							var widthOfStripped = MeasureText(thisSequence, textLine, stripCount);
							remainingWidthOnLine += widthOfStripped;
							textLine.LeftMargin -= widthOfStripped;
							textLine.HangingAmount += widthOfStripped;
							lastHangingSpacePosition -= stripCount;
						}

						var newSequenceWidth = MeasureText(thisSequence, textLine, -1);
						// With word wrap disabled, every run is appended even if it overflows.
						if (newSequenceWidth <= remainingWidthOnLine || disableWordWrap)
						{
							// chars fit on this line or we aren't wrapping so just append it
							textLine.AddSequence(thisSequence);
							prevSequence = lastSequence = thisSequence;
							remainingWidthOnLine -= newSequenceWidth;
						}
						else
						{
							// break the line and create the next one
							var lineParts = LineBreak(thisSequence, remainingWidthOnLine, true, out var lineBreakHappened);

							// check for illegal break like creating a line break at the beginning of the line
							bool isLineBreakableBeforeAndAfter = thisSequence.IsLineBreakableBeforeAndAfter;
							// A break counts as valid when the breaker split the text, gave
							// nothing that fits, or gave back the whole of a one-character run. In
							// each case the run may move to the next line rather than being forced
							// onto this one.
							bool goodBreak = lineBreakHappened || lineParts.Count == 0 || lineParts[0] == "" || lineParts[0] == thisSequence.Text && thisSequence.Text.Length == 1;

							// The measured run is thrown away either way; whatever goes on the
							// line is rebuilt below from lineParts or from the rollback.
							thisSequence.Dispose();

							// see if the last charater on the line and the first from the next line can both be broken from one another
							if (goodBreak && textLine.LastSequence != null && !textLine.LastSequence.IsSymbols && textLine.TextLength > 0)
							{
								// starting with a space is always an opening to break the line, so just do it
								if (sequenceString.StartsWith(" ", StringComparison.OrdinalIgnoreCase))
								{
									var newSeq = new TextSequence(" ", formatStatus, ttype,
										new TextPosition(logicalLineNumber, startOffset + curLineNumber), null, null, procZoom, textLine.LastSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
									paragraphSpanInfo.Apply(newSeq, startOffset);
									textLine.AddSequence(newSeq);
									prevSequence = newSeq;

									// adjust string to start after the space so the above line doesn't result in an infinite loop
									curLineNumber++;
									break;
								}

								// can we break at all before or after the current sequence?
								bool breakable = isLineBreakableBeforeAndAfter || prevSequence == null || prevSequence.Text.Length == 0 || prevSequence.IsLineBreakableBeforeAndAfter;
								if (!breakable)
								{
									// Here breakable is false, so prevSequence is non-null and its
									// text is non-empty; it is safe to read its last character.
									char char1 = prevSequence.Text[prevSequence.Text.Length - 1], char2 = sequenceString[0];
									breakable = WordBreaker.AllowBreak(char1, char2);
								}

								// the sequence can start the next line, so end this line before it
								if (breakable)
									break;

								// this sequence doesn't break well after another one on this line - some languages stack on top of another (Thai/Indian/etc.)
								// roll back until we can break both ways
								List<TextSequence> rollback = new List<TextSequence>();
								// Pulls runs off the end of the line one at a time until it finds
								// a place where the line may end. Each removed run is kept in
								// rollback so it can be put back in the original order if no break
								// is found.
								while (true)
								{
									var seq = textLine.RemoveLastSequence();
									if (seq == null)
									{
										rollback.Reverse();
										foreach (var seq2 in rollback)
											textLine.AddSequence(seq2);
										// couldn't create a line break; fall through and hide some text
										breakable = false;
										break;
									}

									// add the sequence to the rollback list
									rollback.Add(seq);

									// check if this sequence is breakable at the end; if not don't even bother testing it
									if (!seq.IsBreakable && seq.Text != " ")
										continue;

									// we need to start breaking at least one before so we can hyphenate instead, etc. so go back until we find a cluster that allows a break
									var remainingText = seq.Text;
									// Tries to break inside the removed run at its last character;
									// when no break happens, newText is the part that stays on
									// this line.
									var newText = WordBreaker.BreakText(remainingText, remainingText.Length - 1, true, out var breakHappened);
									if (!breakHappened)
									{
										// this is what is left before the break
										prevSequence = seq.PrevSequence;

										// break here; add the new text, undo the formatflags that we processed
										breakable = true;
										foreach (var seq2 in rollback)
										{
											// Rewinds the text index by the length of every
											// rolled-back run, so curLineNumber again points at
											// the start of the earliest removed run.
											curLineNumber -= seq2.Text.Length;
											seq2.Dispose();
										}

										// adjust flag formats using new position
										ProcessFormatFlags(toggleFormatFlags, position + curLineNumber + newText.Length, out formatStatus, out lastToggleFormatFlag, out flagNum);

										var tSeq = new TextSequence(newText, formatStatus, ttype,
											new TextPosition(logicalLineNumber, startOffset + curLineNumber), lastToggleFormatFlag.linkText, lastToggleFormatFlag.resourceText, procZoom, prevSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
										paragraphSpanInfo.Apply(tSeq, startOffset);
										textLine.AddSequence(tSeq);
										prevSequence = lastSequence = thisSequence = tSeq;
										curLineNumber += newText.Length;
										break;
									}
									// sequence starts with a space so break on it
									else if (seq.Text.StartsWith(" ", StringComparison.OrdinalIgnoreCase))
									{
										breakable = true;
										foreach (var seq2 in rollback)
										{
											curLineNumber -= seq2.Text.Length;
											seq2.Dispose();
										}

										// adjust flag formats using new position
										ProcessFormatFlags(toggleFormatFlags, position + curLineNumber + 1, out formatStatus, out lastToggleFormatFlag, out flagNum);

										var tSeq = new TextSequence(" ", formatStatus, ttype,
											new TextPosition(logicalLineNumber, startOffset + curLineNumber), null, null, procZoom, textLine.LastSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
										paragraphSpanInfo.Apply(tSeq, startOffset);
										textLine.AddSequence(tSeq);
										prevSequence = tSeq;

										// adjust pos past the space so we don't loop infinitely
										curLineNumber++;
										break;
									}

									// nothing left on the line to break against; undo the rollback
									if (textLine.LastSequence == null || textLine.LastSequence.IsSymbols || textLine.TextLength <= 0)
									{
										breakable = false;
										rollback.Reverse();
										foreach (var seq2 in rollback)
											textLine.AddSequence(seq2);
										break;
									}

									// check for valid start/end letters
									breakable = seq.IsLineBreakableBeforeAndAfter || seq.PrevSequence == null || seq.PrevSequence.Text.Length == 0 || seq.PrevSequence.IsLineBreakableBeforeAndAfter;
									if (!breakable)
									{
										// Reached only with a non-null, non-empty PrevSequence,
										// because those cases set breakable to true above.
										char char1 = seq.PrevSequence.Text[seq.PrevSequence.Text.Length - 1], char2 = seq.Text[0];
										breakable = WordBreaker.AllowBreak(char1, char2);
									}

									// this sequence can break with the previous one; end the line before it
									if (breakable)
									{
										prevSequence = seq.PrevSequence;

										// undo the formatflags that we processed
										foreach (var seq2 in rollback)
										{
											curLineNumber -= seq2.Text.Length;
											seq2.Dispose();
										}

										// adjust flag formats using new position
										ProcessFormatFlags(toggleFormatFlags, position + curLineNumber, out formatStatus, out lastToggleFormatFlag, out flagNum);

										lastSequence = prevSequence;
										break;
									}
								}

								if (breakable)
									break;
							}

							// add the part that fits on this line
							if (lineParts.Count > 0 && lineParts[0].Length > 0)
							{
								var tSeq = new TextSequence(lineParts[0], formatStatus, ttype,
									new TextPosition(logicalLineNumber, startOffset + curLineNumber), lastToggleFormatFlag.linkText, lastToggleFormatFlag.resourceText, procZoom, prevSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
								paragraphSpanInfo.Apply(tSeq, startOffset);
								textLine.AddSequence(tSeq);
								prevSequence = lastSequence = thisSequence = tSeq;
								curLineNumber += lineParts[0].Length;
								break;
							}
							else
							{
								// nothing was added to the current line, so we need to move to the next one and compute the isInsert properly
								if (textLine.TextLength == 0)
								{
									logger.Warn(LogMessage.Create("Current line is empty and nothing is being added. Adding the full sequence to avoid failure to advance."));

									// append it to this line
									var tSeq = new TextSequence(sequenceString, formatStatus, ttype,
										new TextPosition(logicalLineNumber, startOffset + curLineNumber), lastToggleFormatFlag.linkText, lastToggleFormatFlag.resourceText, procZoom, prevSequence, lastLoopError, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
									paragraphSpanInfo.Apply(tSeq, startOffset);
									textLine.AddSequence(tSeq);
									prevSequence = lastSequence = thisSequence = tSeq;
									curLineNumber += sequenceString.Length;
								}

								break;
							}
						}
						// Moves to the next toggle flag position; if a break above already moved
						// curLineNumber, control left the loop before reaching this line.
						curLineNumber = endSequencePos;
					}

					// toss empty flags (we test endSequencePos because it always equals this.Text.Length at the end)
					if (curLineNumber >= text.Length)
						break;

					// adjust cursorState and flagNum
					if (flagNum < toggleFormatFlags.Count)
					{
						formatStatus.ProcessFlag(toggleFormatFlags[flagNum]);
						lastToggleFormatFlag = toggleFormatFlags[flagNum];
					}
					flagNum++;

					// A break tag or math line break closes the line straight away when it has
					// visible text, so each one starts its own wrapped line.
					if (thisSequence.IsBrTag || thisSequence.IsMathSourceLineBreak)
					{
						if (!thisSequence.IsHiddenPlaceholder && thisSequence.Text.Length > 0) break; // one character at a time
					}
				}

				// add the current line to the group
				textLines.Add(textLine);

				if (curLineNumber >= text.Length)
				{
					// A trailing break tag still needs a following empty line to show the break,
					// so an extra empty line holding one zero-length run is appended.
					if (thisSequence.IsBrTag)
					{
						// start a new line and add the break tag there
						textLine = new TextLine(ttype, tabCount, listLevel, justification, availableWidth, groupNumber, textLine, codeBlockLanguage);

						// compute indenting information since we're starting a new line
						textLine.LeftMargin += leftOtherLinesIndent * NormalTextSize;
						textLine.RightMargin = rightIndent * NormalTextSize;

						// force it to wrap at the end if we're doing newline tags only
						var newSeq = new TextSequence("", formatStatus, ttype,
							new TextPosition(logicalLineNumber, startOffset + curLineNumber), "", "", procZoom, thisSequence, lastLoopError + 1, KezaColors, ViewTypefaceInfo, Document, KezaOrganizer.LineSpacing);
						newSeq.DoesNotWrapBeyondHere = true;
						textLine.AddSequence(newSeq);

						// add last empty line
						textLines.Add(textLine);
					}
					else
					{
						// force it to wrap at the end if we're doing newline tags only
						thisSequence.DoesNotWrapBeyondHere = true;
					}
					break;
				}

				// lastLoopError counts completed wrapped lines and is passed to each new
				// TextSequence as its row number.
				lastLoopError++;

				// detect infinite loop attempts
				if (lastAddedEmptyLineStartPos == curLineNumber
					&& textLine.TextLength == 0
					&& lastFlagProcessStatus == flagNum)
				{
					errorRetryAttempts++;
					if (errorRetryAttempts > 10)
					{
						throw new Exception($"Failed to advance position when breaking line. Text:\n{text}\n" +
							$"availableWidth: {availableWidth} logicalLineNumber: {logicalLineNumber} startOffset: {startOffset} groupNumber: {groupNumber} " +
							$"defaultJustification: {defaultJustification} disableWordWrap: {disableWordWrap} curGroupLinePos: {curLineNumber} endSequencePos: {endSequencePos} rowNum: {lastLoopError} " +
							$"full line text:\n{Document.GetLogicalLine(logicalLineNumber)}\n");
					}
				}
				else
				{
					errorRetryAttempts = 0;
				}

				// track last condition
				lastAddedEmptyLineStartPos = curLineNumber;
				lastFlagProcessStatus = flagNum;
			}

			// apply the table cell attributes if a table
			if (table != null)
			{
				// apply attributes per cell
				var attributes = table.GetTableAttributes();

				if (table.StartLine == logicalLineNumber)
				{
					// header line setup
					for (var seq = lastSequence; seq != null; seq = seq.PrevSequence)
					{
						// don't mess with hyperlinks, they have a specific color
						// don't mess with those settings if wanted
						// only set it if it wasn't already set previously
						if (!seq.IsSystem && !seq.IsLinkText && !seq.IsImplicitLinkText && seq.CustomTextColor == SKColor.Empty)
						{
							// default color
							seq.TextColor = KezaColors.TableCellHeaderText;

							if (attributes != null)
							{
								// In the header row, a first-row colour wins over a first-column
								// colour, and a first-column colour wins over the general
								// foreground colour.
								if (attributes.FirstRowForegroundColor != null)
								{
									seq.TextColor = (SKColor)attributes.FirstRowForegroundColor;
								}
								else if (groupNumber == 1 && attributes.FirstColumnForegroundColor != null)
								{
									// skip the empty column
									seq.TextColor = (SKColor)attributes.FirstColumnForegroundColor;
								}
								else if (attributes.ForegroundColor != null)
								{
									seq.TextColor = (SKColor)attributes.ForegroundColor;
								}
							}
						}
					}
				}
				else
				{
					if (attributes != null && attributes.ForegroundColor != null)
					{
						// don't mess with hyperlinks, they have a specific color
						// don't mess with those settings if wanted
						// only set it if it wasn't already set previously
						for (var seq = lastSequence; seq != null; seq = seq.PrevSequence)
						{
							if (!seq.IsSystem && !seq.IsLinkText && !seq.IsImplicitLinkText && seq.CustomTextColor == SKColor.Empty)
							{
								// Group 1 is treated as the first column because group 0 is the
								// empty column before the first separator.
								if (groupNumber == 1 && attributes.FirstColumnForegroundColor != null)
								{
									// skip the empty column
									seq.TextColor = (SKColor)attributes.FirstColumnForegroundColor;
								}
								else
								{
									seq.TextColor = (SKColor)attributes.ForegroundColor;
								}
							}
						}
					}
				}
			}

			return textLines;
		}

		/// <summary>Return the first and last visible lines. Ignore tables and partial lines.</summary>
		private void GetVisibleLines(out int start, out int end)
		{
			if (!IsViewInfoCacheReady)
			{
				start = end = 0;
				return;
			}

			// first, figure out all the note pages that are visible
			var visibleRect = KezaWrapperView.GetVisibleRect();

			start = ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Top, out var offsetAtVisibleTop, false);
			end = ViewInfoCache.GetLogicalLineNumberAtY(visibleRect.Bottom, out var offsetAtVisibleBottom, false);
		}

		/// <summary>Spellchecks any visible words.</summary>
		private void SpellcheckVisibleLines()
		{
			if (!IsViewInfoCacheReady || spellChecker == null || !IsSpellcheckEnabled)
				return;

			// first, figure out all the note pages that are visible
			GetVisibleLines(out var start, out var end);

			// process all visible text lines, spellchecking them all
			for (int i = start; i <= end; i++)
			{
				var lineOfLines = this.ViewInfoCache.GetTextLineGroups(i, true);
				if (lineOfLines != null)
				{
					foreach (var lineTextLines in lineOfLines)
					{
						bool updated = false;
						var stopwatch = new System.Diagnostics.Stopwatch();
						foreach (var line in lineTextLines)
						{
							if (!line.IsSpellchecked)
							{
								stopwatch.Restart();
								// this is slow, only do it one at a time
								KezaWrapperView.KezaInvokeOnMainThreadAndWait(() =>
								{
									// Spellcheck runs on the main thread; updated is read only
									// after the wait, so no lock is needed.
									updated |= line.Spellcheck(spellChecker, CursorInfo);
								});
								// Sleeps three times as long as the check took, so spellchecking
								// takes only about a quarter of the time and leaves the main
								// thread responsive.
								Thread.Sleep((int)stopwatch.ElapsedMilliseconds * 3);
							}
						}

						// if any sequence in the line group gets updated, redraw the text line group
						if (updated)
						{
							this.SetNeedsDisplay(i, false);
						}
					}
				}
			}
		}

		/// <summary>Runs text recognition on the visible areas of the sheet.</summary>
		private void RecognizeVisibleLines()
		{
			if (!IsViewInfoCacheReady || TextRecognizer == null)
				return;

			// first, figure out all the note pages that are visible
			GetVisibleLines(out var start, out var end);

			// process all visible text lines, recognizing them all
			for (int i = start; i <= end; i++)
			{
				// skip lines whose text shouldn't be recognized
				if (Document.ShouldRecognizeTextInLine(i))
				{
					var lineOfLines = this.ViewInfoCache.GetTextLineGroups(i, true);
					if (lineOfLines != null)
					{
						foreach (var lineTextLines in lineOfLines)
						{
							// overall tracking if we changed a sequence to indicate a line update is needed
							var changed = false;

							// process all sequences until we find something to re-layout - handles the re-draw later case - tracks across lines too
							foreach (var textLine in lineTextLines)
							{
								if (!textLine.IsRecogitionProcessed)
								{
									// IgnoreCache forces a fresh recognition of every line not yet
									// processed.
									changed |= textLine.RecognizeText(TextRecognizer, Keza.TextRecognizer.CacheMode.IgnoreCache);
								}
							}

							// if any sequence in the line group gets updated, redraw the text line group
							if (changed)
							{
								this.SetNeedsDisplay(i, false);
							}
						}
					}
				}
			}
		}

		internal RecognizedTextInfo GetRecognizedTextInfoAtPosition(TextPosition pos)
		{
			if (!IsViewInfoCacheReady || TextRecognizer == null)
				return null;

			var lineOfLines = ViewInfoCache.GetTextLineGroups(pos.LogicalLineNumber, true);
			if (lineOfLines != null)
			{
				foreach (var lineTextLines in lineOfLines)
				{
					if (lineTextLines.Count > 0)
					{
						RecognizedTextInfo retVal = null;

						// tables have many text line groups so we have to look through them all to find position
						if (Document.IsRangeInTableCell(pos, pos))
						{
							foreach (TextLine textLine in lineTextLines)
							{
								retVal = textLine.GetRecognizedTextInfoAtPosition(pos);
								if (retVal != null)
									return retVal;
							}
						}
						// not in a table, so just check the first line of this group
						else
						{
							retVal = lineTextLines[0].GetRecognizedTextInfoAtPosition(pos);
						}

						if (retVal != null)
							return retVal;
					}
				}
			}

			return null;
		}

		/// <summary>Return the wrapped line containing the given position.</summary>
		private TextLine GetTextLineAtPosition(TextPosition position)
		{
			foreach (var lines in this.GetTextLineGroups(position.LogicalLineNumber, DisableWordWrap, -1))
			{
				foreach (var textLine in lines)
				{
					// Returns the first wrapped line whose end is at or after the position; if
					// none is found, this throws.
					if (textLine.EndPosition >= position)
						return textLine;
				}
			}
			throw new Exception($"Can't get a TextLine for {position}");
		}



		/// <summary>Returns the link at the given position in the document, or null strings/zero positions if none exist at that position.
		/// Note: this function works with both explicit and implicit links.</summary>
		public void GetLinkAt(TextPosition position, out string name, out string address, out TextPosition startLinkPosition,
			out TextPosition endLinkPosition, out bool isImplictLink)
		{
			isImplictLink = false;

			if (position == null)
				position = KezaOrganizer.CursorState.SelectionStart;

			int offset = position.Offset;
			string linkName = null, linkAddress = null;
			TextPosition linkPosition = null;
			int length = 0;

			// first try to get an explicit link
			FindTaggedLinks(Document.ExpandMacros(Document.GetLogicalLine(position.LogicalLineNumber), position.LogicalLineNumber), (TagLocator.TagMatch match) =>
			{
				if (match.Index <= offset && match.Index + match.Length >= offset)
				{
					linkName = match.Groups[1].Value;
					linkAddress = match.Groups[2].Value;
					linkPosition = new TextPosition(position.LogicalLineNumber, match.Index);
					length = match.Length;
				}
			});

			// then the implicit ones
			if (linkName == null && linkAddress == null)
			{
				var groups = this.ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, true);
				if (groups != null)
				{
					foreach (var lines in groups)
					{
						foreach (var textLine in lines)
						{
							foreach (var sequence in textLine.GetTextSequences())
							{
								if (sequence.Position <= position && sequence.PositionEnd >= position && sequence.IsImplicitLinkText)
								{
									linkAddress = sequence.LinkText;
									linkName = null;
									linkPosition = sequence.Position;
									isImplictLink = true;

									// exclude start phrases for links like mailto: and tel:
									if (linkAddress.StartsWith("tel:") || linkAddress.StartsWith("mailto:"))
										length = linkAddress.Substring(linkAddress.IndexOf(':') + 1).Length;
									else
										length = linkAddress.Length;
								}
							}
						}
					}
				}
			}

			// clear them out if not found
			name = linkName;
			address = linkAddress;
			startLinkPosition = linkPosition;
			// When no link is found, all outputs stay null.
			endLinkPosition = linkPosition == null ? null : TextPosition.FromPosition(linkPosition, length);
		}

		/// <summary>Replace a link at the given position with a new link name and address. If the name and address
		/// are the existing values, no action occurs. If the name is valid and the address is null, the address is left unchanged.
		/// If the name is cleared out, the address will be left unchanged. To delete a link, select all the link text and delete it.</summary>
		public void ReplaceLinkAt(TextPosition position, string name, string address)
		{
			int offset = position.Offset;
			TagLocator.TagMatch foundMatch = null;
			// Unlike GetLinkAt, this searches the line without macro expansion, because the edits
			// are made to the stored text.
			FindTaggedLinks(Document.GetLogicalLine(position.LogicalLineNumber), (TagLocator.TagMatch match) =>
			{
				if (match.Index <= offset && match.Index + match.Length >= offset)
				{
					foundMatch = match;
				}
			});

			if (foundMatch != null)
			{
				if (foundMatch.Groups[1].Value != name || foundMatch.Groups[2].Value != address)
				{
					StartGroupingActions(nameof(ReplaceLinkAt), false);
					if (address == null)
					{
						InsertTextReplacingRange(name, new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index),
							new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index + foundMatch.Groups[1].Length), out _);
					}
					else
					{
						// The address group is replaced before the name group, so the edit further
						// right goes first and the name group's stored index is still valid.
						if (foundMatch.Groups[2].Value != address)
						{
							InsertTextReplacingRange(address, new TextPosition(position.LogicalLineNumber, foundMatch.Groups[2].Index),
								new TextPosition(position.LogicalLineNumber, foundMatch.Groups[2].Index + foundMatch.Groups[2].Length), out _);
						}
						if (foundMatch.Groups[1].Value != name)
						{
							InsertTextReplacingRange(name, new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index),
								new TextPosition(position.LogicalLineNumber, foundMatch.Groups[1].Index + foundMatch.Groups[1].Length), out _);
						}
					}
					StopGroupingActions(nameof(ReplaceLinkAt));
				}
			}
			// look for implicit links
			else if (address != null)
			{
				var groups = this.ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, true);
				if (groups != null)
				{
					foreach (var lines in groups)
					{
						foreach (var textLine in lines)
						{
							foreach (var sequence in textLine.GetTextSequences())
							{
								if (sequence.Position <= position && sequence.PositionEnd >= position && sequence.DirectLinkText != null)
								{
									StartGroupingActions(nameof(ReplaceLinkAt) + "2", false);
									// Replaces every implicit link run that covers the position,
									// each as its own undo group.
									InsertTextReplacingRange(address, sequence.Position, sequence.PositionEnd, out _);
									StopGroupingActions(nameof(ReplaceLinkAt) + "2");
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Gets true if we are able to insert a link between the two given positions.
		/// </summary>
		public bool CanInsertLinkAt(TextPosition start, TextPosition end)
		{
			// This compares references unless TextPosition overloads ==.
			if (start == end)
			{
				// check if we're inside a link; we don't allow links inside links
				GetLinkAt(start, out var storedName, out var storedAddress, out _, out _, out _);
				if (storedAddress != null)
					return false;
			}

			// cannot span lines
			if (start.LogicalLineNumber != end.LogicalLineNumber)
				return false;

			// cannot span columns
			if (GetTextLineAtPosition(start).GroupNumber != GetTextLineAtPosition(end).GroupNumber)
				return false;

			// cannot span line breaks inline
			var selectedText = Document.GetTextRange(start, end, false);
			if (selectedText.Contains(NewlineTag) || selectedText.Contains(BrTag))
				return false;

			// detect selected regions that already contain links
			var allowed = true;
			FindTaggedLinks(Document.GetLogicalLine(start.LogicalLineNumber), (TagLocator.TagMatch match) =>
			{
				// The link is refused when either end lies inside an existing tagged link or the
				// selection fully contains one.
				if (match.Index <= start.Offset && match.Index + match.Length >= start.Offset ||
				    match.Index <= end.Offset && match.Index + match.Length >= end.Offset ||
				    match.Index >= start.Offset && match.Index + match.Length <= end.Offset)
				{
					allowed = false;
				}
			});

			return allowed;
		}
	}
}
