using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Keza.Core;
using Keza.Model;
using SkiaSharp;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using Newtonsoft.Json;
using System.Net;
using Ixlerio.Model;

namespace Keza.View
{
    public partial class KezaSheet : IKezaSheet, IDisposable
    {
        internal string GetTextShortcutResult(string possibleShortCut, CursorState cursorState, out bool extraActionsTaken, out bool ignoreParagraphTypeChange)
        {
            var lineStart = Document.GetLogicalLine(cursorState.SelectionStart.LogicalLineNumber);
            var textBeforeCursor = lineStart.Substring(0, cursorState.SelectionStart.Offset);
            extraActionsTaken = false; ignoreParagraphTypeChange = false;
            string result = null;

            // Outside Markdown, and on code lines, no shortcut applies. The text before the cursor
            // comes back unchanged.
            if (!Document.IsMarkdown || Document.IsCode(cursorState.SelectionStart.LogicalLineNumber))
                return textBeforeCursor;

            // Shortcuts inside a table cell are handled through the sub-organizer and return
            // early. The paragraph type must not change, because the line is a table row.
            if (Document.IsRangeInTableCell(cursorState.SelectionStart, cursorState.SelectionEnd))
            {
                var newCellText = Document.GetCellTextAtPositionReplacingNewlineTags(cursorState.SelectionStart, true, out var cellStart, out var emptyMarker);
                var newRelativeSelStart = cursorState.SelectionStart.Offset - cellStart;
                var newRelativeSelEnd = cursorState.SelectionEnd.Offset - cellStart;
                // The end marker goes in first because it sits at or after the start offset, so
                // inserting it leaves the start offset valid. Both offsets are made relative to
                // the cell by subtracting cellStart.
                var textAndCursor = newCellText.Insert(newRelativeSelEnd, "[/cursorEnd/]").Insert(newRelativeSelStart, "[/cursor/]").Replace(emptyMarker, "");
                string newString = null;
                // The cell text is run through a separate organizer so the shortcut rules work on
                // the cell as if it were a whole document. Only the text up to that organizer's
                // cursor is copied back.
                KezaUtilities.PerformActionOnTextUsingSubOrganizer(textAndCursor, true, (subOrganizer) =>
                    {
                        // The sub-organizer must match this one's HideSystemText setting, or it
                        // would pick the escaped or unescaped set of shortcut rules differently.
                        subOrganizer.HideSystemText = KezaOrganizer.HideSystemText;   // make sure subOrganizer has same settings as this one
                    var newStr = subOrganizer.GetTextShortcutResult(possibleShortCut, subOrganizer.CursorState, out var extraActionsTaken2, out var ignoreParagraphTypeChange2);
                        if (newStr != null)
                        {
                            subOrganizer.InsertTextReplacingRange(newStr, new TextPosition(subOrganizer.CursorState.SelectionStart.LogicalLineNumber, 0), subOrganizer.CursorState.SelectionStart, out extraActionsTaken2);
                            subOrganizer.Document.GetSectionRange(subOrganizer.Document.FirstSectionId, true, out var start, out var end);
                            newString = subOrganizer.Document.GetTextRange(start, subOrganizer.CursorState.SelectionStart, false);
                        }
                    });
                if (newString != null)
                {
                    // Newlines become newline tags so the table row stays on one logical line.
                    newString = newString.Replace("\n", MarkdownParseUtilities.NewlineTag);
                    // This drops everything from the start of the cell to the end of the line. The
                    // rebuilt cell text up to the cursor then goes in its place.
                    result = lineStart.Remove(cellStart);
                    result = result.Insert(cellStart, newString);
                    extraActionsTaken = true; ignoreParagraphTypeChange = true;
                }
                return result;
            }

            // With system text hidden, typed markers reach this method escaped with backslashes.
            // Those rules match the escaped form and turn it back into the real marker.
            if (KezaOrganizer.HideSystemText)
            {
                if (possibleShortCut == " ")
                {
                    switch (textBeforeCursor)
                    {
                        case "\\* ": result = "* "; break;
                        case "\\- ": result = "- "; break;
                        case "\\+ ": result = "+ "; break;
                        case "\\> ": result = "> "; break;
                        case "\\# ": result = "# "; break;
                        case "\\#\\# ": result = "## "; break;
                        case "\\#\\#\\# ": result = "### "; break;
                        case "\\#\\#\\#\\# ": result = "#### "; break;
                        case "\\#\\#\\#\\#\\# ": result = "##### "; break;
                        case "\\#\\#\\#\\#\\#\\# ": result = "###### "; break;
                    }
                    // The escaped dot is unescaped before the ordered-list check. The list prefix
                    // is only produced when the paragraph is not already an ordered bullet, so
                    // typing in an existing list does not renumber it.
                    if (textBeforeCursor.EndsWith("\\. "))
                    {
                        textBeforeCursor = textBeforeCursor.Remove(textBeforeCursor.Length - 3) + ". ";
                        var paraType = Document.GetParagraphType(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd, out var junk);
                        if (MarkdownParseUtilities.IsOrderedList(textBeforeCursor, out var ignore, out var newStart, out var junk2, out var prefix) && paraType != ParagraphType.BulletOrdered)
                            result = $"{prefix}{newStart}. ";
                    }
                }
                else if (possibleShortCut == "\\]")
                {
                    if (textBeforeCursor == "\\* \\[ \\]" || textBeforeCursor == "\\[ \\]" || textBeforeCursor == " \\[ \\]" || textBeforeCursor == "\\* \\[\\]" || textBeforeCursor == "\\[\\]" || textBeforeCursor == " \\[\\]")
                        result = "- ";
                    else if (textBeforeCursor == "\\* \\[x\\]" || textBeforeCursor == "\\[x\\]" || textBeforeCursor == " \\[x\\]")
                        result = "+ ";
                }
                else if (possibleShortCut == "\\-")
                {
                    if (textBeforeCursor == "\\---" || textBeforeCursor == "-\\--" || textBeforeCursor == "--\\-" || textBeforeCursor == "\\-\\--" || textBeforeCursor == "-\\-\\-" || textBeforeCursor == "\\--\\-" || textBeforeCursor == "\\-\\-\\-")
                        result = "---\n";
                }
                else if (possibleShortCut == "\\$")
                {
                    var insertText = "\\$\\$";
                    // The length check keeps Substring from throwing on text shorter than the
                    // four-character marker.
                    if (textBeforeCursor.Length >= insertText.Length && textBeforeCursor.Substring(textBeforeCursor.Length - insertText.Length, insertText.Length) == insertText)
                        result = "$$c = \\sqrt{a^2+b^2}$$";
                }
                else if (possibleShortCut == "\\`")
                {
                    var lineLength = KezaOrganizer.Document.GetLogicalLineLength(CursorState.SelectionStart.LogicalLineNumber);
                    var offset2 = CursorState.SelectionStart.Offset;
                    // The four characters checked are the two escaped backticks. Both the line
                    // length and the offset must be at least 4 so the start position is never
                    // negative.
                    if (lineLength >= 4 && offset2 >= 4 && (KezaOrganizer.Document.GetTextRange(new TextPosition(CursorState.SelectionStart.LogicalLineNumber, CursorState.SelectionStart.Offset - 4), CursorState.SelectionStart, false) == "\\`\\`"))
                    {
                        // The backtick markers are deleted before code formatting is applied, so
                        // they do not end up inside the formatted range.
                        KezaOrganizer.Document.DeleteText(new TextPosition(CursorState.SelectionStart.LogicalLineNumber, CursorState.SelectionStart.Offset - 4), 4, CursorState, out var junk);
                        KezaOrganizer.ApplyFormattingToSelection(ToggleFormatFlagType.Code);
                    }
                }
                else if (possibleShortCut == "`" && textBeforeCursor == "`\u200B`")
                {
                    var lineStart2 = new TextPosition(CursorState.SelectionStart.LogicalLineNumber, 0);
                    var lineEnd = new TextPosition(CursorState.SelectionStart.LogicalLineNumber, textBeforeCursor.Length + 1);
                    // This is measured before the delete, because afterwards the line is shorter.
                    // When other text follows, a newline splits it off so only the new line
                    // becomes a code paragraph.
                    var hasFollowingTextOnLine = KezaOrganizer.Document.GetLogicalLineLength(CursorState.SelectionStart.LogicalLineNumber) > lineEnd.Offset;
                    KezaOrganizer.Document.DeleteText(lineStart2, lineEnd, CursorState, out var junk, false);
                    if (hasFollowingTextOnLine)
                    {
                        KezaOrganizer.Document.InsertText(lineStart2, "\n", CursorState, out var junk2, out var junk3, false);
                        KezaOrganizer.MoveCursor(lineStart2, false, false);
                    }
                    KezaOrganizer.SetTopLevelStyle(ParagraphType.Code);
                }
            }
            else
            {
                // With system text shown, checkbox markers come in unescaped. "[ ]" and "[]"
                // become an open checkbox ("- "), and "[x]" becomes a checked one ("+ ").
                if (possibleShortCut == "]")
                {
                    if (textBeforeCursor == "* [ ]" || textBeforeCursor == "[ ]" || textBeforeCursor == " [ ]" || textBeforeCursor == "* []" || textBeforeCursor == "[]" || textBeforeCursor == " []")
                        result = "- ";
                    else if (textBeforeCursor == "* [x]" || textBeforeCursor == "[x]" || textBeforeCursor == " [x]")
                        result = "+ ";
                }
            }


            return result;
        }




        /// <summary>
        /// The public overload never merges with the previous undo action.
        /// </summary>
        public void InsertTextReplacingRange(string text, TextPosition start, TextPosition end, out bool extraActionsTaken, bool ignoreBounds = false)
        {
            InsertTextReplacingRange(text, start, end, out extraActionsTaken, ignoreBounds, mergeWithPreviousAction: false);
        }

        void InsertTextReplacingRange(string text, TextPosition start, TextPosition end, out bool extraActionsTaken, bool ignoreBounds, bool mergeWithPreviousAction)
        {
            extraActionsTaken = false;
            var oldText = Document.GetTextRange(start, end, false);
            // When the text is identical, nothing is done, so no empty undo group is recorded.
            if (oldText == text)
                return;

            // when sending updated text, selections will shift and in instances where
            // insertion point is ambiguous, it shifts based on shortest distance which
            // tends to break any kind of existing selection
            // EX: oldText = "the text here", text = "the text", shortest leads to deleting " here" but extra "text" is really what we want deleted
            var startMatchCount = CountMatchingCharactersFromStart(oldText, text);
            // The suffix is counted only on what remains after the shared prefix, so the prefix
            // and suffix never overlap. For example, old "abcXdef" and new "abcYYdef" give a
            // prefix of 3 and a suffix of 3.
            var endMatchCount = CountMatchingCharactersFromEnd(oldText.Substring(startMatchCount), text.Substring(startMatchCount));
            if (startMatchCount > 0 || endMatchCount > 0)   // eliminate matching prefix and endings to "fix" the selection such that less gets replaced
            {
                // new length is available new chars minus any duplicate chars on end
                var newLength = Math.Max(0, text.Length - (startMatchCount + endMatchCount));
                // Here oldLength is 7 + 2 - 8 = 1, so only "X" is deleted. In general it equals
                // the old length minus the matched prefix and suffix.
                var oldLength = Math.Max(0, oldText.Length + newLength - text.Length);           // you can't delete what you don't already have, if newLength is bigger, we can only delete old text that exists thus the size difference will be large
                text = text.Substring(startMatchCount, newLength);
                start = Document.CalculateTextPositionAtDistance(start, startMatchCount, false);
                // The end is measured from the already shifted start, not from the original start.
                end = Document.CalculateTextPositionAtDistance(start, oldLength, false);
            }

            // The delete and the insert are grouped so one undo reverts both.
            StartGroupingActions(nameof(InsertTextReplacingRange), mergeWithPreviousAction);

            if (start != end)
                Document!.DeleteText(start, end, CursorState!, out var junk1, ignoreBounds);
            if (text.Length > 0)
                Document!.InsertText(start, text, CursorState!, out var junk2, out extraActionsTaken, ignoreBounds);

            StopGroupingActions(nameof(InsertTextReplacingRange));
        }

        /// <summary>
        /// This returns the length of the shared prefix. It is 0 when either string is empty.
        /// </summary>
        static int CountMatchingCharactersFromStart(string oldText, string text)
        {
            var min = Math.Min(oldText.Length, text.Length);
            for (var i = 0; i < min; i++)
            {
                if (oldText[i] != text[i])
                    return i;
            }
            return min;
        }

        /// <summary>
        /// This returns the length of the shared suffix, bounded by the shorter string.
        /// </summary>
        static int CountMatchingCharactersFromEnd(string oldText, string text)
        {
            var min = Math.Min(oldText.Length, text.Length);
            for (var i = 0; i < min; i++)
            {
                if (oldText[oldText.Length - 1 - i] != text[text.Length - 1 - i])
                    return i;
            }
            return min;
        }






        public void Paste(SKBitmap bitmap)
        {
            // When image paste is turned off, bitmaps are dropped silently.
            if (!KezaOrganizer.AllowImagePaste)
                return;

            var pos = CursorInfo.SelectionStart;
            // Non-Markdown documents and code lines cannot hold image links, so the paste does
            // nothing there.
            if (!Document.IsMarkdown || Document.IsCode(pos.LogicalLineNumber))
                return;

            // calc pathname
            var guid = System.Guid.NewGuid();
            var fileExtension = KezaPreferences.PastedImageSaveFormatExtension;
            var relativeFilePath = $"{KezaOrganizer.ImagePrefixForStorage}/{guid.ToString()}.{fileExtension}";
            var itemPath = Path.Combine(Document.GetBasePath(pos), relativeFilePath);
            try
            {
                // actually save file
                KezaUtilities.SaveBitmap(bitmap, itemPath, KezaPreferences.PastedImageSaveFormat, KezaPreferences.PastedImageSaveQuality);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to save bitmap during paste. Exception: {ex}"));
                return;
            }

            // The save can return without throwing and still leave no file. No link is inserted
            // unless the file is really on disk.
            if (!File.Exists(itemPath))
            {
                logger.Error(LogMessage.Create($"Failed to save bitmap during paste - does not exist at " + itemPath));
                return;
            }

            // This reports the absolute path, while the link inserted into the document uses the
            // relative path.
            AddedLocalImageAsset(itemPath);

            // build md
            var it = "![](" + relativeFilePath + ")";
            // On a heading line, a leading newline puts the image on its own line instead of
            // inside the heading.
            if (Document.IsHeading(pos.LogicalLineNumber))
                it = "\n" + it;

            // insert replacing selection


            InsertTextReplacingSelection(it, out var junk, out var dangerous);
        }

        void AddedLocalImageAsset(string absolutePath)
        {
            KezaOrganizer.OnAddedLocalImageAsset(absolutePath);
        }


        public void PasteHtml(string html, bool ignoreColors)
        {
            var pos = CursorInfo.SelectionStart;
            // md is true when the document is not Markdown or the cursor is on a code line. In
            // that case the paste ends up as plain text.
            var md = !Document.IsMarkdown || Document.IsCode(pos.LogicalLineNumber);


            html = HtmlMathRx.Replace(html, (match) =>
            {
                var normalizedUrl = match.Groups[1].Value;
                return $"<img src=\"{normalizedUrl}\">";      // swap for regular image element to make sure it doesn't get swapped again later
            });


            // convert to markdown
            var clipboardAsMarkdown = Keza.Core.HtmlConverter.ConvertToMarkdown(html, false, false, ignoreColors);
            // Only HTML carrying the keza-line class gets the newline clean-up below.
            if (html.Contains(" class=\"keza-line"))
            {
                // text copied from keza has markdown expected to be preserved because we added tags between lines

                // if this changes the FormattedTextLine or Markdown Parse Utilities versions of these strings should change
                clipboardAsMarkdown = clipboardAsMarkdown.Replace("\r\n", "\n");    // if hmtl originates on windows it can contain \r and will be handled differently by the markdown parser and ruin all paste-preserving-structure functinality!!!

                // match any text in between open/close tags for keza code
                // replace unwanted new lines with placeholder
                clipboardAsMarkdown = CodeRegionRx.Replace(clipboardAsMarkdown, (match) => match.Value.Replace("\n\n", CodeDoubleNewlinePlaceholder));
                // any remaining double new lines are final new lines at end of code block and should be removed since they were put in
                clipboardAsMarkdown = clipboardAsMarkdown.Replace("\n\n", "\n");   // remove the new lines
                // replace any remaining edge cases
                clipboardAsMarkdown = clipboardAsMarkdown.Replace("\n> \n> ", "\n> ");        // the markdown conversion may add extra '> ' lines between quote lines if we added them in html like a lot do in copy function, so get rid of those
                // and add back any expected newlines
                clipboardAsMarkdown = clipboardAsMarkdown.Replace(CodeDoubleNewlinePlaceholder, "\n\n");
            }


            // Math placeholders carry URL-encoded JSON. They are unwrapped into $$expression$$ so
            // the Markdown parser reads them as math.
            clipboardAsMarkdown = MdMathRx.Replace(clipboardAsMarkdown, (match) =>
            {
                var mei = JsonConvert.DeserializeObject<MathExpressionInfo>(WebUtility.UrlDecode(match.Groups[1].Value));
                return $"$${mei.Expression}$$";      // when pasting as regular text (not ftls) place dollar signs around expression so it's intepretted as a math expression by markdown pasting parser
            });

            // Image links are stripped for plain-text targets. Otherwise they are saved locally
            // only when the preference asks for it.
            if (md)
                clipboardAsMarkdown = RemoveImages(clipboardAsMarkdown);
            else if (KezaPreferences.SavePastedHtmlImagesLocally)
                clipboardAsMarkdown = SaveImagesLocally(clipboardAsMarkdown, pos);

            List<FormattedTextLine> ftls = null;
            string text;
            if (md)
                text = KezaUtilities.ConvertMarkdownToText(clipboardAsMarkdown);
            else
            {
                text = clipboardAsMarkdown;
                // explicitly support direct paste when !md but source doc was markdown - we can convert mardown to ftls
                ftls = KezaUtilities.ConvertTextToFormattedTextLines(text);
            }
            if (ftls != null)
            {
                PasteFtls(ftls);
            }
            else
                Paste(text, false);
        }


        public void PasteText(string text, bool plainTextOnly)
        {
            // When every pasted line is a table line, this skips the formatted-line conversion, so
            // rows go through the table-aware plain paste.
            GetTableStatusForLines(text, out var textContainsTable, out var textContainsNonTable, out var lines, out var maxColumnCount);
            // this paste is where clipboard is just text and not ftls
            List<FormattedTextLine> ftls = null;
            // Conversion to formatted lines needs hidden system text and Markdown enabled at the
            // cursor.
            if (KezaOrganizer.HideSystemText && !(textContainsTable && !textContainsNonTable) && Document.IsMarkdownEnabled(KezaOrganizer.CursorState.SelectionStart))
                ftls = KezaUtilities.ConvertTextToFormattedTextLines(text);
            if (ftls != null)
            {
                PasteFtls(ftls);
            }
            else
                Paste(text, plainTextOnly);
        }

        void GetTableStatusForLines(string text, out bool textContainsTable, out bool textContainsNonTable, out string[] lines, out int maxColumnCount)
        {
            textContainsTable = false;
            textContainsNonTable = false;
            // The split is on '\n' only, so callers should normalise "\r\n" first. An empty string
            // gives one empty line, which counts as non-table.
            lines = text.Split('\n');
            maxColumnCount = 0;
            foreach (var line in lines)
            {
                if(MarkdownParseUtilities.IsPartOfTable(line, out var colCnt))
                {
                    textContainsTable = true;
                    // maxColumnCount is the widest row; shorter rows have fewer columns.
                    maxColumnCount = Math.Max(maxColumnCount, colCnt);
                }
                else
                    textContainsNonTable = true;
            }
        }

        public void PasteFtls(List<FormattedTextLine> clipboardFtls)
        {
            // The first formatted line at the cursor supplies the cursor's formatting, which
            // unformatted clipboard lines then take on.
            var cursorFtl = KezaOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(CursorState!, false, false, false).First();
            var cursorFo = cursorFtl.FormattedObjects.FirstOrDefault(fo => fo.IsCursor);
            KezaOrganizer.FtlHelper.MatchFormattingIfUnformatted(clipboardFtls, cursorFo);

            // this one is for multiple table cells
            if (AreTableCellsSelected(CursorState!))
            {
                // With several table cells selected, the same lines are pasted into every cell
                // through a sub-organizer.
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) =>
                {
                    subOrganizer.FtlHelper.PasteFormattedTextLinesReplacingTextLines(clipboardFtls, subOrganizer.CursorState!);
                });
            }
            else
            {
                var clipboardFTLPlainText = clipboardFtls[0].GetPlainText(false, false);
                // A single URL pasted over a selection wraps the selected text as the link text,
                // so the selection is kept instead of replaced.
                if (Document.IsMarkdown && KezaOrganizer.CursorState.SelectionExists && clipboardFTLPlainText.IsUrl() && KezaOrganizer.CanInsertLinkAt(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd) && clipboardFtls.Count == 1)
                {
                    // you are pasting a URL and you have a selectio, insert a new markdown link instead of replacing the selection to avoid having to move your cursor afterwards
                    var oldText = Document.GetTextRange(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd, false);
                    var url = clipboardFTLPlainText;
                    var newText = $"[{oldText}]({url})";
                    KezaOrganizer.InsertTextReplacingSelection(newText, out var junk);
                }
                else if (Document.IsMarkdown && !KezaOrganizer.CursorState.SelectionExists && clipboardFTLPlainText.IsUrl() && KezaPreferences.ReplaceURLWithTitle && clipboardFtls.Count == 1)
                {
                    // The cursor state is captured before the insert, so the later title swap can
                    // find where the URL was placed.
                    var startCursorState = KezaOrganizer.CursorState;
                    InsertTextReplacingSelection(clipboardFTLPlainText, out var junk, out var junk2);

                    // The title fetch runs in the background so the paste is not blocked. The swap
                    // happens only if the URL is still where it was inserted.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The timeout is 1000 ms. On timeout or failure the raw URL stays in
                            // place.
                            var pageTitle = await WebUtilities.DownloadUrlTitleAsync(clipboardFTLPlainText, 1000);   // 1 second timeout
                            if (!String.IsNullOrEmpty(pageTitle))
                            {
                                // Square brackets in a title would end the Markdown link text
                                // early.
                                pageTitle = RemoveSquareBrackets(pageTitle);
                                var newString = $"[{pageTitle}]({clipboardFTLPlainText})";

                                var vid = WebUtilities.GetVideoId(clipboardFTLPlainText, out var host);
                                // A video link becomes an image link showing the video's
                                // thumbnail, wrapped in a link to the page.
                                if ((vid != null && host == "youtu.be") || host == "www.youtube.com")
                                {
                                    var image = KezaUtilities.GetYouTubeImageUrl(vid);
                                    newString = $"[![{pageTitle}]({image})]({clipboardFTLPlainText})";
                                }
                                ReplaceTextIfUnmovedAndAdjustCursor(startCursorState.SelectionStart.LogicalLineNumber, startCursorState.SelectionStart.Offset, clipboardFTLPlainText, newString);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(LogMessage.Create($"Exception replacing URL with title: {ex}"));
                        }
                        finally
                        {
                            // This is raised in finally, so listeners hear back even when the
                            // title is empty or the fetch threw.
                            PastedUrlChangedToPageTitle?.Invoke(this, EventArgs.Empty);
                        }
                    });
                }
                else
                    KezaOrganizer.FtlHelper.PasteFormattedTextLinesReplacingTextLines(clipboardFtls, KezaOrganizer.CursorState!);
            }
        }

        /// <summary>
        /// Each image address is replaced in place. The edits are collected first and applied
        /// together, so the found indexes stay valid.
        /// </summary>
        string SaveImagesLocally(string md, TextPosition insertPosition)
        {
            var textOps = new List<TextOp>();
            MarkdownParseUtilities.FindImageAddresses(md, (index, imageAddress) =>
            {
                // Three checks run in order: inline image data, an image URL by its extension, and
                // then the response header, which covers redirects.
                var didImage = KezaUtilities.IsImageData(imageAddress, out var imageExtension);
                if (!didImage)
                {
                    // only happens isImageData is false, otherwise we want default fileExtension in that case
                    didImage = KezaUtilities.IsImageUrl(imageAddress, out imageExtension);
                }
                if (!didImage)
                {
                    // third way to check if we're dealing with a valid image that handles urls that use redirects
                    didImage = KezaUtilities.IsImageUrlBasedOnResponseHeader(imageAddress, 1000, out imageExtension);
                }
                // When no check succeeds, the extension is taken from the text after the last dot,
                // with any '#' fragment removed first.
                if (!didImage)
                {
                    var index2 = imageAddress.IndexOf("#");
                    if (index2 != -1)
                        imageAddress = imageAddress.Remove(index2);
                    index2 = imageAddress.LastIndexOf(".");
                    if (index2 != -1)
                        imageExtension = imageAddress.Substring(index2);
                }

                var replacementText = SetupImageRetrievalAndInsertion(imageAddress, insertPosition, didImage, imageExtension, out var base64, AddedLocalImageAsset);

                // Addresses that come back unchanged produce no edit.
                if (replacementText != imageAddress)
                    textOps.Add(new TextOp(index, imageAddress.Length, replacementText));
            });
            md = TextOp.ExecuteTextOperations(md, textOps);
            return md;
        }

        /// <summary>
        /// Every image is replaced by an empty string, removing the whole image Markdown.
        /// </summary>
        string RemoveImages(string md)
        {
            var textOps = new List<TextOp>();
            MarkdownParseUtilities.FindImages(md, (index, imageText) =>
            {
                textOps.Add(new TextOp(index, imageText.Length, ""));
            });
            md = TextOp.ExecuteTextOperations(md, textOps);
            return md;
        }


        /// <summary>
        /// This turns "[x](x)" into "x". For example, "[abc](abc)" has length 10, halfLength 3 and
        /// startSecondHalf 6. It checks '[' at 0, ']' at 4, '(' at 5 and ')' at 9, then compares
        /// "abc" with "abc".
        /// </summary>
        string RemoveRendudantMarkdownLink(string text)
        {
            // The length must be even and greater than 8, so the shortest text that is unwrapped
            // is 10 characters long.
            if (text.Length > 8 && text.Length % 2 == 0)
            {
                // test for this sequence: [text](text) - the clipboard would be htmlImage>TextOnly>TextNoMarkup
                // test equality of last half of text and skip first four chars which are "[]()" in order to replace with the earlier two chars "[]"
                var halfLength = (text.Length / 2) - 2;
                var startFirstHalf = 1;
                var startSecondHalf = (text.Length / 2) + 1;
                if (text[startFirstHalf - 1] == '[' && text[startSecondHalf - 1] == '(' && text[startFirstHalf + halfLength] == ']' && text[startSecondHalf + halfLength] == ')')
                {
                    var textFirstHalf = text.Substring(startFirstHalf, halfLength);
                    var textSecondHalf = text.Substring(startSecondHalf, halfLength);
                    if (textFirstHalf == textSecondHalf)
                    {
                        return textFirstHalf;
                    }
                }
            }
            return text;
        }

        public void Paste(string text, bool plainTextOnly)
        {
            // "\r\n" becomes "\n" so each pasted line is one logical line.
            text = text.Replace("\r\n", "\n");  // if line endings are windows style and we paste on mac or many other environments already using the mac we just copied a sheet from, we will get the wrong line range highlight due to one \n being too many for expected logicalline ranges, so we should remove that \n upon paste
            var insertPosition = CursorInfo.SelectionStart;
            // Plain text is forced when the document is not Markdown, when the cursor is on a code
            // line, or when the caller asks for it.
            var md = !Document.IsMarkdown || Document.IsCode(insertPosition.LogicalLineNumber) || plainTextOnly;

            bool isImageUrl = false, isImageFile = false, isEmbeddedImage = false;
            if (!md)
            {
                var oldText = text;
                text = RemoveRendudantMarkdownLink(text);
                // Tab-separated rows are turned into table rows before the image checks run.
                text = ProcessTextForAutomaticTables(text);
                if (KezaOrganizer.AllowImagePaste)
                {
                    // see if we are pasting an image and add it appropriately if so
                    // first handle the URL based case like markdown editors
                    isImageUrl = KezaUtilities.IsImageData(text, out var imageExtension);
                    if (!isImageUrl)
                    {
                        isImageUrl = KezaUtilities.IsImageUrl(text, out imageExtension);
                    }
                    if (!isImageUrl)
                    {
                        // third way to check if we're dealing with a valid image that handles urls that use redirects
                        isImageUrl = KezaUtilities.IsImageUrlBasedOnResponseHeader(text, 1000, out imageExtension);
                    }
                    // now handl the case where an image file is pasted, on some websites the thumbnail is pasted as just URL text or formatted text, but if we are pasting an image file, we get a blank line followed by the filepath of the source file upon paste
                    if (!isImageUrl)
                    {
                        isImageFile = KezaUtilities.IsImageFile(text, out imageExtension);
                    }
                    if (isImageUrl || isImageFile)
                    {
                        string imageAsBase64 = "";
                        long sizeInBytes = 0;
                        // The size is only known for a local file. For URLs it stays 0 and always
                        // passes the limit.
                        if (File.Exists(oldText))
                            sizeInBytes = new FileInfo(oldText).Length;
                        // The limit is 50,000,000 bytes. Anything at or above it is refused and
                        // the user is notified.
                        if (sizeInBytes < 50000000L)
                        {
                            string replacementText;
                            try
                            {
                                replacementText = SetupImageRetrievalAndInsertion(text, insertPosition, isImageUrl, imageExtension, out imageAsBase64, AddedLocalImageAsset);
                                text = $"![{imageAsBase64}]({replacementText})";
                            }
                            catch (Exception ex)
                            {
                                logger.Error(LogMessage.Create($"Failed to Add Image. {imageAsBase64} is too large to be added."));
                                KezaOrganizer.NotifyUserAddedImageIsTooLarge?.Invoke(sizeInBytes);
                                return;
                            }
                        }
                        else
                        {
                            logger.Error(LogMessage.Create($"Failed to Add Image. {imageAsBase64} is too large to be added."));
                            KezaOrganizer.NotifyUserAddedImageIsTooLarge?.Invoke(sizeInBytes);
                            return;
                        }
                    }
                    else if (KezaUtilities.IsEmbeddedImage(text, out var base64, out var imageBytes))
                    {
                        isEmbeddedImage = true;
                        text = DoImageRetrievalAndInsertion(imageBytes, insertPosition, imageExtension);
                    }
                }

                if (Document.IsHeading(insertPosition.LogicalLineNumber) && (isImageUrl || isImageFile || isEmbeddedImage))
                {
                    // images cause the system to pop two new logical lines out of the middle of the heading - this is a temporary workaround
                    text = "\n" + text;
                }

                // Inside a table, newlines not at a row end become newline tags, so the text stays
                // in one cell. Row-ending "|\n" is protected by the placeholder while the others
                // are replaced.
                if (Document.IsTable(CursorState.SelectionStart.LogicalLineNumber))
                {
                    // remove newlines that are preceeded by a table edge
                    var mdReplWorkaround = "!!--EndOfTableLine--!!";    // workaround for code strength of md impl
                    text = text.Replace("|\n", mdReplWorkaround);
                    text = text.Replace("\n", MarkdownParseUtilities.NewlineTag);
                    text = text.Replace(mdReplWorkaround, "|\n");
                }
                else
                {
                    text = MarkdownParseUtilities.ReplaceNewlineTagsWhenNotInsideOfATableLine(text);
                }

                if (Document.IsTable(CursorState.SelectionStart.LogicalLineNumber))
                {
                    // if you press paste into a table with both a selection and there exists checkmark in the clipboard, and clipboard is going to delete a row!!!!, so weird code paths.
                    // the clipboard still doesn't seem to handle tables, so we do a bit of work here
                    GetTableStatusForLines(text, out var textContainsTable, out var textContainsNonTable, out var lines, out var maxColumnCount);
                    // Mixed table and non-table lines cannot go into a table, so the whole paste
                    // is cancelled.
                    if (textContainsTable && textContainsNonTable)
                    {
                        logger.Warn(LogMessage.Create("Paste cancelled because clipboard contains both table and non-table lines which cannot be pasted into a table cell"));
                        return;     // we can't paste a table into a non-table cell
                    }
                    else if (textContainsTable)
                    {
                        // in the case where an entire table cell is selected, we currently delete the entire table, this fixes that.
                        var tableInfo = ViewInfoCache.GetTableInfo(CursorState.SelectionStart.LogicalLineNumber);
                        // The column number is 1-based, so subtracting 1 makes it 0-based.
                        var startCol = tableInfo.GetTableColumnNumber(CursorState.SelectionStart) - 1;
                        var startRow = tableInfo.GetTableRowNumber(CursorState.SelectionStart);
                        var sourceRowCount = lines.Length;
                        var sourceColumnCount = maxColumnCount;

                        TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, CursorState.SelectionStart.LogicalLineNumber, (tableEditor) =>
                        {
                            for (var row = 0; row < sourceRowCount; row++)
                            {
                                var columns = MarkdownParseUtilities.GetColumnsFromTableLine(lines[row], false);
                                // Index col + 1 skips the entry before the first pipe. The bound
                                // drops two entries from this row's count, at most maxColumnCount.
                                for (var col = 0; col < (Math.Min(sourceColumnCount, columns.Count()) - 2); col++)
                                {
                                    var column = columns[col + 1];
                                    tableEditor.SetCell(startCol + col, startRow + row, column);
                                }
                            }
                            // The table is resized after all the cells are set, so rows and
                            // columns beyond the old size exist.
                            tableEditor.UpdateTableSize();
                        });
                        // Table rows are fully handled by the editor, so nothing is inserted as
                        // text.
                        return;
                    }
                }
                else
                {
                    // this if, and second if with similar logic, keep chunk pasting from breaking tables (and the rest of the chunk)
                    string firstLine;
                    if (text.Contains("\n"))
                        firstLine = text.Remove(text.IndexOf("\n"));
                    else
                        firstLine = text;
                    // When a table line would start mid-line, a leading newline puts it at the
                    // start of its own line.
                    if (CursorState.SelectionStart.Offset != 0 && MarkdownParseUtilities.IsPartOfTable(firstLine, out var igncol))
                        text = "\n" + text;
                    string lastLine;
                    // When the text ends with a newline, lastLine is the whole text. A trailing
                    // newline is then only added if the whole text reads as a table line.
                    if (text.Contains("\n") && !text.EndsWith("\n"))
                        lastLine = text.Substring(text.LastIndexOf("\n") + 1);
                    else
                        lastLine = text;
                    // When text follows the selection on the line, a trailing newline keeps the
                    // table row off that text.
                    if (CursorState.SelectionEnd != Document.GetLineEnd(CursorState.SelectionEnd.LogicalLineNumber) && MarkdownParseUtilities.IsPartOfTable(lastLine, out var ignore))
                        text = $"{text}\n";
                }

                // Image links in the pasted text are saved locally and their addresses rewritten.
                text = SaveImagesLocally(text, insertPosition);
            }


            // if we are pasting a URL into a markdown doc and there is a currently selected non-empty range of text, turn it into a markdown link, otherwise the link would end up just inserted as raw text and would be replaced by the markdown link text, which obliterates the original URL - we use hasSelection because item.CursorPosition.Length is technically > 0 since pasting a compound formatted text line (with magic selection code) will make the cursor a range for some reason!
            if (Document.IsMarkdown && KezaOrganizer.CursorState.SelectionExists && text.IsUrl() && KezaOrganizer.CanInsertLinkAt(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd))
            {
                var oldText = KezaOrganizer.Document.GetTextRange(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd, false);
                var url = text;
                var newText = $"[{oldText}]({url})";
                InsertTextReplacingSelection(newText, out var junk2, out var junk);
                return;
            }
            else
                InsertTextReplacingSelection(text, out var junk, out var junk2);


            // The title is only fetched for plain URL pastes that are not images.
            if (!isImageUrl && !isImageFile && !isEmbeddedImage && !md && text.IsUrl() && KezaPreferences.ReplaceURLWithTitle)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var pageTitle = await WebUtilities.DownloadUrlTitleAsync(text, 1000);   // 1 second timeout
                        if (!String.IsNullOrEmpty(pageTitle))
                        {
                            pageTitle = RemoveSquareBrackets(pageTitle);
                            var newString = $"[{pageTitle}]({text})";

                            var vid = WebUtilities.GetVideoId(text, out var host);
                            if ((vid != null && host == "youtu.be") || host == "www.youtube.com")
                            {
                                var image = KezaUtilities.GetYouTubeImageUrl(vid);
                                newString = $"[![{pageTitle}]({image})]({text})";
                            }
                            // The original insert position is used. The swap happens only if the
                            // URL is still there.
                            ReplaceTextIfUnmovedAndAdjustCursor(insertPosition.LogicalLineNumber, insertPosition.Offset, text, newString);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Exception replacing URL with title: {ex}"));
                    }
                });
            }
        }

        string RemoveSquareBrackets(string title)
        {
            return title.Replace("[", "").Replace("]", "");
        }

        string ProcessTextForAutomaticTables(string text)
        {
            // look for tabs and try to create tables
            if (!text.Contains("\t"))
                return text;
            var lines = text.Split('\n');
            var changesMade = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var foundNonTab = false;
                var foundTabAfterNonTab = false;
                var curLine = lines[i];
                for (var j = 0; j < curLine.Length; j++)
                {
                    // Only a tab that comes after a non-tab character marks a row. Leading
                    // indentation tabs do not. For example, "a\tb" becomes "|a|b|".
                    if (curLine[j] != '\t')
                        foundNonTab = true;
                    else
                    {
                        if (foundNonTab)
                        {
                            foundTabAfterNonTab = true;
                            break;
                        }
                    }
                }
                if (foundTabAfterNonTab)
                {
                    lines[i] = "|" + lines[i].Replace('\t', '|') + "|";
                    changesMade = true;
                }
            }
            // The original string is returned when no line changed, so no Split and Join round
            // trip is done.
            if (changesMade)
                return String.Join("\n", lines);
            else
                return text;
        }



        private string DoImageRetrievalAndInsertion(byte[] data, TextPosition insertPosition, string ext)
        {
            var baseId = Guid.NewGuid();
            var filename = $"{baseId.ToString()}.{ext}";
            // The returned link uses the absolute path.
            var itemPath = Path.Combine(Document.GetBasePath(insertPosition), KezaOrganizer.ImagePrefixForStorage, filename);
            File.WriteAllBytes(itemPath, data);
            string imageMarkdown = "![](" + itemPath + ")";
            return imageMarkdown;
        }
    }
}
