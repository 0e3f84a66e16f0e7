/*
 * Turns markdown logical lines into FormattedTextLine objects, each a LineFormat plus one
 * FormattedObject per visible character or block item. It edits that model for returns, deletes,
 * pastes, formatting toggles and indents, then writes it back as markdown with a new CursorState.
 * Left, right and select cursors travel inline as cursor objects, and counting them up to three
 * marks where a selection starts and ends. GetFormattedTextLinesFromMarkdown parses,
 * GetMarkdownFromFormattedTextLines serializes, and ReplaceTextLines writes the result into the
 * organizer's Document. Table cells are edited by repeating the same operation inside a
 * sub-organizer and splicing the cell text back into the line.
 */
using Ixlerio.Model;
using Ixlerio.View;
namespace Keza.Model;
using Keza.View;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelreLio.SkiaCommon;

/// <summary>
/// Holds no editing state of its own beyond the organizer reference and cached tag strings;
/// operations that read the document reparse the lines they need on each call.
/// </summary>
public class FormattedTextLineHelper
{
    /// <summary>
    /// Organizer whose Document, CursorState, HideSystemText and text replacement methods this
    /// helper uses; sub-organizers built for table cells carry their own helper, reached through
    /// subOrganizer.FtlHelper.
    /// </summary>
    readonly IKezaOrganizer KezaOrganizer;

    /// <summary>
    /// Read through the organizer on every access rather than stored, so the helper follows
    /// whatever Document the organizer holds at the time of the call.
    /// </summary>
    Document Document { get { return KezaOrganizer.Document; } }

    /// <summary>
    /// Markdown markers copied once from MarkdownParseUtilities at construction;
    /// ConvertFormattedTextLineToMarkdown writes them where a run of bold, italic and the other
    /// styles opens or closes.
    /// </summary>
    readonly string boldTag = MarkdownParseUtilities.boldFormatTagInfo.textMarker;
    readonly string italicTag = MarkdownParseUtilities.italicFormatTagInfo.textMarker;
    /// <summary>
    /// Written in place of italicTag whenever the organizer's HideSystemText is set.
    /// </summary>
    readonly string tempItalicTag = MarkdownParseUtilities.tempItalicFormatTagInfo.textMarker;
    readonly string underlineTag = MarkdownParseUtilities.underlineFormatTagInfo.textMarker;
    /// <summary>
    /// Underline and strike have separate opening and closing markers; bold, italic, highlight,
    /// superscript and subscript use one marker for both ends.
    /// </summary>
    readonly string underlineEndTag = MarkdownParseUtilities.underlineFormatTagInfo.textMarkerEnd;
    readonly string strikeTag = MarkdownParseUtilities.strikeFormatTagInfo.textMarker;
    readonly string strikeEndTag = MarkdownParseUtilities.strikeFormatTagInfo.textMarkerEnd;
    readonly string highlightTag = MarkdownParseUtilities.highlightFormatTagInfo.textMarker;
    readonly string superscriptTag = MarkdownParseUtilities.superFormatTagInfo.textMarker;
    readonly string subscriptTag = MarkdownParseUtilities.subFormatTagInfo.textMarker;
    /// <summary>
    /// Written before and after each run of objects flagged IsMathSource.
    /// </summary>
    readonly string mathTag = MarkdownParseUtilities.MathTag;

    internal FormattedTextLineHelper(IKezaOrganizer kezaOrganizer)
    {
        KezaOrganizer = kezaOrganizer;
    }

    /// <summary>
    /// Builds the line-level format of one logical line. Table lines return at once with only
    /// IsTableLine set, so their quote level, tabs and justification stay at defaults. Otherwise
    /// GetParagraphType parses the prefix and reports in currentIndex where the content starts, and
    /// one branch of the chain below records code block, ordered number, checkbox, bullet,
    /// space-indented code or heading.
    /// </summary>
    private LineFormat GetLineFormatFromLineText(string lineText, int lineNumber)
    {
        LineFormat lineFormat = new LineFormat();
        bool isTable = Document.IsTable(lineNumber);

        if (isTable)
        {
            lineFormat.IsTableLine = true;
            return lineFormat;
        }

        // isTable is always false here because table lines returned above; quote level, tab count
        // and justification come back through the out parameters.
        ParagraphType paragraphType = MarkdownParseUtilities.GetParagraphType(lineText, isTable, out Justification lineJustification, out int blockQuoteLevel, out int currentIndex, out int tabCount);
        lineFormat.LineBlockQuoteLevel = blockQuoteLevel;
        lineFormat.LineTabCount = tabCount;
        lineFormat.LineJustification = lineJustification;

        // Content after the prefix GetParagraphType consumed, so the list number and heading level
        // are read from where the line's own text begins.
        string restOfLine = lineText.Substring(currentIndex);

        // Checked before the paragraph type, so a line inside a fenced block that looks like a
        // bullet, checkbox or heading stays a code line and keeps the block's language.
        if (Document.IsCode(lineNumber))
        {
            lineFormat.LineIsCodeBlock = true;
            lineFormat.CodeBlockLanguage = Document.GetCodeBlockLanguage(lineNumber);
        }
        else if (paragraphType == ParagraphType.BulletOrdered)
        {
            // Stored as read; the serializer writes this value back followed by ". ".
            lineFormat.NumberedListValue = MarkdownParseUtilities.GetOrderedListNumber(restOfLine);
        }
        else if (paragraphType == ParagraphType.BulletTodo)
        {
            lineFormat.CheckboxType = LineCheckboxType.UncheckedCheckbox;
        }
        else if (paragraphType == ParagraphType.BulletDone)
        {
            lineFormat.CheckboxType = LineCheckboxType.CheckedCheckbox;
        }
        else if (paragraphType == ParagraphType.BulletUnordered)
        {
            lineFormat.LineIsBulletedList = true;
        }
        else if (paragraphType == ParagraphType.Code)
        {
            // Space-indented code is recorded apart from fenced code; ApplyFormatting skips both
            // when setting character formatting.
            lineFormat.LineIsCodeWithSpacesPrefix = true;
        }
        else
        {
            // The numeric heading level is cast straight to LineHeading;
            // ConvertFormattedTextLineToMarkdown writes that many '#' characters back, so a level
            // of 2 round-trips as "## ".
            lineFormat.LineHeading = (LineHeading)MarkdownParseUtilities.GetHeadingLevel(restOfLine);
        }

        return lineFormat;
    }

    /// <summary>
    /// Copies a text sequence's inline formatting onto a FormattedObject and sets its cursor type.
    /// A null sequence, as table lines pass, sets only the cursor type and leaves every other
    /// property at its default.
    /// </summary>
    private void SetFormattedObjectPropertiesFromTextSequence(FormattedObject formattedObject, TextSequence textSequence, FormattedObjectCursorType cursorType, bool isEscapedChar)
    {
        formattedObject.ObjectCursorType = cursorType;

        if (textSequence == null)
        {
            return;
        }

        formattedObject.IsBold = textSequence.IsBold;
        formattedObject.IsItalic = textSequence.IsItalic;
        formattedObject.IsMathSource = textSequence.IsMathSource;
        formattedObject.IsUnderline = textSequence.IsUnderline;
        formattedObject.IsStrikeThrough = textSequence.IsStrike;
        formattedObject.IsHighlight = textSequence.IsHighlight;
        formattedObject.InlineCodeTag = textSequence.InlineCodeTag;
        formattedObject.IsSuperscript = textSequence.IsSuperscript;
        formattedObject.IsSubscript = textSequence.IsSubscript;
        formattedObject.IsEscapedChar = isEscapedChar;
        formattedObject.CustomFontFamily = textSequence.CustomFontFamily;
        formattedObject.CustomFontSize = textSequence.CustomFontSize;
        formattedObject.CustomTextColor = textSequence.CustomTextColor;
        formattedObject.CustomTextBackgroundColor = textSequence.CustomBackgroundColor;
        // Block items such as br tags, newline tags, code borders, page breaks and rules are set
        // only on NotACursor objects, so a cursor object taking formatting from such a sequence
        // never serializes as a second copy of the item.
        formattedObject.IsBrTag = (cursorType == FormattedObjectCursorType.NotACursor && textSequence.IsBrTag);
        formattedObject.IsNewlineTag = (cursorType == FormattedObjectCursorType.NotACursor && textSequence.Text == MarkdownParseUtilities.NewlineTag);
        formattedObject.IsCodeRegionBorder = (cursorType == FormattedObjectCursorType.NotACursor && MarkdownParseUtilities.IsCodeRegionBorder(textSequence.Text));
        formattedObject.IsPageBreak = (cursorType == FormattedObjectCursorType.NotACursor && textSequence.IsPageBreak);
        // A page break is kept out of the rule flag; with both set, the serializer would write
        // "---" and "----------" for the same object.
        formattedObject.IsHorizontalRule = (cursorType == FormattedObjectCursorType.NotACursor && textSequence.IsHorizontalRule && !textSequence.IsPageBreak);

        // Emoji text and image info are likewise placed only on real objects, never on cursor
        // objects.
        if (cursorType == FormattedObjectCursorType.NotACursor)
        {
            if (textSequence.IsEmoji)
            {
                formattedObject.EmojiText = textSequence.Text;
            }
            else if (textSequence.IsMathImage)
            {
                formattedObject.ImageInfo = new ImageInfo()
                {
                    Address = textSequence.ResourceText,
                    AltText = "",
                };
            }
            else if (textSequence.IsImage)
            {
                // Alt text is the text between the first '[' and the first ']' of the sequence;
                // for "![logo](a.png)" the indices are 1 and 6, giving Substring(2, 4) = "logo".
                formattedObject.ImageInfo = new ImageInfo()
                {
                    Address = textSequence.ResourceText,
                    AltText = textSequence.Text.Substring(textSequence.Text.IndexOf('[') + 1, textSequence.Text.IndexOf(']') - (textSequence.Text.IndexOf('[') + 1)),
                };
            }
        }

        // Link text flagged implicit gets no LinkAddress, so the serializer writes it as plain
        // characters without a "[...](...)" wrapper. Cursor objects get the address too, which
        // keeps a cursor inside a link from closing the link run when serialized.
        if (textSequence.IsLinkText && !textSequence.IsImplicitLinkText)
        {
            formattedObject.LinkAddress = textSequence.LinkText;
        }
    }

    /// <summary>
    /// Parses one logical line into a FormattedTextLine. Table lines become one unformatted object
    /// per character; other lines go through the organizer's GetTextLines parser and then
    /// GetFormattedObjects per sequence. Cursor objects are inserted wherever a position equals the
    /// left, right or select position of cursorState.
    /// </summary>
    private FormattedTextLine ConvertMarkdownToFormattedTextLine(int lineNum, int cursorIndexOnLine, CursorState cursorState, bool insertCursorPlaceholder)
    {
        FormattedTextLine formattedTextLine;
        string logicalLineWithPlaceholders = Document.GetLogicalLineAndTrimPlaceholder(lineNum);
        formattedTextLine = new FormattedTextLine(GetLineFormatFromLineText(logicalLineWithPlaceholders, lineNum), lineNum);

        if (insertCursorPlaceholder)
        {
            // The private-use placeholder character goes in at the selection start offset.
            // GetFormattedObjects never turns it into an object, but every later character on the
            // line sits one position further right while cursor positions are matched.
            logicalLineWithPlaceholders = logicalLineWithPlaceholders.Insert(cursorState.SelectionStart.Offset, '\uF409'.ToString());
        }

        if (formattedTextLine.LineFormat.IsTableLine)
        {
            // Don't separate the table text into multiple sequences.
            List<FormattedObject> cursorFormattedObjects = new List<FormattedObject>();

            // Each character becomes its own unformatted object, with the cursor check made before
            // each character at that character's index.
            for (int charIndex = 0; charIndex < logicalLineWithPlaceholders.Length; charIndex++)
            {
                char character = logicalLineWithPlaceholders[charIndex];
                AddCursorFormattedObjectIfAtIndex(cursorFormattedObjects, new TextPosition(lineNum, charIndex), cursorState, null);
                FormattedObject fo = new FormattedObject(character, false);
                fo.IsEscapedChar = false;
                cursorFormattedObjects.Add(fo);
            }

            // A position one past the last character catches a cursor at the end of a table line.
            AddCursorFormattedObjectIfAtIndex(cursorFormattedObjects, new TextPosition(lineNum, logicalLineWithPlaceholders.Length), cursorState, null);
            formattedTextLine.AddFormattedObjects(cursorFormattedObjects);
        }
        else
        {
            // Parsed with an unlimited width (int.MaxValue), zero tab count and left
            // justification; the using block disposes the returned lines afterwards.
            using (AutoDisposingList<TextLine> textLines = KezaOrganizer.GetTextLines(logicalLineWithPlaceholders, "", "", int.MaxValue,
                        lineNum, 0, // PrevActualCharIndex, NextActualChar Index
                        0, Justification.Left, // TabCount, Justification
                        true, // forceParagraphTypeCheck
                        cursorIndexOnLine
                    ))
            {
                foreach (TextLine textLine in textLines)
                {
                    List<TextSequence> textSequences = textLine.GetTextSequences().ToList();

                    foreach (TextSequence sequence in textSequences)
                    {
                        // Objects are appended sequence by sequence, so their order follows the
                        // text.
                        List<FormattedObject> formattedObjects = GetFormattedObjects(sequence, cursorState, lineNum, formattedTextLine.LineFormat);
                        formattedTextLine.AddFormattedObjects(formattedObjects);
                    }

                    // GetFormattedObjects only tests the position at the start of each character,
                    // so a cursor at the very end of the line is added here, after the last
                    // sequence of the last text line. For "ab" with the cursor at offset 2,
                    // offsets 0 and 1 are tested per character and 2 here.
                    if (textLine == textLines[textLines.Count - 1])
                    {
                        List<FormattedObject> cursorFormattedObjects = new List<FormattedObject>();
                        // Last() throws on an empty list, so the last text line is expected to
                        // hold at least one sequence.
                        TextSequence lastSequence = textSequences.Last();
                        AddCursorFormattedObjectIfAtIndex(cursorFormattedObjects, lastSequence.PositionEnd, cursorState, lastSequence);

                        if (cursorFormattedObjects.Count > 0)
                        {
                            formattedTextLine.AddFormattedObjects(cursorFormattedObjects);
                        }
                    }
                }
            }
        }

        //Sanity check before returning result.
        if (formattedTextLine.FormattedObjects.Where(fo => fo.IsCursor).Count() > 3)
        {
            // Each of left, right and select is tested once per position; more than three cursor
            // objects on one line is treated as an error and throws.
            throw new Exception($"Attempting to add more than 3 cursor objects to a single formatted text line at logical line number: {formattedTextLine.LogicalLineNumber}.");
        }

        return formattedTextLine;
    }

    /// <summary>
    /// Turns one text sequence into FormattedObjects, dropping leading markdown syntax. The skip
    /// count stays -1 when nothing is dropped, since every index is at least -1. It becomes the
    /// full length for bullet symbols and markup sequences, 1 for the space after a bullet or
    /// checkbox symbol, and the prefix length on numbered lines. Block items collapse into one
    /// character-less object.
    /// </summary>
    private List<FormattedObject> GetFormattedObjects(TextSequence sequence, CursorState cursorState, int lineNum, LineFormat lineFormat)
    {
        string sequenceText = sequence.Text;
        int sequenceOffsetOnLine = sequence.Position.Offset;

        List<FormattedObject> objects = new List<FormattedObject>();

        int numberOfCharactersToSkipAfterMarkdownObject = -1;

        // A bullet symbol preceded by a backslash sequence is escaped and stays as text.
        if (sequence.IsSymbols)
        {
            if (sequence.PrevSequence?.Text != @"\")
            {
                if (sequenceText == "*" || sequenceText == "-" || sequenceText == "+")
                {
                    numberOfCharactersToSkipAfterMarkdownObject = sequence.Text.Length;
                }
            }
        }

        if (sequence.IsSystem || sequence.IsLink || sequence.IsTabs)
        {
            // Commands and code region borders are kept; other system, link and tab sequences
            // produce no character objects, though cursor objects are still added at their
            // positions below.
            if (!sequence.IsCommand && !MarkdownParseUtilities.IsCodeRegionBorder(sequence.Text))
            {
                numberOfCharactersToSkipAfterMarkdownObject = sequence.Text.Length;
            }
        }

        if (IsSequenceFollowingATypeOfList(sequence, lineFormat))
        {
            numberOfCharactersToSkipAfterMarkdownObject = 1;
        }

        // Only reached when no earlier rule matched. The prefix length comes from the whole
        // logical line minus this sequence's offset: with bulletValue 12, indexAfterPeriod 0 and a
        // sequence at offset 0 it is 2 + 2 + 0 - 0 = 4. Sequences further along give zero or less,
        // and then nothing is skipped.
        if (numberOfCharactersToSkipAfterMarkdownObject == -1 && lineFormat.IsNumberedList)
        {
            MarkdownParseUtilities.IsOrderedList(Document.GetLogicalLine(sequence.Position.LogicalLineNumber),
                        out _, out int bulletValue, out int indexAfterPeriod, out string bulletString);

            int lengthOfBulletRegexMatch = bulletValue.ToString().Length + ". ".Length + indexAfterPeriod - sequence.Position.Offset;

            if (lengthOfBulletRegexMatch > 0)
            {
                numberOfCharactersToSkipAfterMarkdownObject = lengthOfBulletRegexMatch;
            }
        }

        bool isNewlineTag = (sequence.Text == MarkdownParseUtilities.NewlineTag);

        // Images, emoji, br and newline tags, rules, page breaks and code borders become a single
        // object with no character, whatever the length of their source text.
        if (!string.IsNullOrEmpty(sequence.Text) && ((sequence.IsImage || sequence.IsEmoji ||
                sequence.IsBrTag || isNewlineTag || sequence.IsHorizontalRule
                || sequence.IsPageBreak || MarkdownParseUtilities.IsCodeRegionBorder(sequence.Text))))
        {
            // A cursor anywhere within the item's source text is placed before the single object,
            // so a cursor can't fall inside it.
            for (int charIndex = 0; charIndex < sequence.Text.Length; charIndex++)
            {
                AddCursorFormattedObjectIfAtIndex(objects, new TextPosition(lineNum, sequenceOffsetOnLine + charIndex), cursorState,
                    sequence);
            }

            FormattedObject newFormattedObject = new FormattedObject((char?)null, false);
            SetFormattedObjectPropertiesFromTextSequence(newFormattedObject, sequence, FormattedObjectCursorType.NotACursor, false);
            objects.Add(newFormattedObject);
        }
        else
        {
            for (int charIndex = 0; charIndex < sequenceText.Length; charIndex++)
            {
                // Cursor objects on a system sequence take their formatting from the sequence
                // before it, so a cursor on a closing marker reports the formatting of the text it
                // follows.
                TextSequence seqToUse = sequence;

                if (sequence.IsSystem && sequence.PrevSequence != null)
                {
                    seqToUse = sequence.PrevSequence;
                }

                AddCursorFormattedObjectIfAtIndex(objects, new TextPosition(lineNum, sequenceOffsetOnLine + charIndex), cursorState,
                    seqToUse);

                // Skipped markup characters and the cursor placeholder still get cursor objects
                // above, but no character object.
                if (charIndex >= numberOfCharactersToSkipAfterMarkdownObject && sequenceText[charIndex] != '\uF409')
                {
                    bool placeholderRemoved = KezaOrganizer.CursorState != cursorState;

                    FormattedObject newFormattedObject = new FormattedObject(sequenceText[charIndex], placeholderRemoved);
                    bool isEscapedChar = false;

                    // Backslash escapes are tracked only outside fenced code, space-indented code
                    // and inline code. Only the first character after a system "\" sequence counts
                    // as escaped, unless the object's constructor already marked it.
                    if (!Document.IsCode(lineNum) && !MarkdownParseUtilities.IsCode(Document.GetLogicalLine(lineNum))
                            && !sequence.IsInlineCode)
                    {
                        isEscapedChar = newFormattedObject.IsEscapedChar || (charIndex == 0 && sequence.PrevSequence != null
                                    && sequence.PrevSequence.Text == "\\" && sequence.PrevSequence.IsSystem);
                    }

                    SetFormattedObjectPropertiesFromTextSequence(newFormattedObject, sequence,
                            FormattedObjectCursorType.NotACursor, isEscapedChar);

                    objects.Add(newFormattedObject);
                }
            }
        }

        return objects;
    }

    /// <summary>
    /// Adds a cursor object for each of left, right and select whose position equals textPosition,
    /// in that order; with no selection all three coincide and three objects are added together.
    /// Each copies the formatting of sequence, or none for a null sequence. Callers here ignore the
    /// return value.
    /// </summary>
    private bool AddCursorFormattedObjectIfAtIndex(List<FormattedObject> objects, TextPosition textPosition,
        CursorState cursorState, TextSequence sequence)
    {
        const bool isEscapedChar = false;

        bool cursorWasAdded = false;

        if (textPosition == cursorState.Left)
        {
            FormattedObject fo = new FormattedObject(null, false);
            SetFormattedObjectPropertiesFromTextSequence(fo,  sequence, FormattedObjectCursorType.LeftCursor, isEscapedChar);
            objects.Add(fo);
            cursorWasAdded = true;
        }

        if (textPosition == cursorState.Right)
        {
            FormattedObject fo = new FormattedObject(null, false);
            SetFormattedObjectPropertiesFromTextSequence(fo, sequence, FormattedObjectCursorType.RightCursor, isEscapedChar);
            objects.Add(fo);
            cursorWasAdded = true;
        }

        if (textPosition == cursorState.Select)
        {
            FormattedObject fo = new FormattedObject(null, false);
            SetFormattedObjectPropertiesFromTextSequence(fo,  sequence, FormattedObjectCursorType.SelectCursor, isEscapedChar);
            objects.Add(fo);
            cursorWasAdded = true;
        }

        return cursorWasAdded;
    }

    /// <summary>
    /// True for a sequence starting with a space on a checkbox or bulleted line when the previous
    /// sequence is the "*", "-" or "+" symbol; GetFormattedObjects then drops that one space.
    /// </summary>
    private bool IsSequenceFollowingATypeOfList(TextSequence sequence, LineFormat lineFormat)
    {
        if (!string.IsNullOrEmpty(sequence.Text) && sequence.Text[0] == ' ' && (lineFormat.IsCheckbox || lineFormat.LineIsBulletedList))
        {
            return (sequence.PrevSequence != null && sequence.PrevSequence.IsSymbols && (sequence.PrevSequence.Text == "*" || sequence.PrevSequence.Text == "-" || sequence.PrevSequence.Text == "+"));
        }

        return false;
    }

    /// <summary>
    /// Writes one FormattedTextLine back as markdown. The line prefix comes first in a fixed order,
    /// then the objects are walked, closing runs that end at the current object before opening runs
    /// that start there. The closing order (code, math, link, styles, sub and superscript, strike,
    /// highlight, underline, italic, bold) is the reverse of the opening order, so markers nest.
    /// Cursor out values are offsets in the returned string, or null when absent.
    /// </summary>
    private string ConvertFormattedTextLineToMarkdown(FormattedTextLine ftl, out int? leftCursorIndex, out int? rightCursorIndex, out int? selectCursorIndex)
    {
        leftCursorIndex = selectCursorIndex = rightCursorIndex = null;

        StringBuilder stringBuilder = new StringBuilder();

        // One "> " per quote level, so level 2 writes "> > ".
        if (ftl.LineFormat.LineBlockQuoteLevel != 0)
        {
            for (int count = 0; count < ftl.LineFormat.LineBlockQuoteLevel; count++) {
                stringBuilder.Append("> ");
            }
        }

        // The justification tag is written only when the line's justification differs from both
        // Default and the document's default justification.
        if (ftl.LineFormat.LineJustification != Justification.Default && ftl.LineFormat.LineJustification != Document.DefaultJustification)
        {
            stringBuilder.Append(MarkdownParseUtilities.GetJustificationTag(ftl.LineFormat.LineJustification));
        }

        if (ftl.LineFormat.LineTabCount != 0)
        {
            stringBuilder.Append(string.Format("{0}", new String('\t', ftl.LineFormat.LineTabCount)));
        }

        // The heading value is used as the count of '#': a value of 2 writes "## ". Zero and
        // Unknown write nothing.
        if ((int)ftl.LineFormat.LineHeading != 0 && ftl.LineFormat.LineHeading != LineHeading.Unknown)
        {
            stringBuilder.Append(string.Format("{0}", new String('#', (int)ftl.LineFormat.LineHeading)));
            stringBuilder.Append(' ');
        }

        // Bullets are always written as "* " whatever symbol the source used, while unchecked and
        // checked checkboxes are written with "- " and "+ ".
        if (ftl.LineFormat.LineIsBulletedList)
        {
            stringBuilder.Append("* ");
        }

        if (ftl.LineFormat.IsCheckbox)
        {
            switch (ftl.LineFormat.CheckboxType)
            {
                case LineCheckboxType.UncheckedCheckbox:
                    stringBuilder.Append("- ");
                    break;
                case LineCheckboxType.CheckedCheckbox:
                    stringBuilder.Append("+ ");
                    break;
            }
        }

        if (ftl.LineFormat.IsNumberedList)
        {
            // Writes the stored NumberedListValue followed by ". "; ApplyFormatting sets it to 1
            // for newly ordered lines.
            stringBuilder.Append($"{ftl.LineFormat.NumberedListValue}. ");
        }

        // Link address and custom style values of the previous object; comparing them with the
        // current object shows where those runs start and end.
        string linkAddress = "";
        int linkStart = -1;
        SkiaSharp.SKColor textBackgroundColor = SkiaSharp.SKColor.Empty;
        SkiaSharp.SKColor textColor = SkiaSharp.SKColor.Empty;
        string fontFamily = null;
        string fontSize = null;

        // Starts as a default object so nothing is closed before the first real object.
        FormattedObject? previousObject = new FormattedObject((char?)null, false);

        // One extra default object past the end closes every run still open on the last real
        // object.
        for (int i = 0; i < ftl.FormattedObjects.Count + 1; i++) // Add extra object as sentinal.
        {
            FormattedObject formattedObject = (i == ftl.FormattedObjects.Count) ? new FormattedObject((char?)null, false) : ftl.FormattedObjects[i]; // sentinal.
            char? characterCode = formattedObject.Character;
            var isSpace = (int?)characterCode == 32;

            FormattedObject? nextObject;

            // nextObject is null for the last real object and for the sentinel, so the
            // space-bridging tests below never apply there.
            if (i < ftl.FormattedObjects.Count - 1)
            {
                nextObject = ftl.FormattedObjects[i + 1];
            }
            else
            {
                nextObject = null;
            }

            // Closed with the previous object's own tag, so a run opened with two backticks also
            // closes with two.
            if (!formattedObject.IsInlineCode && (previousObject?.IsInlineCode ?? false)) // When `isInlineCode` is set to true the starting backtick was already entered by the user.
            {
                stringBuilder.Append(previousObject.InlineCodeTag);
            }

            if (!formattedObject.IsMathSource && (previousObject?.IsMathSource ?? false))
            {
                stringBuilder.Append(mathTag);
            }

            // A link run ends here. If the written link text equals its address ignoring case,
            // after stripping a "mailto:" or "tel:" scheme, and the address fully matches the URL,
            // email or phone pattern, the opening '[' is removed and the text stands alone;
            // otherwise "](address)" is appended.
            if (formattedObject.LinkAddress != linkAddress && !string.IsNullOrEmpty(linkAddress))
            {
                string currentLinkAddress = (previousObject?.LinkAddress) ?? linkAddress;

                if (!string.IsNullOrEmpty(currentLinkAddress))
                {
                    bool remove = false;
                    // linkStart is the builder length just after the '[' written when the link
                    // opened; -1 means no bracket is open.
                    if (linkStart >= 0 && linkStart <= stringBuilder.Length)
                    {
                        int length = stringBuilder.Length - linkStart;
                        if (length >= 0)
                        {
                            string text = stringBuilder.ToString(linkStart, length);
                            string addrCandidate = currentLinkAddress;

                            const string mailtoScheme = "mailto:";
                            const string telScheme    = "tel:";

                            bool hadMailtoScheme = addrCandidate.StartsWith(mailtoScheme, StringComparison.OrdinalIgnoreCase);
                            bool hadTelScheme    = !hadMailtoScheme && addrCandidate.StartsWith(telScheme, StringComparison.OrdinalIgnoreCase);

                            if (hadMailtoScheme) addrCandidate = addrCandidate.Substring(mailtoScheme.Length);
                            else if (hadTelScheme) addrCandidate = addrCandidate.Substring(telScheme.Length);

                            bool isUrlOrEmailOrPhone =
                                (!hadMailtoScheme && !hadTelScheme && KezaUtilities.IsCompleteMatch(KezaUtilities.UrlRx,         addrCandidate)) ||
                                ( hadMailtoScheme && KezaUtilities.IsCompleteMatch(KezaUtilities.EmailRx,       addrCandidate)) ||
                                ( hadTelScheme    && KezaUtilities.IsCompleteMatch(KezaUtilities.PhoneNumberRx, addrCandidate));

                            remove = isUrlOrEmailOrPhone && text.Length > 0 && string.Equals(text, addrCandidate, StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    if (remove)
                    {
                        if (linkStart > 0 && stringBuilder[linkStart - 1] == '[')
                            stringBuilder.Remove(linkStart - 1, 1);
                    }
                    else
                    {
                        stringBuilder.Append($"]({currentLinkAddress})");
                    }
                }

                // Reset so the next link records its own start.
                linkStart = -1;
            }

            // Custom styles open with ":{" below and close here with the style written at the end:
            // font size "14" over "ab" gives ":{ab:(style="font-size:14"):}:", the doubled brace
            // in the format string producing one '}'.
            if (formattedObject.CustomFontSize != fontSize && fontSize != null)
            {
                stringBuilder.Append($":(style=\"font-size:{fontSize}\"):}}:");
            }

            if (formattedObject.CustomTextBackgroundColor != textBackgroundColor && textBackgroundColor != SkiaSharp.SKColor.Empty)
            {
                stringBuilder.Append($":(style=\"background-color:{textBackgroundColor.GetStringForHtml()}\"):}}:");
            }

            if (formattedObject.CustomTextColor != textColor && textColor != SkiaSharp.SKColor.Empty)
            {
                stringBuilder.Append($":(style=\"color:{textColor.GetStringForHtml()}\"):}}:");
            }

            if (formattedObject.CustomFontFamily != fontFamily && fontFamily != null)
            {
                stringBuilder.Append($":(style=\"font-family:{fontFamily}\"):}}:");
            }

            // Subscript and superscript only close or open on a non-space character or a cursor,
            // so a run carries on across spaces and character-less items.
            if (!isSpace && (formattedObject.Character.HasValue || formattedObject.IsCursor) &&
                !formattedObject.IsSubscript && (previousObject?.IsSubscript ?? false))
            {
                stringBuilder.Append(subscriptTag);
            }

            if (!isSpace && (formattedObject.Character.HasValue || formattedObject.IsCursor) &&
                    !formattedObject.IsSuperscript && (previousObject?.IsSuperscript ?? false))
            {
                stringBuilder.Append(superscriptTag);
            }

            // Space bridging: a space between two objects that share the previous object's strike
            // state takes that state and no marker is written, so one run covers both words; the
            // input object itself is changed. In this branch the current object isn't struck, so
            // the end marker is the one appended.
            if (!formattedObject.IsStrikeThrough && (previousObject?.IsStrikeThrough ?? false)) {
                if (isSpace && nextObject != null && previousObject.IsStrikeThrough == nextObject.IsStrikeThrough) {
                    formattedObject.IsStrikeThrough = previousObject.IsStrikeThrough;
                } else if (formattedObject.IsStrikeThrough)
                    stringBuilder.Append(strikeTag);
                else
                    stringBuilder.Append(strikeEndTag);
            }

            // Same bridging rule for highlight, which uses one marker for both ends.
            if (!formattedObject.IsHighlight && (previousObject?.IsHighlight ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsHighlight == nextObject.IsHighlight) {
                    formattedObject.IsHighlight = previousObject.IsHighlight;
                } else {
                    stringBuilder.Append(highlightTag);
                }
            }

            if (!formattedObject.IsUnderline && (previousObject?.IsUnderline ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsUnderline == nextObject.IsUnderline) {
                    formattedObject.IsUnderline = previousObject.IsUnderline;
                } else if (formattedObject.IsUnderline)
                    stringBuilder.Append(underlineTag);
                else
                    stringBuilder.Append(underlineEndTag);
            }

            // Bridging for italic; when HideSystemText is on, the temporary italic marker is
            // written instead of the normal one.
            if (!formattedObject.IsItalic && (previousObject?.IsItalic ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsItalic == nextObject.IsItalic) {
                    formattedObject.IsItalic = previousObject.IsItalic;
                } else if (KezaOrganizer.HideSystemText) {
                    stringBuilder.Append(tempItalicTag);
                } else {
                    stringBuilder.Append(italicTag);
                }
            }

            // Bold closes here; with bold "a", a plain space and bold "b", the space becomes bold
            // and the three objects form a single bold run.
            if (!formattedObject.IsBold && (previousObject?.IsBold ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsBold == nextObject.IsBold) {
                    formattedObject.IsBold = previousObject.IsBold;
                } else {
                    stringBuilder.Append(boldTag);
                }
            }

            // Opening side of the bridge: a bold space between two non-bold objects passes the
            // previous-equals-next test, takes the previous object's false value, and writes no
            // marker.
            if ((formattedObject.IsBold) && !(previousObject?.IsBold ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsBold == nextObject.IsBold) {
                    formattedObject.IsBold = previousObject.IsBold;
                } else {
                    stringBuilder.Append(boldTag);
                }
            }

            if ((formattedObject.IsItalic) && !(previousObject?.IsItalic ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsItalic == nextObject.IsItalic) {
                    formattedObject.IsItalic = previousObject.IsItalic;
                } else if (KezaOrganizer.HideSystemText) {
                    stringBuilder.Append(tempItalicTag);
                } else {
                    stringBuilder.Append(italicTag);
                }
            }

            // In this branch the object is underlined, so the opening marker is the one appended.
            if (formattedObject.IsUnderline && !(previousObject?.IsUnderline ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsUnderline == nextObject.IsUnderline) {
                    formattedObject.IsUnderline = previousObject.IsUnderline;
                } else if (formattedObject.IsUnderline)
                    stringBuilder.Append(underlineTag);
                else
                    stringBuilder.Append(underlineEndTag);
            }

            if (formattedObject.IsStrikeThrough && !(previousObject?.IsStrikeThrough ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsStrikeThrough == nextObject.IsStrikeThrough) {
                    formattedObject.IsStrikeThrough = previousObject.IsStrikeThrough;
                } else if (formattedObject.IsStrikeThrough)
                    stringBuilder.Append(strikeTag);
                else
                    stringBuilder.Append(strikeEndTag);
            }

            // Highlight opens last among the paired styles, so it sits innermost of them.
            if (formattedObject.IsHighlight && !(previousObject?.IsHighlight ?? false))
            {
                if (isSpace && nextObject != null && previousObject.IsHighlight == nextObject.IsHighlight) {
                    formattedObject.IsHighlight = previousObject.IsHighlight;
                } else {
                    stringBuilder.Append(highlightTag);
                }
            }

            // Superscript opens before subscript, mirroring the closing order above.
            if (!isSpace && (formattedObject.Character.HasValue || formattedObject.IsCursor) &&
                    formattedObject.IsSuperscript && !(previousObject?.IsSuperscript ?? false))
            {
                stringBuilder.Append(superscriptTag);
            }

            if (!isSpace && (formattedObject.Character.HasValue || formattedObject.IsCursor) &&
                    formattedObject.IsSubscript && !(previousObject?.IsSubscript ?? false))
            {
                stringBuilder.Append(subscriptTag);
            }

            // Each custom style that changes to a non-empty value opens with ":{"; the style
            // itself is written when its run closes.
            if (formattedObject.CustomFontFamily != fontFamily && formattedObject.CustomFontFamily != null) {
                stringBuilder.Append(":{");
            }

            if (formattedObject.CustomTextColor != textColor && formattedObject.CustomTextColor != SkiaSharp.SKColor.Empty) {
                stringBuilder.Append(":{");
            }

            if (formattedObject.CustomTextBackgroundColor != textBackgroundColor && formattedObject.CustomTextBackgroundColor != SkiaSharp.SKColor.Empty) {
                stringBuilder.Append(":{");
            }

            if (formattedObject.CustomFontSize != fontSize && formattedObject.CustomFontSize != null) {
                stringBuilder.Append(":{");
            }

            // Opens a link and records where its text begins, for the bare-link test when it
            // closes.
            if (formattedObject.LinkAddress != linkAddress && !string.IsNullOrEmpty(formattedObject.LinkAddress))
            {
                stringBuilder.Append('[');
                linkStart = stringBuilder.Length;
            }

            // Math and inline code open last, making them innermost; the code run opens with this
            // object's tag, which may be several backticks.
            if (formattedObject.IsMathSource && !(previousObject?.IsMathSource ?? false))
            {
                stringBuilder.Append(mathTag);
            }

            if (formattedObject.IsInlineCode && !(previousObject?.IsInlineCode ?? false))
            {
                stringBuilder.Append(formattedObject.InlineCodeTag);
            }

            // Math images turn back into "$$expression$$", or nothing when the expression is
            // empty; other images into "![alt](address)".
            if (formattedObject.IsImage)
            {
                if (formattedObject.ImageInfo.Value.Address.StartsWith("math://"))
                {
                    MathExpressionInfo expressionInfo = MathExpressionInfo.FromAddress(formattedObject.ImageInfo.Value.Address);
                    if (expressionInfo.Expression.Length > 0)
                    {
                        stringBuilder.Append($"$${expressionInfo.Expression}$$");
                    }
                }
                else
                {
                    stringBuilder.Append($"![{formattedObject.ImageInfo.Value.AltText}]({formattedObject.ImageInfo.Value.Address})");
                }
            }

            if (formattedObject.IsEmoji)
            {
                stringBuilder.Append(formattedObject.EmojiText);
            }

            if (formattedObject.IsBrTag)
            {
                stringBuilder.Append("<br>");
            }

            if (formattedObject.IsNewlineTag)
            {
                stringBuilder.Append(MarkdownParseUtilities.NewlineTag);
            }

            if (formattedObject.IsHorizontalRule)
            {
                stringBuilder.Append("---");
            }

            if (formattedObject.IsPageBreak)
            {
                stringBuilder.Append("----------");
            }

            // A code border writes ``` followed by the line's code block language unless that is
            // empty or "plain".
            if (formattedObject.IsCodeRegionBorder)
            {
                stringBuilder.Append("```");
                if (! string.IsNullOrEmpty(ftl.LineFormat.CodeBlockLanguage) && ftl.LineFormat.CodeBlockLanguage != "plain")
                {
                    stringBuilder.Append(ftl.LineFormat.CodeBlockLanguage);
                }
            }

            // The escaping backslash is left out inside inline code and math source, where a
            // backslash is literal.
            if (formattedObject.IsEscapedChar && !formattedObject.IsInlineCode && !formattedObject.IsMathSource)
            {
                stringBuilder.Append('\\');
            }

            if (formattedObject.Character != null)
            {
                stringBuilder.Append(formattedObject.Character);
            }

            // Cursor indices are the builder length at this point, after everything before the
            // cursor; coinciding cursors get the same index.
            if (formattedObject.IsCursor)
            {
                switch (formattedObject.ObjectCursorType)
                {
                    case FormattedObjectCursorType.LeftCursor:
                        leftCursorIndex = stringBuilder.Length;
                        break;
                    case FormattedObjectCursorType.RightCursor:
                        rightCursorIndex = stringBuilder.Length;
                        break;
                    case FormattedObjectCursorType.SelectCursor:
                        selectCursorIndex = stringBuilder.Length;
                        break;
                }
            }

            // Remember this object's values as the previous state for the next iteration,
            // including any space bridging applied above.
            linkAddress = formattedObject.LinkAddress;
            fontSize = formattedObject.CustomFontSize;
            fontFamily = formattedObject.CustomFontFamily;
            textBackgroundColor = formattedObject.CustomTextBackgroundColor;
            textColor = formattedObject.CustomTextColor;
            previousObject = formattedObject;
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Finds the first line holding a cursor and the index of its first cursor object, and the last
    /// such line and its last cursor index. At least one line must contain a cursor: FirstOrDefault
    /// returns null otherwise and reading FormattedObjects then throws.
    /// </summary>
    private void GetCursorInfoFromFormattedTextLines(List<FormattedTextLine> formattedTextLines, out FormattedTextLine firstCursorFtl,
            out FormattedTextLine lastCursorFtl, out int firstCursorIndex, out int lastCursorIndex)
    {
        firstCursorFtl = formattedTextLines.FirstOrDefault(f => f.LineContainsCursor);
        firstCursorIndex = firstCursorFtl.FormattedObjects.FindIndex(o => o.IsCursor);

        lastCursorFtl = formattedTextLines.LastOrDefault(f => f.LineContainsCursor);
        lastCursorIndex = lastCursorFtl.FormattedObjects.FindLastIndex(o => o.IsCursor);
    }

    /// <summary>
    /// Removes everything between the first and third cursor objects across lines. Objects and
    /// whole lines before the first cursor are copied, objects after the third cursor are appended
    /// to the line holding the first cursor, and everything between is dropped. The second and
    /// third cursors move onto that first line and take its first cursor's formatting, so the three
    /// end together.
    /// </summary>
    private List<FormattedTextLine> DeleteFormattedObjectsWithinCursorRange(List<FormattedTextLine> formattedTextLines)
    {
        List<FormattedTextLine> returnFTLs = new List<FormattedTextLine>();
        int numberOfCursorsFound = 0;
        FormattedTextLine firstFTLWithCursor = null;

        foreach (FormattedTextLine ftl in formattedTextLines)
        {
            if (!ftl.LineContainsCursor)
            {
                // Lines without a cursor survive only when they lie wholly before the first cursor
                // or after the third.
                if (numberOfCursorsFound == 0 || numberOfCursorsFound == 3)
                {
                    FormattedTextLine newFTL = new FormattedTextLine(new LineFormat(ftl.LineFormat), ftl.LogicalLineNumber);
                    returnFTLs.Add(newFTL);
                    newFTL.InsertFormattedObjects(0, ftl.FormattedObjects);
                }
            }
            else
            {
                FormattedTextLine newFTLWithCursors = new FormattedTextLine(new LineFormat(ftl.LineFormat), ftl.LogicalLineNumber);

                foreach (FormattedObject formattedObject in ftl.FormattedObjects)
                {
                    if (formattedObject.IsCursor)
                    {
                        numberOfCursorsFound++;

                        // Evaluated before firstFTLWithCursor is set, so it is null for the first
                        // cursor and that line's first cursor for the later ones.
                        FormattedObject formattedObjectToCopyFormattingFrom = 
                                (firstFTLWithCursor != null) ? firstFTLWithCursor.FormattedObjects.FirstOrDefault(o => o.IsCursor) : null;

                        if (numberOfCursorsFound == 1)
                        {
                            formattedObjectToCopyFormattingFrom = formattedObject;
                            firstFTLWithCursor = newFTLWithCursors;
                            newFTLWithCursors.AddFormattedObject(formattedObject);
                        }
                        else
                        {
                            formattedObject.SetTextFormatFromFormattedObject(formattedObjectToCopyFormattingFrom);
                            firstFTLWithCursor.AddFormattedObject(formattedObject);
                        }
                    }
                    else
                    {
                        if (numberOfCursorsFound == 0)
                        {
                            newFTLWithCursors.AddFormattedObject(formattedObject);
                        }
                        else if (numberOfCursorsFound == 3)
                        {
                            // Code borders after the selection are not carried onto the merged
                            // line.
                            if (! formattedObject.IsCodeRegionBorder)
                            {
                                firstFTLWithCursor.AddFormattedObject(formattedObject);
                            }
                        }
                    }
                }

                // A line is kept only if it received objects, which means it holds the first
                // cursor or text before it; lines whose objects went to the first line, or were
                // dropped, disappear.
                if (newFTLWithCursors.FormattedObjects.Count > 0)
                {
                    // The heading is read from the first input line. When nothing has been output
                    // yet and the kept line holds only cursors, its heading is reset to Normal, so
                    // deleting a selection covering a whole heading leaves a plain empty
                    // paragraph.
                    LineHeading existingHeading = formattedTextLines[0].LineFormat.LineHeading;
                    bool lastLineHadHeading = (int)existingHeading != 0 && existingHeading != LineHeading.Unknown;
                    bool hasCursorsOnly = newFTLWithCursors.FormattedObjects.First().IsCursor;

                    if (lastLineHadHeading && hasCursorsOnly && (newFTLWithCursors.LineIsEmptyExcludingCursors) && returnFTLs.Count == 0 /*FIRST LINE*/)
                    {
                        newFTLWithCursors.LineFormat.LineHeading = LineHeading.Normal;
                    }

                    returnFTLs.Add(newFTLWithCursors);
                    continue;
                }
            }
        }

        // When an odd number of input lines contain code borders, a line holding a new border
        // object is appended, plus an empty line when the document line after the last input line
        // is itself a border.
        if (formattedTextLines.Where(ftl => ftl.FormattedObjects.Any(fo => fo.IsCodeRegionBorder)).Count() % 2 != 0)
        {
            //Line where string deleted had unpaired code border, so add new a end code border.
            FormattedTextLine codeEndFTL = new FormattedTextLine(new LineFormat(), returnFTLs.Last().LogicalLineNumber + 1);
            FormattedObject codeBorderFO = new FormattedObject((char?)null, false);
            codeBorderFO.IsCodeRegionBorder = true;
            codeEndFTL.AddFormattedObject(codeBorderFO);
            returnFTLs.Add(codeEndFTL);

            if (MarkdownParseUtilities.IsCodeRegionBorder(Document.GetLogicalLine(formattedTextLines.Last().LogicalLineNumber + 1)))
            {
                FormattedTextLine finalFTL = new FormattedTextLine(new LineFormat(), returnFTLs.Last().LogicalLineNumber + 1);
                returnFTLs.Add(finalFTL);
            }
        }

        return returnFTLs;
    }

    /// <summary>
    /// Returns new lines holding the objects from the first cursor up to the third. Lines before
    /// the first cursor are left out and copying stops at the third cursor. With no selection the
    /// three cursors sit together, so the result line has its format but no text objects. Cursor
    /// objects are included only when includeCursors is set.
    /// </summary>
    internal List<FormattedTextLine> CopyFormattedObjectsWithinCursorRange(List<FormattedTextLine> formattedTextLines, bool includeCursors = false)
    {
        List<FormattedTextLine> returnFTLs = new List<FormattedTextLine>();
        int numberOfCursorsFound = 0;

        foreach (FormattedTextLine ftl in formattedTextLines)
        {
            if (ftl.LineContainsCursor || numberOfCursorsFound > 0)
            {
                FormattedTextLine newFTL = new FormattedTextLine(new LineFormat(ftl.LineFormat), ftl.LogicalLineNumber);
                returnFTLs.Add(newFTL);

                if (!ftl.LineContainsCursor)
                {
                    if (numberOfCursorsFound > 0)
                    {
                        newFTL.InsertFormattedObjects(0, ftl.FormattedObjects);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    foreach (FormattedObject formattedObject in ftl.FormattedObjects)
                    {
                        if (formattedObject.IsCursor)
                        {
                            numberOfCursorsFound++;

                            if (includeCursors)
                            {
                                newFTL.AddFormattedObject(formattedObject);
                            }

                            // Stops at the third cursor; objects after it are outside the range.
                            if (numberOfCursorsFound == 3)
                            {
                                break;
                            }

                            continue;
                        }

                        if (numberOfCursorsFound > 0)
                        {
                            newFTL.AddFormattedObject(formattedObject);
                        }
                    }
                }

                if (numberOfCursorsFound == 3)
                {
                    break;
                }
            }
            continue;
        }

        return returnFTLs;
    }

    /// <summary>
    /// Runs an operation on just the table cell holding the selection. The cell text, newline tags
    /// turned into real newlines, gets cursor markers and loses the cell delimiter, then goes to a
    /// sub-organizer where action repeats the operation. The sub-document text, newlines turned
    /// back into tags, replaces the old cell text in the logical line, and the cursor state is read
    /// back from the markers. Returns the whole modified logical line.
    /// </summary>
    private string PerformActionOnTableCellText(CursorState cursorState, out CursorState newCursorState, Func<IKezaOrganizer, FtlActionResults> action,
            bool isDeleteAction = false)
    {
        //Limit changes to only current table cell.
        string fullLine = Document.GetCellTextAtPositionReplacingNewlineTags(cursorState.SelectionStart, true, out int cellStartIndex, out string cellDelimiter);

        // Selection offsets made relative to the cell start.
        int selectionCursorStart = cursorState.SelectionStart.Offset - cellStartIndex;
        int selectionCursorEnd = cursorState.SelectionEnd.Offset - cellStartIndex;

        // The end marker goes in first so the start offset stays valid: for cell "abc" and
        // selection 1 to 2, "ab[/cursorEnd/]c" and then "a[/cursor/]b[/cursorEnd/]c".
        IKezaOrganizer newOrganizer = KezaUtilities.PerformActionOnTextUsingSubOrganizer(fullLine.Insert(selectionCursorEnd, "[/cursorEnd/]")
                    .Insert(selectionCursorStart, "[/cursor/]").Replace(cellDelimiter, ""), true,
            (subOrganizer) =>
            {
                // Copied so the sub-organizer writes italics with the same marker as this one.
                subOrganizer.HideSystemText = KezaOrganizer.HideSystemText;
                var results = action(subOrganizer);

                // A null ModifiedText marks a read-only action, and the sub-document is left as
                // is.
                if (results.ModifiedText != null) {
                    int startLine = subOrganizer.CursorState.SelectionStart.LogicalLineNumber;
                    int endLine = subOrganizer.CursorState.SelectionEnd.LogicalLineNumber;

                    // Deletes widen the replaced range by one line each way where those lines
                    // exist, matching the extra lines DeleteText reads for merging.
                    if (isDeleteAction) {
                        startLine = subOrganizer.Document.IsOutOfBounds(subOrganizer.CursorState.SelectionStart.LogicalLineNumber - 1, false) ? startLine : subOrganizer.CursorState.SelectionStart.LogicalLineNumber - 1;
                        endLine = subOrganizer.Document.IsOutOfBounds(subOrganizer.CursorState.SelectionEnd.LogicalLineNumber + 1, false) ? endLine : subOrganizer.CursorState.SelectionEnd.LogicalLineNumber + 1;
                    }

                    // The overload taking an organizer edits the sub-organizer's document rather
                    // than this one's.
                    ReplaceTextLines(subOrganizer, results.ModifiedText, results.CursorStateAfterAction, startLine, endLine);
                }

                // Cursor placeholders are written back into the sub-document so its text carries
                // the new cursor position out.
                subOrganizer.Document.InsertCursorPlaceholders(subOrganizer.CursorState);
            });

        //Getting changed cell text.
        string changedText = newOrganizer.Document.GetSectionText(newOrganizer.Document.FirstSectionId);
        changedText = changedText.Replace("\n", MarkdownParseUtilities.NewlineTag);

        string lineWithReplacementChanges = Document.GetLogicalLine(cursorState.SelectionStart.LogicalLineNumber);
        // The old cell text is cut out by its original length at cellStartIndex and the changed
        // text inserted in its place.
        lineWithReplacementChanges = lineWithReplacementChanges.Remove(cellStartIndex, fullLine.Length);
        lineWithReplacementChanges = lineWithReplacementChanges.Insert(cellStartIndex, changedText);

        // The cursor markers are found and removed from the rebuilt line, giving that line and a
        // cursor state in the outer document's line and offsets.
        newCursorState = KezaUtilities.GetCursorStateFromTextRemovingCursorPlaceholders(lineWithReplacementChanges,
                cursorState.SelectionStart.LogicalLineNumber, out string modifiedLine);

        return modifiedLine;
    }

    /// <summary>
    /// Parses the lines from the selection start line through the end line, widened by one line on
    /// each side when asked. Inside a table cell the work happens on the cell's sub-document and
    /// the returned lines are numbered within it; the action returns no modified text, so nothing
    /// is written back. Callers must make sure the extra lines exist.
    /// </summary>
    internal List<FormattedTextLine> GetFormattedTextLinesFromMarkdown(CursorState cursorState, bool includePreviousLine = false, 
            bool includeNextLine = false, bool insertCursorPlaceholder = false)
    {
        List<FormattedTextLine> formattedTextLines = new List<FormattedTextLine>();

        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            PerformActionOnTableCellText(cursorState, out CursorState newCursorState, (subOrganizer) =>
            {
                formattedTextLines = subOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(subOrganizer.CursorState, includePreviousLine,
                        includeNextLine, insertCursorPlaceholder);
                return new FtlActionResults() { ModifiedText = null, CursorStateAfterAction = null };
            });

            return formattedTextLines;
        }

        int startingLineNumber = (includePreviousLine) ? cursorState.SelectionStart.LogicalLineNumber - 1 : cursorState.SelectionStart.LogicalLineNumber;
        int endingLineNumber = (includeNextLine) ? cursorState.SelectionEnd.LogicalLineNumber + 1 : cursorState.SelectionEnd.LogicalLineNumber;

        for (int lineNumber = startingLineNumber; lineNumber <= endingLineNumber; lineNumber++)
        {
            FormattedTextLine ftl = ConvertMarkdownToFormattedTextLine(lineNumber, 0, cursorState, insertCursorPlaceholder);

            formattedTextLines.Add(ftl);
        }

        return formattedTextLines;
    }

    /// <summary>
    /// Serializes lines to markdown strings and computes the new cursor state. A ``` fence is
    /// inserted wherever a line's code block membership differs from the running state, and each
    /// inserted fence raises this and later lines' LogicalLineNumber by one, changing the input
    /// lines. Empty input returns an empty list and a null cursor state.
    /// </summary>
    public List<string> GetMarkdownFromFormattedTextLines(List<FormattedTextLine> ftlLines, out CursorState newCursorState)
    {
        List<string> mdStrings = new List<string>();

        if (ftlLines.Count == 0)
        {
            newCursorState = null;
            return mdStrings;
        }

        TextPosition leftCursorTextPosition = null;
        TextPosition rightCursorTextPosition = null;
        TextPosition selectCursorTextPosition = null;

        // Whether the document treats the first line as code sets the starting state, so lines
        // beginning inside an existing block get no opening fence.
        bool renderingFirstFTLInBlock = Document.IsCode(ftlLines[0].LogicalLineNumber);
        bool renderingLastFTLInBlock = Document.IsCode(ftlLines[ftlLines.Count - 1].LogicalLineNumber);
        // True when the last line holds a border object or the document line at that number is a
        // border; no closing fence is added then.
        bool lastLineIsCodeBorder = ftlLines[ftlLines.Count - 1].FormattedObjects.Any(f => f.IsCodeRegionBorder)
                                    || MarkdownParseUtilities.IsCodeRegionBorder(Document.GetLogicalLine(ftlLines[ftlLines.Count - 1].LogicalLineNumber));
        bool renderingLineIsPartOfCode = renderingFirstFTLInBlock;
        // True when any line is a code block line.
        bool moreThanOneLineInCodeBlock = ftlLines.Any(ftl => ftl.LineFormat.LineIsCodeBlock);

        for (int ftlIndex = 0; ftlIndex < ftlLines.Count; ftlIndex++)
        {
            FormattedTextLine formattedTextLine = ftlLines[ftlIndex];

            // Example: a normal line then a code line, the first not code in the document: at
            // index 1 the running state false differs from true, so "```" plus any language other
            // than "plain" is emitted before the code line, and its number and later ones go up by
            // one.
            if (formattedTextLine.LineFormat.LineIsCodeBlock != renderingLineIsPartOfCode)
            {
                string codeBorderLine = "```";

                if (formattedTextLine.LineFormat.LineIsCodeBlock && !string.IsNullOrEmpty(formattedTextLine.LineFormat.CodeBlockLanguage) &&
                            formattedTextLine.LineFormat.CodeBlockLanguage != "plain")
                {
                    codeBorderLine += (formattedTextLine.LineFormat.CodeBlockLanguage);
                }

                mdStrings.Add(codeBorderLine);

                //Since an additional code border had to be added, the remaining line logical line numbers needs incrementing;
                for (int offsetIndex = ftlIndex; offsetIndex < ftlLines.Count; offsetIndex++)
                {
                    ftlLines[offsetIndex].LogicalLineNumber++;
                }

                renderingLineIsPartOfCode = formattedTextLine.LineFormat.LineIsCodeBlock;
            }

            string mdString = ConvertFormattedTextLineToMarkdown(formattedTextLine, out int? leftCursorIndexOnLine,
                        out int? rightCursorIndexOnLine, out int? selectCursorIndexOnLine);

            // True for a line strictly inside the list whose two neighbours agree on code block
            // membership.
            bool nonFirstOrNonLastFTLInBlockIsCodeRegionBorder = (ftlIndex > 0 && ftlIndex < ftlLines.Count - 1
                        && ftlLines[ftlIndex - 1].LineFormat.LineIsCodeBlock == ftlLines[ftlIndex + 1].LineFormat.LineIsCodeBlock);

            // A line serializing to a bare "```" is dropped when any line is a code line or its
            // neighbours agree, and this and later lines' numbers go down by one.
            if (!(mdString == "```" && (moreThanOneLineInCodeBlock || nonFirstOrNonLastFTLInBlockIsCodeRegionBorder)))
            {
                mdStrings.Add(mdString);
            }
            else
            {
                //Code region detected but this code region does not need to be rendered separately, so decrement logical line numbers to counteract the increment above.
                for (int offsetIndex = ftlIndex; offsetIndex < ftlLines.Count; offsetIndex++)
                {
                    ftlLines[offsetIndex].LogicalLineNumber--;
                }
            }

            // Each cursor's position comes from the last line where it was found, using that
            // line's possibly shifted number.
            if (leftCursorIndexOnLine != null)
            {
                leftCursorTextPosition = new TextPosition(formattedTextLine.LogicalLineNumber, leftCursorIndexOnLine.Value);
            }

            if (rightCursorIndexOnLine != null)
            {
                rightCursorTextPosition = new TextPosition(formattedTextLine.LogicalLineNumber, rightCursorIndexOnLine.Value);
            }

            if (selectCursorIndexOnLine != null)
            {
                selectCursorTextPosition = new TextPosition(formattedTextLine.LogicalLineNumber, selectCursorIndexOnLine.Value);
            }
        }

        if (!lastLineIsCodeBorder)
        {
            // A closing fence is added when the rendered state at the end disagrees with whether
            // the document treats the last line as code.
            if ((renderingLastFTLInBlock && !renderingLineIsPartOfCode) || (!renderingLastFTLInBlock && renderingLineIsPartOfCode))
            {
                mdStrings.Add("```");
            }
        }

        // Any cursor not found falls back to the last line, at an offset of its object count minus
        // one.
        TextPosition lastTextPosition = new TextPosition(ftlLines.Last().LogicalLineNumber, ftlLines.Last().FormattedObjects.Count - 1);

        CursorInfo cursorInfo = new CursorInfo()
        {
            Left = leftCursorTextPosition != null ? leftCursorTextPosition : lastTextPosition,
            Right = rightCursorTextPosition != null ? rightCursorTextPosition : lastTextPosition,
            Select = selectCursorTextPosition != null ? selectCursorTextPosition : lastTextPosition,
        };

        newCursorState = new CursorState(cursorInfo);

        return mdStrings;
    }

    /// <summary>
    /// Replaces lines in this helper's own organizer.
    /// </summary>
    private void ReplaceTextLines(string newText, CursorState newCursorState, int? startLine = null,
            int? endLine = null, bool ignoreBounds = false)
    {
        ReplaceTextLines(KezaOrganizer, newText, newCursorState, startLine, endLine, ignoreBounds);
    }

    /// <summary>
    /// Replaces the text from the start of line start to the end of line end, defaulting to the
    /// organizer's selection lines, with newText, then applies newCursorState if given. The final
    /// cursor validation runs on this helper's KezaOrganizer, also when another organizer was
    /// passed in.
    /// </summary>
    internal void ReplaceTextLines(IKezaOrganizer kezaOrganizer, string newText, CursorState newCursorState, int? startLine = null,
            int? endLine = null, bool ignoreBounds = false)
    {
        int start = startLine.HasValue ? startLine.Value : kezaOrganizer.CursorState.SelectionStart.LogicalLineNumber;
        int end = endLine.HasValue ? endLine.Value : kezaOrganizer.CursorState.SelectionEnd.LogicalLineNumber;
        TextPosition textStart = kezaOrganizer.Document.GetLineStart(start);
        TextPosition textEnd = kezaOrganizer.Document.GetLineEnd(end);

        kezaOrganizer.InsertTextReplacingRange(newText, textStart, textEnd, out bool anyNewValidPositionsAdded, ignoreBounds);

        if (newCursorState != null)
        {
            kezaOrganizer.SetCursorState(newCursorState, false);
        }

        KezaOrganizer.ValidateCursorPosition(DirectionPreference.Left);
    }

    /// <summary>
    /// Splits a line at the cursor. A br or newline tag is inserted as one object and the line
    /// stays whole. On list and checkbox lines the text after the cursor moves to a new line with
    /// the same format, but a line empty apart from cursors loses its list formatting and tabs
    /// instead. Other lines split too; the new line keeps the full format unless only cursors
    /// follow.
    /// </summary>
    internal string InsertReturnCharacterUsingFormattedTextLines(string text, CursorState cursorState, out CursorState newCursorState)
    {
        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                // Cells always split with a real newline; the outer call turns it into a newline
                // tag when splicing the cell back.
                string modifiedText = subOrganizer.FtlHelper.InsertReturnCharacterUsingFormattedTextLines("\n",
                        subOrganizer.CursorState, out CursorState newCursorStateAfterAction);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            });
        }

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState);

        GetCursorInfoFromFormattedTextLines(formattedTextLines, out FormattedTextLine firstCursorFtl, out FormattedTextLine lastCursorFtl,
                out int firstCursorIndex, out int lastCursorIndex);

        if (text == MarkdownParseUtilities.BrTag || text == MarkdownParseUtilities.NewlineTag)
        {
            FormattedObject brFO = new FormattedObject((char?)null, false) { IsBrTag = (text == MarkdownParseUtilities.BrTag),
                    IsNewlineTag = (text == MarkdownParseUtilities.NewlineTag) };
            // Inserted before the first cursor so the cursor stays after the new tag.
            firstCursorFtl.InsertFormattedObjects(firstCursorIndex, new List<FormattedObject>() { brFO });
        }
        else if (firstCursorFtl.LineFormat.LineIsBulletedList || firstCursorFtl.LineFormat.IsCheckbox || firstCursorFtl.LineFormat.IsNumberedList)
        {
            if (! firstCursorFtl.LineIsEmptyExcludingCursors)
            {
                //Splitting logical line into second logical line.
                FormattedTextLine secondLogicalLineFTL = new FormattedTextLine(new LineFormat(firstCursorFtl.LineFormat),
                        firstCursorFtl.LogicalLineNumber + 1);

                // The range starts at the first cursor, so the cursor objects move to the new line
                // together with the text after them.
                secondLogicalLineFTL.InsertFormattedObjects(0, firstCursorFtl.FormattedObjects.GetRange(firstCursorIndex,
                        firstCursorFtl.FormattedObjects.Count() - firstCursorIndex));

                firstCursorFtl.DeleteFormattedObjects(firstCursorIndex, firstCursorFtl.FormattedObjects.Count() - firstCursorIndex);
                // Added at the end of the list, which holds only the lines the selection covered.
                formattedTextLines.Add(secondLogicalLineFTL);
            }
            else
            {
                //Assuming line is a placeholder with no bullets/headers etc... and we want to see new line with no bullets/header.
                firstCursorFtl.LineFormat = new LineFormat(firstCursorFtl.LineFormat)
                {
                    LineIsBulletedList = false,
                    CheckboxType = LineCheckboxType.NotACheckbox,
                    NumberedListValue = 0,
                    LineTabCount = 0
                };
            }
        }
        else
        {
            //If all the rest of the line is cursors, then formatting should be updated.
            LineFormat inheritedFormat;

            // Everything from the first cursor on being a cursor means the cursor ends the line;
            // the new empty line then keeps only justification, quote level and code membership,
            // dropping heading, list and tab formatting.
            if (! firstCursorFtl.FormattedObjects.GetRange(firstCursorIndex, firstCursorFtl.FormattedObjects.Count - firstCursorIndex).Any(fo => !fo.IsCursor))
            {
                inheritedFormat = new LineFormat()
                {
                    LineJustification = firstCursorFtl.LineFormat.LineJustification,
                    LineBlockQuoteLevel = firstCursorFtl.LineFormat.LineBlockQuoteLevel,
                    LineIsCodeBlock = firstCursorFtl.LineFormat.LineIsCodeBlock,
                };
            }
            else
            {
                inheritedFormat = new LineFormat(firstCursorFtl.LineFormat);
            }

            FormattedTextLine secondLogicalLineFTL = new FormattedTextLine(inheritedFormat, firstCursorFtl.LogicalLineNumber + 1);

            secondLogicalLineFTL.InsertFormattedObjects(0, firstCursorFtl.FormattedObjects.GetRange(firstCursorIndex, firstCursorFtl.FormattedObjects.Count() - firstCursorIndex));
            firstCursorFtl.DeleteFormattedObjects(firstCursorIndex, firstCursorFtl.FormattedObjects.Count() - firstCursorIndex);

            //Remove ` on rest of line.
            bool containsCharactersToInheritFormatFrom = false;

            // Looks at the leading cursor objects of the new line: the flag is set only if all of
            // them are inline code and the first real character after them is not. Those cursor
            // objects then lose their code tag, so the new line opens no code span its text isn't
            // in.
            foreach (FormattedObject o in secondLogicalLineFTL.FormattedObjects)
            {
                if (!o.IsCursor)
                {
                    if (o.IsInlineCode)
                    {
                        break;
                    }
                    else
                    {
                        containsCharactersToInheritFormatFrom = true;
                        break;
                    }
                }
                else if (!o.IsInlineCode)
                {
                    break;
                }
            }

            if (containsCharactersToInheritFormatFrom)
            {
                foreach (FormattedObject o in secondLogicalLineFTL.FormattedObjects)
                {
                    if (!o.IsCursor)
                    {
                        break;
                    }

                    o.InlineCodeTag = null;
                }
            }

            formattedTextLines.Add(secondLogicalLineFTL);
        }

        return string.Join('\n', GetMarkdownFromFormattedTextLines(formattedTextLines, out newCursorState));
    }

    /// <summary>
    /// Rewrites local image addresses relative to basePath. The part before any '#' is tested; when
    /// it is no URL, doesn't exist as given but exists under basePath, the address becomes basePath
    /// + '/' + address with the fragment kept. For "img/a.png#x" and basePath "/docs",
    /// "/docs/img/a.png" is tested and the address becomes "/docs/img/a.png#x". ImageInfo is a
    /// nullable struct, so a new value is assigned.
    /// </summary>
    internal void ConvertLocalImagePathsToAbsolute(List<FormattedTextLine> ftls, string basePath)
    {
        foreach (FormattedTextLine ftl in ftls)
        {
            foreach (FormattedObject currentObject in ftl.FormattedObjects)
            {
                if (currentObject.IsImage)
                {
                    string address = currentObject.ImageInfo.Value.Address;
                    int indexOfHash = address.IndexOf('#');
                    int indexPastPath = (indexOfHash == -1) ? address.Length : indexOfHash;
                    string path = address.Remove(indexPastPath);

                    if (!KezaUtilities.IsUrl(path) && !File.Exists(path) && File.Exists(basePath + '/' + path))
                    {
                        ImageInfo imageInfo = default;
                        imageInfo.Address = basePath + '/' + address;
                        imageInfo.AltText = currentObject.ImageInfo.Value.AltText;
                        currentObject.ImageInfo = imageInfo;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Performs backspace (leftward) or delete on the line model. A selection is removed through
    /// DeleteFormattedObjectsWithinCursorRange. Without one, a backspace at the line start first
    /// removes one level of line formatting and merges with the previous line only when none is
    /// left; a delete at the line end or on a border line merges the next line. Otherwise the
    /// object before the first cursor, or after the last one, is removed.
    /// </summary>
    internal string DeleteText(CursorState cursorState, out CursorState newCursorState, bool includePreviousLine, bool includeNextLine, bool leftward)
    {
        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                // Assigns the captured parameters, so inside a cell neighbouring lines are
                // included whenever the cell's sub-document has them.
                includePreviousLine = !subOrganizer.Document.IsOutOfBounds(subOrganizer.CursorState.SelectionStart.LogicalLineNumber - 1, false);
                includeNextLine = !subOrganizer.Document.IsOutOfBounds(subOrganizer.CursorState.SelectionEnd.LogicalLineNumber + 1, false);

                string modifiedText = subOrganizer.FtlHelper.DeleteText(subOrganizer.CursorState, out CursorState newCursorStateAfterAction,
                        includePreviousLine, includeNextLine, leftward);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            }, isDeleteAction: true);
        }

        // Reads the cursor lines plus the neighbouring lines the caller included, so merges can
        // reach them.
        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState, includePreviousLine, includeNextLine);

        GetCursorInfoFromFormattedTextLines(formattedTextLines, out FormattedTextLine firstCursorFtl, out FormattedTextLine lastCursorFtl,
            out int firstCursorIndex, out int lastCursorIndex);

        if (cursorState.SelectionExists)
        {
            // Reads the organizer's current cursor state, not the cursorState argument. The whole
            // LineFormat is replaced, clearing quote level, lists and justification along with the
            // heading.
            if (KezaOrganizer.CursorState.SelectionStart.Offset == 0 && !KezaOrganizer.HideSystemText)
            {
                //For markdown cases like adding selections at the front of headings which just requires updating the formatting of the line.
                firstCursorFtl.LineFormat = new LineFormat { LineHeading = LineHeading.Normal };
            }

            formattedTextLines = DeleteFormattedObjectsWithinCursorRange(formattedTextLines);
        }
        else
        {
            bool deleteLastSelectedChar = true;
            
            // Index 0 means nothing precedes the cursor on its line.
            if (firstCursorIndex == 0 && leftward)
            {
                //Case: The Left Cursor is at the beginning of the line, so the backspace will merge the line with the previous line. 

                deleteLastSelectedChar = false;

                // Only the first matching level is removed per backspace, in this order: checkbox,
                // number, bullet, justification, one tab, one quote level, an empty heading. A
                // quoted, tabbed bullet line loses the bullet, then one tab, then one quote level
                // on successive backspaces.
                if (firstCursorFtl.LineFormat.IsCheckbox)
                {
                    firstCursorFtl.LineFormat.CheckboxType = LineCheckboxType.NotACheckbox;
                }
                else if (firstCursorFtl.LineFormat.IsNumberedList)
                {
                    firstCursorFtl.LineFormat.NumberedListValue = 0;
                }
                else if (firstCursorFtl.LineFormat.LineIsBulletedList)
                {
                    firstCursorFtl.LineFormat.LineIsBulletedList = false;
                }
                else if (firstCursorFtl.LineFormat.LineJustification != Justification.Default)
                {
                    firstCursorFtl.LineFormat.LineJustification = Justification.Default;
                }
                else if (firstCursorFtl.LineFormat.LineTabCount != 0)
                {
                    firstCursorFtl.LineFormat.LineTabCount--;
                }
                else if (firstCursorFtl.LineFormat.LineBlockQuoteLevel != 0)
                {
                    firstCursorFtl.LineFormat.LineBlockQuoteLevel--;
                }
                else if (firstCursorFtl.LineFormat.LineHeading != 0 && firstCursorFtl.LineFormat.LineHeading != LineHeading.Unknown
                            && firstCursorFtl.LineIsEmptyExcludingCursors)
                {
                    //A heading without text, so set formatting to normal paragraph.
                    firstCursorFtl.LineFormat.LineHeading = LineHeading.Normal;
                }
                else if (includePreviousLine)
                {
                    //We are merging this line with the previous line. We need to handle code regions and horizontal rules.

                    FormattedTextLine previousLogicalLineFTL = formattedTextLines[formattedTextLines.IndexOf(firstCursorFtl) - 1];

                    // With includePreviousLine the cursor line is second in the list, so the line
                    // read above is the one before it.
                    bool codeRegionDetected = previousLogicalLineFTL.FormattedObjects.Any(fo => fo.IsCodeRegionBorder);
                    bool previousLineIsBlank = previousLogicalLineFTL.FormattedObjects.Count == 0;
                    bool currentLineHasCodeRegion = firstCursorFtl.FormattedObjects.Any(fo => fo.IsCodeRegionBorder);
                    bool previousLineContainsHR = previousLogicalLineFTL.FormattedObjects.Any(fo => fo.IsHorizontalRule);
                    bool previousLineContainsPageBreak = previousLogicalLineFTL.FormattedObjects.Any(fo => fo.IsPageBreak);

                    // No merge when the current line is code and the previous one holds a border;
                    // the second clause limits merges of a line that itself holds a code border.
                    if (!(firstCursorFtl.LineFormat.LineIsCodeBlock && codeRegionDetected)
                        && (!currentLineHasCodeRegion || (!previousLogicalLineFTL.LineFormat.LineIsCodeBlock && !previousLineIsBlank == false)))
                    {                        
                        bool currentLineContainsHR = firstCursorFtl.FormattedObjects.Any(fo => fo.IsHorizontalRule);
                        bool currentLineContainsPageBreak = firstCursorFtl.FormattedObjects.Any(fo => fo.IsPageBreak);

                        // A rule or page break on the current line is dropped when the previous
                        // line has content, leaving only the text to merge.
                        if ((currentLineContainsHR || currentLineContainsPageBreak) && !previousLineIsBlank)
                        {
                            if (currentLineContainsHR)
                            {
                                firstCursorFtl.FormattedObjects.Remove(firstCursorFtl.FormattedObjects.First(fo => fo.IsHorizontalRule));
                            }
                            else
                            {
                                firstCursorFtl.FormattedObjects.Remove(firstCursorFtl.FormattedObjects.First(fo => fo.IsPageBreak));
                            }
                        }

                        if (!codeRegionDetected)
                        {
                            // An empty previous line takes the current line's format, so
                            // backspacing into a blank line keeps the current line's heading or
                            // list formatting.
                            if (previousLogicalLineFTL.FormattedObjects.Count == 0)
                            {
                                previousLogicalLineFTL.LineFormat = new LineFormat(firstCursorFtl.LineFormat);
                            }

                            // The current line's objects, cursors included, are appended to the
                            // previous line and the current line is removed.
                            previousLogicalLineFTL.InsertFormattedObjects(previousLogicalLineFTL.FormattedObjects.Count(), firstCursorFtl.FormattedObjects);
                            formattedTextLines.Remove(firstCursorFtl);
                        }
                    }

                    // When the previous line holds a rule or page break, cursor info is recomputed
                    // and the object just before the cursor is removed as well.
                    if (previousLineContainsHR || previousLineContainsPageBreak)
                    {
                        deleteLastSelectedChar = true;
                        GetCursorInfoFromFormattedTextLines(formattedTextLines, out firstCursorFtl, out lastCursorFtl, out firstCursorIndex, out lastCursorIndex);
                    }
                }
            }

            if (!leftward)
            {
                //Case: The Right Cursor is at the end of the line, so the delete will merge the line with the next line. 
                bool currentLineHasCodeRegion = firstCursorFtl.FormattedObjects.Any(fo => fo.IsCodeRegionBorder);

                // lastCursorIndex equal to the last index means the cursor objects end the line.
                if (((firstCursorFtl.FormattedObjects.Count - 1) == lastCursorIndex) || currentLineHasCodeRegion)
                {
                    deleteLastSelectedChar = false;

                    if (includeNextLine)
                    {
                        FormattedTextLine nextLogicalLineFTL = formattedTextLines[formattedTextLines.IndexOf(firstCursorFtl) + 1];

                        bool nextLineHasCodeRegion = nextLogicalLineFTL.FormattedObjects.Any(fo => fo.IsCodeRegionBorder);

                        // A code line or a non-empty line is not merged with a following line that
                        // holds a code border.
                        if (!((firstCursorFtl.LineFormat.LineIsCodeBlock || !firstCursorFtl.LineIsEmptyExcludingCursors) && nextLineHasCodeRegion))
                        {
                            // A line holding a border only takes in an empty, non-code next line.
                            if (!currentLineHasCodeRegion || (!nextLogicalLineFTL.LineFormat.LineIsCodeBlock && nextLogicalLineFTL.FormattedObjects.Count <= 0))
                            {
                                if (firstCursorFtl.LineIsEmptyExcludingCursors)
                                {
                                    // An empty line takes the next line's format before taking its
                                    // objects.
                                    firstCursorFtl.LineFormat = new LineFormat(nextLogicalLineFTL.LineFormat);
                                }

                                firstCursorFtl.InsertFormattedObjects(firstCursorFtl.FormattedObjects.Count(), nextLogicalLineFTL.FormattedObjects);
                                formattedTextLines.Remove(nextLogicalLineFTL);
                            }
                        }

                        bool nextLineContainsHR = nextLogicalLineFTL.FormattedObjects.Any(fo => fo.IsHorizontalRule);
                        bool nextLineContainsPageBreak = nextLogicalLineFTL.FormattedObjects.Any(fo => fo.IsPageBreak);

                        // A rule or page break on the next line is removed by deleting the object
                        // after the cursor, using recomputed cursor info.
                        if (nextLineContainsHR || nextLineContainsPageBreak)
                        {
                            deleteLastSelectedChar = true;
                            GetCursorInfoFromFormattedTextLines(formattedTextLines, out firstCursorFtl, out lastCursorFtl, out firstCursorIndex, out lastCursorIndex);
                        }
                    }
                }
            }

            // Single-character delete: the object before the first cursor for backspace, after the
            // last cursor for delete.
            if (deleteLastSelectedChar)
            {
                if (leftward)
                {
                    firstCursorFtl.FormattedObjects.RemoveAt(firstCursorIndex - 1);
                }
                else
                {
                    firstCursorFtl.FormattedObjects.RemoveAt(lastCursorIndex + 1);
                }
            }
        }

        return string.Join('\n', GetMarkdownFromFormattedTextLines(formattedTextLines, out newCursorState));
    }

    /// <summary>
    /// Deletes and writes the result back. Neighbouring lines are included only when they exist and
    /// are not table lines, and the replaced range spans exactly the lines DeleteText read. In a
    /// table cell only the cursor's own line is replaced, since the cell path returns one whole
    /// logical line.
    /// </summary>
    internal void DeleteTextReplacingTextLines(CursorState cursorState, bool leftward = true, bool ignoreBounds = false)
    {
        bool includePreviousLine = (!Document.IsOutOfBounds(cursorState.SelectionStart.LogicalLineNumber - 1, false)
                    && !Document.IsTable(cursorState.SelectionStart.LogicalLineNumber - 1));

        bool includeNextLine = (!Document.IsOutOfBounds(cursorState.SelectionEnd.LogicalLineNumber + 1, false)
                    && !Document.IsTable(cursorState.SelectionEnd.LogicalLineNumber + 1));

        string modifiedLine = DeleteText(cursorState, out CursorState newCursorState, includePreviousLine, includeNextLine, leftward);

        int?[] startAndEndLines = {
            includePreviousLine ? cursorState.SelectionStart.LogicalLineNumber - 1 : cursorState.SelectionStart.LogicalLineNumber,
            includeNextLine ? cursorState.SelectionEnd.LogicalLineNumber + 1 : cursorState.SelectionEnd.LogicalLineNumber
        };

        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            startAndEndLines[0] = cursorState.SelectionStart.LogicalLineNumber;
            startAndEndLines[1] = cursorState.SelectionStart.LogicalLineNumber;
        }

        ReplaceTextLines(modifiedLine, newCursorState, startAndEndLines[0], startAndEndLines[1], ignoreBounds);
    }

    /// <summary>
    /// Moves formatting off whitespace that would sit next to a marker. A whitespace run at the
    /// line start or end has its formatting cleared. Otherwise, if its ends differ in formatting
    /// from the neighbouring objects or from each other, each whitespace object keeps only what
    /// both neighbours share. Whitespace in inline code is left alone, and empty lines are copied
    /// from the document unchanged.
    /// </summary>
    internal string RepairMarkdownTagsWithInvalidWhitespaceAdjacency(CursorState cursorState)
    {
        // If the line is a table, we have to individually apply the changes to each cell.
        if (Document.IsTable(cursorState.SelectionStart.LogicalLineNumber))
        {
            // Table lines are split into columns; each column but the last is repaired in its own
            // sub-organizer and the columns joined back with '|'.
            string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(cursorState.SelectionStart.LogicalLineNumber), false);

            for (int columnIndex = 0; columnIndex < columns.Length - 1; columnIndex++)
            {
                // Newline tags become real newlines for the sub-organizer and are turned back into
                // tags afterwards.
                string cellText = MarkdownParseUtilities.ReplaceNewlineTags(columns[columnIndex], null);

                KezaUtilities.PerformActionOnTextUsingSubOrganizer(cellText, false, (subOrganizer) =>
                {
                    cellText = subOrganizer.FtlHelper.RepairMarkdownTagsWithInvalidWhitespaceAdjacency(subOrganizer.CursorState);
                });

                cellText = cellText.Replace("\n", MarkdownParseUtilities.NewlineTag);
                columns[columnIndex] = cellText;
            }

            return string.Join('|', columns);
        }

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState);
        StringBuilder stringBuilder = new StringBuilder();

        foreach (FormattedTextLine formattedTextLine in formattedTextLines)
        {
            if (formattedTextLine.LineIsEmptyExcludingCursors)
            {
                if (stringBuilder.Length > 0) {
                    stringBuilder.Append('\n');
                }

                // Empty lines are copied as they stand in the document, without serialization.
                stringBuilder.Append(Document.GetLogicalLine(formattedTextLine.LogicalLineNumber));
                continue;
            }

            FormattedObject previousFormattedObject = null;
            FormattedObject originalFirstFormattedObjectOfSelection = null;
            List<FormattedObject> whitespaceFormattedObjectsInSelection = new List<FormattedObject>();

            foreach (FormattedObject currentFormattedObject in formattedTextLine.FormattedObjects)
            {
                // Cursor objects have no character, so they end a whitespace run.
                if (currentFormattedObject.Character.HasValue && WordBreaker.IsWhitespace(currentFormattedObject.Character.Value))
                {
                    if (whitespaceFormattedObjectsInSelection.Count == 0)
                    {
                        originalFirstFormattedObjectOfSelection = previousFormattedObject;
                    }

                    whitespaceFormattedObjectsInSelection.Add(currentFormattedObject);
                }
                else
                {
                    // Example: bold "a", a bold space, plain "b": the space's end differs from
                    // "b", so the space keeps bold only if both neighbours are bold, which they
                    // aren't, and the bold marker closes before the space.
                    if (whitespaceFormattedObjectsInSelection.Count > 0 && !whitespaceFormattedObjectsInSelection[0].IsInlineCode)
                    {
                        FormattedObject originalLastFormattedObjectOfSelection = currentFormattedObject;

                        if (originalFirstFormattedObjectOfSelection == null || originalLastFormattedObjectOfSelection == null)
                        {
                            foreach (FormattedObject fo in whitespaceFormattedObjectsInSelection)
                            {
                                fo.ClearTextFormatting();
                            }
                        }
                        else if (!originalFirstFormattedObjectOfSelection.IsFormattingEqual(whitespaceFormattedObjectsInSelection[0])
                                    || !originalLastFormattedObjectOfSelection.IsFormattingEqual(whitespaceFormattedObjectsInSelection[whitespaceFormattedObjectsInSelection.Count - 1])
                                    || !whitespaceFormattedObjectsInSelection[0].IsFormattingEqual(whitespaceFormattedObjectsInSelection[whitespaceFormattedObjectsInSelection.Count - 1]))
                        {
                            foreach (FormattedObject fo in whitespaceFormattedObjectsInSelection)
                            {
                                RemoveNonMatchingFormattingFromSourceFormattedObject(fo, originalFirstFormattedObjectOfSelection, originalLastFormattedObjectOfSelection);
                            }
                        }

                        whitespaceFormattedObjectsInSelection.Clear();
                    }
                }

                previousFormattedObject = currentFormattedObject;
            }

            //If there was a selection after of none charactors before existing markdown, then clear the remaining formatted objects.
            if (whitespaceFormattedObjectsInSelection.Count > 0 && ! whitespaceFormattedObjectsInSelection[0].IsInlineCode)
            {
                // A whitespace run reaching the end of the line has no right neighbour and is
                // cleared.
                foreach (FormattedObject fo in whitespaceFormattedObjectsInSelection)
                {
                    fo.ClearTextFormatting();
                }
            }

            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append('\n');
            }

            // Each line is serialized on its own, so fence insertion sees only this line.
            List<string> lines = GetMarkdownFromFormattedTextLines(new List<FormattedTextLine>() { formattedTextLine }, out CursorState _);
            stringBuilder.Append(lines[0]);
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Gives srcFormattedObject the intersection of two neighbours' formatting: each flag only if
    /// both have it, each value only if both agree, and a single backtick as code tag when both are
    /// inline code. Any null argument throws.
    /// </summary>
    private void RemoveNonMatchingFormattingFromSourceFormattedObject(FormattedObject srcFormattedObject, FormattedObject formattedObject1, FormattedObject formattedObject2)
    {
        if (srcFormattedObject == null || formattedObject1 == null || formattedObject2 == null)
        {
            throw new Exception("Unexpected null formatted object.");
        }

        srcFormattedObject.ClearTextFormatting();

        srcFormattedObject.IsBold = formattedObject1.IsBold && formattedObject2.IsBold;
        srcFormattedObject.IsItalic = formattedObject1.IsItalic && formattedObject2.IsItalic;
        srcFormattedObject.IsMathSource = formattedObject1.IsMathSource && formattedObject2.IsMathSource;
        srcFormattedObject.IsUnderline = formattedObject1.IsUnderline && formattedObject2.IsUnderline;
        srcFormattedObject.IsStrikeThrough = formattedObject1.IsStrikeThrough && formattedObject2.IsStrikeThrough;
        srcFormattedObject.IsHighlight = formattedObject1.IsHighlight && formattedObject2.IsHighlight;
        srcFormattedObject.InlineCodeTag = (formattedObject1.IsInlineCode && formattedObject2.IsInlineCode) ? "`" : null;
        srcFormattedObject.IsSuperscript = formattedObject1.IsSuperscript && formattedObject2.IsSuperscript;
        srcFormattedObject.IsSubscript = formattedObject1.IsSubscript && formattedObject2.IsSubscript;

        srcFormattedObject.IsHorizontalRule = formattedObject1.IsHorizontalRule && formattedObject2.IsHorizontalRule;
        srcFormattedObject.IsPageBreak = formattedObject1.IsPageBreak && formattedObject2.IsPageBreak;
        srcFormattedObject.IsCodeRegionBorder = formattedObject1.IsCodeRegionBorder && formattedObject2.IsCodeRegionBorder;

        if (formattedObject1.LinkAddress == formattedObject2.LinkAddress)
        {
            srcFormattedObject.LinkAddress = formattedObject1.LinkAddress;
        }

        if (formattedObject1.ImageInfo.HasValue && formattedObject2.ImageInfo.HasValue && formattedObject1.ImageInfo.Value.Address == formattedObject2.ImageInfo.Value.Address)
        {
            srcFormattedObject.ImageInfo = formattedObject1.ImageInfo;
        }

        if (formattedObject1.EmojiText == formattedObject2.EmojiText)
        {
            srcFormattedObject.EmojiText = formattedObject1.EmojiText;
        }

        if (formattedObject1.CustomFontFamily == formattedObject2.CustomFontFamily)
        {
            srcFormattedObject.CustomFontFamily = formattedObject1.CustomFontFamily;
        }

        if (formattedObject1.CustomFontSize == formattedObject2.CustomFontSize)
        {
            srcFormattedObject.CustomFontSize = formattedObject1.CustomFontSize;
        }

        if (formattedObject1.CustomTextColor == formattedObject2.CustomTextColor)
        {
            srcFormattedObject.CustomTextColor = formattedObject1.CustomTextColor;
        }

        if (formattedObject1.CustomTextBackgroundColor == formattedObject2.CustomTextBackgroundColor)
        {
            srcFormattedObject.CustomTextBackgroundColor = formattedObject1.CustomTextBackgroundColor;
        }
    }

    /// <summary>
    /// Recomputes which characters need a backslash. Code borders, rules, page breaks and table
    /// rows keep their objects as parsed. Elsewhere a character is escaped inside a System toggle
    /// region of the plain text, and an existing escape survives only on a space or a link
    /// character. Tables are handled per cell in sub-organizers.
    /// </summary>
    internal string RemoveUnneededEscapeCharacters(CursorState cursorState)
    {
        bool isTable = Document.IsTable(cursorState.SelectionStart.LogicalLineNumber);

        if (isTable)
        {
            string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(cursorState.SelectionStart.LogicalLineNumber), false);

            for (int columnIndex = 0; columnIndex < columns.Length - 1; columnIndex++)
            {
                string cellText = MarkdownParseUtilities.ReplaceNewlineTags(columns[columnIndex], null);

                KezaUtilities.PerformActionOnTextUsingSubOrganizer(cellText, false, (subOrganizer) =>
                {
                    cellText = subOrganizer.FtlHelper.RemoveUnneededEscapeCharacters(subOrganizer.CursorState);
                });

                cellText = cellText.Replace("\n", MarkdownParseUtilities.NewlineTag);
                columns[columnIndex] = cellText;
            }

            return string.Join('|', columns);
        }

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState);
        StringBuilder stringBuilder = new StringBuilder();

        foreach (FormattedTextLine formattedTextLine in formattedTextLines)
        {
            if (formattedTextLine.LineIsEmptyExcludingCursors)
            {
                if (stringBuilder.Length > 0) 
                {
                    stringBuilder.Append('\n');
                }

                stringBuilder.Append(Document.GetLogicalLine(formattedTextLine.LogicalLineNumber));
                continue;
            }

            // Plain text without the cursor placeholder decides whether the line is a border,
            // rule, page break or table row.
            string plainText = formattedTextLine.GetPlainText(false, true);
            bool rowIsCodeRegionBorder = MarkdownParseUtilities.IsCodeRegionBorder(plainText);
            bool rowIsHorizontalRule = MarkdownParseUtilities.IsHorizontalRule(plainText);
            bool rowIsPageBreak = MarkdownParseUtilities.IsPageBreak(plainText);
            bool rowIsPartOfTable = MarkdownParseUtilities.IsPartOfTable(plainText, out int _);

            if (!(rowIsCodeRegionBorder || rowIsHorizontalRule || rowIsPageBreak || rowIsPartOfTable))
            {
                string plainTextWithCursorPlaceholder = formattedTextLine.GetPlainText(true, true);

                List<ToggleFormatFlag> flagsInDocument = Document.GetToggleFormatFlags(plainTextWithCursorPlaceholder, Document.IsCode(formattedTextLine.LogicalLineNumber),
                        Document.IsTable(formattedTextLine.LogicalLineNumber));

                // Objects are indexed by position in the plain text with cursor placeholder, so
                // this relies on one object per character of that text.
                for (int lineIndex = 0; lineIndex < plainTextWithCursorPlaceholder.Length; lineIndex++)
                {
                    FormattedObject formattedObject = formattedTextLine.FormattedObjects[lineIndex];

                    // Inside a System region every character is escaped; elsewhere an escape
                    // survives only on a space or a link character.
                    formattedObject.IsEscapedChar = IsSystemFlagOn(lineIndex, flagsInDocument) ? true
                                : formattedTextLine.FormattedObjects[lineIndex].IsEscapedChar
                                    && (formattedTextLine.FormattedObjects[lineIndex].Character == ' '
                                    || formattedTextLine.FormattedObjects[lineIndex].IsLink);
                }
            }

            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append('\n');
            }

            List<string> lines = GetMarkdownFromFormattedTextLines(new List<FormattedTextLine>() { formattedTextLine }, out CursorState _);
            stringBuilder.Append(lines[0]);
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the state of the last System flag at or before lineIndex, reading the flags in
    /// position order. With System on at 2 and off at 5, index 1 gives false, 3 true and 5 false,
    /// since a flag at the index itself applies.
    /// </summary>
    bool IsSystemFlagOn(int lineIndex, List<ToggleFormatFlag> flags)
    {
        bool currentSystemFlag = false;

        for (int flagIndex = 0; flagIndex < flags.Count; flagIndex++)
        {
            if (flags[flagIndex].flag == ToggleFormatFlagType.System)
            {
                if (flags[flagIndex].position > lineIndex)
                {
                    break;
                }

                currentSystemFlag = flags[flagIndex].isTurningOn;
            }
        }

        return currentSystemFlag;
    }

    /// <summary>
    /// Copies the selected part of the lines; returns null when there is no selection. When the
    /// first copied line is a code block line, the first later line beginning with a code border is
    /// emptied, and when the last is, the last such line is emptied.
    /// </summary>
    internal List<FormattedTextLine> GetFormattedTextLinesInCursorRange(CursorState cursorState)
    {
        if (!cursorState.SelectionExists)
        {
            return null;
        }

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState);

        formattedTextLines = CopyFormattedObjectsWithinCursorRange(formattedTextLines);

        if (formattedTextLines.Count > 0)
        {
            if (formattedTextLines[0].LineFormat.LineIsCodeBlock)
            {
                for (int index = 1; index < formattedTextLines.Count; index++)
                {
                    FormattedTextLine ftl = formattedTextLines[index];

                    if (ftl.FormattedObjects.Count > 0 && ftl.FormattedObjects[0].IsCodeRegionBorder)
                    {
                        ftl.FormattedObjects.Clear();
                        break;
                    }
                }
            }

            if (formattedTextLines.Count > 1 && formattedTextLines[formattedTextLines.Count - 1].LineFormat.LineIsCodeBlock)
            {
                // The search runs down to index 0, so the first line can be the one emptied.
                for (int index = formattedTextLines.Count - 1; index >= 0; index--)
                {
                    FormattedTextLine ftl = formattedTextLines[index];

                    if (ftl.FormattedObjects.Count > 0 && ftl.FormattedObjects[0].IsCodeRegionBorder)
                    {
                        ftl.FormattedObjects.Clear();
                        break;
                    }
                }
            }
        }

        return formattedTextLines;
    }

    /// <summary>
    /// Inserts clipboard lines at the cursor. A selection is deleted first. A single clipboard line
    /// goes in at the first cursor. With several, the first result line is the text before the
    /// cursor plus the first clipboard line, middle clipboard lines are used as they are, and the
    /// last result line is the last clipboard line followed by the cursors and the text after them.
    /// Each result line takes its format from its clipboard line.
    /// </summary>
    internal string PasteFormattedTextLines(List<FormattedTextLine> clipboardFtls, CursorState cursorState, out CursorState newCursorState)
    {
        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                string modifiedText = subOrganizer.FtlHelper.PasteFormattedTextLines(clipboardFtls, subOrganizer.CursorState, out CursorState newCursorStateAfterAction);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            });
        }

        //Get the first ftl from markdown
        FormattedTextLine firstCursorFtl;

        // With a selection the range is deleted first and the first remaining line is used.
        if (cursorState.SelectionExists)
        {
            firstCursorFtl = DeleteFormattedObjectsWithinCursorRange(
                GetFormattedTextLinesFromMarkdown(cursorState)).First();
        }
        else
        {
            // On a table line without a selection a column is inserted first, the cursor moved off
            // offset 0 when there, and the paste retried with the new cursor state.
            if (Document.IsTable(cursorState.SelectionStart.LogicalLineNumber))
            {
                // If the logical line is a table, we have to re-trigger the default insert behaviour
                // which will paste use the text of the clipboard and add it to the first line.
                KezaOrganizer.TableInsertColumn(cursorState.SelectionStart);
                CursorState newCursorState1 = cursorState;
                if (cursorState.SelectionStart.Offset == 0)
                {
                    var pos = TextPosition.FromPosition(cursorState.SelectionStart, 1);
                    newCursorState1 = new CursorState(new CursorInfo { Left = pos, Right = pos, Select = pos });
                }

                KezaOrganizer.SetCursorState(newCursorState1, false);
                return PasteFormattedTextLines(clipboardFtls, newCursorState1, out newCursorState);
            }

            firstCursorFtl = GetFormattedTextLinesFromMarkdown(cursorState).First();
        }

        List<FormattedTextLine> finalFromattedTextLines = new List<FormattedTextLine>();

        for (int i = 0; i < clipboardFtls.Count; i++)
        {
            FormattedTextLine currentFoundFTL = clipboardFtls[i];

            if (clipboardFtls.Count == 1)
            {
                //Insert the found FTL text into the cursor position of the first FTL
                int firstCursorIndex = firstCursorFtl.FormattedObjects.IndexOf(firstCursorFtl.FormattedObjects.FirstOrDefault(o => o.IsCursor));
                // IndexOf gives -1 when no cursor is found, and the paste then goes in at index 0.
                firstCursorIndex = (firstCursorIndex == -1) ? 0 : firstCursorIndex;
                firstCursorFtl.InsertFormattedObjects(firstCursorIndex, currentFoundFTL.FormattedObjects);

                // A single-line paste returns at once as one markdown line.
                finalFromattedTextLines.Add(firstCursorFtl);

                return string.Join('\n', GetMarkdownFromFormattedTextLines(finalFromattedTextLines, out newCursorState));
            }

            //Must do a 3-way split. IntialLine --> Insert Line --> LastLine  

            if (i == 0)
            {
                //Initial line
                FormattedTextLine ftlToInsert = new FormattedTextLine(new LineFormat(currentFoundFTL.LineFormat), firstCursorFtl.LogicalLineNumber + i);

                // Copies the objects before the first cursor; the cursors themselves go onto the
                // last line.
                foreach (FormattedObject fo in firstCursorFtl.FormattedObjects)
                {
                    //Copy fo from firstCursorFtl to ftlToInsert until reaching the left cursor.
                    //If the cursor was in the middle of a line { the firstCursorFtl would be a split version of hte original lines }.
                    if (fo.IsCursor)
                    {
                        break;
                    }

                    ftlToInsert.AddFormattedObject(fo);
                }
                //Insert the found FTL text into the official new FTL.
                ftlToInsert.InsertFormattedObjects(ftlToInsert.FormattedObjects.Count, currentFoundFTL.FormattedObjects);

                //Add first line
                finalFromattedTextLines.Add(ftlToInsert);
            }
            else if (i == clipboardFtls.Count - 1)
            {
                //End line
                FormattedTextLine ftl = new FormattedTextLine(new LineFormat(currentFoundFTL.LineFormat), firstCursorFtl.LogicalLineNumber + i);

                //Insert the found FTL text into the official new FTL.
                ftl.InsertFormattedObjects(ftl.FormattedObjects.Count, currentFoundFTL.FormattedObjects);

                // Cursors are copied in order; text objects are taken only after all three
                // cursors, which is the original tail of the line.
                int numberOfCursorsAdded = 0;
                foreach (FormattedObject fo in firstCursorFtl.FormattedObjects)
                {
                    if (fo.IsCursor)
                    {
                        ftl.AddFormattedObject(fo);
                        numberOfCursorsAdded++;
                    }
                    else if (! fo.IsCursor && numberOfCursorsAdded == 3)
                    {
                        //This logic should only happen when there is a selection.
                        ftl.AddFormattedObject(fo);
                    }
                }

                //Add last line
                finalFromattedTextLines.Add(ftl);
            }
            else
            {
                //Middle Line. Normal strings that should be added.
                currentFoundFTL.LogicalLineNumber = firstCursorFtl.LogicalLineNumber + i;
                // Middle lines are renumbered in place, changing the clipboard list's own line
                // objects.
                finalFromattedTextLines.Add(currentFoundFTL);
            }
        }

        //Convert the new FTLs to markdown
        return string.Join('\n', GetMarkdownFromFormattedTextLines(finalFromattedTextLines, out newCursorState));
    }

    /// <summary>
    /// Pastes and writes back: the markdown replaces the text from the start of the selection's
    /// first line to the end of its last line, then the new cursor state is set.
    /// </summary>
    internal void PasteFormattedTextLinesReplacingTextLines(List<FormattedTextLine> clipboardFtls, CursorState cursorState)
    {
        string markdownText = KezaOrganizer.FtlHelper.PasteFormattedTextLines(clipboardFtls, cursorState, out CursorState newCursorState);

        TextPosition firstNewValidCursorPosition = KezaOrganizer.Document.GetLineStart(cursorState.SelectionStart.LogicalLineNumber);

        TextPosition lastNewValidCursorPosition = KezaOrganizer.Document.GetLineEnd(cursorState.SelectionEnd.LogicalLineNumber);

        KezaOrganizer.InsertTextReplacingRange(markdownText, firstNewValidCursorPosition, lastNewValidCursorPosition,
                out bool anyNewValidPositionsAdded, ignoreBounds: false);

        KezaOrganizer.SetCursorState(newCursorState, false);
    }

    /// <summary>
    /// Applies formattedObjectToMatch's text format to every object, but only when no object in any
    /// line has formatting differing from a default object; a null target does nothing.
    /// </summary>
    internal void MatchFormattingIfUnformatted(List<FormattedTextLine> ftls, FormattedObject formattedObjectToMatch)
    {
        if (formattedObjectToMatch == null)
        {
            return;
        }

        if (ftls.Any(ftl => FormattedTextLineContainsFormatting(ftl)))
        {
            //The lines already contain formatting, so don't match formatting.
            return;
        }

        foreach (FormattedTextLine ftl in ftls)
        {
            foreach (FormattedObject fo in ftl.FormattedObjects)
            {
                fo.SetTextFormatFromFormattedObject(formattedObjectToMatch);
            }
        }
    }

    /// <summary>
    /// Compares each object with a freshly built default object through IsFormattingEqual.
    /// </summary>
    private bool FormattedTextLineContainsFormatting(FormattedTextLine ftl)
    {
        FormattedObject defaultFormattedObject = new FormattedObject(null, false);

        if (ftl.FormattedObjects.Any(fo => !fo.IsFormattingEqual(defaultFormattedObject)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Combines formatting over a range: each flag is set if any object has it, inline code if any
    /// object is code, and colors are reset to Empty where objects differ; font family and size
    /// stay as the first object's. The first object in the list is itself modified and returned; an
    /// empty or null list gives a default object.
    /// </summary>
    private FormattedObject MergeFormattedObjects(List<FormattedObject> formattedObjects)
    {
        FormattedObject mergedFormattedObject = new FormattedObject(null, false);

        if (formattedObjects != null && formattedObjects.Count > 0)
        {
            mergedFormattedObject = formattedObjects[0];

            foreach (FormattedObject formattedObject in formattedObjects)
            {
                mergedFormattedObject.IsBold |= formattedObject.IsBold;
                mergedFormattedObject.IsItalic |= formattedObject.IsItalic;
                mergedFormattedObject.IsMathSource |= formattedObject.IsMathSource;
                mergedFormattedObject.IsUnderline |= formattedObject.IsUnderline;
                mergedFormattedObject.IsStrikeThrough |= formattedObject.IsStrikeThrough;
                mergedFormattedObject.IsHighlight |= formattedObject.IsHighlight;

                if (mergedFormattedObject.IsInlineCode || formattedObject.IsInlineCode)
                {
                    mergedFormattedObject.InlineCodeTag = "`";
                }

                mergedFormattedObject.IsSuperscript |= formattedObject.IsSuperscript;
                mergedFormattedObject.IsSubscript |= formattedObject.IsSubscript;

                mergedFormattedObject.IsHorizontalRule |= formattedObject.IsHorizontalRule;
                mergedFormattedObject.IsPageBreak |= formattedObject.IsPageBreak;
                mergedFormattedObject.IsCodeRegionBorder |= formattedObject.IsCodeRegionBorder;

                if (mergedFormattedObject.CustomTextColor != formattedObject.CustomTextColor)
                {
                    mergedFormattedObject.CustomTextColor = SkiaSharp.SKColor.Empty;
                }

                if (mergedFormattedObject.CustomTextBackgroundColor != formattedObject.CustomTextBackgroundColor)
                {
                    mergedFormattedObject.CustomTextBackgroundColor = SkiaSharp.SKColor.Empty;
                }
            }
        }

        return mergedFormattedObject;
    }

    /// <summary>
    /// Keeps a copy of the first format and resets each field a later line differs in: heading and
    /// justification to Unknown; checkbox, tabs, quote level, numbering, bullet and code membership
    /// to their off values. A checked and an unchecked checkbox both count as checkboxes, so the
    /// first line's type is kept. Headings H1, H2, H1 end as Unknown.
    /// </summary>
    private LineFormat MergeLineFormats(List<LineFormat> lineFormats)
    {
        LineFormat mergedLineFormat = new LineFormat();

        if (lineFormats != null && lineFormats.Count > 0)
        {
            mergedLineFormat = new LineFormat(lineFormats[0]);

            foreach (LineFormat lineFormat in lineFormats)
            {
                if (mergedLineFormat.LineHeading != lineFormat.LineHeading)
                {
                    mergedLineFormat.LineHeading = LineHeading.Unknown;
                }

                if (mergedLineFormat.LineJustification != lineFormat.LineJustification)
                {
                    mergedLineFormat.LineJustification = Justification.Unknown;
                }

                if (mergedLineFormat.IsCheckbox != lineFormat.IsCheckbox)
                {
                    mergedLineFormat.CheckboxType = LineCheckboxType.NotACheckbox;
                }

                if (mergedLineFormat.LineTabCount != lineFormat.LineTabCount)
                {
                    mergedLineFormat.LineTabCount = 0;
                }

                if (mergedLineFormat.LineBlockQuoteLevel != lineFormat.LineBlockQuoteLevel)
                {
                    mergedLineFormat.LineBlockQuoteLevel = 0;
                }

                if (mergedLineFormat.IsNumberedList != lineFormat.IsNumberedList)
                {
                    mergedLineFormat.NumberedListValue = 0;
                }

                if (mergedLineFormat.LineIsBulletedList != lineFormat.LineIsBulletedList)
                {
                    mergedLineFormat.LineIsBulletedList = false;
                }

                if (mergedLineFormat.LineIsCodeBlock != lineFormat.LineIsCodeBlock)
                {
                    mergedLineFormat.LineIsCodeBlock = false;
                }
            }
        }

        return mergedLineFormat;
    }

    /// <summary>
    /// Reports the line and character formatting at the cursor. Inside one table cell, or over
    /// several selected cells joined by newlines, the question is answered in a sub-organizer.
    /// Without a selection the result is the cursor line's format and its first cursor object,
    /// which carries the neighbouring text's formatting; with one, the formats and objects within
    /// the range are merged.
    /// </summary>
    public void GetFormattedTextLineToDetermineFormattingState(CursorState cursorState, out LineFormat resultLineFormat, out FormattedObject resultFormattedObject)
    {
        // Undefined cursors and offsets outside 0 to the line length give default formatting.
        if (cursorState.IsUndefined || cursorState.SelectionStart.Offset < 0 || cursorState.SelectionStart.Offset > Document.GetLogicalLineLength(cursorState.SelectionStart.LogicalLineNumber))
        {
            resultLineFormat = new LineFormat();
            resultFormattedObject = new FormattedObject(null, false);
            return;
        }

        List<FormattedTextLine> allFormattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState, false, false,
                insertCursorPlaceholder: !cursorState.SelectionExists);

        if (KezaOrganizer.Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            LineFormat lineFormat = new LineFormat();
            FormattedObject formattedObject = new FormattedObject(null, false);
            PerformActionOnTableCellText(cursorState, out CursorState _, (subOrganizer) =>
            {
                subOrganizer.FtlHelper.GetFormattedTextLineToDetermineFormattingState(subOrganizer.CursorState, out
                        lineFormat, out formattedObject);

                return new FtlActionResults();
            });

            resultLineFormat = lineFormat;
            resultFormattedObject = formattedObject;
            return;
        }

        // Several cells selected: their texts are gathered into one sub-document, one cell per
        // line, and the state is computed there.
        if (KezaOrganizer.AreTableCellsSelected(cursorState))
        {
            //Multiple cells are selected.
            TableEditor tableEditor = new TableEditor(cursorState.SelectionStart.LogicalLineNumber,
                    KezaOrganizer, KezaOrganizer.GetTableInfo(cursorState.SelectionStart.LogicalLineNumber), false);

            KezaOrganizer.GetSelectedCells(cursorState.SelectionStart, cursorState.SelectionEnd,
                    out int firstRowIndex, out int firstColumnIndex, out int lastRowIndex, out int lastColumnIndex);

            List<string> selectedTextInTable = new List<string>();

            for (int rowIndex = firstRowIndex - 1; rowIndex < lastRowIndex; rowIndex++)
            {
                for (int colIndex = firstColumnIndex; colIndex <= lastColumnIndex; colIndex++)
                {
                    string cellText = MarkdownParseUtilities.ReplaceNewlineTags(tableEditor.GetCell(rowIndex, colIndex), null);
                    selectedTextInTable.Add(cellText);
                }
            }

            LineFormat lineFormat = new LineFormat();
            FormattedObject formattedObject = new FormattedObject(null, false);

            KezaUtilities.PerformActionOnTextUsingSubOrganizer(string.Join("\n", selectedTextInTable), false, (subOrganizer) =>
            {
                subOrganizer.FtlHelper.GetFormattedTextLineToDetermineFormattingState(subOrganizer.CursorState, out lineFormat, out formattedObject);
            });

            resultLineFormat = lineFormat;
            resultFormattedObject = formattedObject;
            return;
        }

        if (!cursorState.SelectionExists)
        {
            // Throws when the parsed line has no cursor object.
            FormattedObject formattedObject = allFormattedTextLines[0].FormattedObjects.FirstOrDefault(fo => fo.IsCursor);

            if (formattedObject == null)
            {
                throw new Exception("Cannot find cursor object in formatted text line while getting formatting state.");
            }

            // Table lines report the table's justification instead of a per-line one.
            if (Document.IsTable(allFormattedTextLines[0].LogicalLineNumber))
            {
                TableInfo tableInfo = KezaOrganizer.GetTableInfo(cursorState.SelectionStart.LogicalLineNumber);
                allFormattedTextLines[0].LineFormat.LineJustification = tableInfo.Justification;
            }

            resultLineFormat = allFormattedTextLines[0].LineFormat;
            resultFormattedObject = formattedObject;
        }
        else
        {
            // Only objects within the selection count, so formatting on text outside it doesn't
            // affect the merged result.
            List<FormattedTextLine> formattedTextLines = CopyFormattedObjectsWithinCursorRange(allFormattedTextLines);
            List<LineFormat> lineFormats = new List<LineFormat>();
            List<FormattedObject> formattedObjects = new List<FormattedObject>();

            foreach (FormattedTextLine ftl in formattedTextLines)
            {
                if (Document.IsTable(ftl.LogicalLineNumber))
                {
                    TableInfo tableInfo = KezaOrganizer.GetTableInfo(ftl.LogicalLineNumber);
                    ftl.LineFormat.LineJustification = tableInfo.Justification;
                }

                lineFormats.Add(ftl.LineFormat);
                formattedObjects.AddRange(ftl.FormattedObjects);
            }

            resultLineFormat = MergeLineFormats(lineFormats);
            resultFormattedObject = MergeFormattedObjects(formattedObjects);
        }
    }

    /// <summary>
    /// Joins the plain text of each selected line. With more than one line a separator follows
    /// every line, the last included: lines "a" and "b" give "a\nb\n", or "a b " without newline
    /// characters. No selection gives an empty string.
    /// </summary>
    public string GetTextFromSelectionWithoutFormattingTags(CursorState cursorState, bool includeNewLineChars)
    {
        StringBuilder stringBuilder = new StringBuilder();

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesInCursorRange(cursorState);

        if (formattedTextLines != null)
        {
            foreach (FormattedTextLine ftl in formattedTextLines)
            {
                stringBuilder.Append(ftl.GetPlainText(false, false));

                if (formattedTextLines.Count > 1)
                {
                    if (includeNewLineChars)
                    {
                        stringBuilder.Append("\n");
                    }
                    else
                    {
                        stringBuilder.Append(" ");
                    }
                }
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Applies formatting and writes the result over the selection's lines, with the new cursor
    /// state.
    /// </summary>
    internal void ApplyFormattingReplacingTextLines(CursorState cursorState, ToggleFormatFlagType? flagType = null,
        ParagraphType? paragraphType = null, Justification? justification = null, int? blockQuoteLevel = null,
            int? tabCount = null, string customFontFamily = null, string customFontSize = null,
            SkiaSharp.SKColor? customTextColor = null, SkiaSharp.SKColor? customTextBackgroundColor = null,
            bool? forceTurnOffFormatFlagType = null)
    {
        string modifiedLine = ApplyFormatting(cursorState, out CursorState newCursorState, flagType, paragraphType,
                justification, blockQuoteLevel, tabCount, customFontFamily, customFontSize, customTextColor, customTextBackgroundColor, forceTurnOffFormatFlagType);

        ReplaceTextLines(modifiedLine, newCursorState);
    }

    /// <summary>
    /// Applies line-level changes (paragraph type, justification, quote level, tabs) to lines from
    /// the first cursor's line through the third cursor's, and character flags and custom styles to
    /// objects from the first cursor through the third. Whether a toggle turns on or off is decided
    /// once for the whole range. Fenced and space-indented code lines get no character formatting.
    /// </summary>
    private string ApplyFormatting(CursorState cursorState, out CursorState newCursorState, ToggleFormatFlagType? flagType = null,
        ParagraphType? paragraphType = null, Justification? justification = null, int? blockQuoteLevel = null, int? tabCount = null,
            string customFontFamily = null, string customFontSize = null, SkiaSharp.SKColor? customTextColor = null,
                SkiaSharp.SKColor? customTextBackgroundColor = null, bool? forceTurnOffFormatFlagType = null)
    {
        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                string modifiedText = subOrganizer.FtlHelper.ApplyFormatting(subOrganizer.CursorState, out CursorState newCursorStateAfterAction, flagType,
                        paragraphType, justification, blockQuoteLevel, tabCount, customFontFamily, customFontSize, customTextColor,
                        customTextBackgroundColor);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            });
        }

        List<FormattedTextLine> formattedTextLines = GetFormattedTextLinesFromMarkdown(cursorState);
        Dictionary<ToggleFormatFlagType, bool> turnOffFormatFlagTypeDictionary = new Dictionary<ToggleFormatFlagType, bool>();

        if (flagType != null)
        {
            // With no selection the cursor objects are included in the copied range, though the
            // turn-off decision then comes from the cursor's formatting object.
            turnOffFormatFlagTypeDictionary = GetTurnOffFormatFlagTypeDictionary(CopyFormattedObjectsWithinCursorRange(formattedTextLines,
                    includeCursors: !cursorState.SelectionExists), cursorState, forceTurnOffFormatFlagType);
        }

        int numberOfCursorsFound = 0;

        foreach (FormattedTextLine ftl in formattedTextLines)
        {
            // True on a selected line that holds nothing but cursors.
            bool cursorsOnNonContainingNotSelectingLine = cursorState.SelectionExists && ftl.LineIsEmptyExcludingCursors;

            if (ftl.LineContainsCursor || (numberOfCursorsFound > 0 && numberOfCursorsFound < 3))
            {
                if (paragraphType != null)
                {
                    // The LineFormat is replaced first, so justification, quote level and tabs are
                    // cleared unless also passed in this call.
                    ftl.LineFormat = new LineFormat(); //Reset to clear out all paragraphtypes.

                    // Headings and list types are not applied to selected lines holding only
                    // cursors; Normal and Code still are.
                    if (!cursorsOnNonContainingNotSelectingLine)
                    {
                        switch (paragraphType)
                        {
                            case ParagraphType.H1: ftl.LineFormat.LineHeading = LineHeading.H1; break;
                            case ParagraphType.H2: ftl.LineFormat.LineHeading = LineHeading.H2; break;
                            case ParagraphType.H3: ftl.LineFormat.LineHeading = LineHeading.H3; break;
                            case ParagraphType.H4: ftl.LineFormat.LineHeading = LineHeading.H4; break;
                            case ParagraphType.H5: ftl.LineFormat.LineHeading = LineHeading.H5; break;
                            case ParagraphType.H6: ftl.LineFormat.LineHeading = LineHeading.H6; break;
                            //BulletTodoOrDone should only be sent via code and not through the UI.
                            case ParagraphType.BulletTodoOrDone: ftl.LineFormat.CheckboxType = LineCheckboxType.UncheckedCheckbox; break;
                            case ParagraphType.BulletTodo: ftl.LineFormat.CheckboxType = LineCheckboxType.UncheckedCheckbox; break;
                            case ParagraphType.BulletDone: ftl.LineFormat.CheckboxType = LineCheckboxType.CheckedCheckbox; break;
                            case ParagraphType.BulletUnordered: ftl.LineFormat.LineIsBulletedList = true; break;
                            // Ordered lines start at 1.
                            case ParagraphType.BulletOrdered: ftl.LineFormat.NumberedListValue = 1; break;
                        }
                    }

                    switch (paragraphType)
                    {
                        case ParagraphType.Normal: ftl.LineFormat.LineHeading = LineHeading.Normal; break;
                        case ParagraphType.Code: ftl.LineFormat.LineIsCodeBlock = true; break;
                    }
                }

                if (justification != null)
                {
                    ftl.LineFormat.LineJustification = justification.Value;
                }

                if (blockQuoteLevel != null) {
                    ftl.LineFormat.LineBlockQuoteLevel = blockQuoteLevel.Value;
                }

                if (tabCount != null) {
                    ftl.LineFormat.LineTabCount = tabCount.Value;
                }
            }

            // Formatting spans from the first to the last object that isn't a space; cursor
            // objects count since their character is null, while leading and trailing spaces stay
            // unformatted.
            FormattedObject firstObjectWhichIsNotWhiteSpaceNorCursor = ftl.FormattedObjects.FirstOrDefault(fo => fo.Character != ' ');

            if (firstObjectWhichIsNotWhiteSpaceNorCursor != null)
            {
                FormattedObject lastObjectWhichIsNotWhiteSpaceNorCursor = ftl.FormattedObjects.LastOrDefault(fo => fo.Character != ' ');
                int indexOfFirstFormattedObjectWhichIsNotWhiteSpaceNorCursor = ftl.FormattedObjects.IndexOf(firstObjectWhichIsNotWhiteSpaceNorCursor);
                int indexOfLastFormattedObjectWhichIsNotWhiteSpaceNorCursor = ftl.FormattedObjects.IndexOf(lastObjectWhichIsNotWhiteSpaceNorCursor);

                for (int index = indexOfFirstFormattedObjectWhichIsNotWhiteSpaceNorCursor; index <= indexOfLastFormattedObjectWhichIsNotWhiteSpaceNorCursor; index++)
                {
                    FormattedObject currentObject = ftl.FormattedObjects[index];

                    if (currentObject.IsCursor)
                    {
                        numberOfCursorsFound++;

                        // Cursors on a cursor-only selected line are counted but not formatted.
                        if (cursorsOnNonContainingNotSelectingLine)
                        {
                            continue;
                        }
                    }

                    // Formatting starts at the first cursor, stops after the third, and never
                    // applies on code block lines.
                    if (numberOfCursorsFound > 0 && !ftl.LineFormat.LineIsCodeBlock && !ftl.LineFormat.LineIsCodeWithSpacesPrefix)
                    {
                        if (flagType != null)
                        {
                            switch (flagType)
                            {
                                // Each toggle sets the flag to the opposite of the range-wide
                                // turn-off decision, so every object in the range ends the same
                                // way.
                                case ToggleFormatFlagType.Bold: currentObject.IsBold = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Bold) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Bold] : false; break;
                                case ToggleFormatFlagType.Italic: currentObject.IsItalic = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Italic) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Italic] : false; break;
                                case ToggleFormatFlagType.Underline: currentObject.IsUnderline = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Underline) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Underline] : false; break;
                                case ToggleFormatFlagType.Strike: currentObject.IsStrikeThrough = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Strike) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Strike] : false; break;
                                case ToggleFormatFlagType.Highlight: currentObject.IsHighlight = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Highlight) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Highlight] : false; break;
                                case ToggleFormatFlagType.Code:
                                    bool turningCodeOff = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Code) ?
                                        turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Code] : false;

                                    // Turning code on clears escapes, since backslashes are
                                    // literal in a code span; turning it off re-escapes characters
                                    // that must always be escaped.
                                    if (!turningCodeOff)
                                    {
                                        currentObject.IsEscapedChar = false;
                                    }
                                    else if (currentObject.Character.HasValue && MarkdownParseUtilities.IsCharacterThatShouldBeEscapedAlwaysInFTL(currentObject.Character.Value))
                                    {
                                        currentObject.IsEscapedChar = true;
                                    }

                                    // The code tag reuses the previous object's tag when that is
                                    // code, or is one backtick longer than the longest backtick
                                    // run in the range.
                                    currentObject.InlineCodeTag = turningCodeOff ? null : GetInlineCodeTag(currentObject, ftl); break;
                                case ToggleFormatFlagType.Subscript:
                                    currentObject.IsSubscript = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Subscript) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Subscript] : false;
                                    // Subscript and superscript exclude each other: setting one
                                    // clears the other.
                                    currentObject.IsSuperscript = !currentObject.IsSubscript && currentObject.IsSuperscript;
                                    break;
                                case ToggleFormatFlagType.Superscript:
                                    currentObject.IsSuperscript = turnOffFormatFlagTypeDictionary.ContainsKey(ToggleFormatFlagType.Superscript) ?
                                        !turnOffFormatFlagTypeDictionary[ToggleFormatFlagType.Superscript] : false;
                                    currentObject.IsSubscript = !currentObject.IsSuperscript && currentObject.IsSubscript;
                                    break;
                                // Undefined clears every inline flag and the code tag but keeps
                                // custom styles.
                                case ToggleFormatFlagType.Undefined:
                                    currentObject.IsBold = false;
                                    currentObject.IsItalic = false;
                                    currentObject.IsUnderline = false;
                                    currentObject.IsStrikeThrough = false;
                                    currentObject.IsHighlight = false;
                                    currentObject.IsSubscript = false;
                                    currentObject.IsSuperscript = false;
                                    currentObject.InlineCodeTag = null;
                                    break;
                            }
                        }

                        //Sets color and other custom formattings.
                        if (customFontFamily != null)
                        {
                            // An empty string clears a custom font or size; null leaves it
                            // untouched.
                            currentObject.CustomFontFamily = (customFontFamily == "") ? null : customFontFamily;
                        }

                        if (customFontSize != null)
                        {
                            currentObject.CustomFontSize = (customFontSize == "") ? null : customFontSize;
                        }

                        if (customTextColor != null)
                        {
                            currentObject.CustomTextColor = customTextColor.Value;
                        }

                        if (customTextBackgroundColor != null)
                        {
                            currentObject.CustomTextBackgroundColor = customTextBackgroundColor.Value;
                        }

                        // The third cursor gets the formatting too before the loop stops.
                        if (numberOfCursorsFound == 3)
                        {
                            break;
                        }
                    }
                }

                if (numberOfCursorsFound == 3)
                {
                    break;
                }
            }
        }

        return string.Join('\n', GetMarkdownFromFormattedTextLines(formattedTextLines, out newCursorState));
    }

    /// <summary>
    /// Picks the backtick string for code formatting. If the object before is already code its tag
    /// is reused, so the span extends. Otherwise the longest run of backticks from the first to the
    /// third cursor is counted and one more backtick returned, so the delimiter differs from any
    /// run inside: a range containing "a``b" gives "```".
    /// </summary>
    private string GetInlineCodeTag(FormattedObject formattedObjectToBeChanged, FormattedTextLine ftl)
    {
        List<FormattedObject> formattedObjects = ftl.FormattedObjects;
        int indexOfFormattedObjectToBeChanged = formattedObjects.IndexOf(formattedObjectToBeChanged);
        int indexBeforeCursor = indexOfFormattedObjectToBeChanged - 1;

        if (indexBeforeCursor >= 0 && formattedObjects[indexBeforeCursor].InlineCodeTag != null)
        {
            return formattedObjects[indexBeforeCursor].InlineCodeTag;
        }

        int cursorsFound = 0;
        int backtickIndex = 0;
        int longestBacktickSequence = 0;

        foreach (FormattedObject fo in formattedObjects)
        {
            if (fo.IsCursor)
            {
                cursorsFound++;
            }

            if (cursorsFound != 0)
            {
                char? character = fo.Character;

                if ((int?)character == 96)
                {
                    backtickIndex++;

                    if (backtickIndex > longestBacktickSequence)
                    {
                        longestBacktickSequence = backtickIndex;
                    }
                }
                else
                {
                    backtickIndex = 0;
                }

                if (cursorsFound == 3)
                {
                    break;
                }
            }
        }

        return new string('`', longestBacktickSequence + 1);
    }

    /// <summary>
    /// Decides, per toggle, whether applying it turns the format off. A forced value applies to all
    /// eight. With a selection a format turns off only when every object in ftls has it; without
    /// one it follows the cursor's formatting object, recomputed from the document. Selecting bold
    /// "a" and plain "b" gives false for bold, so ApplyFormatting sets bold on both.
    /// </summary>
    internal Dictionary<ToggleFormatFlagType, bool> GetTurnOffFormatFlagTypeDictionary(List<FormattedTextLine> ftls,
            CursorState cursorState, bool? forceTurnOffFormatFlagType = null)
    {
        Dictionary<ToggleFormatFlagType, bool> optionsDictionary = new Dictionary<ToggleFormatFlagType, bool>();

        if (forceTurnOffFormatFlagType != null)
        {
            optionsDictionary.Add(ToggleFormatFlagType.Bold, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Italic, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Underline, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Strike, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Highlight, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Code, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Superscript, forceTurnOffFormatFlagType.Value);
            optionsDictionary.Add(ToggleFormatFlagType.Subscript, forceTurnOffFormatFlagType.Value);
            return optionsDictionary;
        }

        GetFormattedTextLineToDetermineFormattingState(cursorState, out LineFormat _, out FormattedObject defaultFormattedObject);

        bool turnOffBold = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsBold))
                                    : defaultFormattedObject.IsBold;

        bool turnOffItalic = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsItalic))
                                    : defaultFormattedObject.IsItalic;

        bool turnOffUnderline = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsUnderline))
                                    : defaultFormattedObject.IsUnderline;

        bool turnOffStrikethrough = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsStrikeThrough))
                                    : defaultFormattedObject.IsStrikeThrough;

        bool turnOffHighlight = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsHighlight))
                                    : defaultFormattedObject.IsHighlight;

        bool turnOffCode = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsInlineCode))
                                    : defaultFormattedObject.IsInlineCode;

        bool turnOffSuperscript = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsSuperscript))
                                    : defaultFormattedObject.IsSuperscript;

        bool turnOffSubscript = (cursorState.SelectionExists) ? !ftls.Any(f => f.FormattedObjects.Any(fo => !fo.IsSubscript))
                                    : defaultFormattedObject.IsSubscript;

        optionsDictionary.Add(ToggleFormatFlagType.Bold, turnOffBold);
        optionsDictionary.Add(ToggleFormatFlagType.Italic, turnOffItalic);
        optionsDictionary.Add(ToggleFormatFlagType.Underline, turnOffUnderline);
        optionsDictionary.Add(ToggleFormatFlagType.Strike, turnOffStrikethrough);
        optionsDictionary.Add(ToggleFormatFlagType.Highlight, turnOffHighlight);
        optionsDictionary.Add(ToggleFormatFlagType.Code, turnOffCode);
        optionsDictionary.Add(ToggleFormatFlagType.Superscript, turnOffSuperscript);
        optionsDictionary.Add(ToggleFormatFlagType.Subscript, turnOffSubscript);

        return optionsDictionary;
    }

    /// <summary>
    /// Indents or outdents by one step; delta must be 1 or -1. When every line is a list or
    /// checkbox line, tabs change instead; otherwise each line's quote level moves by delta, never
    /// below zero.
    /// </summary>
    internal string ChangeIndent(CursorState cursorState, out CursorState newCursorState, int delta)
    {
        if (delta != 1 && delta != -1)
        {
            throw new Exception($"Invalid delta value {delta}");
        }

        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                string modifiedText = subOrganizer.FtlHelper.ChangeIndent(subOrganizer.CursorState, out CursorState newCursorStateAfterAction, delta);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            });
        }

        List<FormattedTextLine> ftls = KezaOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(cursorState);

        //When every line is a checkbox or list line, indenting changes tabs instead of quote levels.
        if (ftls.All(ftl => ftl.LineFormat.IsCheckbox || ftl.LineFormat.LineIsBulletedList || ftl.LineFormat.IsNumberedList))
        {
            // A delta of -1 maps to leftward.
            return ChangeTabAtStartOfLine(cursorState, out newCursorState, delta == -1);
        }

        foreach (FormattedTextLine ftl in ftls)
        {
            ftl.LineFormat.LineBlockQuoteLevel += delta;

            if (ftl.LineFormat.LineBlockQuoteLevel < 0)
            {
                ftl.LineFormat.LineBlockQuoteLevel = 0;
            }
        }

        return string.Join('\n', KezaOrganizer.FtlHelper.GetMarkdownFromFormattedTextLines(ftls, out newCursorState));
    }

    /// <summary>
    /// Tab or shift-tab at line start. Code border lines are skipped. Heading lines without a
    /// selection step the heading value, stopping at H1 and H6; with a selection they stay
    /// unchanged. Other lines gain one tab, or on leftward lose one only when the document line has
    /// a tab right after its quote and justification prefix.
    /// </summary>
    internal string ChangeTabAtStartOfLine(CursorState cursorState, out CursorState newCursorState, bool leftward)
    {
        if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
        {
            return PerformActionOnTableCellText(cursorState, out newCursorState, (subOrganizer) =>
            {
                string modifiedText = subOrganizer.FtlHelper.ChangeTabAtStartOfLine(subOrganizer.CursorState, out CursorState newCursorStateAfterAction, leftward);

                return new FtlActionResults() { ModifiedText = modifiedText, CursorStateAfterAction = newCursorStateAfterAction };
            });
        }

        List<FormattedTextLine> ftls = KezaOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(cursorState);

        foreach (FormattedTextLine ftl in ftls)
        {
            string logicalLine = Document.GetLogicalLine(ftl.LogicalLineNumber);

            if (!MarkdownParseUtilities.IsCodeRegionBorder(logicalLine)) // Code region should ignore this change.
            {
                // The prefix length matches what the serializer writes: two characters per quote
                // level plus the justification tag, so quote level 1 with an empty tag gives
                // offset 2.
                int currentIndex = ftl.LineFormat.LineBlockQuoteLevel * 2;

                currentIndex += MarkdownParseUtilities.GetJustificationTag(ftl.LineFormat.LineJustification).Length;

                TextPosition startingPoint = new TextPosition(ftl.LogicalLineNumber, currentIndex);

                if (ftl.LineFormat.LineHeading > 0)
                {
                    if (!cursorState.SelectionExists)
                    {
                        //Tab/`>Tab` key adds to the heading text.
                        if (leftward)
                        {
                            if (ftl.LineFormat.LineHeading != LineHeading.H1)
                            {
                                ftl.LineFormat.LineHeading--;
                            }
                        }
                        else
                        {
                            if (ftl.LineFormat.LineHeading != LineHeading.H6)
                            {
                                ftl.LineFormat.LineHeading++;
                            }
                        }
                    }
                }
                else
                {
                    //Shift Tab Key adding tabs in advance of the text.
                    if (leftward)
                    {
                        // Only removes a tab the document line actually has at the content offset.
                        if (logicalLine.Length > startingPoint.Offset && logicalLine[startingPoint.Offset] == '\t')
                        {
                            ftl.LineFormat.LineTabCount--;
                        }
                    }
                    else if (ftl.LineFormat.LineIsBulletedList)
                    {
                        // Bullets, code lines and other lines all gain one tab.
                        ftl.LineFormat.LineTabCount += 1;
                    }
                    else if (ftl.LineFormat.LineIsCodeBlock)
                    {
                        ftl.LineFormat.LineTabCount += 1;
                    }
                    else
                    {
                        ftl.LineFormat.LineTabCount += 1;
                    }
                }
            }
        }

        return string.Join('\n', KezaOrganizer.FtlHelper.GetMarkdownFromFormattedTextLines(ftls, out newCursorState));
    }

    /// <summary>
    /// Carries a sub-organizer action's result back to PerformActionOnTableCellText: the text to
    /// write into the cell's lines and the cursor state after it. A null ModifiedText means nothing
    /// is written.
    /// </summary>
    private struct FtlActionResults
    {
        internal string ModifiedText;
        internal CursorState CursorStateAfterAction;
    }
}
