/*
 * Moves the caret and selection in response to movement commands, keeps the caret inside the
 * document's in-bounds ranges, and drives the per-tick redraw of cursor effects. MoveCursor calls
 * MoveCursorInternal, which asks GetTextPositionAfterMoveCursorCommand for the target and brackets
 * the change between BeginPossibleCursorChange and EndPossibleCursorChange. Those two share the
 * savedCursorState stack: Begin pushes a snapshot, and End pops it, clamps the new state into
 * bounds, starts the caret animation, invalidates changed regions through CursorStateChanged and
 * notifies KezaOrganizer. OnFastAnimationTimer then reads the animation, highlight, blink, fade,
 * overlay and context-menu fields that these methods set and repaints what changed on each tick.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Keza.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;


using static Keza.View.KezaViewConstants;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public partial class KezaSheet: IKezaSheet
    {
        /// <summary>
        /// Character and word moves can land on a position that draws in the same spot. They are
        /// repeated, up to 10 extra times, until the left edge or bottom of either selection end's
        /// character rect differs from its value before the first move. Every repeat is a full
        /// MoveCursorInternal, so one call can move up to 11 times. All other commands move exactly
        /// once.
        /// </summary>
        public void MoveCursor(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
        {
            if(command != MoveCursorCommand.LeftCharacter && command != MoveCursorCommand.RightCharacter && 
                command != MoveCursorCommand.LeftWord  && command!= MoveCursorCommand.RightWord)
            {
                MoveCursorInternal(command, extendSelection, triggerScroll);
                return;
            }

            // These rects are captured before moving so the loop below can tell whether the move
            // changed anything on screen.
            SKRect curRect1 = sheetGeometry.GetCharacterRect(CursorState.SelectionStart);
            SKRect curRect2 = sheetGeometry.GetCharacterRect(CursorState.SelectionEnd);

            MoveCursorInternal(command, extendSelection, triggerScroll);
            for (int i = 0; i < 10; i++)
            {
                SKRect newRect1 = sheetGeometry.GetCharacterRect(CursorState.SelectionStart);
                SKRect newRect2 = sheetGeometry.GetCharacterRect(CursorState.SelectionEnd);
                // Only Left and Bottom are compared, so a change in either the column or the row
                // of either end ends the loop.
                if(curRect1.Left != newRect1.Left || curRect2.Left != newRect2.Left ||
                    curRect1.Bottom != newRect1.Bottom || curRect2.Bottom != newRect2.Bottom)
                {
                    break;
                }
                MoveCursorInternal(command, extendSelection, triggerScroll);
            }
        }


        /// <summary>
        /// Extending a selection is refused outright while the cursor sits on an out-of-bounds
        /// link. The move starts from CursorInfo.Left for leftward or upward commands and from
        /// CursorInfo.Right for all others.
        /// </summary>
        private void MoveCursorInternal(MoveCursorCommand command, bool extendSelection, bool triggerScroll)
        { 
            if(extendSelection)
			{
                if(Document.GetOutOfBoundsLinkAtCursor(CursorState, out string dummyString))
                {
                    return;
                }
            }
            // Every return path after this point must reach EndPossibleCursorChange so the
            // snapshot pushed here is popped.
            BeginPossibleCursorChange();

            var leftOrUp = leftwardMoveCursorCommands.Contains(command) || upwardMoveCursorCommands.Contains(command);

            var newPosition = GetTextPositionAfterMoveCursorCommand(command, leftOrUp ? CursorInfo.Left : CursorInfo.Right);

            // The landing position is checked for an out-of-bounds link. When extending, the
            // cursor is left untouched, so End finds no change, returns false and sends no
            // notifications.
            var isOobLink = Document.GetOutOfBoundsLinkAtPosition(newPosition, 
                out var outRange, out var url2, DirectionPreference.None, true);
            if(isOobLink && extendSelection)
            {
                EndPossibleCursorChange(preventOutOfBounds: true);
                return;
            }

            // Select is the anchor. A plain move collapses it to the new position. When extending
            // an existing Left/Right span, the anchor becomes the end opposite the direction of
            // travel. Example: Left=5, Right=9, Select=5, extend left by one character gives
            // Select=9 and the moving point at 4, which selects 4..9.
            if (!extendSelection)
                CursorInfo.Select = newPosition;
            else if (CursorInfo.Left != CursorInfo.Right)
            {
                if (leftOrUp)
                    CursorInfo.Select = CursorInfo.Select > CursorInfo.Right ? CursorInfo.Select : CursorInfo.Right;
                else // rightOrDown
                    CursorInfo.Select = CursorInfo.Select < CursorInfo.Left ? CursorInfo.Select : CursorInfo.Left;
            }
            // After this line Left equals Right, so while extending only Select holds the other
            // end of the selection.
            CursorInfo.Left = CursorInfo.Right = newPosition;

            // A plain move onto an out-of-bounds link selects the whole link. Select goes to its
            // start when moving left or up, and to its end otherwise.
            if (isOobLink)
            {
                // We don't support extended selection for an oob link, but we do normal:
                CursorInfo.Left = outRange.Start;
                CursorInfo.Right = outRange.End;
                if (leftOrUp)
                {
                    CursorInfo.Select = outRange.Start;
                }
                else
                {
                    CursorInfo.Select = outRange.End;
                }
            }

            // Clamping into bounds is requested only when extending. A plain move keeps whatever
            // position the command and link handling produced.
            EndPossibleCursorChange(preventOutOfBounds: extendSelection);
            

            // Scrolling happens after EndPossibleCursorChange, so it sees the final, clamped
            // cursor state.
            if (triggerScroll)
                MaybeScrollBasedOnCursorLocation();
        }

        private int LineThatMayNeedCleanup { get; set; } = -1;

        #region Cursor Change Methods

        /// <summary>
        /// Reads and writes the WasTextModified flag on the innermost open cursor change. A read
        /// with no open change throws. A write with no open change is silently dropped.
        /// </summary>
        private bool WasTextModifiedDuringCursorStateChange
        {
            get
            {
                if(savedCursorState.Count == 0)
                {
                    throw new Exception("Attempt to get WasTextModifiedDuringCursorStateChange without any saved cursor state");
                }
                return savedCursorState.Peek().WasTextModified;
            }
            set
            {
                if (savedCursorState.Count == 0)
                {
                    // For when we call MoveCursor from SubscribedEventOnTextSequenceMoved, WasTextModified is false
                    // but there will be nothing on the CursorStateChange stack
                    return;
                }
                savedCursorState.Peek().WasTextModified = value;
            }
        }

        /// <summary>
        /// Must be followed by call to EndPossibleCursorChange()
        /// </summary>
        private void BeginPossibleCursorChange()
        {      
            // Snapshots form a stack, so nested Begin/End pairs each pop their own snapshot. An
            // out-of-bounds starting state is only logged and does not stop the change.
            savedCursorState.Push(new CursorChangeInfo(CursorState));
            
            if (Document.IsOutOfBoundsRange(CursorState.SelectionStart, CursorState.SelectionEnd, false, false))
            {
                logger.Warn(LogMessage.Create($"Problem - CursorState is out of bounds at BeginPossibleCursorChange. {CursorState}"));
            }
      
        }



        /// <summary>
        /// Rebuilds the selection drag handles and sets caret visibility for read-only documents.
        /// When the text was not modified and the view cache exists, it also invalidates the screen
        /// areas affected by the move.
        /// </summary>
        internal void CursorStateChanged(CursorState oldCursorState, bool wasTextModifiedDuringCursorStateChange)
        {
            CursorMoved();

            if(KezaPreferences.SelectionDragHandles != SelectionDragHandlesStyle.None)
            {
                interactionControlsManager.ClearAllSelectionHandleControls();

                // Handles are suppressed when the selection covers exactly one image sequence. An
                // empty sequence at the selection start is first skipped to its next sequence, so
                // an image right after it is still recognised.
                bool drawSeletionHandles = true;
                if(CursorInfo.SelectionExists)
                {
                    var textSequence = GetTextSequenceAtPosition(KezaOrganizer.CursorState.SelectionStart);
                    if(textSequence != null && textSequence.Text == "")
                    {
                        textSequence = textSequence.NextSequence;
                    }
                    if(textSequence != null && textSequence.IsImage && textSequence.Position == KezaOrganizer.CursorState.SelectionStart
                        && textSequence.PositionEnd == KezaOrganizer.CursorState.SelectionEnd)
                    {
                        drawSeletionHandles = false;
                    }

                    if (drawSeletionHandles)
                    {
                        var selectionStartRect = KezaOrganizer.GetCursorRectFromTextPosition(KezaOrganizer.CursorState.SelectionStart);
                        var selectionEndRect = KezaOrganizer.GetCursorRectFromTextPosition(KezaOrganizer.CursorState.SelectionEnd);

                        if (KezaPreferences.SelectionDragHandles == SelectionDragHandlesStyle.TopAndBottom)
                        {
                            interactionControlsManager.CreateSelectionHandle(selectionStartRect, SelectionHandle.SelectionEnd.Start, KezaPreferences.SelectionDragHandles);
                        }
                        else
                        {
                            interactionControlsManager.CreateSelectionHandle(selectionStartRect, SelectionHandle.SelectionEnd.Start, KezaPreferences.SelectionDragHandles);
                        }
                        interactionControlsManager.CreateSelectionHandle(selectionEndRect, SelectionHandle.SelectionEnd.End, KezaPreferences.SelectionDragHandles);
                    }
                }
            }

            if (Document.IsReadOnly)
            {
                // In read-only documents a bare caret is hidden, and it shows only while something
                // is selected.
                HideCursor = !CursorInfo.SelectionExists;
            }

            if (!wasTextModifiedDuringCursorStateChange && ViewInfoCache != null)
            {
                // Incremental redraw is used only when both the old and the new state have a
                // selection and neither involves selected table cells. Every other case redraws
                // the whole old and new selections, or the old and new caret rects.
                if (!(sheetGeometry.AreTableCellsSelected(oldCursorState.SelectionStart, oldCursorState.SelectionEnd) ||
                    sheetGeometry.AreTableCellsSelected(CursorState.SelectionStart, CursorState.SelectionEnd))
                    && CursorInfo.SelectionExists && oldCursorState.SelectionExists)
                {
                    TextPosition oldLeft = oldCursorState.SelectionStart;
                    TextPosition oldRight = oldCursorState.SelectionEnd;
                    TextPosition newLeft = CursorInfo.SelectionStart;
                    TextPosition newRight = CursorInfo.SelectionEnd;

                    if (oldLeft != newLeft)
                    {
                        int tempTop;
                        int tempBottom;
                        /*
                         * There's one case where this code might not process the lines between the differences, and that is if the
                         * cursor is moved backwards. Since we just update the lines that were between the old and new begin/end
                         * points, if the cursor was moved backwards there will be lines before the oldLeft/newLeft that change.
                         * This is rare though so I'm ok with it.
                         */
                        if (oldLeft < newLeft)
                        {
                            tempTop = oldLeft.LogicalLineNumber;
                            tempBottom = newLeft.LogicalLineNumber;
                        }
                        else
                        {
                            tempTop = newLeft.LogicalLineNumber;
                            tempBottom = oldLeft.LogicalLineNumber;
                        }
                        // The invalidated rect reaches one NormalRowHeight below the bottom of the
                        // last swept line.
                        SetNeedsDisplay(new SKRect(XOffset, ViewInfoCache.GetLineY(tempTop) + YOffset, viewWidth + XOffset, ViewInfoCache.GetLineBottom(tempBottom) + NormalRowHeight + YOffset));
                    }
                    if (oldRight != newRight)
                    {
                        int tempTop, tempBottom;
                        if (oldRight < newRight)
                        {
                            tempTop = oldRight.LogicalLineNumber;
                            tempBottom = newRight.LogicalLineNumber;
                        }
                        else
                        {
                            tempTop = newRight.LogicalLineNumber;
                            tempBottom = oldRight.LogicalLineNumber;
                        }
                        SetNeedsDisplay(new SKRect(XOffset, ViewInfoCache.GetLineY(tempTop) + YOffset, viewWidth + XOffset, ViewInfoCache.GetLineBottom(tempBottom) + NormalRowHeight + YOffset));
                    }
                }
                else
                {
                    if(CursorInfo.SelectionExists)
                    {
                        SetNeedsDisplay(new SKRect(XOffset, ViewInfoCache.GetLineY(CursorInfo.SelectionStart.LogicalLineNumber) + YOffset,
                            viewWidth + XOffset, ViewInfoCache.GetLineBottom(CursorInfo.SelectionEnd.LogicalLineNumber) + NormalRowHeight + YOffset));
                    }
                    else
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(CursorInfo.Left));
                    }
                    if(oldCursorState.SelectionExists)
                    {
                        SetNeedsDisplay(new SKRect(XOffset, ViewInfoCache.GetLineY(oldCursorState.SelectionStart.LogicalLineNumber) + YOffset,
                            viewWidth + XOffset, ViewInfoCache.GetLineBottom(oldCursorState.SelectionEnd.LogicalLineNumber) + NormalRowHeight + YOffset));
                    }
                    else
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(oldCursorState.Left));
                    }

                }
            }
 
        }


        /// <summary>
        /// Pops the snapshot pushed by the matching BeginPossibleCursorChange, so the two calls
        /// must be paired. Returns true only when the cursor state differs from the snapshot. In
        /// that case it animates the caret, then runs the local redraw in CursorStateChanged, then
        /// notifies the organizer, in that order.
        /// </summary>
        private bool EndPossibleCursorChange(bool skipAnimation = false, bool preventOutOfBounds = true)
        {
            var info = savedCursorState.Pop();
            var oldCursorState = info.SavedCursorState;
            var wasTextModifiedDuringCursorStateChange = info.WasTextModified;
            
            if(CursorState != oldCursorState)
            {
                if(preventOutOfBounds)
                {
                    // Clamping applies only when the new selection is out of bounds and the old
                    // one was not. If both were out of bounds, the state is merely logged.
                    if (Document.IsOutOfBoundsRange(CursorInfo.SelectionStart, CursorInfo.SelectionEnd, true, true))
                    {
                        if(Document.IsOutOfBoundsRange(oldCursorState.SelectionStart, oldCursorState.SelectionEnd, true, true))
                        {
                            logger.Warn(LogMessage.Create("Cursor is out of bounds and was out of bounds prior to change"));
                        }
                        else
                        {

                            var sections = Document.GetInBoundsRanges();
                            // The section is chosen from the old selection start, so the cursor is
                            // pulled back into the range it was leaving. If that start lies in no
                            // in-bounds range, the method ends with an exception.
                            var sectionNumber = TextRange.GetRangeNumberContainingPosition(oldCursorState.SelectionStart, sections);
                            if (sectionNumber == -1)
                            { // Reget values because sometimes the document is locked. Its a bug i cant find
                                sections = Document.GetInBoundsRanges();
                                sectionNumber = TextRange.GetRangeNumberContainingPosition(oldCursorState.SelectionStart, sections);
                                throw new Exception($"Can't find the a valid range for the cursor starting position {oldCursorState.SelectionStart}");
                            }
                            var section = sections[sectionNumber];

                            // Left, Right and Select are each moved independently to their nearest
                            // position inside that one section.
                            CursorInfo.Left = section.GetClosestContainedPosition(CursorInfo.Left);
                            CursorInfo.Right = section.GetClosestContainedPosition(CursorInfo.Right);
                            CursorInfo.Select = section.GetClosestContainedPosition(CursorInfo.Select);
                            logger.Debug(LogMessage.Create($"Kept cursor in bounds {CursorInfo}"));
                        }

                    }
                    // The state is checked again after clamping, and a remaining problem is logged
                    // without being corrected.
                    if (Document.IsOutOfBoundsRange(CursorState.SelectionStart, CursorState.SelectionEnd, true, true))
                    {
                        logger.Warn(LogMessage.Create($"Problem - CursorState {CursorState}"));
                    }
                }

                AnimateCursorTo(CursorState, skipAnimation, false);
                CursorStateChanged(oldCursorState, wasTextModifiedDuringCursorStateChange);
                KezaOrganizer.OnCursorStateChanged(this, oldCursorState, wasTextModifiedDuringCursorStateChange);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both grouping methods forward to the document together with the cursor state at the
        /// moment of the call.
        /// </summary>
        private void StartGroupingActions(string id, bool mergeWithPreviousAction = false)
        {
            Document.StartGroupingActions(CursorState, id, mergeWithPreviousAction);
        }

        private void StopGroupingActions(string id)
        {
            Document.StopGroupingActions(CursorState, id);
        }

        #endregion

		#region Cursor Animation / Highlight Methods


        /// <summary>
        /// When animating, the fade runs from the current alpha to the target over FadeTime, and
        /// OnFastAnimationTimer interpolates it. Otherwise the alpha is set at once, the time
        /// window is collapsed, and the fader area is repainted immediately.
        /// </summary>
        private void SetHiddenAreaAlpha(float alpha, bool animate)
        {
            if (animate)
            {
                // do animation
                hiddenAreaSrcAlpha = hiddenAreaAlpha;
                hiddenAreaDestAlpha = alpha;
                var dur = TimeSpan.FromMilliseconds(FadeTime);
                hiddenAreaAlphaStartTime = DateTime.UtcNow;
                hiddenAreaAlphaEndTime = hiddenAreaAlphaStartTime + dur;
            }
            else
            {
                hiddenAreaSrcAlpha = hiddenAreaDestAlpha = hiddenAreaAlpha = alpha;
                hiddenAreaAlphaStartTime = hiddenAreaAlphaEndTime = DateTime.UtcNow;
                faderRect = GetFaderRect();
                SetNeedsDisplay(faderRect);
            }
        }

        /// <summary>
        /// Converts the visible rect into sheet coordinates by subtracting YOffsetFromView, then
        /// extends it by MaxCanvasHeight above and below. The result is also stored in faderRect.
        /// </summary>
        private SKRect GetFaderRect()
        {
            faderRect = KezaWrapperView.GetVisibleRect();
            faderRect.Top -= YOffsetFromView;
            faderRect.Bottom -= YOffsetFromView;
            // For speed avoid huge rects:
            faderRect.Top -= MaxCanvasHeight;
            faderRect.Bottom += MaxCanvasHeight;
            return faderRect;
        }

        /// <summary>
        /// Invalidates only the parts that differ: the old rect minus the new one, plus the new
        /// rect minus the old one. The overlap is left alone.
        /// </summary>
        private void UpdateToNewArea(SKRect oldRect, SKRect newRect)
        {
            List<SKRect> changedParts = MathHelper.Subtract(oldRect, newRect);
            List<SKRect> revealedParts = MathHelper.Subtract(newRect, oldRect);
            revealedParts.AddRange(changedParts);
            foreach (SKRect r in revealedParts)
            {
                SetNeedsDisplay(r);
            }
        }

        /// <summary>
        /// An animation starts only when a caret rect already exists, skipping is not requested and
        /// the preference is on. The start point is the previous destination, not the current
        /// interpolated rect, so an interrupted animation restarts from its target. Every case that
        /// starts no animation snaps all three rects to the destination.
        /// </summary>
        private void AnimateCursorTo(Keza.Model.CursorState destState, bool skipAnimation, bool isInsert)
        {
            bool animationStarted = false;
            if (!aniCursorRect.IsEmpty)
            {
                bool reset = !skipAnimation && KezaPreferences.AnimateCursorMovement;
                if (reset)
                {
                    // This is computed before the destination is replaced. It suppresses the trail
                    // when a new move interrupts a running animation.
                    bool isAnimationInProgress = destAniCursorRect != aniCursorRect;
                    srcAniCursorRect = destAniCursorRect;
                    destAniCursorRect = GetAniRect(destState);
                    if (srcAniCursorRect != destAniCursorRect)
                    {
                        float dist = MathHelper.GetRectDistance(srcAniCursorRect, destAniCursorRect);
                        // Moves at or beyond MinCursorDistanceToSkipAnimation are not animated.
                        // They flash the cursor highlight instead and snap to the destination
                        // below.
                        if (dist < MinCursorDistanceToSkipAnimation)
                        {
                            TimeSpan dur;
                            if (dist > MinCursorDistanceForLongAnimation)
                            {
                                dur = TimeSpan.FromMilliseconds(AniCursorTimeLong);
                            }
                            else if (dist > MinCursorDistanceForMediumAnimation)
                            {
                                dur = TimeSpan.FromMilliseconds(AniCursorTimeMedium);
                            }
                            else
                            {
                                dur = TimeSpan.FromMilliseconds(AniCursorTimeShort);
                            }
                            startAniCursorTime = DateTime.UtcNow;
                            endAniCursorTime = startAniCursorTime + dur;
                            showCursorTrail = KezaPreferences.ShowCursorTrail && dist > MinCursorDistanceToShowTrail
                                && !isAnimationInProgress;
                            // Blocking out applies to insertions where the caret moves right and
                            // its source midline lies inside the destination's vertical span,
                            // which means the move stays on one line.
                            blockOutAppearingCharacter = isInsert && srcAniCursorRect.Right < destAniCursorRect.Right &&
                                srcAniCursorRect.MidY > destAniCursorRect.Top && srcAniCursorRect.MidY < destAniCursorRect.Bottom;
                            inflateCursorTrailWidth = 0;
                            inflateCursorTrailHeight = 0;
                            // Mostly horizontal moves, with a slope under 1.5, widen the trail by
                            // 1/100 of the horizontal distance on each side: 300 px gives 3 px.
                            // Other moves make it taller by 1/30 of the vertical distance: 90 px
                            // gives 3 px.
                            if (MathHelper.GetRectAbsSlope(srcAniCursorRect, destAniCursorRect) < 1.5)
                            {
                                inflateCursorTrailWidth = (float)(Math.Abs(srcAniCursorRect.Left - destAniCursorRect.Left)) / 100;
                            }
                            else
                            {
                                inflateCursorTrailHeight = (float)(Math.Abs(srcAniCursorRect.Top - destAniCursorRect.Top)) / 30;
                            }
                            animationStarted = true;
                        }
                        else
                        {
                            HighlightCursorLocation();
                        }
                    }
                }
            }
            if (!animationStarted)
            {
                srcAniCursorRect = destAniCursorRect = aniCursorRect = GetAniRect(destState);
                startAniCursorTime = endAniCursorTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Causes the cursor in the translucent color
        /// to momentarily fill the full width of the sheet,
        /// just that line's height
        /// </summary>
        /// <remarks>
        /// The reason this is useful is to fade from the one place where 
        /// the user's eyes are to where the new cursor is about to be. 
        /// So long as the user isn't mouse dragging, clicking, typing, or scrolling,
        /// it should be asynchronous in time. If the user is following the cursor with
        /// their eyes they can still follow it in case their eyes are gone from the
        /// cursor at that point
        /// </remarks>
        public void HighlightLogicalLine(int logicalLine)
        {
            // The previously highlighted line is invalidated first so its highlight does not stay
            // on screen after the switch.
            if (IsLineHighlightShowing)
            {
                SetNeedsDisplay(GetLineHighlightRect(highlightLogicalLineNumber));
            }
            highlightLogicalLineNumber = logicalLine;
            highlightLineTime = DateTime.UtcNow;
            // MinValue makes LineHighlightNeedsRedraw true on the very next timer tick.
            highlightLineRedrawTime = DateTime.MinValue;
        }

        /// <summary>
        /// Causes the cursor in the translucent color
        /// to momentarily become about the size of the full width of the
        /// sheet but just the height of a line
        /// </summary>
        public void HighlightCursorLocation()
        {
            // Only the start time is recorded. IsCursorHighlightShowing and OnFastAnimationTimer
            // derive everything else from it.
            highlightCursorTime = DateTime.UtcNow;
        }

        /// <summary>
        /// With no selection this returns the caret rect. For a one-line selection it returns the
        /// average of the two end rects. For a multi-line selection it returns a caret-wide rect
        /// centred in the view, reaching from the top of the left end to the bottom of the right
        /// end.
        /// </summary>
        private SKRect GetAniRect(CursorState state)
        {
            var leftRect = GetCursorRectFromTextPosition(state.Left);
            if (state.Left == state.Right)
            {
                return leftRect;
            }
            else
            {
                var rightRect = GetCursorRectFromTextPosition(state.Right);
                if (leftRect.MidY > rightRect.Top && leftRect.MidY < rightRect.Bottom)
                {
                    return MathHelper.AverageRect(leftRect, rightRect);
                }
                return new SKRect(viewWidth / 2 - leftRect.Width / 2, leftRect.Top, viewWidth / 2 + leftRect.Width / 2, rightRect.Bottom);
            }
        }

        private bool IsCursorHighlightShowing
        {
            get
            {
                // The window is 10% longer than CursorHighlightTime, so the timer keeps repainting
                // briefly after the effect ends and clears its last frame.
                return (DateTime.UtcNow - highlightCursorTime).TotalMilliseconds < CursorHighlightTime * 1.1f;
            }
        }

        private bool IsLineHighlightShowing
        {
            get
            {
                return (DateTime.UtcNow - highlightLineTime).TotalMilliseconds < LineHighlightTime * 1.1f;
            }
        }

        private bool LineHighlightNeedsRedraw
        {
            get
            {
                // This limits line-highlight repaints to one every LineHighlightRedraw
                // milliseconds. HighlightLogicalLine resets the time so the first repaint happens
                // at once.
                return (DateTime.UtcNow - highlightLineRedrawTime).TotalMilliseconds > LineHighlightRedraw;
            }
        }

        /// <summary>
        /// Runs every tick, and nothing runs until the view cache is ready. The previous frame's
        /// caret and trail are invalidated before the new frame is computed, so both old and new
        /// areas get repainted.
        /// </summary>
        private void OnFastAnimationTimer(object source, EventArgs e)
        {
            if(!IsViewInfoCacheReady)
            {
                return;
            }

            if (IsCursorHighlightShowing)
            {
                SetNeedsDisplay(GetCursorHighlightRect(CursorState));
            }

            if (IsLineHighlightShowing && LineHighlightNeedsRedraw)
            {
                SetNeedsDisplay(GetLineHighlightRect(highlightLogicalLineNumber));
            }

            // While an animation runs, this is replaced by the animation's end time, so blinking
            // waits until the animation ends plus WaitBeforeBlinkingCursor.
            var lastMoveTime = lastCursorMoveTime;

            if (aniCursorRectNeedsErasing)
            {
                SetNeedsDisplay(aniCursorRect);
                foreach (var rect in aniCursorTrailRects)
                {
                    SetNeedsDisplay(rect);
                }
                aniCursorRectNeedsErasing = false;
            }

            var newCursorTrail = new List<SKRect>();

            if (aniCursorRect != destAniCursorRect)
            {
                isCursorHidden = false;
                float duration = (float)(endAniCursorTime - startAniCursorTime).TotalMilliseconds;
                // The caret is forced visible while moving and eased toward the destination by the
                // elapsed fraction of the animation's duration.
                float progress = (float)(DateTime.UtcNow - startAniCursorTime).TotalMilliseconds;
                aniCursorRect = MathHelper.InterpolateRect(srcAniCursorRect, destAniCursorRect,
                    progress / duration, MathHelper.EaseType.EaseOut);
                SetNeedsDisplay(aniCursorRect);
                if (showCursorTrail)
                {
                    // Each trail sample steps 1.5 ms further back along the same eased path, and
                    // at most 31 samples are added. Example: progress 20 gives samples at 18.5,
                    // 17, … down to 2.0, which is 12 rects.
                    while (progress > 2)
                    {
                        progress -= 1.5f;
                        SKRect rect = MathHelper.InterpolateRect(srcAniCursorRect, destAniCursorRect,
                            progress / duration, MathHelper.EaseType.EaseOut);
                        rect.Inflate(inflateCursorTrailWidth, inflateCursorTrailHeight);
                        newCursorTrail.Add(rect);
                        SetNeedsDisplay(rect);
                        if (newCursorTrail.Count > 30)
                        {
                            break;
                        }
                    }
                }
                if (blockOutAppearingCharacter)
                {
                    var blockOutRect = GetBlockOutRect(aniCursorRect, destAniCursorRect);
                    SetNeedsDisplay(blockOutRect);
                }
                lastMoveTime = endAniCursorTime;
                // This tick's caret and trail are erased at the start of the next tick.
                aniCursorRectNeedsErasing = true;
            }

            aniCursorTrailRects = newCursorTrail;
            var timeSinceMove = DateTime.UtcNow - lastMoveTime;
            double elapsedTime = timeSinceMove.TotalMilliseconds;
            // Blinking uses the time since the last move, minus the wait, modulo BlinkCycleLength.
            // The caret is hidden for the first HideCursorLength of each cycle, and repaints
            // happen only when that state flips.
            if (elapsedTime > WaitBeforeBlinkingCursor && KezaPreferences.BlinkCursor &&
                KezaWrapperView.HasKeyboardFocus)
            {
                bool newIsCursorHidden = false;
                elapsedTime -= WaitBeforeBlinkingCursor;
                elapsedTime = elapsedTime % BlinkCycleLength;
                if (elapsedTime < HideCursorLength)
                {
                    newIsCursorHidden = true;
                }
                if (newIsCursorHidden != isCursorHidden)
                {
                    isCursorHidden = newIsCursorHidden;
                    // After a drag-adjusted selection, only the Select end shows a caret.
                    // Otherwise both ends are repainted.
                    if(didDragToAdjustSelection)
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(CursorInfo.Select));
                    }
                    else
                    {
                        SetNeedsDisplay(GetCursorRectFromTextPosition(CursorInfo.Left));
                        SetNeedsDisplay(GetCursorRectFromTextPosition(CursorInfo.Right));
                    }
                }
            }

            if (hiddenAreaAlpha != hiddenAreaDestAlpha)
            {
                float duration = (float)(hiddenAreaAlphaEndTime - hiddenAreaAlphaStartTime).TotalMilliseconds;
                float progress = (float)(DateTime.UtcNow - hiddenAreaAlphaStartTime).TotalMilliseconds;
                hiddenAreaAlpha = MathHelper.InterpolateLinear(hiddenAreaSrcAlpha, hiddenAreaDestAlpha,
                    progress / duration);
                // The fader rect follows the visible area, so both the old and the recomputed rect
                // are invalidated.
                SetNeedsDisplay(faderRect);
                faderRect = GetFaderRect();
                SetNeedsDisplay(faderRect);

            }
   
            if (overlayImageRect != destOverlayImageRect)
            {
                float duration = (float)(endOverlayImageRectTime - startOverlayImageRectTime).TotalMilliseconds;
                float progress = (float)(DateTime.UtcNow - startOverlayImageRectTime).TotalMilliseconds;
                // An empty rect is not invalidated. Otherwise the old overlay area is erased and
                // the interpolated new one is drawn.
                if (!overlayImageRect.IsEmpty)
                {
                    SetNeedsDisplay(overlayImageRect);
                }
                overlayImageRect = MathHelper.InterpolateRect(srcOverlayImageRect, destOverlayImageRect,
                    progress / duration, MathHelper.EaseType.EaseOut);
                SetNeedsDisplay(overlayImageRect);
            }

            if (showContextMenuTime != null && showContextMenuTime < DateTime.UtcNow)
            {
                // The scheduled time is cleared before the menu is shown, so each scheduled menu
                // opens only once.
                showContextMenuTime = null;
                KezaWrapperView.ShowContextMenu(PendingContextMenuPoint.X, PendingContextMenuPoint.Y,
                    this.PendingContextMenuTextPosition, this.PendingContextMenuRecognizedTextInfo, this.PendingContextMenuLinkText);
            }
        }
        /// <summary>
        /// Covers the area from the animated caret's right edge to the destination's right edge, at
        /// the destination's height. This is the part the caret has not reached yet.
        /// </summary>
        SKRect GetBlockOutRect(SKRect cur, SKRect dest)
        {
            return new SKRect(cur.Right, dest.Top, dest.Right, dest.Bottom);
        }


        /// <summary>
        /// Gets the rect where the highlight effect should currently show around a cursor
        /// </summary>
        private SKRect GetCursorHighlightRect(CursorState state)
        {
            // The caret rect is collapsed to its centre and then inflated by the maximum highlight
            // extents. The result covers the largest area the highlight can reach, whatever the
            // current frame.
            var rect = GetCursorRectFromTextPosition(state.Left);
            rect.Left = rect.Right = rect.MidX;
            rect.Top = rect.Bottom = rect.MidY;
            rect.Inflate(MaxCursorHighlightExtraWidth + CursorWidth,
                MaxCursorHighlightExtraHeight + MaxCursorHeight / 2);
            return rect;
        }

        public SKRect GetLineHighlightRect(int lineNum)
        {
            // Line numbers past the end of the document yield an empty rect, which repaints
            // nothing.
            if(lineNum >= Document.LineCount)
            {
                return SKRect.Empty;
            }
            float top = ViewInfoCache.GetLineY(lineNum);
            float bottom = top + ViewInfoCache.GetLineHeight(lineNum);
            // The highlight is inset by EdgeWidth on each side unless the sheet edges are hidden.
            int leftXOffset = HideSheetEdges ? 0 : EdgeWidth;
            return new SKRect(left: XOffset + leftXOffset, top + YOffset, viewWidth + XOffset - leftXOffset, bottom + YOffset);
        }

        #endregion

	}
}
