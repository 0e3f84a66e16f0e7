/*
 * Records text edits as an undo/redo history for one Document, with StartGroup/StopGroup markers
 * that bracket actions so a whole group is undone or redone in one step. Edits arrive through
 * StoreAction with an ActionSource that picks the list: user, automation, auto and redo sources
 * append to the undo list, the undo source appends to the redo list, and system actions are
 * dropped. PerformUndo and PerformRedo pop the newest entry, replay text actions on the Document
 * under the Undo or Redo source, and push inverse group markers onto the opposite list, so a group
 * can move back and forth between the lists. StartGroupingActions and StopGroupingActions must be
 * called in matched pairs, and VerifyListDepth checks that balance before and after each undo and
 * redo. The remaining members update or cut stored entries when the text changes around them.
 */
using System.Text;
using WelreLio.Sys.Logging;
using Keza;
using Keza.Model;


namespace Ixlerio.Model
{
    public class UndoManager
    {
        /// <summary>
        /// Target of every replayed text action, and of the notice sent when the outermost group
        /// closes.
        /// </summary>
        private Document Document;
        /// <summary>
        /// The newest entry is the last node, and a group is stored as StartGroup, its actions,
        /// then StopGroup, so walking backwards meets StopGroup first.
        /// </summary>
        private LinkedList<UndoAction> undoList = new LinkedList<UndoAction>();
        /// <summary>
        /// Receives entries only from StoreAction with ActionSource.Undo, and is cleared by new
        /// user or automation actions.
        /// </summary>
        private LinkedList<UndoAction> redoList = new LinkedList<UndoAction>();
        /// <summary>
        /// Counts StartGroupingActions calls not yet closed. Clear does not reset it.
        /// </summary>
        private int currentGroupDepth = 0;


        public UndoManager(Document document)
        {
            Document = document;
        }

        /// <summary>
        /// True when the list is non-empty; PerformUndo throws otherwise.
        /// </summary>
        public bool CanUndo => undoList.Last != null; 
        public bool CanRedo => redoList.Last != null; 

        public void Clear()
        {
            undoList.Clear();
            redoList.Clear();
        }

        public void ClearRedo()
        {
            redoList.Clear();
        }

        /// <summary>
        /// Undoes the newest entry, or the whole group ending there. The loop counts StopGroup as
        /// -1 and StartGroup as +1 and stops when back at 0. For [Insert a, StartGroup g, Insert b,
        /// StopGroup g] it pops StopGroup (-1), replays Insert b, pops StartGroup (0) and stops,
        /// leaving Insert a. A lone action keeps the depth at 0 and runs once. The verification
        /// requires depth 0, so undo throws while a group is still open.
        /// </summary>
        public void PerformUndo(CursorState cursorState, Action<CursorState> setCursorState)
        {
            if (!CanUndo)
            {
                throw new Exception("Nothing to undo");
            }

            // Ensure group balance to prevent missing actions
            VerifyListDepth(verifyUndoList: true, verifyRedoList: true, expectedUndoDepth: 0);

            int groupDepth = 0;
            do
            {
                UndoAction action = undoList.Last.Value;
                undoList.RemoveLast();

                if (action.UndoActionType == UndoActionType.StartGroup)
                {
                    groupDepth++;
                    // Stored last, so it closes the group on the redo list. The cursor returns to
                    // the state saved with this StartGroup.
                    StoreAction(UndoAction.StopGroup(cursorState, action.GroupId), ActionSource.Undo);
                    setCursorState(action.CursorState);
                }
                else if (action.UndoActionType == UndoActionType.StopGroup)
                {
                    groupDepth--;
                    // Stored first, so on the redo list this StartGroup comes before the replayed
                    // actions, the same shape as on the undo list. It carries the caller's cursor
                    // from before the undo.
                    StoreAction(UndoAction.StartGroup(cursorState, action.GroupId), ActionSource.Undo);
                    setCursorState(action.CursorState);
                }
                else if (action.UndoActionType == UndoActionType.DeleteText)
                {
                    setCursorState(action.CursorState);  // workaround: DeleteText needs the cursor state before it executes. 
                    // Under ActionSource.Undo, anything stored through StoreAction goes to the
                    // redo list.
                    ExecuteAction(action, ActionSource.Undo, cursorState);
                }
                else
                {
                    ExecuteAction(action, ActionSource.Undo, cursorState);
                    // Other actions move the cursor after the edit, so it ends at the state saved
                    // with the action.
                    setCursorState(action.CursorState);
                }
            }
            while (groupDepth != 0);

            // Ensure group balance
            VerifyListDepth(verifyUndoList: true, verifyRedoList: true, expectedUndoDepth: 0);
        }


        /// <summary>
        /// Mirror of PerformUndo over the redo list. Markers and actions use ActionSource.Redo,
        /// which StoreAction appends to the undo list without clearing the remaining redo entries,
        /// so several redos can follow in turn.
        /// </summary>
        public void PerformRedo(CursorState cursorState, Action<CursorState> setCursorState)
        {
            if (!CanRedo)
            {
                throw new Exception("Nothing to redo");
            }

            // Ensure group balance to prevent missing actions
            VerifyListDepth(verifyUndoList: true, verifyRedoList: true, expectedUndoDepth: 0);
            
            int groupDepth = 0;
            do
            {
                UndoAction action = redoList.Last.Value;
                redoList.RemoveLast();

                if (action.UndoActionType == UndoActionType.StartGroup)
                {
                    groupDepth++;
                    // Its matching StartGroup was stored earlier in this loop, so StoreAction's id
                    // lookup succeeds. If nothing was stored in between, the empty-group branch
                    // drops both markers.
                    StoreAction(UndoAction.StopGroup(cursorState, action.GroupId), ActionSource.Redo);
                    setCursorState(action.CursorState);
                }
                else if (action.UndoActionType == UndoActionType.StopGroup)
                {
                    groupDepth--;
                    StoreAction(UndoAction.StartGroup(cursorState, action.GroupId), ActionSource.Redo);
                    setCursorState(action.CursorState);
                }
                else if (action.UndoActionType == UndoActionType.DeleteText)
                {
                    setCursorState(action.CursorState);  // workaround: DeleteText needs the cursor state before it executes. 
                    ExecuteAction(action, ActionSource.Redo, cursorState);
                }
                else
                {
                    ExecuteAction(action, ActionSource.Redo, cursorState);
                    setCursorState(action.CursorState);
                }
            }
            while (groupDepth != 0);

            // Ensure group balance
            VerifyListDepth(verifyUndoList: true, verifyRedoList: true, expectedUndoDepth: 0); 
        }

        /// <summary>
        /// Walks a list from newest to oldest, adding 1 per StartGroup and subtracting 1 per
        /// StopGroup. A balanced list sums to 0 and each open group adds 1. For [StartGroup a,
        /// Insert, StopGroup a, StartGroup b] the walk gives 1, 0, 1, so the result is 1. The undo
        /// list must match expectedUndoDepth and the redo list must reach 0; a mismatch is logged
        /// and thrown with a trace of group ids.
        /// </summary>
        internal void VerifyListDepth(bool verifyUndoList, bool verifyRedoList, int expectedUndoDepth = 0)
        {
            int groupDepth = 0;
            // Shared by both walks, so a redo failure message can also carry the undo-list trace.
            StringBuilder isbGroupIds = new StringBuilder();
            if (verifyUndoList)
            {
                for (var a = undoList.Last; a != null; a = a.Previous)
                {
                    if (a.Value.UndoActionType == UndoActionType.StartGroup)
                    {
                        groupDepth++;
                        // Depth goes negative while walking back through closed groups, hence
                        // Math.Abs; the number of > or < marks shows the nesting level.
                        isbGroupIds.Append(new string('>', Math.Abs(groupDepth))); 
                        isbGroupIds.Append(a.Value.GroupId + "\n");
                    }
                    else if (a.Value.UndoActionType == UndoActionType.StopGroup)
                    {
                        groupDepth--;
                        isbGroupIds.Append(new string('<', Math.Abs(groupDepth)));
                        isbGroupIds.Append(a.Value.GroupId + "\n");
                    }
                }

                if (groupDepth != expectedUndoDepth)
                {
                    logger.Error(LogMessage.Create($"Undo list group depth is wrong. groupDepth: {groupDepth} - expected {expectedUndoDepth}. GroupIds:\n{isbGroupIds}"));
                    throw new Exception($"Undo list group depth is wrong. groupDepth: {groupDepth} - expected {expectedUndoDepth}. GroupIds:\n{isbGroupIds}");
                }
            }

            if (verifyRedoList)
            {
                groupDepth = 0;
                for (var a = redoList.Last; a != null; a = a.Previous)
                {
                    if (a.Value.UndoActionType == UndoActionType.StartGroup)
                    {
                        groupDepth++;
                        isbGroupIds.Append(new string('>', Math.Abs(groupDepth)));
                        isbGroupIds.Append(a.Value.GroupId + "\n");
                    }
                    else if (a.Value.UndoActionType == UndoActionType.StopGroup)
                    {
                        groupDepth--;
                        isbGroupIds.Append(new string('<', Math.Abs(groupDepth)));
                        isbGroupIds.Append(a.Value.GroupId + "\n");
                    }
                }

                if (groupDepth != 0)
                {
                    logger.Error(LogMessage.Create($"Redo list group depth is wrong. groupDepth: {groupDepth} - expected {0}. GroupIds:\n{isbGroupIds}"));
                    throw new Exception($"Redo list group depth is wrong. groupDepth: {groupDepth} - expected {0}. GroupIds:\n{isbGroupIds}");
                }
            }
        }

        /// <summary>
        /// Replays one text action on the Document. The callers handle group markers, and any other
        /// type throws.
        /// </summary>
        private TextPosition ExecuteAction(UndoAction action, ActionSource actionSource, CursorState cursorState)
        {
            if (action.UndoActionType == UndoActionType.InsertText)
            {
                return Document.InsertText(action.Position, action.TextToInsert, actionSource, cursorState, out _, out _, false, false);
            }
            else if (action.UndoActionType == UndoActionType.DeleteText)
            {
                Document.DeleteText(action.Position, action.DeleteLength, actionSource, cursorState, out _);
                return action.Position;
            }
            else
            {
                throw new Exception($"Invalid undo action type {action.UndoActionType}");
            }
        }

        /// <summary>
        /// Never merges; merging is reached only through StartGroupingActions.
        /// </summary>
        public void StoreAction(UndoAction action, ActionSource actionSource)
        {
            StoreAction(action, actionSource, false);
        }

        /// <summary>
        /// Routes an action to a list by source. Merging is allowed only for a user StartGroup. The
        /// marker is inserted before the newest finished action or group, which then becomes the
        /// group's first member, and it takes over that entry's cursor state. For example, [Insert
        /// a] plus a merged StartGroup g, Insert b and StopGroup g becomes [StartGroup g, Insert a,
        /// Insert b, StopGroup g], undone in one step.
        /// </summary>
        private void StoreAction(UndoAction action, ActionSource actionSource, bool mergeWithPreviousAction)
        {
            if (mergeWithPreviousAction)
            {
                if (action.UndoActionType != UndoActionType.StartGroup || actionSource != ActionSource.User)
                {
                    throw new InvalidOperationException("Can't merge non-group with previous action");
                }
            }

            if (action.UndoActionType == UndoActionType.StopGroup && actionSource != ActionSource.Undo)
            {
                // A StopGroup from any source except Undo needs a StartGroup with the same id in
                // the undo list. This also guarantees the list is non-empty when the empty-group
                // branch reads its last node.
                if (undoList.Count(a => a.UndoActionType == UndoActionType.StartGroup && a.GroupId == action.GroupId) == 0)
                {
                    throw new Exception("No matching StartGroup found with id " + action.GroupId);
                }
            }

            switch (actionSource)
            {
                case ActionSource.User:
                case ActionSource.Automation:
                case ActionSource.Auto:
                case ActionSource.Redo:
                    // Null when the list is empty or ends in an open StartGroup; a merge then
                    // falls through to a plain append.
                    LinkedListNode<UndoAction> previousAction = FindPreviousUndoActionOrGroup(undoList);
                    if (mergeWithPreviousAction && previousAction != null)
                    {
                        action.CursorState = previousAction.Value.CursorState;
                        undoList.AddBefore(previousAction, action);
                    }
                    else if (action.UndoActionType == UndoActionType.StopGroup && undoList.Last.Value.UndoActionType == UndoActionType.StartGroup)
                    {
                        // Empty group - remove it
                        undoList.RemoveLast();
                    }
                    else
                    {
                        undoList.AddLast(action);
                    }
                    
                    // Only new user or automation actions invalidate redo; Auto and Redo keep the
                    // redo history.
                    if (actionSource == ActionSource.User || actionSource == ActionSource.Automation)
                    {
                        redoList.Clear();
                    }
                    break;
                case ActionSource.Undo:
                    // Undo-sourced entries, including inverse markers from PerformUndo, become the
                    // redo history. The StartGroup check above is skipped for them.
                    redoList.AddLast(action);
                    break;

                case ActionSource.System:
                    // ignore (lifecycle actions)
                    break;
                default:
                    throw new Exception("Invalid action source");
            }
        }

        /// <summary>
        /// Walks back from the newest node with a depth count (+1 StartGroup, -1 StopGroup) and
        /// returns the first node where the count is 0. That is either a trailing plain action or
        /// the StartGroup that closes a trailing finished group. Returns null as soon as the count
        /// turns positive, meaning the list ends in an open group, and also for an empty list.
        /// </summary>
        private static LinkedListNode<UndoAction> FindPreviousUndoActionOrGroup(LinkedList<UndoAction> list)
        {
            int groupDepth = 0;
            for (var i = list.Last; i != null; i = i.Previous)
            {
                if (i.Value.UndoActionType == UndoActionType.StartGroup)
                {
                    groupDepth++;
                }
                else if (i.Value.UndoActionType == UndoActionType.StopGroup)
                {
                    groupDepth--;
                }

                if (groupDepth > 0)
                {
                    return null;
                }
                if (groupDepth == 0)
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens a group as a user action and counts it. Merging pulls the preceding entry into
        /// this group.
        /// </summary>
        internal void StartGroupingActions(CursorState cursorState, string id, bool mergeWithPreviousAction = false)
        {
            StoreAction(UndoAction.StartGroup(cursorState, id), ActionSource.User, mergeWithPreviousAction);
            currentGroupDepth++;
        }

        /// <summary>
        /// StoreAction throws first if no StartGroup with this id is in the undo list. When the
        /// count returns to 0, the Document is told the outermost group has finished.
        /// </summary>
        internal void StopGroupingActions(CursorState cursorState, string id)
        {
            StoreAction(UndoAction.StopGroup(cursorState, id), ActionSource.User);
            currentGroupDepth--;

            if (currentGroupDepth < 0)
            {
                throw new Exception("Negative undo group depth. StopGroupingActions called without matching StartGroupingActions");
            }
            if (currentGroupDepth == 0)
            {
                Document.FinishedGroupingUndoActions();
            }
        }

        internal bool IsGroupingActive => currentGroupDepth > 0;

        /// <summary>
        /// Returns the id of the innermost group still open in the undo list. It walks back until
        /// the StartGroup count exceeds the StopGroup count. For [StartGroup a, StartGroup b,
        /// Insert, StopGroup b, Insert] the depth is -1 at b's StopGroup, 0 at b's StartGroup and 1
        /// at a's, so the result is "a". Returns null when every group is closed. It reads the
        /// list, not currentGroupDepth.
        /// </summary>
        internal string ActiveGroup
        {
            get
            {
                int groupDepth = 0;
                for (var a = undoList.Last; a != null; a = a.Previous)
                {
                    if (a.Value.UndoActionType == UndoActionType.StopGroup)
                    {
                        groupDepth--;
                    }
                    else if (a.Value.UndoActionType == UndoActionType.StartGroup)
                    {
                        groupDepth++;
                        if (groupDepth > 0)
                        {
                            return a.Value.GroupId;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True if any entry in either list reports a position in the range; stops at the first
        /// hit.
        /// </summary>
        internal bool ContainsActionsInRange(TextPosition start, TextPosition end)
        {
            foreach (var a in undoList)
            {
                if (a.IsPositionInRange(start, end))
                {
                    return true;
                }
            }

            foreach (var a in redoList)
            {
                if (a.IsPositionInRange(start, end))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes start and deltaLines to every entry in both lists; each entry decides whether it
        /// is affected.
        /// </summary>
        internal void AdjustActionsAfter(TextPosition start, int deltaLines)
        {
            foreach (var a in undoList)
            {
                a.AdjustIfPositionAfter(start, deltaLines);
            }
            foreach (var a in redoList)
            {
                a.AdjustIfPositionAfter(start, deltaLines);
            }
        }

        /// <summary>
        /// Applies the same range cut to each list on its own.
        /// </summary>
        internal void ClearActionsStartingInRange(TextPosition start, TextPosition end)
        {
            ClearActionsStartingInRange(undoList, start, end);
            ClearActionsStartingInRange(redoList, start, end);
        }

        /// <summary>
        /// Finds the newest entry that reports a position in range and drops it along with
        /// everything older. If that entry lies inside a group, the cut starts where the backward
        /// walk entered the outermost enclosing group, so the group goes whole. For [Insert x,
        /// StartGroup g, Insert y, StopGroup g, Insert z] with only Insert y in range, the walk
        /// marks StopGroup g at depth -1, then finds Insert y. It removes StopGroup g and
        /// everything older, keeping Insert z.
        /// </summary>
        private void ClearActionsStartingInRange(LinkedList<UndoAction> list, TextPosition start, TextPosition end)
        {
            int groupDepth = 0;
            LinkedListNode<UndoAction> previousGroupStart = null;
            LinkedListNode<UndoAction> clearStartingAt = null;
            for (var i = list.Last; i != null; i = i.Previous)
            {
                var action = i.Value;
                var savedGroupDepth = groupDepth;
                if (action.UndoActionType == UndoActionType.StartGroup)
                {
                    groupDepth++;
                }
                else if (action.UndoActionType == UndoActionType.StopGroup)
                {
                    groupDepth--;
                }

                // Remembers the node where the depth first leaves 0 while walking back, which is
                // the newest edge of an outermost group.
                if (savedGroupDepth != groupDepth && savedGroupDepth == 0)
                {
                    previousGroupStart = i;
                }
                // The walk has left the group, so later hits are treated as top-level entries.
                if (groupDepth == 0)
                {
                    previousGroupStart = null;
                }
                if (action.IsPositionInRange(start, end))
                {
                    if (previousGroupStart != null)
                    {
                        clearStartingAt = previousGroupStart;
                        break;
                    }
                    else
                    {
                        clearStartingAt = i;
                        break;
                    }
                }
            }

            if (clearStartingAt != null)
            {
                ClearListStartingAt(list, clearStartingAt);
            }
        }

        /// <summary>
        /// Removes clearStartingAt and every older node, keeping the newer ones. If it is the last
        /// node, the whole list is cleared. Otherwise its successor stays as an anchor, and the
        /// node before it is removed until none is left.
        /// </summary>
        private void ClearListStartingAt(LinkedList<UndoAction> list, LinkedListNode<UndoAction> clearStartingAt)
        {
            var curNode = clearStartingAt.Next;
            if (curNode == null)
            {
                list.Clear(); 
                return;
            }
            while (curNode.Previous != null)
            {
                list.Remove(curNode.Previous);
            }
        }

        /// <summary>
        /// Used by VerifyListDepth to log a balance failure before throwing.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("Ixlerio.Model.UndoManager");
    }
}
