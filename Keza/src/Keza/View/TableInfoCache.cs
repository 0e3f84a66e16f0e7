using System;
using System.Collections.Generic;
using System.Linq;
using Keza.Model;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
	/// <summary>
	/// The table cache consists of two parts. One is the static TableInfo information stored in the
	/// TableInfoCache. The second is the dynamic TextFormattingRuns for cell contents, stored in the ViewInfoCache.
	///
	/// The update process for the first part is as follows:
	///
	/// - The document contents are monitored for line updates, inserts and removes.
	///
	/// - If one of these changes may affect a table, the TableInfoCache is updated.
	///
	/// - If a second '|' is added, for instance, that represents a new table. If a '|' is removed, a table
	///	  may be removed.
	/// 
	/// - The line is refreshed in the ViewInfoCache.
	/// </summary>
	public class TableInfoCache : IDisposable
	{
		private readonly ViewInfoCache ViewInfoCache;

		/// <summary>
		/// All the TableInfo instances
		/// </summary>
		private List<TableInfo> tableInfos = new List<TableInfo>();

		private Document Document;

		/// <summary>
		/// Create a TableInfoCache. This rebuilds the table info cache based on the Document. 
		/// </summary>
		public TableInfoCache(ViewInfoCache viewInfoCache, Document document)
		{
			this.ViewInfoCache = viewInfoCache;
			this.Document = document;
			this.Document.DocumentChanged += DocumentChangedHandler;
			this.Document.UpdateCacheLineModified += DocumentLineModifiedHandler;
			this.Document.UpdateCacheLinesInserted += DocumentLinesInsertedHandler;
			this.Document.UpdateCacheLinesRemoved += DocumentLinesRemovedHandler;
			this.Document.UpdateCacheLineRefresh += DocumentLineRefreshHandler;

			// Dispose must be called to unhook these handlers. Otherwise the document keeps this
			// cache alive and keeps calling it.
			RebuildTableCache();
		}

		public void Dispose()
		{
			this.Document.DocumentChanged -= DocumentChangedHandler;
			this.Document.UpdateCacheLineModified -= DocumentLineModifiedHandler;
			this.Document.UpdateCacheLinesInserted -= DocumentLinesInsertedHandler;
			this.Document.UpdateCacheLinesRemoved -= DocumentLinesRemovedHandler;
			this.Document.UpdateCacheLineRefresh -= DocumentLineRefreshHandler;
		}
		private void DocumentChangedHandler(object sender, EventArgs e)
		{
			// The view cache is reset before the rebuild because adding tables refreshes lines in
			// it.
			ViewInfoCache?.Reset();
			this.RebuildTableCache();
			ViewInfoCache?.CalculateWrappingAndHeight(0, 0, 0);
		}

		private void DocumentLineRefreshHandler(object sender, TextModifiedEventArgs e)
		{
			UpdateTableCache(e.lineModified, true);
			this.ViewInfoCache?.RefreshLine(e.lineModified);
		}

		internal void DocumentLineModifiedHandler(object sender, TextModifiedEventArgs e)
		{
			UpdateTableCache(e.lineModified, true);
			this.ViewInfoCache?.RefreshLine(e.lineModified);
		}

		internal void DocumentLinesInsertedHandler(object sender, TextModifiedEventArgs e)
		{
			ShiftLines(e.lineModified, e.count);
		}

		internal void DocumentLinesRemovedHandler(object sender, TextModifiedEventArgs e)
		{
			// Tables touching the removed lines are dropped before the shift. Otherwise their line
			// numbers would move into lines that no longer exist.
			this.RemoveTablesInRange(e.lineModified, e.lineModified + e.count - 1);
			ShiftLines(e.lineModified, -e.count);
		}


		/// <summary>
		/// Rebuilds entire cache.
		/// </summary>
		private void RebuildTableCache()
		{
			Clear();
			// With zero lines the end index is -1, so the loop never runs and the cache stays
			// empty.
			Rebuild(0, this.Document.LineCount - 1);
		}

		private void Rebuild(int startLine, int endLine)
		{
			int i = startLine;
			while (i <= endLine)
			{
				// Only table lines go to UpdateTableCache, which returns the line after the table.
				// Adding one more skips a line that cannot itself be a table line, because the
				// table ended just before it.
				if (IsLinePartOfTableNotCheckingCache(this.Document, i, out _))
				{
					// Continue after the line following the table
					i = UpdateTableCache(i, false) + 1;
				}
				else
				{
					// Consider next line
					i++;
				}
			}
		}


		/// <summary>
		/// Determine if the specified line is part of a table, and if so, how many columns are in the table
		/// </summary>
		private static bool IsLinePartOfTableNotCheckingCache(Document document, int lineNum, out int columnCount)
		{
			// Text documents, out-of-range lines and code lines never count as table lines. This
			// lets callers probe one line before or after a table without bounds checks.
			if (document.IsText || lineNum < 0 || lineNum >= document.LineCount || document.IsCode(lineNum))
			{
				columnCount = 1;
				return false;
			}

			// Cursor placeholders are stripped first so that a placeholder inside the line does
			// not change how it parses.
			return MarkdownParseUtilities.IsPartOfTable(document.RemoveCursorPlaceholders(document.GetLogicalLine(lineNum)), out columnCount);
		}

		/// <summary>
		/// Returns the line number after the last line of the table changed.
		/// </summary>
		private int UpdateTableCache(int tableLineToStartFrom, bool updateAdjacentLinesIfNotATable)
		{
			// When the line is part of a table, the whole table is recalculated from its top, not
			// only the edited line. Any cached tables that overlap it are replaced.
			if (IsLinePartOfTableNotCheckingCache(this.Document, tableLineToStartFrom, out _))
			{
				CalculateBasicTableInfo(this.Document, tableLineToStartFrom, out int startTableLineNum, out int endTableLineNum, out int maxColumnCount);
				AddTableInfo(startTableLineNum, endTableLineNum, maxColumnCount);
				return endTableLineNum + 1;
			}
			else
			{
				// Tablecache can safely be removed
				RemoveTableAtLine(tableLineToStartFrom);
				// But if this was a table and we've just deleted a table or ending or starting '|' character,
				// we have to see if the tables on the preceding or following line need to be reevaluated
				if (updateAdjacentLinesIfNotATable)
				{
					// An edit can split one table in two or cut one short. Rechecking the lines
					// before and after rebuilds each remaining part with its new bounds.
					if (IsLinePartOfTableNotCheckingCache(this.Document, tableLineToStartFrom - 1, out _))
						UpdateTableCache(tableLineToStartFrom - 1, false);
					if (IsLinePartOfTableNotCheckingCache(this.Document, tableLineToStartFrom + 1, out _))
						UpdateTableCache(tableLineToStartFrom + 1, false);
				}
				// This returns the same line, not the line after it. Rebuild only calls here for
				// table lines, so this branch does not stop its loop from moving on.
				return tableLineToStartFrom;
			}
		}

		/// <summary>
		/// Determine the first and last line in a table starting in a specific line, and the maximum number of columns.
		/// This does not update the caches.
		/// </summary>
		/// <param name="tableLineToStartFrom">Line to start from</param>
		/// <param name="tableInfo">The resulting table information</param>
		public static void CalculateBasicTableInfo(Document document, int tableLineToStartFrom, out TableInfo tableInfo)
		{
			CalculateBasicTableInfo(document, tableLineToStartFrom, out int startTableLineNum, out int endTableLineNum, out int maxColumnCount);
			tableInfo = new TableInfo(startTableLineNum, endTableLineNum, maxColumnCount, document, null);
		}

		/// <summary>
		/// Determine the first and last line in a table starting in a specific line, and the maximum number of columns.
		/// This does not update the caches.
		/// </summary>
		/// <param name="tableLineToStartFrom">Line to start from</param>
		/// <param name="startTableLineNum">First line in the table</param>
		/// <param name="endTableLineNum">Last line in the table</param>
		/// <param name="maxColumnCount">Maximum number of columns</param>
		public static void CalculateBasicTableInfo(Document document, int tableLineToStartFrom, out int startTableLineNum, out int endTableLineNum, out int maxColumnCount)
		{
			// Find top of table
			int lineNum = tableLineToStartFrom - 1;
			// Walks upward until a line is not a table line. A row at line 0 ends the walk at -1,
			// and the increment below turns that back into 0.
			for (; lineNum >= 0; lineNum--)
			{
				if (!IsLinePartOfTableNotCheckingCache(document, lineNum, out _))
					break;
			}
			lineNum++;
			startTableLineNum = lineNum;
			endTableLineNum = lineNum;
			// If the start line is not a table line, the range is the empty single line and the
			// column count stays 0.
			maxColumnCount = 0;
			while (IsLinePartOfTableNotCheckingCache(document, lineNum, out int columns))
			{
				// Rows can have different numbers of cells, so the widest row sets the column
				// count. For example, rows with 2, 3 and 2 cells give 3.
				maxColumnCount = Math.Max(columns, maxColumnCount);
				endTableLineNum = lineNum;
				lineNum++;
			}
		}

		public TableInfo RemoveTableAtLine(int lineNum)
		{
			// SingleOrDefault throws if two cached tables both cover the line. Tables must never
			// overlap, and AddTableInfo keeps that true by removing overlaps before it adds.
			var ti = this.tableInfos.SingleOrDefault(ti => ti.StartLine <= lineNum && !(ti.EndLine < lineNum));
			if (ti != null)
				this.tableInfos.Remove(ti);
			return ti;
		}

		public List<TableInfo> RemoveTablesInRange(int startLine, int endLine)
		{
			// These tests catch any overlap with the range, including a table that lies wholly
			// inside it. For example, the range 3–8 removes a table at 5–6.
			var tis = this.tableInfos.Where(ti =>
			(ti.StartLine <= startLine && ti.EndLine >= startLine) ||
			(ti.StartLine <= endLine && ti.EndLine >= endLine) ||
			(startLine <= ti.StartLine && endLine >= ti.StartLine) || (startLine <= ti.EndLine && !(endLine < ti.EndLine))).ToList();
			foreach (var ti in tis)
				this.tableInfos.Remove(ti);

			return tis;
		}

		public void Clear()
		{
			this.tableInfos.Clear();

		}

		public void AddTableInfo(int startLine, int endLine, int columns)
		{
			List<TableInfo> tableInfosRemoved = this.RemoveTablesInRange(startLine, endLine);
			TableInfo ti = new TableInfo(startLine, endLine, columns, Document, ViewInfoCache?.FirstKezaSheet);
			tableInfos.Add(ti);
			// A new instance never equals a removed one, so this is always true. Every add
			// therefore refreshes the table's lines when a sheet exists.
			if (tableInfosRemoved.Count != 1 || tableInfosRemoved[0] != ti)
			{
				if (ViewInfoCache != null && ViewInfoCache.FirstKezaSheet != null)
				{
					for (int line = startLine; line <= endLine; line++)
						ViewInfoCache.RefreshLine(line);
				}
			}
		}

		/// <param name="lineNum">starting from 0</param>
		internal int GetColumnsForTableAt(int lineNum)
		{
			var ti = this.tableInfos.SingleOrDefault(ti => ti.StartLine <= lineNum && !(ti.EndLine < lineNum));
			if (ti != null)
				return ti.Columns;
			else
				return -1;
		}

		/// <summary>
		/// Entries at or after lineNumber move by delta. A table that starts before the change but
		/// ends at or after it grows or shrinks, because only its end moves.
		/// </summary>
		internal void ShiftLines(int lineNumber, int delta)
		{
			foreach (TableInfo ti in this.tableInfos)
			{
				if (ti.StartLine >= lineNumber)
				{
					ti.StartLine += delta;
				}
				if (ti.EndLine >= lineNumber)
				{
					ti.EndLine += delta;
				}
			}
		}

		public TableInfo GetTableInfo(int lineNum)
		{
			return this.tableInfos.SingleOrDefault(ti => ti.StartLine <= lineNum && !(ti.EndLine < lineNum));
		}
	}
}
