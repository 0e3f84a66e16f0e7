/*
 * Lays the document out as up to ten side-by-side columns, each a KezaSheet over the same document
 * shifted down by ColumnYOffset per column, so each column continues the text of the one before.
 * Each column is drawn by tiles of canvas views that LayoutColumns creates, frames and discards to
 * cover the visible rect. Resizes set a pending flag that the fast timer turns into
 * PerformResizeTest once resizing settles; it picks the scale and column count, fades sheets in or
 * out and slides xOffset to center them. The slow timer disposes fully faded columns, and pointer
 * input is mapped into the column under the pointer.
 */
using System;
using WelreLio.SkiaCommon;
using SkiaSharp;
using Keza.Model;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Ixlerio.Model;

namespace Keza.View
{
    public class MultiColumnKezaOrganizer : SimpleKezaOrganizer
    {
        /// <summary>
        /// Indexed by column; slot 0 is the master sheet whose settings new columns copy, and null
        /// slots are columns not created yet or already removed.
        /// </summary>
        private KezaSheet[] kezaSheets;
        private int activeColumn;
        /// <summary>
        /// One dictionary per column, mapping a tile's top y in that sheet's coordinates to the
        /// canvas view that draws it; all ten are created up front.
        /// </summary>
        private ConcurrentDictionary<int, IKezaCanvasView>[] columnsOfKezaCanvasViews;
        /// <summary>
        /// Copy of xOffset taken at the last LayoutColumns, so AdjustX and GetSheetRects match the
        /// frames last set.
        /// </summary>
        private int layoutXOffset;

        /// <summary>
        /// Horizontal slide state: xOffset is the current value, and OnFastTimer eases it from
        /// xOffsetSrc to xOffsetDest between the two times.
        /// </summary>
        private int xOffset, xOffsetSrc, xOffsetDest;
        private DateTime xOffsetStartTime, xOffsetEndTime;

        public int numLiveColumns;
        /// <summary>
        /// Guards creation, fading and removal of sheets, which happen both from the resize path
        /// and from the slow timer's main-thread callback.
        /// </summary>
        private readonly object columnChangesLock = new object();
        private readonly int MaxColumns = 10;
        private DateTime lastResizeTime;
        private bool firstResize = true;
        /// <summary>
        /// Set by OnResized and cleared by PerformResizeTest, which the fast timer queues once the
        /// last resize is older than WaitBeforeResizeTest.
        /// </summary>
        protected bool isResizeTestPending;

        protected override KezaSheet MasterKezaSheet => kezaSheets == null ? null : kezaSheets[0];
        protected override KezaSheet ActiveKezaSheet => kezaSheets[activeColumn];
        protected int ColumnWidth => KezaPreferences.ColumnWidth;
        /// <summary>
        /// Height step between consecutive columns, taken from the view or superview height, so
        /// each column picks up where the previous one's visible part ends.
        /// </summary>
        private int ColumnYOffset { get; set; }

        public MultiColumnKezaOrganizer(IKezaWrapperView kezaWrapperView)
            : base(kezaWrapperView)
        {
            kezaSheets = new KezaSheet[MaxColumns];
            columnsOfKezaCanvasViews = new ConcurrentDictionary<int, IKezaCanvasView>[MaxColumns];
            for (int i = 0; i < MaxColumns; i++)
                columnsOfKezaCanvasViews[i] = new ConcurrentDictionary<int, IKezaCanvasView>();
        }

        public override void OnResized(int width, int height)
        {
            Width = width;
            Height = height;

            isResizeTestPending = true;
            lastResizeTime = DateTime.UtcNow;

            // A view narrower than one column gets its scale reduced right away instead of after
            // the fast timer's wait.
            if (Width < ColumnWidth)
            {
                PerformResizeTest();
            }

            // Zero means no height has been seen yet, so the first resize seeds the step; later
            // changes come through OnSuperviewResized.
            if (ColumnYOffset == 0)
                ColumnYOffset = Height;

            if (firstResize)
            {
                firstResize = false;

                // As many whole columns as fit, at least one: width 1900 with column width 600
                // gives 3.
                var initialLiveColumns = Math.Max(1, Width / ColumnWidth);
                CenterColumns(initialLiveColumns, 0);
                AdjustSheetStatuses(initialLiveColumns);
                PositionSheets();
            }
            else
            {
                LayoutColumns();
            }
        }

        private void AnimateXOffsetTo(int target, int animationTime)
        {
            // A zero duration jumps straight to the target; setting xOffsetDest too keeps
            // OnFastTimer, which only animates while the two differ, from starting a slide.
            if (animationTime == 0)
            {
                xOffset = xOffsetDest = target;
                return;
            }

            xOffsetSrc = xOffset;
            xOffsetDest = target;

            var animationTimeSpan = TimeSpan.FromMilliseconds(animationTime, 0);

            xOffsetStartTime = DateTime.UtcNow;
            xOffsetEndTime = xOffsetStartTime + animationTimeSpan;
        }

        protected void AdjustSheetStatuses(int targetLiveColumns)
        {
            lock (columnChangesLock)
            {
                for (int i = 0; i < MaxColumns; i++)
                {
                    // Columns below the target are created or faded back in; columns at or beyond
                    // it are only faded out here, and OnSlowTimer disposes them once fully faded.
                    if (i < targetLiveColumns)
                    {
                        if (kezaSheets[i] == null)
                        {
                            AddKezaSheet(i);
                        }
                        else if (kezaSheets[i].IsFadedOutOrFading)
                        {
                            kezaSheets[i].FadeIn(KezaViewConstants.FadeInDelay);
                        }
                    }
                    else
                    {
                        kezaSheets[i]?.FadeOut(KezaViewConstants.FadeOutDelay);
                    }
                }

                numLiveColumns = targetLiveColumns;
            }
        }

        public override void OnSuperviewResized(int width, int height)
        {
            KezaWrapperView.UpdateVisibleRect();

            // Sheets are placed again only when the height changes, since their vertical offsets
            // depend on ColumnYOffset.
            if (ColumnYOffset != height)
            {
                ColumnYOffset = height;
                PositionSheets();
            }
        }

        private KezaSheet AddKezaSheet(int index)
        {
            var kezaSheet = new KezaSheet(this, KezaWrapperView, Document, KezaWrapperView.GetSpellChecker(), ViewTypefaceInfo, index == 0);

            // New columns copy zoom, font and system-text settings from the master; for column 0
            // the master slot is still null here, so nothing is copied.
            if (MasterKezaSheet != null)
            {
                kezaSheet.ZoomLevel = MasterKezaSheet.ZoomLevel;
                kezaSheet.UseFixedWidthFont = MasterKezaSheet.UseFixedWidthFont;
                kezaSheet.HideSystemText = MasterKezaSheet.HideSystemText;
            }

            kezaSheets[index] = kezaSheet;

            // Extra columns use the master's cursor info instead of keeping their own.
            if (index > 0)
            {
                kezaSheet.ShareCursorInfo(MasterKezaSheet);
            }

            kezaSheet.Scale = Scale;
            PositionSheets();
            kezaSheet.Init(IsOffscreen);
            
            // Scale and position are applied before Init, and column 0 fades in with its own
            // first-column delay.
            kezaSheet.FadeIn(index == 0 ? KezaViewConstants.FadeInDelayFirstColumn : KezaViewConstants.FadeInDelay);

            return kezaSheet;
        }

        public override void SetNeedsDisplay()
        {
            LayoutColumns();

            for (int c = 0; c < MaxColumns; c++)
            {
                if (columnsOfKezaCanvasViews[c] == null)
                    return;

                var offsetsToRedraw = columnsOfKezaCanvasViews[c];
                foreach (var offset in offsetsToRedraw.Keys)
                {
                    // Subtracting the offset from both edges leaves 0 to MaxCanvasHeight, so each
                    // tile is invalidated over its whole local area.
                    var rect = new SKRect(0, offset, ColumnWidth, offset + KezaViewConstants.MaxCanvasHeight);
                    rect.Top -= offset;
                    rect.Bottom -= offset;
                    offsetsToRedraw[offset].SetNeedsDisplay(rect);
                }
            }
        }

        public override void RefreshVisibleLines()
        {
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.RefreshVisibleLines();
            }
        }

        protected override void OnDocumentHeightChanged(bool adjustScrollDueToResize)
        {
            // Layout and the optional scroll fix-up run on the main thread, and the caller blocks
            // until they finish.
            KezaWrapperView.KezaInvokeOnMainThreadAndWait(new Action(() =>
            {
                LayoutColumns();
                if (adjustScrollDueToResize)
                {
                    ActiveKezaSheet.ScrollAfterResize();
                    SetNeedsDisplay();
                }
            }));
        }

        protected void PositionSheets()
        {
            for (int i = 0; i < kezaSheets.Length; i++)
            {
                var kezaSheet = kezaSheets[i];
                if (kezaSheet != null)
                {
                    // Column i looks i steps further down the document; with ColumnYOffset 800 and
                    // Scale 2, column 1 gets -400 and column 2 gets -800.
                    kezaSheet.YOffsetFromView = i * -(ColumnYOffset / Scale);
                    kezaSheet.SetWidth(ColumnWidth);
                }
            }

            LayoutColumns();
        }

        private void RemoveKezaSheet(int index)
        {
            kezaSheets[index].Dispose();
            kezaSheets[index] = null;

            // If the active column was the one removed, the active index walks back to the nearest
            // live column before it.
            while (kezaSheets[activeColumn] == null)
                activeColumn--;

            PositionSheets();
        }

        protected void LayoutColumns()
        {
            KezaWrapperView.UpdateVisibleRect();
            var visibleRect = KezaWrapperView.GetVisibleRect();
            // The visible rect is brought into unscaled units and widened by VerticalOverdrawLimit
            // above and below, clamped at 0 on top, so tiles exist slightly beyond what is shown.
            visibleRect = visibleRect.Scale(1 / Scale);
            var top = (int)Math.Max(0, visibleRect.Top - KezaViewConstants.VerticalOverdrawLimit);
            var bottom = (int)visibleRect.Bottom + KezaViewConstants.VerticalOverdrawLimit;
            // Snapshot of the animated offset, so every tile in this pass and later hit tests use
            // the same x.
            layoutXOffset = 0 + xOffset;

            for (int i = 0; i < kezaSheets.Length; i++)
            {
                if (kezaSheets[i] != null)
                {
                    var yOffset = i * -ColumnYOffset;
                    var offsetsCreated = columnsOfKezaCanvasViews[i];
                    // The tile range rounds down and up to whole MaxCanvasHeight steps in the
                    // sheet's own y; with a tile height of 1000, column 1 at step 800 and a span
                    // of 0 to 900 gives 800/1000*1000 = 0 and (900+800+999)/1000*1000 = 2000, so
                    // tiles 0 and 1000.
                    var adjTop = (top - yOffset) / KezaViewConstants.MaxCanvasHeight * KezaViewConstants.MaxCanvasHeight;
                    var adjBottom = ((bottom - yOffset) + KezaViewConstants.MaxCanvasHeight - 1) / KezaViewConstants.MaxCanvasHeight * KezaViewConstants.MaxCanvasHeight;

                    for (int y = adjTop; y < adjBottom; y += KezaViewConstants.MaxCanvasHeight)
                    {
                        // Only missing tiles get a new canvas view, which is invalidated in full
                        // once so that it draws.
                        if (!offsetsCreated.ContainsKey(y))
                        {
                            offsetsCreated[y] = KezaWrapperView.AddKezaCanvasView(kezaSheets[i]);
                            var canvasRect = new SKRect(0, 0, ColumnWidth, KezaViewConstants.MaxCanvasHeight);
                            offsetsCreated[y].SetNeedsDisplay(canvasRect);
                        }

                        // The frame sits at column i's x plus the slide offset, at the tile's
                        // sheet y moved up by the column step, then is scaled into view units.
                        var rect = new SKRect(i * ColumnWidth + layoutXOffset, y + yOffset, i * ColumnWidth + layoutXOffset + ColumnWidth, y + yOffset + KezaViewConstants.MaxCanvasHeight);
                        rect = rect.Scale(Scale);
                        KezaWrapperView.SetKezaCanvasViewFrame(offsetsCreated[y], rect);
                    }
                }
            }

            // Second pass drops tiles of live columns that left the range; keys are collected
            // first and removed after the enumeration.
            for (int i = 0; i < kezaSheets.Length; i++)
            {
                if (kezaSheets[i] != null)
                {
                    var offsetsToRemove = new List<int>();
                    var yOffset = i * -ColumnYOffset;
                    var offsetsCreated = columnsOfKezaCanvasViews[i];
                    var adjTop = (top - yOffset) / KezaViewConstants.MaxCanvasHeight * KezaViewConstants.MaxCanvasHeight;
                    var adjBottom = ((bottom - yOffset) + KezaViewConstants.MaxCanvasHeight - 1) / KezaViewConstants.MaxCanvasHeight * KezaViewConstants.MaxCanvasHeight;

                    foreach (var offset in offsetsCreated.Keys)
                    {
                        if (offset < adjTop || offset >= adjBottom)
                        {
                            KezaWrapperView.RemoveKezaCanvasView(offsetsCreated[offset]);
                            offsetsToRemove.Add(offset);
                        }
                    }

                    foreach (var offset in offsetsToRemove)
                    {
                        offsetsCreated.TryRemove(offset, out var removedCanvasView);
                    }
                }
            }

            // Third pass tears down all tiles of columns whose sheet was removed.
            for (int i = 0; i < kezaSheets.Length; i++)
            {
                if (kezaSheets[i] == null)
                {
                    var offsetsCreated = columnsOfKezaCanvasViews[i];
                    foreach (var offset in offsetsCreated.Keys)
                    {
                        KezaWrapperView.RemoveKezaCanvasView(offsetsCreated[offset]);
                    }
                    offsetsCreated.Clear();
                }
            }
        }

        public override List<SKRect> GetSheetRects()
        {
            var rectsList = new List<SKRect>();

            for (int i = 0; i < kezaSheets.Length; i++)
            {
                // Fading and faded columns are left out; each rect spans the master's total height
                // and starts one column step higher per column.
                if (kezaSheets[i] != null && !kezaSheets[i].IsFadedOutOrFading)
                {
                    var yOffset = i * -ColumnYOffset;
                    var rect = new SKRect(i * ColumnWidth + layoutXOffset, yOffset, i * ColumnWidth + layoutXOffset + ColumnWidth, yOffset + MasterKezaSheet.TotalHeight);
                    rectsList.Add(rect);
                }
            }

            return rectsList;
        }

        protected override void OnZoomLevelSet(int value)
        {
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.ZoomLevel = value;
            }
        }

        protected override void OnUseFixedWidthFontSet(bool value)
        {
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.UseFixedWidthFont = value;
            }
        }

        protected override void OnViewTypefaceInfoSet(ViewTypefaceInfo value)
        {
            // kezaSheets is null only before this class's constructor body has run, as when this
            // setter is reached during base construction.
            if (kezaSheets == null)
                return;

            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.ViewTypefaceInfo = value;
            }
        }

        protected override void OnHideSystemTextSet(bool value)
        {
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.HideSystemText = value;
            }
        }

        protected override void OnScaleSet(float value)
        {
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null)
                    kezaSheet.Scale = value;
            }

            // Sheet positions depend on Scale, so they are placed again once the new scale has
            // reached every sheet.
            PositionSheets();
        }

        public override void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
        {
            base.MoveCursor(command, extendSelection, triggerScroll);

            // Hack to move to previous column when moving left past beginning of a line
            if (activeColumn > 0)
            {
                var rect = ActiveKezaSheet.GetCursorRectFromTextPosition(ActiveKezaSheet.CursorState.Left);
                float yOffsetInTextEditor = ActiveKezaSheet.YOffsetFromView + rect.MidY;
                // YOffsetFromView is negative for later columns, so a negative sum means the
                // cursor's line now sits above this column's slice.
                if (yOffsetInTextEditor < 0)
                {
                    activeColumn--;
                    ActiveKezaSheet.HighlightCursorLocation();
                }
            }
        }

        public override void OnPointerDown(float x, float y, int clickCount, int buttonNumber, bool isShift, bool isControl, bool isAlt, bool isCmd, bool interactiveControlsOnly, SKPoint pointerLocation, out bool didActionResult)
        {
            // The column under the pointer becomes active and gets coordinates mapped into its
            // sheet; OnPointerUp later maps into that same column.
            activeColumn = GetColumnAt(x);
            base.OnPointerDown(AdjustX(x, activeColumn), AdjustY(y, activeColumn), clickCount, buttonNumber, isShift, isControl, isAlt, isCmd, interactiveControlsOnly, pointerLocation, out didActionResult);
        }

        public override TextPosition GetTextPositionAtPoint(SKPoint point, bool validatePosition)
        {
            activeColumn = GetColumnAt(point.X);
            return base.GetTextPositionAtPoint(point, validatePosition);
        }

        private float AdjustX(float x, int columnNum)
        {
            // Maps view x to column-local x: unscale, then remove the column's left edge and the
            // slide offset; at Scale 1 with offset 50 and width 600, x 700 in column 1 gives 50.
            x /= Scale;
            return x - columnNum * ColumnWidth - layoutXOffset;
        }

        private float AdjustY(float y, int columnNum)
        {
            // Maps view y to sheet y by adding back the column step; with ColumnYOffset 800 and
            // Scale 1, y 100 in column 1 becomes 900.
            y /= Scale;
            return y + columnNum * ColumnYOffset / Scale;
        }

        private int GetColumnAt(float x)
        {
            x /= Scale;
            // Clamped to 0 through MaxColumns-1; with Scale 1, xOffset 50 and column width 600, x
            // 700 gives 650/600, truncated to column 1.
            var col = Math.Max(0, (int)Math.Min((x - xOffset) / ColumnWidth, MaxColumns - 1));

            // It is possible that column 0 does not exists, but other columns do
            // When we need a column, but its not there, go backwards until we find a live column
            while (kezaSheets[col] == null)
                col--;
            
            return col;
        }

        public override SKRect GetCursorRectFromTextPosition(TextPosition textPosition)
        {
            var rect = ActiveKezaSheet.GetCursorRectFromTextPosition(textPosition);
            // Moves the active sheet's local rect right to its column's x and up by its column
            // step.
            rect.Offset(activeColumn * ColumnWidth + xOffset, -activeColumn * ColumnYOffset);
            return rect;
        }

        public override void OnPointerMoved(float x, float y, bool isShift, bool isControl, bool isAlt, bool isCmd, bool isScroll)
        {
            var column = GetColumnAt(x);
            var point = new SKPoint(x, y);
            // Events go to the column under the pointer, but press state, shift-at-down and select
            // mode come from the active column, so a drag begun in one column keeps its state in
            // another.
            kezaSheets[column].OnPointerMoved(AdjustX(x, column), AdjustY(y, column), point, ActiveKezaSheet.IsPointerPressing, ActiveKezaSheet.IsShiftDownAtPointerDown, ActiveKezaSheet.PointerSelectMode, isShift, isControl, isAlt, isCmd, isScroll);
        }

        public override void BoundsChanged(float x, float y)
        {
            LayoutColumns();
            // After relayout, a move flagged as a scroll is sent at the same point so the sheet
            // under the pointer reacts to the new bounds.
            OnPointerMoved(x, y, false, false, false, false, true);
        }

        public override void OnPointerUp(float x, float y)
        {
            base.OnPointerUp(AdjustX(x, activeColumn), AdjustY(y, activeColumn));
        }

        public override void OnCursorStateChanged(KezaSheet source, CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
        {
            base.OnCursorStateChanged(source, oldCursorState, wasTextModifiedDuringCursorStateChange);
            // Every other live sheet is told of the change, since all columns show the same
            // document.
            foreach (var kezaSheet in kezaSheets)
            {
                if (kezaSheet != null && kezaSheet != source)
                    kezaSheet.CursorStateChanged(oldCursorState, wasTextModifiedDuringCursorStateChange);
            }
        }

        protected override void OnSlowTimer(object source, EventArgs e)
        {
            base.OnSlowTimer(source, e);
            // Nothing is removed while there is no master or the document has no height; the loop
            // starts at 1, so the master column is never removed here.
            if (MasterKezaSheet == null || MasterKezaSheet.TotalHeight == 0)
                return;

            {
                for (int i = 1; i < MaxColumns; i++)
                {
                    if (kezaSheets[i] != null && kezaSheets[i].IsFadedOut)
                    {
                        var colToRemove = i;
                        // The check is repeated on the main thread under the lock, because the
                        // sheet may have been faded back in or removed since the timer looked.
                        KezaWrapperView.KezaInvokeOnMainThreadAndWait(new Action(() => 
                        {
                            lock (columnChangesLock)
                            {
                                if (kezaSheets[colToRemove] != null && kezaSheets[colToRemove].IsFadedOut)
                                    RemoveKezaSheet(colToRemove);
                            }
                        }));
                    }
                }
            }
        }

        protected override void OnFastTimer(object source, EventArgs e)
        {
            base.OnFastTimer(source, e);
            if (xOffset != xOffsetDest)
            {
                // Progress is elapsed over total duration, eased, and layout is queued on the main
                // thread without waiting.
                var ms = (float)(xOffsetEndTime - xOffsetStartTime).TotalMilliseconds;
                var elapsed = (float)(DateTime.UtcNow - xOffsetStartTime).TotalMilliseconds;
                xOffset = (int)MathHelper.InterpolateEaseInAndOut(xOffsetSrc, xOffsetDest, elapsed / ms);
                KezaWrapperView.KezaBeginInvokeOnMainThread(new Action(LayoutColumns));
            }

            // Runs only after resizing has been quiet for WaitBeforeResizeTest; the flag is
            // cleared inside the test, so queuing may repeat until it runs.
            if ((DateTime.UtcNow - lastResizeTime).TotalMilliseconds > KezaViewConstants.WaitBeforeResizeTest && isResizeTestPending)
            {
                KezaWrapperView.KezaBeginInvokeOnMainThread(new Action(PerformResizeTest));
            }
        }

        protected virtual void PerformResizeTest()
        {
            // Full scale when one column fits, otherwise shrink so that one column fills the
            // width: width 400 with column width 600 gives 0.667.
            if (Width >= ColumnWidth)
                Scale = 1f;
            else
                Scale = (float)Width / ColumnWidth;

            // Columns that fit at this scale, at least one: width 1300 at Scale 1 with column
            // width 600 gives 2.
            var targetLiveColumns = Math.Max(1, (int)(Width / Scale) / ColumnWidth);

            if (targetLiveColumns != numLiveColumns)
            {
                AdjustSheetStatuses(targetLiveColumns);
                PositionSheets();

                // On a count change the sheets are set up now and the centering slide starts after
                // SlideOverDelay; with the count unchanged only a recentering slide runs.
                KezaUtilities.ExecuteAfterDelay(KezaViewConstants.SlideOverDelay, new Action(delegate
                {
                    CenterColumns(targetLiveColumns, KezaViewConstants.NewColumnSlideOverTime);
                }));

            }
            else
            {
                CenterColumns(numLiveColumns, KezaViewConstants.CenterSlideOverTime);
            }

            isResizeTestPending = false;
        }

        protected void CenterColumns(int numColumns, int animationTime)
        {
            if (MasterKezaSheet == null)
                return;

            // Offset for column 0's left edge that centers the columns; width 1900, Scale 1,
            // column 600, 3 columns gives 950 - 300 = 650, then -600 + 650 = 50, spanning 50 to
            // 1850; the Max keeps it at or above half the master's negative left margin.
            var rightMargin = Math.Max(-MasterKezaSheet.MarginLeft / 2, Width / Scale / 2 - ColumnWidth / 2);
            var target = (int)(-ColumnWidth * (numColumns - 1) / 2 + rightMargin);
            // An unchanged target starts no new slide, so a slide in progress is not restarted.
            if (target != xOffsetDest)
            {
                AnimateXOffsetTo(target, animationTime);
            }
        }

        private int GetColumnNum(KezaSheet kezaSheet)
        {
            for (int i = 0; i < kezaSheets.Length; i++)
            {
                if (kezaSheets[i] == kezaSheet)
                    return i;
            }

            return -1;
        }

        public override void SetNeedsDisplay(KezaSheet source, SKRect dirtyRect)
        {
            var colNum = GetColumnNum(source);
            // Requests from sheets that hold no column slot are dropped.
            if (colNum == -1)
                return;

            var offsetsToRedraw = columnsOfKezaCanvasViews[colNum];
            foreach (var offset in offsetsToRedraw.Keys)
            {
                var rect = new SKRect(0, offset, ColumnWidth, offset + KezaViewConstants.MaxCanvasHeight);
                // Only tiles whose sheet-y span meets the dirty rect are invalidated, with the
                // rect shifted into the tile's local y.
                if (rect.IntersectsWith(dirtyRect))
                {
                    var offsetRect = new SKRect(dirtyRect.Left, dirtyRect.Top - offset, dirtyRect.Right, dirtyRect.Bottom - offset);

                    offsetsToRedraw[offset].SetNeedsDisplay(offsetRect);
                }
            }
        }
    }
}
