/*
 * Counts how many lines were modified, deleted or inserted between two texts. CompareText splits
 * both texts into lines, fills a longest-common-subsequence table, and walks that table backwards
 * to build a list of kept, inserted and deleted lines. It then scans that list in order. Each run
 * of changes between kept lines counts paired deletes and inserts as modifications, and only the
 * surplus counts as pure deletes or inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreLio.Core
{
    public class TextDiff
    {
        private class DiffOp
        {
            public char Op;
            public string Line;

            public DiffOp(char op, string line)
            {
                this.Op = op;
                this.Line = line;
            }
        }

        public static void CompareText(
            string textA,
            string textB,
            out int startingLineCount,
            out int modifiedLineCount,
            out int deletedLineCount,
            out int insertedLineCount)
        {
            // "\r\n" is listed first so a Windows line break splits once instead of leaving an
            // empty line. An empty text still yields one empty line, so startingLineCount is at
            // least 1.
            string[] linesOrigin = textA.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            string[] linesModified = textB.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            startingLineCount = linesOrigin.Length;

            int m = linesOrigin.Length;
            int n = linesModified.Length;

            // matrix[i, j] holds the common-subsequence length of the first i original lines and
            // the first j modified lines.
            int[,] matrix = new int[m + 1, n + 1];

            // Initialize base cases (empty prefix = 0 LCS)
            for (int i = 0; i <= m; i++) matrix[i, 0] = 0;
            for (int j = 0; j <= n; j++) matrix[0, j] = 0;

            // Fill LCS matrix
            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    if (linesOrigin[i - 1] == linesModified[j - 1])
                        matrix[i, j] = matrix[i - 1, j - 1] + 1;
                    else
                        matrix[i, j] = Math.Max(matrix[i - 1, j], matrix[i, j - 1]);
                }
            }

            // Backtrack to build edit script: context, insert, delete
            var ops = new List<DiffOp>();
            int x = m, y = n;

            while (x > 0 || y > 0)
            {
                if (x > 0 && y > 0 && linesOrigin[x - 1] == linesModified[y - 1])
                {
                    ops.Add(new DiffOp(' ', linesOrigin[x - 1]));
                    x--; y--;
                }
                else if (y > 0 && (x == 0 || matrix[x, y - 1] >= matrix[x - 1, y]))
                {
                    ops.Add(new DiffOp('+', linesModified[y - 1]));
                    y--;
                }
                else if (x > 0 && (y == 0 || matrix[x, y - 1] < matrix[x - 1, y]))
                {
                    ops.Add(new DiffOp('-', linesOrigin[x - 1]));
                    x--;
                }
            }

            ops.Reverse();

            // Count line changes, grouping consecutive inserts+deletes as modifications
            int mlc = 0;
            int dlc = 0;
            int ilc = 0;
            var block = new List<DiffOp>();

            void ProcessBlock()
            {
                if (block.Count == 0) return;
                int deletes = block.Count(x => x.Op == '-');
                int inserts = block.Count(x => x.Op == '+');
                // For example, a run of 3 deletes and 1 insert adds 1 modified line and 2 deleted
                // lines.
                int modifies = Math.Min(deletes, inserts);
                mlc += modifies;
                dlc += deletes - modifies;
                ilc += inserts - modifies;
                block.Clear();
            }

            foreach (var op in ops)
            {
                if (op.Op == ' ')
                {
                    ProcessBlock();
                }
                else
                {
                    block.Add(op);
                }
            }
            // This flushes the last run when the texts end with changes rather than with a kept
            // line.
            ProcessBlock();

            modifiedLineCount = mlc;
            deletedLineCount = dlc;
            insertedLineCount = ilc;

        }


    }
}
