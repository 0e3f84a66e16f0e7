/*
 * Caches per-view layout data for one document at a fixed width and zoom level. It holds the top Y
 * and measured height of every logical line, the laid-out text line groups keyed by line number,
 * and text width measurements. Height measuring and layout go to the first registered KezaSheet.
 * CalculateWrappingAndHeight measures a window around a starting line at once, estimates the total
 * height, then hands off to a background task that measures every line and corrects the Y values.
 * Document insert and remove events shift both caches so indices and keys keep matching logical
 * line numbers. Sheets join through Init and leave through Release, and Reset empties everything
 * and marks the cache uninitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Keza.Model;
using SkiaSharp;
using WelreLio.Sys.Logging;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    /// <summary>
    /// lineYInfoCacheLock guards lineYInfoCache and totalHeight, textLineGroupsCacheLock guards the
    /// text line cache, and kezaSheetsLock guards the sheet list; where two are nested here,
    /// lineYInfoCacheLock is taken first.
    /// </summary>
    public class ViewInfoCache : IDisposable
    {
        /// <summary>
        /// Cleared by Reset along with the other caches.
        /// </summary>
        internal readonly SimpleCache<string, float> TextSequenceWidthCache =
            new SimpleCache<string, float>(10000, 5);
        readonly object kezaSheetsLock = new object();
        readonly List<KezaSheet> kezaSheets = new List<KezaSheet>();
        readonly object textLineGroupsCacheLock = new object();
        /// <summary>
        /// Maps a logical line number to its laid-out text line groups; AdjustTextLineCache
        /// renumbers the keys as lines are inserted or removed, so a key keeps matching the line's
        /// current number.
        /// </summary>
        private SimpleCache<int, List<AutoDisposingList<TextLine>>> textLineGroupsCache =
            new SimpleCache<int, List<AutoDisposingList<TextLine>>>(1000, 5);
        readonly object lineYInfoCacheLock = new object();
        /// <summary>
        /// One entry per logical line, indexed by line number, holding the line's top Y and its
        /// height info; entries not yet measured carry null height info.
        /// </summary>
        List<LineYInfo> lineYInfoCache = new List<LineYInfo>(new List<LineYInfo>());
        public readonly Document Document;
        public readonly int Width;
        public readonly int ZoomLevel;
        internal bool IsInitialized
        {
            // A zero total height counts as uninitialized, so Reset, which zeroes it, puts the
            // cache back into that state.
            get { return this.totalHeight != 0; }
        }
        bool enableLineCache = true;
        TableInfoCache tableInfoCache;
        public readonly bool UseFixedWidthFont;
        public readonly bool HideSystemText;
        public readonly ViewTypefaceInfo ViewTypefaceInfo;
        public ViewInfoCache(Document document, int width, int zoomLevel, bool useFixedWidthFont, bool hideSystemText, ViewTypefaceInfo viewTypefaceInfo)
        {
            this.Document = document;
            this.Width = width;
            this.ZoomLevel = zoomLevel;
            this.UseFixedWidthFont = useFixedWidthFont;
            this.HideSystemText = hideSystemText;
            this.ViewTypefaceInfo = viewTypefaceInfo;
            Reset();
            Document.UpdateCacheLinesInserted += DocumentLinesInsertedHandler;
            Document.UpdateCacheLinesRemoved += DocumentLinesRemovedHandler;
        }
        internal KezaSheet FirstKezaSheet
        {
            // The earliest sheet registered by Init that has not been released; height measuring
            // and layout are delegated to it.
            get { return this.kezaSheets.Count == 0 ? null : this.kezaSheets[0]; }
        }
        private float totalHeight = 0;
        /// <summary>
        /// Lays out a first approximation of line positions around startingLineNum, with startingY
        /// as that line's top, then starts the full background pass.
        /// </summary>
        internal void CalculateWrappingAndHeight(float startingY, int startingLineNum, float oldHeight)
        {
            // With a Width of 99999 no heights are computed and TotalHeight stays as it was.
            if (Width == 99999)
            {
                return;
            }
            int logicalLineCount = Document.LineCount;
            float heightRecalculatedUntilNow = 0;
            float heightCalculatedUntilStartingPoint = 0;
            int calculatedLinesCount = 0;
            int calculatedLinesCountBeforeStartingPoint = 0;
            lock (this.lineYInfoCacheLock)
            {
                // Placeholders for the lines above the starting line; the backward loop below
                // overwrites the ones nearest to it. Writing by index assumes the list starts
                // empty, as Reset leaves it, so that index equals logical line number.
                for (int lineNum = 0; lineNum < startingLineNum; ++lineNum)
                {
                    this.lineYInfoCache.Add(new LineYInfo(Single.MinValue, null, true));
                }
                float yPos = startingY;
                for (int lineNum = startingLineNum; lineNum < logicalLineCount; ++lineNum)
                {
                    // Measures forward from the starting line until the measured height reaches
                    // the visible-section minimum. Later lines get placeholders at
                    // Single.MaxValue, so a Y search treats them as lying below everything
                    // measured.
                    if (heightRecalculatedUntilNow < KezaViewConstants.VisibleSectionMinHeightToRecalculateOnResize)
                    {
                        LogicalLineHeightInfo lineHeightInfo = this.FirstKezaSheet.GetLogicalLineHeightInfo(lineNum);
                        this.lineYInfoCache.Add(new LineYInfo(yPos, lineHeightInfo, false));
                        yPos += lineHeightInfo.TotalHeight;
                        heightRecalculatedUntilNow += lineHeightInfo.TotalHeight;
                        calculatedLinesCount++;
                    }
                    else
                    {
                        this.lineYInfoCache.Add(new LineYInfo(Single.MaxValue, null, true));
                    }
                }
                yPos = startingY;
                // Walks upward from the line just above the start, placing each line's top by
                // subtracting its height from the previous top, until the above-section minimum is
                // reached.
                for (int beforeLineNum = startingLineNum - 1; beforeLineNum >= 0; --beforeLineNum)
                {
                    if (heightCalculatedUntilStartingPoint >= KezaViewConstants.AboveVisibleSectionMinHeightToRecalculateOnResize)
                    {
                        break;
                    }
                    LogicalLineHeightInfo lineHeightInfo = this.FirstKezaSheet.GetLogicalLineHeightInfo(beforeLineNum);
                    yPos -= lineHeightInfo.TotalHeight;
                    this.lineYInfoCache[beforeLineNum] = new LineYInfo(yPos, lineHeightInfo, false);
                    heightCalculatedUntilStartingPoint += lineHeightInfo.TotalHeight;
                    calculatedLinesCountBeforeStartingPoint++;
                }
                // On a first layout the total is estimated from the average measured line height.
                // For example, 30 measured lines totalling 600 average 20, so 1000 lines give
                // 20000 minus the normal line spacing. Otherwise the previous height is kept until
                // the background pass replaces it.
                if (oldHeight == 0)
                {
                    float avg = (heightRecalculatedUntilNow + heightCalculatedUntilStartingPoint) /
                                (calculatedLinesCount + calculatedLinesCountBeforeStartingPoint);
                    this.TotalHeight = (avg * logicalLineCount) - this.FirstKezaSheet.NormalLineSpacing;
                    this.FirstKezaSheet.SetInitialDocumentHeight();
                }
                else
                {
                    this.TotalHeight = oldHeight;
                }
            }
            // Started after the lock is released. The task then holds the same lock for its whole
            // pass, so other code locking lineYInfoCacheLock waits until every line is measured.
            this.StartBackgroundHeightCaching(startingY, startingLineNum, oldHeight);
        }
        /// <summary>
        /// Measures every line on a background task in the same priority order as the synchronous
        /// pass: the starting line and everything below it first, then the lines above it, nearest
        /// first.
        /// </summary>
        private void StartBackgroundHeightCaching(float startingY, int startingLineNum, float oldHeight)
        {
            if (Width == 99999)
            {
                return;
            }
            int logicalLineCount = Document.LineCount;
            Task.Run(() =>
            {
                float yPos = startingY;
                lock (this.lineYInfoCacheLock)
                {
                    this.IsBackgroundHeightCaching = true;
                    float heightCalculatedUntilNow = 0;
                    float heightCalculatedUntilStartingPoint = 0;
                    for (int lineNum = 0; lineNum < logicalLineCount; ++lineNum)
                    {
                        int lineDiff = lineNum;
                        int logicalLineToCalculateHeightsFor = startingLineNum + lineDiff;
                        if (logicalLineToCalculateHeightsFor >= logicalLineCount)
                        {
                            lineDiff = -(logicalLineToCalculateHeightsFor - logicalLineCount + 1);
                            logicalLineToCalculateHeightsFor = startingLineNum + lineDiff;
                        }
                        // Stops measuring once no sheet is registered.
                        if (!this.IsInUse)
                        {
                            break;
                        }
                        LogicalLineHeightInfo lineHeightInfo;
                        // Nested inside lineYInfoCacheLock so the first sheet cannot be released
                        // while it measures a line.
                        lock (this.kezaSheetsLock)
                        {
                            if (this.FirstKezaSheet == null)
                                break;
                            lineHeightInfo = this.FirstKezaSheet.GetLogicalLineHeightInfo(logicalLineToCalculateHeightsFor);
                        }
                        // Lines at or below the start are placed downward from startingY. Lines
                        // above it subtract their own height first, so each stored Y is the line's
                        // top.
                        if (lineDiff >= 0)
                        {
                            this.lineYInfoCache[logicalLineToCalculateHeightsFor] = new LineYInfo(yPos, lineHeightInfo, false);
                            heightCalculatedUntilNow += lineHeightInfo.TotalHeight;
                            yPos = startingY + heightCalculatedUntilNow;
                        }
                        else
                        {
                            heightCalculatedUntilStartingPoint += lineHeightInfo.TotalHeight;
                            yPos = startingY - heightCalculatedUntilStartingPoint;
                            this.lineYInfoCache[logicalLineToCalculateHeightsFor] = new LineYInfo(yPos, lineHeightInfo, false);
                        }
                    }
                    // The total and the Y correction are applied only while a sheet is still
                    // registered; otherwise IsBackgroundHeightCaching stays true.
                    if (this.IsInUse)
                    {
                        this.IsBackgroundHeightCaching = false;
                        // The measured total replaces the estimate. The setter's lock is the one
                        // already held, and C# locks are reentrant.
                        this.TotalHeight = heightCalculatedUntilNow + heightCalculatedUntilStartingPoint - this.FirstKezaSheet.NormalLineSpacing;
                        if (logicalLineCount > 0)
                        {
                            float difference = -this.lineYInfoCache[0].Y;  // This is done since there can be inaccuracies between height caching and font rendering
                            foreach (LineYInfo line in this.lineYInfoCache)
                            {
                                line.Y += difference;
                            }
                            this.FirstKezaSheet?.SetOffsetNeededAfterResize(difference);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Remeasures a changed line, or measures a line past the end of the list, and carries any
        /// height change to the lines below, the total and the sheets. For example, a line growing
        /// from 20 to 40 moves every later Y down by 20, adds 20 to TotalHeight and redraws
        /// everything below it.
        /// </summary>
        public void RefreshLine(int lineNum)
        {
            // Does nothing before the first layout.
            if (!IsInitialized)
            {
                return;
            }
            bool lineNumLargerThanExistingLines = lineNum >= this.lineYInfoCache.Count;
            if (!lineNumLargerThanExistingLines)
            {
                // Drops the cached layout so the next GetTextLineGroups call lays the line out
                // again.
                lock (this.textLineGroupsCacheLock)
                {
                    this.textLineGroupsCache.Remove(lineNum);

                }
            }
            float oldHeight = lineNumLargerThanExistingLines ? 0 : this.lineYInfoCache[lineNum].Height;
            LogicalLineHeightInfo heightInfo = FirstKezaSheet.GetLogicalLineHeightInfo(lineNum);
            float heightDifference = heightInfo.TotalHeight - oldHeight;
            FirstKezaSheet?.LineHeightChanged(lineNum, heightDifference);
            // An unchanged height needs only this one line redrawn.
            if (heightDifference == 0 && !lineNumLargerThanExistingLines)
            {
                this.SetNeedsDisplay(lineNum, false);
                return;

            }
            lock (this.lineYInfoCacheLock)
            {
                if (!lineNumLargerThanExistingLines)
                {
                    this.lineYInfoCache[lineNum].HeightInfo = heightInfo;
                    AdjustLineYs(lineNum + 1, heightDifference);
                }
                else
                {
                    // A line past the end is appended, placed at the bottom of the entry just
                    // before lineNum.
                    this.lineYInfoCache.Add(new LineYInfo(lineYInfoCache[lineNum - 1].Bottom, heightInfo, false));
                }
                if (heightDifference != 0)
                {
                    this.TotalHeight += heightDifference;
                }
            }
            this.SetNeedsDisplay(lineNum, heightDifference != 0);
        }
        /// <summary>
        /// Forwards the invalidation to every registered sheet.
        /// </summary>
        void SetNeedsDisplay(int logicalLineNum, bool everythingBelow, float extraHeightToInvalidate = 0)
        {
            lock (kezaSheetsLock)
            {
                foreach (KezaSheet kezaSheet in kezaSheets)
                {
                    kezaSheet.SetNeedsDisplay(logicalLineNum, everythingBelow, extraHeightToInvalidate);
                }
            }
        }
        /// <summary>
        /// Lines are laid out again on demand by GetTextLineGroups.
        /// </summary>
        internal void ClearTextLineGroupsCache()
        {
            lock (this.textLineGroupsCacheLock)
            {
                this.textLineGroupsCache.Clear();
            }
        }
        /// <summary>
        /// Keeps both caches aligned after lines are inserted: cached layouts are renumbered first,
        /// then count placeholder entries are inserted at the insertion point.
        /// </summary>
        internal void DocumentLinesInsertedHandler(object sender, TextModifiedEventArgs e)
        {
            AdjustTextLineCache(e.lineModified, e.count);
            lock (this.lineYInfoCacheLock)
            {
                // if lineYInfoCache is empty, we don't need to do anything, because Initiate will calculate the correct values later
                if (this.lineYInfoCache.Count == 0)
                {
                    return;
                }
                // New entries take the top of the line they push down, or the bottom of the last
                // line when appending. They carry no height info, and later entries keep their Y
                // values.
                float y;
                if (e.lineModified < this.lineYInfoCache.Count)
                {
                    y = this.lineYInfoCache[e.lineModified].Y;
                }
                else
                {
                    y = this.lineYInfoCache[this.lineYInfoCache.Count - 1].Bottom;
                }
                for (int i = 0; i < e.count; i++)
                {
                    this.lineYInfoCache.Insert(e.lineModified, new LineYInfo(y, null, false));
                }
                this.SetNeedsDisplay(e.lineModified, true);
            }
        }
        internal void DocumentLinesRemovedHandler(object sender, TextModifiedEventArgs e)
        {
            AdjustTextLineCache(e.lineModified, -e.count);
            lock (this.lineYInfoCacheLock)
            {
                // if lineYInfoCache is empty, we don't need to do anything, because Initiate will calculate the correct values later
                if (this.lineYInfoCache.Count == 0)
                {
                    return;
                }

                float heightToAdjust = 0;
                // Heights are summed before removal, while the deleted lines still sit at these
                // indices.
                for (int i = 0; i < e.count; i++)
                {
                    heightToAdjust -= (this.lineYInfoCache[e.lineModified + i].Height);  // subtract since the lines are being removed
                }
                for (int i = 0; i < e.count; i++)
                {
                    // Removing at the same index count times deletes the consecutive block, since
                    // later entries slide down after each removal.
                    this.lineYInfoCache.RemoveAt(e.lineModified);
                }
                AdjustLineYs(e.lineModified, heightToAdjust);
                this.TotalHeight += heightToAdjust;
                this.SetNeedsDisplay(e.lineModified, true, -heightToAdjust);
            }
        }
        /// <summary>
        /// A plain line is one group; a table line has one group per column. The column count comes
        /// from the table cache that Init creates, so Init must have run.
        /// </summary>
        internal int GetGroupsOnLine(int logicalLineNumber)
        {
            if (!this.Document.IsTable(logicalLineNumber))
            {
                return 1;
            }
            return this.tableInfoCache.GetColumnsForTableAt(logicalLineNumber);
        }
        internal TableInfo GetTableInfo(int logicalLineNumber)
        {
            return this.tableInfoCache.GetTableInfo(logicalLineNumber);
        }

        /// <summary>
        /// Callers hold lineYInfoCacheLock.
        /// </summary>
        private void AdjustLineYs(int lineNum, float delta)
        {
            for (int i = lineNum; i < this.lineYInfoCache.Count; i++)
            {
                this.lineYInfoCache[i].Y += delta;
            }
        }
        /// <summary>
        /// Renumbers cached text line groups from fromLineNumber onward by delta, and updates each
        /// TextLine's own logical line number to match; a zero delta throws.
        /// </summary>
        private void AdjustTextLineCache(int fromLineNumber, int delta)
        {
            if (delta == 0)
            {
                throw new Exception("Invalid delta");
            }
            lock (this.textLineGroupsCacheLock)
            {
                List<int> lineNumbers =
                    this.textLineGroupsCache.GetKeysList().Where(lineNum => lineNum >= fromLineNumber).ToList();
                lineNumbers.Sort();
                // moving logical lines down
                if (delta > 0)
                {
                    // Insertions walk from the highest key down, so each Move targets a key
                    // already vacated. With keys 3 and 4 and delta 1, key 4 moves to 5 before 3
                    // moves to 4.
                    for (int index = lineNumbers.Count - 1; index >= 0; index--)
                    {
                        int lineNum = lineNumbers[index];
                        foreach (AutoDisposingList<TextLine> textLineGroup in this.textLineGroupsCache.Get(lineNum))
                        {
                            foreach (TextLine textLine in textLineGroup)
                            {
                                textLine.ChangeLogicalLineNumber(lineNum + delta);
                            }
                        }
                        this.textLineGroupsCache.Move(lineNum, lineNum + delta);
                    }
                }
                // moving logical lines up
                else
                {
                    for (int index = 0; index < lineNumbers.Count; index++)
                    {
                        int lineNum = lineNumbers[index];
                        // if this condition is true, the line is being removed so it doesn't make sense to adjust the line number
                        if (lineNum < fromLineNumber - delta)
                        {
                            this.textLineGroupsCache.Remove(lineNum);
                        }
                        else
                        {
                            foreach (AutoDisposingList<TextLine> textLineGroup in this.textLineGroupsCache.Get(lineNum))
                            {
                                foreach (TextLine textLine in textLineGroup)
                                {
                                    textLine.ChangeLogicalLineNumber(lineNum + delta);
                                }
                            }
                            this.textLineGroupsCache.Move(lineNum, lineNum + delta);
                        }
                    }
                }
            }
        }

        internal float GetLineY(int logicalLineNum)
        {
            if (logicalLineNum == 0)
            {
                return 0;
            }
            if (logicalLineNum >= this.lineYInfoCache.Count)
            {
                return 0;
            }
            return this.lineYInfoCache[logicalLineNum].Y;
        }

        /// <summary>Like GetLineY, lines without a laid-out entry (an offscreen sheet lays none out) give 0.</summary>
        internal float GetLineHeight(int logicalLineNum)
        {
            if (logicalLineNum < 0 || logicalLineNum >= this.lineYInfoCache.Count)
            {
                return 0;
            }
            return this.lineYInfoCache[logicalLineNum].Height;
        }

        /// <summary>
        /// Lines outside the list give 0, as in GetLineHeight.
        /// </summary>
        internal float GetLineBottom(int logicalLineNum)
        {
            if (logicalLineNum < 0 || logicalLineNum >= this.lineYInfoCache.Count)
            {
                return 0;
            }
            return this.lineYInfoCache[logicalLineNum].Bottom;
        }

        internal int GetLogicalLineNumberAtY(float yPosition, out float yOffset, bool usePlaceholderWhenEmpty = false)
        {
            if (!IsInitialized)
            {
                yOffset = 0;
                return 0;
            }
            int low = 0;
            int lastIndex = lineYInfoCache.Count - 1;
            int high = lastIndex;
            while (low <= high)
            {
                int mid = low + ((high - low) / 2);
                LineYInfo lineInfo = this.lineYInfoCache[mid];
                if (lineInfo.Y <= yPosition && lineInfo.Y + lineInfo.Height > yPosition)
                {
                    yOffset = -(yPosition - lineInfo.Y);
                    return mid;
                }

                if (lineInfo.Y <= yPosition)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            if (low == 0)
            {
                yOffset = -(yPosition - this.lineYInfoCache[0].Y);
                return 0;
            }
            yOffset = -(yPosition - this.lineYInfoCache[this.lineYInfoCache.Count - 1].Y);
            return lastIndex;
        }

        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.ViewInfoCache");
        private int lineCacheHits = 0;
        private int lineCacheMisses = 0;
        /// <summary>
        /// Returns a line's laid-out text line groups, from the cache when possible; with
        /// onlyFromCache a miss returns null instead of laying the line out. The lock is held
        /// during layout, so concurrent callers for any line wait.
        /// </summary>
        internal List<AutoDisposingList<TextLine>> GetTextLineGroups(int logicalLineNumber, bool onlyFromCache = false)
        {
            lock (this.textLineGroupsCacheLock)
            {
                int cacheLineNumber = logicalLineNumber;
                List<AutoDisposingList<TextLine>> textLineGroup;
                if (this.enableLineCache && this.textLineGroupsCache.TryGetValue(cacheLineNumber, out textLineGroup))
                {
                    this.lineCacheHits++;
                    return textLineGroup;
                }
                if (onlyFromCache)
                {
                    return null;
                }
                // Only the line holding the cursor's left position passes that offset to layout;
                // every other line passes -1.
                int indexOfLetterStartingInPartialMode = FirstKezaSheet.KezaOrganizer.CursorState.Left.LogicalLineNumber ==
                                                         logicalLineNumber
                    ? FirstKezaSheet.KezaOrganizer.CursorState.Left.Offset
                    : -1;
                List<AutoDisposingList<TextLine>> lineGroupsList = FirstKezaSheet.GetTextLineGroups(logicalLineNumber, FirstKezaSheet.DisableWordWrap, indexOfLetterStartingInPartialMode);
                if (this.enableLineCache)
                {
                    this.textLineGroupsCache.Set(cacheLineNumber, lineGroupsList);
                    this.lineCacheMisses++;
                }
                return lineGroupsList;
            }
        }

        /// <summary>
        /// Reads the entry with no range check of its own; placeholder entries give null.
        /// </summary>
        internal LogicalLineHeightInfo GetLogicalLineHeightInfo(int logicalLineNumber)
        {
            return this.lineYInfoCache[logicalLineNumber].HeightInfo;
        }

        public bool IsInUse
        {
            get
            {
                return this.kezaSheets.Count > 0;
            }
        }

        // Set to true when the background height refresh is running
        public bool IsBackgroundHeightCaching { get; private set; }
        /// <summary>
        /// Set to the current UTC time whenever TotalHeight takes a different value.
        /// </summary>
        public DateTime PendingDocumentHeightChangedDateTime { get; set; }

        /// <summary>
        /// tableInfoCache is created by Init, so disposal expects at least one Init call first.
        /// </summary>
        public void Dispose()
        {
            Reset();
            Document.UpdateCacheLinesInserted -= DocumentLinesInsertedHandler;
            Document.UpdateCacheLinesRemoved -= DocumentLinesRemovedHandler;
            this.tableInfoCache.Dispose();
        }
        /// <summary>
        /// Zeroing totalHeight makes IsInitialized false until the next layout.
        /// </summary>
        public void Reset()
        {
            lock (this.textLineGroupsCacheLock)
            {
                this.textLineGroupsCache.Clear();
            }
            lock (this.lineYInfoCacheLock)
            {
                this.lineYInfoCache.Clear();
                totalHeight = 0;
            }
            this.TextSequenceWidthCache.Clear();
        }
        public void Release(KezaSheet kezaSheet)
        {
            lock (kezaSheetsLock)
            {
                this.kezaSheets.Remove(kezaSheet);
            }
        }
        /// <summary>
        /// The first registered sheet becomes FirstKezaSheet. The table cache is created once and
        /// shared by all sheets registered later.
        /// </summary>
        public void Init(KezaSheet kezaSheet)
        {
            lock (kezaSheetsLock)
            {
                this.kezaSheets.Add(kezaSheet);
            }
            if (this.tableInfoCache == null)
            {
                this.tableInfoCache = new TableInfoCache(this, this.Document);
            }
        }
        public float TotalHeight
        {
            get { return this.totalHeight; }
            // Assigning the current value changes nothing and leaves the pending timestamp alone.
            set
            {
                lock (this.lineYInfoCacheLock)
                {
                    if (this.totalHeight != value)
                    {
                        this.totalHeight = value;
                        this.PendingDocumentHeightChangedDateTime = DateTime.UtcNow;
                    }
                }
            }
        }
    }
}
