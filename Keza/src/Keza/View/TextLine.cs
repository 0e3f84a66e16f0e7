using Keza.Model;
using WelreLio.SkiaCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
	/// <summary>
	/// This class represents a single text line within a `Page`. 
	/// </summary>
	public class TextLine : IDisposable
	{
		private List<TextSequence> sequenceList;

		/// <summary>
		/// If this line is not the first line of a logical line, then
		/// this is the line preceeding this line.
		/// </summary>
		readonly TextLine PreviousTextLine;
		TextLine NextTextLine;

		/// <summary>
		/// This number represents which line group this line belongs to.
		/// A "line group" is distinct from a logical line:  A logical line might take
		/// multiple physical lines because it is too wide to fit on a physical line.
		/// A new line group is created every time we start a new "paragraph" (which
		/// might be a block quote, a list item, a code block, etc).  It i used by the
		/// cursor to find line ranges beginning with the first word of a paragraph and 
		/// continuting through the last word of a paragraph.  These line ranges are 
		/// used record diffing and for the moveUp and moveDown operations.
		/// </summary>
		public readonly int GroupNumber;

		/// <summary>
		/// The maximum amount of width which the line may occupy.  This
		/// value might differ from line to line on or page by page, but
		/// need to be know when the line lengths are computed.
		/// </summary>
		public readonly int ContainingWidth;

		/// <summary>
		/// The maximum amount of height which the line may occupy
		/// </summary>
		public int? ContainingHeight;

		/// <summary>
		/// Indicates how many tabs are on this line.
		/// </summary>
		public readonly int TabCount;

		/// <summary>
		/// Indicates how many block quote levels are stacked on this line.
		/// </summary>
		public readonly int BlockquoteLevel;

		/// <summary>
		/// The type of justification to apply to this line.
		/// </summary>
		public readonly Justification Justification;

		public readonly string CodeBlockLanguage;

		public readonly List<RecognizedTextInfo> RecognizedTextInfos = new List<RecognizedTextInfo>();

		public TextLine(
			ParagraphType paragraphType,
			int tabCount,
			int blockquoteLevel,
			Justification justification,
			int containingWidth,
			int groupNumber,
			TextLine previousLine,
			string codeBlockLanguage = "")
		{
			sequenceList = new List<TextSequence>();
			this.ParagraphType = paragraphType;
			this.TabCount = tabCount;
			this.BlockquoteLevel = blockquoteLevel;
			this.Justification = justification;
			this.CodeBlockLanguage = codeBlockLanguage;
			this.ContainingWidth = containingWidth;
			this.ContainingHeight = null;
			this.GroupNumber = groupNumber;
			this.PreviousTextLine = previousLine;
			// A null previousLine makes this the first line of a logical line.
			if (previousLine != null)
			{
				// Links the lines both ways so recognition can walk forward from the first line of
				// a logical line.
				PreviousTextLine.NextTextLine = this;
			}
		}

		/// <summary>
		/// Is true if this is the first text line of a logical line.  A logical
		/// line might be broken into multiple text lines, which is done in the
		/// case when a logical line is too wide to fit within the containingWidth
		/// conatraint.
		/// </summary>
		public bool IsFirstLineForLogicalLine => PreviousTextLine == null;

		/// <summary>
		/// Is true if it never makes sense to wrap causes us to wrap beyond here.
		/// </summary>
		public bool DoesNotWrapBeyondHere => LastSequence.DoesNotWrapBeyondHere;

		/// <summary>
		/// Adds a TextSequence to the text line, which represents a grouping
		/// of characters which all have the same formatting (font, bold, italic,
		/// color, etc).
		/// </summary>
		/// <param name="textSequence">The new TextSequence to add.</param>
		public void AddSequence(TextSequence textSequence)
		{
			sequenceList.Add(textSequence);
		}

		/// <summary>
		/// This method is used by WrapLine method to remove the last
		/// sequence on the line which it is moving to a wrapped line.
		/// </summary>
		/// <returns>The TextSequence which was removed.</returns>
		public TextSequence RemoveLastSequence()
		{
			// Remove the last sequence from the line
			TextSequence ret = LastSequence;
			// Returns null on an empty line without changing the list.
			if (ret != null)
			{
				sequenceList.Remove(ret);
			}

			return ret;
		}

		/// <summary>
		/// Gets the last TextSequence on this line.
		/// </summary>
		public TextSequence LastSequence
		{
			get
			{
				if (sequenceList.Count == 0)
					return null;

				return sequenceList[sequenceList.Count - 1];
			}
		}
		/// <summary>
		/// Gets a list of all of the TextSequences which are contained on this line.
		/// </summary>
		/// <returns>An IEnumerable of all contained TextSequences.</returns>
		public IEnumerable<TextSequence> GetTextSequences()
		{
			return sequenceList;
		}

		/// <summary>
		/// Gets the number of TextSequences which reside on this line.
		/// </summary>
		public int SequenceCount
		{
			get { return sequenceList.Count; }
		}

		public TextPosition StartPosition
		{
			get
			{
				if (SequenceCount == 0)
					return TextPosition.Undefined;

				return sequenceList[0].Position;
			}
		}
		public TextPosition EndPosition
		{
			get
			{
				if (SequenceCount == 0)
					return TextPosition.Undefined;

				TextSequence textSequence = sequenceList[SequenceCount - 1];
				// The end is exclusive, one past the last character of the final sequence.
				return TextPosition.FromPosition(textSequence.Position, textSequence.Text.Length);
			}
		}

		/// <summary>
		/// Returns the <see cref="ParagraphType"/> for this line.
		/// </summary>
		public ParagraphType ParagraphType
		{
			get;
			set;
		}

		/// <summary>
		/// Determines if the line is a page break line or not.
		/// It is a page break if any of the TextSequences are page breaks.
		/// </summary>
		public bool IsPageBreak
		{
			get { return sequenceList.Any(x => x.IsPageBreak); }
		}

		/// <summary>
		/// Gets the number of characters contained in all of the TextSequences
		/// on this line.
		/// </summary>
		public int TextLength
		{
			get
			{
				int ret = 0;
				foreach (TextSequence seq in sequenceList)
				{
					ret += seq.Text.Length;
				}

				return ret;
			}
		}

		/// <summary>
		/// Gets all of the text contained on this line, combining every
		/// TextSequence into a single string.
		/// </summary>
		public string TextForDebug
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				foreach (TextSequence seq in sequenceList)
				{
					sb.Append(seq.Text);
				}

				return sb.ToString();
			}
		}

		/// <summary>
		/// Is true if the line is empty, or contains nothing but whitespace.
		/// </summary>
		public bool IsWhiteSpaceOrEmpty
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (var seq in sequenceList)
				{
					sb.Append(seq.Text);
				}

				// Check if string is empty
				var str = sb.ToString();
				if (str.Length == 0)
				{
					return true;
				}

				// Check if the complete string is composed of whitespace
				return WordBreaker.IsWhitespace(str);
			}
		}

		/// <summary>
		/// Indicates how much space to add to the left of the first line
		/// of the line.
		/// </summary>
		public float LeftMargin { get; set; }

		/// <summary>
		/// Indicates how much space should be removed from the right 
		/// of the line.  The right margin is computed after wrapping, so all text lines
		/// have the RightMargin computed.
		/// </summary>
		public float RightMargin { get; set; }

		/// <summary>
		/// Applies to all soft-wrapped lines.  This value is added
		/// to the left margin for a detected line.
		/// </summary>
		public float HangingAmount { get; set; }

		/// <summary>
		/// Gets the height of the text line, taking into account the different font
		/// sizes for all of the different text sequences contained on this line.
		/// </summary>
		/// <returns>The maximum height of this line.</returns>
		public int GetHeight(Document document)
		{
			int tallestSequence = 0;
			foreach (TextSequence seq in sequenceList)
			{
				// Sequences are sized against the width left after margins and hanging, so those
				// values must be set before the height is read.
				tallestSequence = Math.Max(
					seq.GetHeight((int)LineWidthExcludingMarginsAndHanging, ContainingHeight, document),
					tallestSequence);
			}

			return tallestSequence;
		}

		/// <summary>
		/// Returns the largest text size on the line
		/// </summary>
		public float GetLargestTextSize()
		{
			float tallestSequence = 0;
			foreach (TextSequence seq in sequenceList)
			{
				tallestSequence = Math.Max(seq.TextSize, tallestSequence);
			}

			return tallestSequence;
		}


		/// <summary>
		/// Returns the height of the bottom padding space after this line which is
		/// caused by images which are too tall for the line they are contained on.
		/// </summary>
		public int PaddingBottom
		{
			get
			{
				int tallest = 0;
				foreach (TextSequence seq in sequenceList)
				{
					if (seq.PaddingBottom > tallest)
						tallest = seq.PaddingBottom;
				}

				return tallest;
			}
		}

		/// <summary>
		/// Returns the number of horizontal pixels which are available for rendering
		/// textline contents after discounting the contribution from Left and Right
		/// margins and HangingAmount.
		/// </summary>
		public float LineWidthExcludingMarginsAndHanging
		{
			// The result can be negative if the margins plus hanging exceed ContainingWidth.
			get { return ContainingWidth - (LeftMargin + RightMargin + HangingAmount); }
		}


		/// <summary>
		/// Changes the provided logical line number to a new number.  
		/// </summary>
		/// <param name="newLogicalLineNumber">The new logical line number, relative to the start of the document.</param>
		internal void ChangeLogicalLineNumber(int newLogicalLineNumber)
		{
			foreach (TextSequence seq in sequenceList)
			{
				seq.Position = new TextPosition(newLogicalLineNumber, seq.Position.Offset);
			}
		}

		/// <summary>
		/// Spellchecks the content of the line, flagging misspelt words,
		/// and returns true if any misspelt words were added.
		/// </summary>
		/// <param name="spellChecker">The spell checker.</param>
		/// <param name="cursorInfo">The cursor information.</param>
		/// <returns></returns>
		internal bool Spellcheck(
			SpellChecker spellChecker,
			CursorInfo cursorInfo)
		{
			// A line checked in full is not checked again. Its IsSpellchecked flag never resets on
			// this object.
			if (IsSpellchecked)
				return false;

			bool misspeltWordAdded = false;
			bool anyWordSkipped = false;
			foreach (TextSequence seq in sequenceList)
			{
				misspeltWordAdded |=
					seq.FlagMisspellings(
						spellChecker,
						cursorInfo,
						ref anyWordSkipped);
			}

			// Could be true, except in the case that we skipped one word on the line (the word under the cursor)
			IsSpellchecked = !anyWordSkipped;

			return misspeltWordAdded;
		}

		public bool IsSpellchecked { get; private set; }
		public bool IsRecogitionProcessed { get; private set; }

		/// <summary>
		/// Recognition always runs on the whole logical line: a wrapped continuation line forwards
		/// the call to its first line, so phrases that cross a wrap are found once and stored in
		/// the first line's RecognizedTextInfos.
		/// </summary>
		public bool RecognizeText(TextRecognizer textRecognizer, TextRecognizer.CacheMode cacheMode)
		{
			if (PreviousTextLine != null)
			{
				return PreviousTextLine.RecognizeText(textRecognizer, cacheMode);
			}

			if (IsRecogitionProcessed || textRecognizer == null)
			{
				return false;
			}

			// Gathers the sequences of this line and every wrapped line that follows it, in order,
			// so the scan sees the logical line as one string.
			var allSequences = new List<TextSequence>(sequenceList);
			var next = this;
			while (next.NextTextLine != null)
			{
				next = next.NextTextLine;
				allSequences.AddRange(next.sequenceList);
			}

			var didUpdateRecognizedWords = false;
			
			// Each entry holds the running text length after a sequence, for example sequences
			// "ab" and "cde" give 2 and 5. MarkRecognizedText uses these to map string offsets
			// back to sequences. Sequences with IgnoreTextRecognition are left out of both the
			// string and this list.
			var sequenceEndIndexes = new List<Tuple<int, TextSequence>>();
			var sb = new StringBuilder();
			foreach (TextSequence ts in allSequences)
			{
				if (ts.IgnoreTextRecognition) continue;
				sb.Append(ts.Text);
				sequenceEndIndexes.Add(new Tuple<int, TextSequence>(sb.Length, ts));
			}

			var text = sb.ToString();
			string phrase = null;
			var phraseStart = -1;
			var phraseEnd = -1;
			var startOfLastNotRecognizedWord = -1;
			TextRecognizer.PhraseStatus lastStatus = TextRecognizer.PhraseStatus.None;
			PendingRecognizedTextInfo lastPHrase = null;

			// Greedy scan: a phrase grows one word at a time from phraseStart while the recognizer
			// reports Initial, TooShort or Complete. On NotRecognized the last Complete match is
			// marked, and the index is moved back so scanning resumes at a chosen word instead of
			// after the failed one.
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (WordBreaker.IsWhitespace(c))
					continue;

				var end = 0;
				// A single-character word ends right after itself. Any other word runs until a
				// breaking or punctuation character that is not joining, or until a
				// single-character word.
				if (WordBreaker.IsSingleCharacterWord(c))
				{
					end = i + 1;
				}
				else
				{
					end = i + 1;
					for (; end < text.Length; end++)
					{
						var c2 = text[end];
                        if ((WordBreaker.IsBreakingOrPunctuation(c2) && !WordBreaker.IsJoining(c2) || WordBreaker.IsSingleCharacterWord(c2)))
							break;
					}
					end = Math.Min(text.Length, end);
				}

				if (phrase == null)
				{
					phraseStart = i;
				}

				phrase = text.Substring(phraseStart, end - phraseStart);
				// Blocks on the async call, so the whole scan runs synchronously on the caller's
				// thread.
				var (status, id) = textRecognizer.IsRecognizedAsync(phrase, cacheMode).GetAwaiter().GetResult();
				if (status == TextRecognizer.PhraseStatus.Complete)
				{
					phraseEnd = end;
					didUpdateRecognizedWords = true;
					// A Complete phrase is only remembered here, not marked yet, so a longer
					// phrase that also completes can replace it.
					lastPHrase = new PendingRecognizedTextInfo(phraseStart, phraseEnd, id, phrase, sequenceEndIndexes);
				}
				else if (status == TextRecognizer.PhraseStatus.Initial || status == TextRecognizer.PhraseStatus.TooShort)
				{
					// Do nothing
				}
				else if (status == TextRecognizer.PhraseStatus.NotRecognized)
				{
					// After a Complete match, scanning resumes right after that match, so the
					// following words can start a new phrase.
					if (lastPHrase != null)
					{
						MarkRecognizedText(lastPHrase.PhraseStart, lastPHrase.PhraseEnd, lastPHrase.Id, lastPHrase.Phrase, lastPHrase.SequenceEndIndexes);
						end = lastPHrase.PhraseEnd;
						lastPHrase = null;
					}
					else if (lastStatus == TextRecognizer.PhraseStatus.TooShort)
					{
						end = i;
					}
					else if (WordBreaker.IsPunctuation(phrase[0]))
					{
						end = phraseStart + 1;
					}
					else if (lastStatus == TextRecognizer.PhraseStatus.Initial)
					{
						// When a run of Initial matches fails, scanning resumes at the end of the
						// first word of that run if it lies past phraseStart, so later words can
						// start their own phrase. Otherwise it resumes at the current word.
						if (startOfLastNotRecognizedWord > phraseStart)
						{
							end = startOfLastNotRecognizedWord;
						}
						else
						{
							end = i;
						}
					}

					phrase = null;
				}
				else
				{
					throw new Exception("Invalid phraseStatus");
				}

				// Records where the first word of an Initial run ended, for the back-off above.
				if (status == TextRecognizer.PhraseStatus.Initial && lastStatus != TextRecognizer.PhraseStatus.Initial)
				{
					startOfLastNotRecognizedWord = end;
				}

				lastStatus = status;

				// The loop's i++ makes the next pass start exactly at end.
				i = end - 1;
			}

			// A phrase still Complete when the text ends has not been marked by a NotRecognized
			// status, so it is marked here.
			if (lastStatus == TextRecognizer.PhraseStatus.Complete)
			{
				MarkRecognizedText(lastPHrase.PhraseStart, lastPHrase.PhraseEnd, lastPHrase.Id, lastPHrase.Phrase, lastPHrase.SequenceEndIndexes);
			}

			// Only a pass that ignores the cache sets the processed flag, so cached passes may run
			// again later.
			if (cacheMode == TextRecognizer.CacheMode.IgnoreCache)
			{
				IsRecogitionProcessed = true;
			}

			return didUpdateRecognizedWords;
		}

		/// <summary>
		/// Splits the span [phraseStart, phraseEnd) of the joined text across the sequences it
		/// covers. Each sequence gets a start/end pair in RecognizedTextToggleOffsets, and the line
		/// gets one RecognizedTextInfo from the first sequence's start to the last one's end.
		/// </summary>
		private void MarkRecognizedText(int phraseStart, int phraseEnd, object id, string phrase, List<Tuple<int, TextSequence>> sequenceEndIndexes)
		{
			int firstOffset = 0, lastOffset = 0, firstIndex = -1, lastIndex = -1;
			var cumulativeTextLength = 0;
			for (var i = 0; i < sequenceEndIndexes.Count; i++)
			{
				var tuple = sequenceEndIndexes[i];
				var end = tuple.Item1;
				if (phraseStart >= cumulativeTextLength && phraseStart < end && !tuple.Item2.IgnoreTextRecognition)
				{
					firstIndex = i;
					firstOffset = cumulativeTextLength;
					break;
				}
				cumulativeTextLength = end;
			}

			if (firstIndex == -1)
			{
				throw new Exception("MarkRecognizedText failed to find firstSequence");
			}

			cumulativeTextLength = 0;
			for (var i = 0; i < sequenceEndIndexes.Count; i++)
			{
				var end = sequenceEndIndexes[i].Item1;
				// The test is inclusive (<= end) because phraseEnd is exclusive. A phrase ending
				// exactly at a sequence boundary therefore belongs to the earlier sequence. For
				// example, with ends 2 and 5, phraseEnd 2 maps to the first sequence.
				if (phraseEnd >= cumulativeTextLength && phraseEnd <= end)
				{
					lastIndex = i;
					lastOffset = cumulativeTextLength;
					break;
				}
				cumulativeTextLength = end;
			}

			if (lastIndex == -1)
			{
				throw new Exception("MarkRecognizedText failed to find lastSequence");
			}

			var startPos = TextPosition.Undefined;
			var endPos = TextPosition.Undefined;
			for (var i = firstIndex; i < lastIndex + 1; i++)
			{
				var sequence = sequenceEndIndexes[i].Item2;
				int start, end;
				// Worked example: with ends 2 and 5 and the phrase [1,4), the first sequence gets
				// 1..2 and the second gets 0..2 (4 - 2).
				if (i == firstIndex && i == lastIndex)
				{
					start = phraseStart - firstOffset;
					end = phraseEnd - firstOffset;
				}
				else if (i == firstIndex)
				{
					start = phraseStart - firstOffset;
					end = sequence.Text.Length;
				}
				else if (i == lastIndex)
				{
					start = 0;
					end = phraseEnd - lastOffset;
				}
				else
				{
					start = 0;
					end = sequence.Text.Length;
				}

				sequence.RecognizedTextToggleOffsets.Add(start);
				sequence.RecognizedTextToggleOffsets.Add(end);
				if (i == firstIndex)
				{
					startPos = TextPosition.FromPosition(sequence.Position, start);
				}

				if (i == lastIndex)
				{
					endPos = TextPosition.FromPosition(sequence.Position, end);
				}
			}

			RecognizedTextInfos.Add(new RecognizedTextInfo(startPos, endPos, phrase, id));
		}

		/// <summary>
		/// Only the first line of a logical line holds recognized phrases, so continuation lines
		/// forward the query there. Both ends of a phrase's range count as inside it.
		/// </summary>
		internal RecognizedTextInfo GetRecognizedTextInfoAtPosition(TextPosition pos)
		{
			if (PreviousTextLine != null)
			{
				return PreviousTextLine.GetRecognizedTextInfoAtPosition(pos);
			}

			foreach (var rti in RecognizedTextInfos)
			{
				if (rti.Start <= pos && rti.End >= pos)
				{
					return rti;
				}
			}

			return null;
		}

		internal char CharAt(TextPosition pos)
		{
			// EndPosition is one past the last character. It passes this range check, but no
			// sequence matches it, so the call falls through to the exception below.
			if (pos == null || pos < StartPosition || pos > EndPosition)
			{
				throw new Exception("Requested position is not in range.");
			}

			foreach (var seq in sequenceList)
			{
				if (pos >= seq.Position && pos < seq.PositionEnd)
				{
					return seq.CharAt(pos);
				}
			}

			throw new Exception("Failed to find position in sequenceList.");
		}

		/// <summary>
		/// This method must be called when the line is no longer needed.  It
		/// cleans up resources for each of the individual text sequences which
		/// reside on this line.
		/// </summary>
		public void Dispose()
		{
			foreach (var seq in sequenceList)
			{
				seq.Dispose();
			}
		}

		/// <summary>
		/// Returns the amount to move the baseline down or up when line spacing is increased.
		/// </summary>
		/// <param name="lineSpacing"></param>
		/// <returns></returns>
		internal float GetBaselineOffset(float lineSpacing)
		{
			var textSize = GetLargestTextSize();
			// Example: with size 20 and spacing 1.5, the result is -(2 + 5) = -7. The baseline is
			// moved up by 10% of the text size plus half of the extra spacing.
			return -(textSize * .1f + textSize * (lineSpacing - 1) * .5f);
		}
	}
}
