/*
 * Turns two texts into marked-up diff strings using DiffPlex. GetInlineWordDiff first runs
 * EliminateFirstNewlineDiff on the old text, then walks a side-by-side line and word diff. It
 * wraps deleted lines and words in the deleted tags and the matching new-side text in the inserted
 * tags, giving one merged string. GetInlineLineDiff and GetSideBySideLineDiff work per line
 * instead: they prefix each line with a tag and report each row's change type in dictionaries
 * keyed by row index. The methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace Ixlerio.Model
{
    public class DiffHelper
    {
        //oldText == oriText, newText == diffText
        //方法二：對每行當中的字做比較，若有刪減則會被標記
        public static string GetInlineWordDiff(string oldText, string newText, string insertedStartTag, string insertedEndTag, string deletedStartTag, string deletedEndTag)
        {
            //先消除第一行不同步的情況
            oldText = EliminateFirstNewlineDiff(oldText, newText);

            StringBuilder stringBuilder = new StringBuilder();
            // Old and new texts are split into lines, and each line into words, with neither flag
            // asking DiffPlex to ignore whitespace or case. The loop reads NewText.Lines[i] and
            // new-side SubPieces[k] at the same indexes as the old side, so it relies on the two
            // panes lining up row by row and piece by piece.
            SideBySideDiffModel diffTextModel = SideBySideDiffBuilder.Diff(new Differ(), oldText, newText, false, false, new DiffPlex.Chunkers.LineChunker(), new DiffPlex.Chunkers.WordChunker());
            for (int i = 0; i < diffTextModel.OldText.Lines.Count; i++)
            {
                DiffPiece lineOriTextModel = diffTextModel.OldText.Lines[i];
                //整行被新增或刪除的情況
                if (lineOriTextModel.SubPieces.Count == 0)
                {
                    //Handle Deleted Line
                    if (!string.IsNullOrEmpty(lineOriTextModel.Text))
                    {
                        // A line with no word pieces is handled whole: a Deleted line is wrapped
                        // in the deleted tags, and any other type, such as Unchanged, is copied as
                        // it is.
                        stringBuilder.Append(lineOriTextModel.Type == ChangeType.Deleted ? deletedStartTag : "");
                        stringBuilder.Append(lineOriTextModel.Text);
                        stringBuilder.Append(lineOriTextModel.Type == ChangeType.Deleted ? deletedEndTag : "");
                    }

                    // An Imaginary old-side row is a placeholder facing a line that exists only on
                    // the new side. That new line's text is emitted instead, wrapped in the
                    // inserted tags when its type is Inserted.
                    DiffPiece lineDiffTextModel = diffTextModel.NewText.Lines[i];
                    if (lineOriTextModel.Type == ChangeType.Imaginary && !string.IsNullOrEmpty(lineDiffTextModel.Text))
                    {
                        stringBuilder.Append(lineDiffTextModel.Type == ChangeType.Inserted ? insertedStartTag : "");
                        stringBuilder.Append(lineDiffTextModel.Text);
                        stringBuilder.Append(lineDiffTextModel.Type == ChangeType.Inserted ? insertedEndTag : "");
                    }

                    // Rows are joined with '\n', with none after the last row, so three rows give
                    // two separators.
                    if (i < diffTextModel.OldText.Lines.Count - 1)
                    {
                        stringBuilder.Append('\n');
                    }
                }
                //部份文字被新增或刪除的情況
                else
                {
                    // isDeletion marks an open deleted run whose start tag is already written.
                    // deleteStartPos is the piece index where that run opened, and it is used
                    // later to gather the new-side pieces at the same indexes as the replacement
                    // text.
                    bool isDeletion = false;
                    int deleteStartPos = -1;
                    for (int j = 0; j < lineOriTextModel.SubPieces.Count; j++)
                    {
                        DiffPiece wordOriTextModel = lineOriTextModel.SubPieces[j];

                        //若刪除狀態為true則對wordOriTextModel文字做不同的標記
                        if (isDeletion)
                        {
                            string insertedText = "";

                            //if the last attempt is insert or replace
                            if (wordOriTextModel.Type == ChangeType.Deleted || wordOriTextModel.Type == ChangeType.Imaginary)
                            {
                                //not last, keep iterating subtext
                                if (j != lineOriTextModel.SubPieces.Count - 1)
                                {
                                    // Further deleted or imaginary pieces extend the open run
                                    // without writing new tags.
                                    stringBuilder.Append(wordOriTextModel.Text);
                                    continue;
                                }
                                
                                //else is last, force to do endTag to prevent space ruin over, and set back false, then record new insert text and break loop
                                isDeletion = false;
                                stringBuilder.Append(wordOriTextModel.Text);

                                // If the run produced no text, the builder still ends with the
                                // start tag, so that tag is removed rather than leaving an empty
                                // pair; otherwise the end tag closes the run. Every place where a
                                // run closes uses this same check.
                                if (stringBuilder.ToString().EndsWith(deletedStartTag))
                                {
                                    stringBuilder.Remove(stringBuilder.ToString().LastIndexOf(deletedStartTag, StringComparison.InvariantCulture), deletedStartTag.Length);
                                }
                                else
                                {
                                    stringBuilder.Append(deletedEndTag);
                                }

                                //record new insert text, save for later block, keep running
                                for (int k = deleteStartPos; k <= j; k++)
                                {
                                    // The run reached the last piece, so the replacement covers
                                    // new-side pieces deleteStartPos through j inclusive; for
                                    // example, a run opened at piece 2 of a 5-piece line gathers
                                    // pieces 2, 3 and 4.
                                    insertedText += diffTextModel.NewText.Lines[i].SubPieces[k].Text;
                                }

                                if (string.IsNullOrEmpty(insertedText))
                                {
                                    continue;
                                }

                                //do insert tag
                                stringBuilder.Append(insertedStartTag);
                                stringBuilder.Append(insertedText);
                                stringBuilder.Append(insertedEndTag);

                                continue;
                            }

                            //whenever got unchanged or last but got non space, set back deletion state to false, execute
                            else if (wordOriTextModel.Text != " " ||
                                     j + 1 >= lineOriTextModel.SubPieces.Count ||
                                     lineOriTextModel.SubPieces[j + 1].Type != ChangeType.Deleted)
                            {
                                //forced start clrore, set back to false, and record insert text
                                isDeletion = false;

                                // This block runs when the piece is not a single space, is last,
                                // or is followed by a non-deleted piece. A lone non-deleted space
                                // between two deleted pieces skips it and is written inside the
                                // still-open run, so "b", " ", "c" become one run "b c" rather
                                // than two.
                                if (stringBuilder.ToString().EndsWith(deletedStartTag))
                                {
                                    stringBuilder.Remove(stringBuilder.ToString().LastIndexOf(deletedStartTag, System.StringComparison.InvariantCulture), deletedStartTag.Length);
                                }
                                else
                                {
                                    stringBuilder.Append(deletedEndTag);
                                }

                                for (int k = deleteStartPos; k < j; k++)
                                {
                                    // The current piece is not part of the run, so the replacement
                                    // stops just before it, at pieces deleteStartPos through j -
                                    // 1.
                                    insertedText += diffTextModel.NewText.Lines[i].SubPieces[k].Text;
                                }

                            }

                            //文字進行insert or delete的操作, not unchanged but not last
                            //else is unchanged, execute
                            if (!string.IsNullOrEmpty(insertedText))
                            {
                                stringBuilder.Append(insertedStartTag);
                                stringBuilder.Append(insertedText);
                                stringBuilder.Append(insertedEndTag);
                            }
                            // The replacement goes after the closed deleted run and before the
                            // current piece's own text; in the absorbed-space case, insertedText
                            // is empty and only the space is written.
                            stringBuilder.Append(wordOriTextModel.Text);


                        }
                        //若刪除狀態為false，則對wordOriTextModel做不同的標記
                        else
                        {
                            if (wordOriTextModel.Type == ChangeType.Deleted || wordOriTextModel.Type == ChangeType.Imaginary)
                            {
                                isDeletion = true;
                                deleteStartPos = j;
                                // Opening a run writes the deleted start tag before the piece's
                                // text, so the first deleted word lands inside the tag.
                                stringBuilder.Append(deletedStartTag);
                            }

                            stringBuilder.Append(wordOriTextModel.Text);
                        }
                    }

                    // A run opened on the last piece is closed here, followed by its new-side words.
                    if (isDeletion)
                    {
                        if (stringBuilder.ToString().EndsWith(deletedStartTag))
                        {
                            stringBuilder.Remove(stringBuilder.ToString().LastIndexOf(deletedStartTag, StringComparison.InvariantCulture), deletedStartTag.Length);
                        }
                        else
                        {
                            stringBuilder.Append(deletedEndTag);
                        }

                        string insertedText = "";
                        // Here deleteStartPos is the last index, so only the final new-side piece
                        // is gathered.
                        for (int k = deleteStartPos; k < lineOriTextModel.SubPieces.Count; k++)
                        {
                            insertedText += diffTextModel.NewText.Lines[i].SubPieces[k].Text;
                        }

                        if (!string.IsNullOrEmpty(insertedText))
                        {
                            stringBuilder.Append(insertedStartTag);
                            stringBuilder.Append(insertedText);
                            stringBuilder.Append(insertedEndTag);
                        }
                    }

                    if (i < diffTextModel.OldText.Lines.Count - 1)
                    {
                        stringBuilder.Append('\n');
                    }
                }
            }
            //消除空行問題 trim() 的使用可以消除前置及後面的空白, 而中間文字的空白不論幾個都會保留
            return stringBuilder.ToString().Trim();

        }

        /// <summary>
        /// Returns oldText with at most one '\n' removed. It copies the common prefix, and at the
        /// first differing index it skips a newline in oldText before appending the rest. For
        /// example, old "a\nb" and new "ab" differ at index 1, where old holds '\n', so "ab" comes
        /// back. Both Lengths are read, so neither argument may be null.
        /// </summary>
        private static string EliminateFirstNewlineDiff(string oldText, string newText)
        {
            //第一行的斷行情況特殊所以需要特別的處理才對
            //先消除oldText與newText不同的情況
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < Math.Min(oldText.Length, newText.Length); i++)
            {
                if (oldText[i] == newText[i])
                {
                    result.Append(oldText[i]);
                }
                else
                {
                    //特別檢查若oldText==\n
                    if (oldText[i] == '\n')
                    {
                        i += 1;
                    }
                    result.Append(oldText.Substring(i));
                    return result.ToString();

                }
            }
            // When the shared prefix has no mismatch, only oldText's extra tail is added; if
            // newText is the longer one, nothing more is appended.
            if (oldText.Length > newText.Length)
            {
                result.Append(oldText.Substring(newText.Length));
            }
            return result.ToString();
        }

        //方法三直接使用Line比較，只做簡單的刪改的標記
        //用以下一行的情況做標記
        //先做一個return字串，其中出現五種情況分別為
        //1. "Deleted Line" String
        //2. "Imaginary Line" String
        //3. "   Changed Line" String
        //4. "Inserted Line" String
        //5. "   Unchanged Line" String

        public static string GetInlineLineDiff(string oldText, string newText, string insertedTag, string deletedTag, out Dictionary<int, ChangeType> diffLinesInfo)
        {
            //變更的行號以及刪減修改內容
            diffLinesInfo = new Dictionary<int, ChangeType>();

            // The inline model lists every row in one sequence, with whitespace-only differences
            // ignored because the flag is true.
            var diffTextModel = InlineDiffBuilder.Diff(oldText, newText, true);

            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < diffTextModel.Lines.Count; i++)
            {
                var diffTextModelLine = diffTextModel.Lines[i];
                // Keys are 0-based rows of the diff output, not line numbers of either input, and
                // each row adds one new key, so Add never meets a duplicate.
                diffLinesInfo.Add(i, diffTextModelLine.Type);

                // Each row becomes one output line ending in '\n': a tag and a space go before
                // deleted or inserted text, and a lone space before anything else. With tags "-"
                // and "+", old "a\nb" and new "a\nc" give " a\n- b\n+ c\n".
                switch (diffTextModelLine.Type)
                {
                    case ChangeType.Deleted:
                        stringBuilder.Append($"{deletedTag} {diffTextModelLine.Text}\n");
                        break;
                    case ChangeType.Inserted:
                        stringBuilder.Append($"{insertedTag} {diffTextModelLine.Text}\n");
                        break;
                    default:
                        stringBuilder.Append($" {diffTextModelLine.Text}\n");
                        break;
                }
            }
            // The result keeps its final '\n'; unlike the word diff, nothing is trimmed here.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Formats each pane of one side-by-side diff separately, using the same tag-and-space
        /// scheme as GetInlineLineDiff, and returns the old pane as Item1 and the new pane as
        /// Item2.
        /// </summary>
        public static Tuple<string, string> GetSideBySideLineDiff(string oldText, string newText, string insertedTag, string deletedTag, out Dictionary<int, ChangeType> oldTextDiffLinesInfo, out Dictionary<int, ChangeType> newTextDiffLinesInfo)
        {
            //變更的行號以及刪減修改內容
            oldTextDiffLinesInfo = new Dictionary<int, ChangeType>();
            newTextDiffLinesInfo = new Dictionary<int, ChangeType>();

            // Both panes come from one model, so row i in oldTextDiffLinesInfo and row i in
            // newTextDiffLinesInfo describe the same aligned row. A placeholder row with no text
            // still yields a line holding only the leading space.
            var diffTextModel = SideBySideDiffBuilder.Diff(oldText, newText, true);

            StringBuilder oldTextResult = new StringBuilder();
            for (int i = 0; i < diffTextModel.OldText.Lines.Count; i++)
            {
                DiffPiece oldLine = diffTextModel.OldText.Lines[i];
                oldTextDiffLinesInfo.Add(i, oldLine.Type);
                switch (oldLine.Type)
                {
                    case ChangeType.Deleted:
                        oldTextResult.Append($"{deletedTag} {oldLine.Text}\n");
                        break;
                    case ChangeType.Inserted:
                        oldTextResult.Append($"{insertedTag} {oldLine.Text}\n");
                        break;
                    default:
                        oldTextResult.Append($" {oldLine.Text}\n");
                        break;
                }
            }


            StringBuilder newTextResult = new StringBuilder();
            for (int i = 0; i < diffTextModel.NewText.Lines.Count; i++)
            {

                DiffPiece newLine = diffTextModel.NewText.Lines[i];

                newTextDiffLinesInfo.Add(i, newLine.Type);
                switch (newLine.Type)
                {
                    case ChangeType.Deleted:
                        newTextResult.Append($"{deletedTag} {newLine.Text}\n");
                        break;
                    case ChangeType.Inserted:
                        newTextResult.Append($"{insertedTag} {newLine.Text}\n");
                        break;
                    default:
                        newTextResult.Append($" {newLine.Text}\n");
                        break;
                }
            }

            return new Tuple<string, string>(oldTextResult.ToString(), newTextResult.ToString());
        }
    }
}
