/*
 * Handles the dialog's editing actions: inline edits to the script parameters and changes to the
 * tree of instruction blocks (Text, If, ElseIf and Else). Parameter editors change
 * `_parameters[index]` in place, keeping a backup so an edit can be cancelled, and each change
 * calls RefreshCodeEditorFromModel and then StateHasChanged. Block changes find the sibling list
 * through GetContainingList, then check a copy of it with AiScriptBlockSequence before changing
 * the real list. A shown move or delete of an If also carries or removes the ElseIf and Else
 * blocks after it. Drag handlers share the `_draggedBlockId`, `_dropTargetBlockId`, `_dropAbove`,
 * `_dropAtEnd` and `_isDropValid` fields: drag-over handlers set them, drop handlers read them,
 * and ResetDragState or OnDragEnd clears them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{
    // ── UI helpers ──────────────────────────────────────────────────────

    private void CancelParameterEdit()
    {
        // The index check means a call with no edit open (index -1) skips the rollback and only
        // clears state. A parameter added for this edit is removed outright. An existing one gets
        // its backup object put back in its slot, which drops every change made in place since the
        // edit began.
        if (_editingParameterIndex >= 0 && _editingParameterIndex < _parameters.Count)
        {
            if (_isEditingNewParameter)
            {
                _parameters.RemoveAt(_editingParameterIndex);
            }
            else if (_editingParameterBackup != null)
            {
                _parameters[_editingParameterIndex] = _editingParameterBackup;
            }
        }

        // All three edit fields are cleared together, so a later cancel cannot roll back or remove
        // anything.
        _editingParameterIndex = -1;
        _editingParameterBackup = null;
        _isEditingNewParameter = false;
        RefreshCodeEditorFromModel();
        StateHasChanged();
    }

    /// <summary>
    /// The field editors below have already written each change into `_parameters[index]`. Saving
    /// only ends the edit and drops the backup, so the changes stay.
    /// </summary>
    private void SaveParameterEdit()
    {
        _editingParameterIndex = -1;
        _editingParameterBackup = null;
        _isEditingNewParameter = false;
        RefreshCodeEditorFromModel();
        StateHasChanged();
    }

    private void RemoveParameter(int index)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            _parameters.RemoveAt(index);
            // Removing the edited parameter ends editing. Removing one before it shifts the edited
            // index down.
            if (index == _editingParameterIndex)
            {
                _editingParameterIndex = -1;
                _editingParameterBackup = null;
                _isEditingNewParameter = false;
            }
            else if (index < _editingParameterIndex)
                _editingParameterIndex--;
            // This clears any edit index that no longer points inside the shortened list. An index
            // of -1 never matches, because the count is never negative.
            if (_editingParameterIndex >= _parameters.Count)
                _editingParameterIndex = -1;
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    /// <summary>
    /// The id is sanitized before it is stored. Conditions that used the old id are renamed to the
    /// new one, so If and ElseIf blocks keep pointing at this parameter.
    /// </summary>
    private void UpdateParameterId(int index, string value)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            var oldId = _parameters[index].Id;
            var newId = SanitizeParameterId(value);
            _parameters[index].Id = newId;

            // Only If and ElseIf blocks carry conditions, so every other block returned by
            // GetAllBlocks is skipped.
            foreach (var block in GetAllBlocks().Where(b => b.Type == InstructionBlockType.If || b.Type == InstructionBlockType.ElseIf))
            {
                UpdateConditionParameterId(block.Condition, oldId, newId);
            }

            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Walks a condition tree. A compound node only recurses into its SubConditions, and its own
    /// ParameterId is never rewritten. A leaf is renamed only when its id matches oldId exactly
    /// (ordinal, case-sensitive). A null condition or null SubConditions list ends the walk
    /// quietly.
    /// </summary>
    private void UpdateConditionParameterId(EditorCondition? condition, string oldId, string newId)
    {
        if (condition == null)
            return;

        if (condition.IsCompound)
        {
            if (condition.SubConditions != null)
            {
                foreach (var subCondition in condition.SubConditions)
                {
                    UpdateConditionParameterId(subCondition, oldId, newId);
                }
            }
            return;
        }

        if (string.Equals(condition.ParameterId, oldId, StringComparison.Ordinal))
        {
            condition.ParameterId = newId;
        }
    }

    private void UpdateParameterLabel(int index, string value)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            _parameters[index].Label = value;
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    private void UpdateParameterType(int index, string value)
    {
        // A string that does not name a ScriptParameterType is ignored, with no refresh and no
        // re-render.
        if (index >= 0 && index < _parameters.Count && Enum.TryParse<ScriptParameterType>(value, out var parsedType))
        {
            _parameters[index].Type = parsedType;
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    private void UpdateParameterOptions(int index, string value)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            // Splits on commas, trims each piece and drops empty ones. For example "a, b,,c "
            // becomes [a, b, c], and an empty input gives an empty list. Duplicates are kept.
            _parameters[index].Options = value.Split(',').Select(o => o.Trim()).Where(o => !string.IsNullOrEmpty(o)).ToList();
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    private void UpdateParameterDefaultValue(int index, string value)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            _parameters[index].DefaultValue = value;
            // Preview values are updated as well, since they can depend on the parameters'
            // defaults.
            UpdatePreviewValuesForParameters();
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    private void UpdateParameterPlaceholder(int index, string value)
    {
        if (index >= 0 && index < _parameters.Count)
        {
            _parameters[index].Placeholder = value;
            RefreshCodeEditorFromModel();
            StateHasChanged();
        }
    }

    // ── Block management ────────────────────────────────────────────────

    private void AddCondition()
    {
        // Adding a condition means appending a new If block.
        AddIfBlock();
    }

    private void AddIfBlock()
    {
        // The new condition uses the first parameter from GetFirstConditionableParam with the
        // Equals operator and that parameter's default value. With no such parameter, the block
        // starts with a null Condition.
        var firstParam = GetFirstConditionableParam();
        var ifBlock = new EditorBlock
        {
            Type = InstructionBlockType.If,
            Condition = firstParam is not null ? new EditorCondition
            {
                Operator = ConditionOperator.Equals,
                ParameterId = firstParam.Id,
                Value = GetDefaultConditionValue(firstParam)
            } : null
        };
        // Each new If gets one empty Text child, so its body has content from the start. The block
        // is appended to the top-level `_blocks` with no Parent.
        var textChild = new EditorBlock { Type = InstructionBlockType.Text, Text = "", Parent = ifBlock };
        ifBlock.Children.Add(textChild);
        // As on every structural change here, `_editorInitialized` is cleared after the tree is
        // changed.
        _blocks.Add(ifBlock);
        _editorInitialized = false;
        StateHasChanged();
    }

    private void AddElseIfBlock(EditorBlock ifBlock)
    {
        var firstParam = GetFirstConditionableParam();
        var containingList = GetContainingList(ifBlock);
        if (containingList == null) return;
        var index = containingList.IndexOf(ifBlock);
        if (index < 0) return;

        // Scans past ElseIf blocks that follow the If and stops at the first block of any other
        // type, so the new ElseIf goes after the existing ones but before an Else. For example,
        // [If, ElseIf, Else, Text] with the If at 0 stops at index 2 and becomes [If, ElseIf,
        // ElseIf(new), Else, Text].
        var insertSearch = index + 1;
        while (insertSearch < containingList.Count)
        {
            var block = containingList[insertSearch];
            if (block.Type == InstructionBlockType.ElseIf)
                insertSearch++;
            else if (block.Type == InstructionBlockType.Else)
                break;
            else
                break;
        }

        var elseIfBlock = new EditorBlock
        {
            Type = InstructionBlockType.ElseIf,
            Parent = ifBlock.Parent,
            Condition = firstParam is not null ? new EditorCondition
            {
                Operator = ConditionOperator.Equals,
                ParameterId = firstParam.Id,
                Value = GetDefaultConditionValue(firstParam)
            } : null
        };
        var textChild = new EditorBlock { Type = InstructionBlockType.Text, Text = "", Parent = elseIfBlock };
        elseIfBlock.Children.Add(textChild);
        containingList.Insert(insertSearch, elseIfBlock);
        _editorInitialized = false;
        StateHasChanged();
    }

    private void AddElseBlock(EditorBlock ifBlock)
    {
        var containingList = GetContainingList(ifBlock);
        if (containingList == null) return;
        var index = containingList.IndexOf(ifBlock);
        if (index < 0) return;

        // Same scan as AddElseIfBlock, but finding an Else ends the method, so a chain never gets
        // a second Else. For example, [If, ElseIf, Text] inserts the Else at index 2, before the
        // Text.
        var insertSearch = index + 1;
        while (insertSearch < containingList.Count)
        {
            var block = containingList[insertSearch];
            if (block.Type == InstructionBlockType.ElseIf)
                insertSearch++;
            else if (block.Type == InstructionBlockType.Else)
                return;
            else
                break;
        }

        var elseBlock = new EditorBlock
        {
            Type = InstructionBlockType.Else,
            Parent = ifBlock.Parent
        };
        var textChild = new EditorBlock { Type = InstructionBlockType.Text, Text = "", Parent = elseBlock };
        elseBlock.Children.Add(textChild);
        containingList.Insert(insertSearch, elseBlock);
        _editorInitialized = false;
        StateHasChanged();
    }

    private void AddTextBlockToParent(EditorBlock parent)
    {
        // Appends to the end of the parent's children without a sequence check.
        var textBlock = new EditorBlock { Type = InstructionBlockType.Text, Text = "", Parent = parent };
        parent.Children.Add(textBlock);
        _editorInitialized = false;
        StateHasChanged();
    }

    /// <summary>
    /// True only when an Else comes directly after the If, or after an unbroken run of ElseIf
    /// blocks. Any other block ends the chain first.
    /// </summary>
    private bool HasElseInChain(EditorBlock ifBlock)
    {
        var containingList = GetContainingList(ifBlock);
        if (containingList == null) return false;
        var index = containingList.IndexOf(ifBlock);
        if (index < 0) return false;

        for (int i = index + 1; i < containingList.Count; i++)
        {
            var block = containingList[i];
            if (block.Type == InstructionBlockType.ElseIf) continue;
            if (block.Type == InstructionBlockType.Else) return true;
            break;
        }
        return false;
    }

    private bool IsFollowedByChainBlock(EditorBlock block)
    {
        // Only If and ElseIf blocks can have a following branch, and a block at the end of its
        // list has nothing after it. Other cases go to AiScriptBlockSequence on the list's block
        // types.
        if (block.Type != InstructionBlockType.If && block.Type != InstructionBlockType.ElseIf)
            return false;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return false;

        var index = containingList.IndexOf(block);
        if (index < 0 || index >= containingList.Count - 1)
            return false;

        return AiScriptBlockSequence.IsFollowedByChainBlock(GetBlockTypeSequence(containingList), index);
    }

    private bool IsPrecededByChainBlock(EditorBlock block)
    {
        // Only ElseIf and Else blocks can follow a branch, and a block at index 0 has nothing
        // before it.
        if (block.Type != InstructionBlockType.ElseIf && block.Type != InstructionBlockType.Else)
            return false;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return false;

        var index = containingList.IndexOf(block);
        if (index <= 0)
            return false;

        return AiScriptBlockSequence.IsPrecededByChainBlock(GetBlockTypeSequence(containingList), index);
    }


    private void HideAllBlockMenus()
    {
        foreach (var menuRef in _blockMenuRefs.Values)
        {
            // Null menu references are skipped.
            menuRef?.HideMenu();
        }
    }

    /// <summary>
    /// Every menu and drag action awaits this first, so text typed in the page is copied into each
    /// Text block's model before blocks are rearranged. Blocks under a collapsed ancestor are
    /// skipped and keep their stored Text.
    /// </summary>
    private async Task SyncTextBlocksFromDomAsync()
    {
        foreach (var block in GetAllTextBlocks())
        {
            if (IsInsideCollapsedParent(block))
                continue;
            // The text is read by block Id through a script call. A null result is stored as an
            // empty string.
            var value = await this.VulcanJS.AiChatUtilsInvokeAsync<string>("getScriptEditorBlockText", block.Id);
            block.Text = value ?? "";
        }
    }

    private bool IsInsideCollapsedParent(EditorBlock block)
    {
        // Checks ancestors only, not the block itself. A block is in a collapsed parent if any
        // block on its Parent chain has its Id in `_collapsedBlocks`.
        var ancestor = block.Parent;
        while (ancestor != null)
        {
            if (_collapsedBlocks.Contains(ancestor.Id))
                return true;
            ancestor = ancestor.Parent;
        }
        return false;
    }

    private int GetInsertIndexAfterBlock(EditorBlock block, List<EditorBlock> containingList)
    {
        var index = containingList.IndexOf(block);
        if (index < 0)
            return -1;

        // Returns -1 when the block is not in the list. Otherwise AiScriptBlockSequence picks the
        // index from the block types, so the new block can land past the whole chain that follows.
        return AiScriptBlockSequence.GetInsertIndexAfterBlock(GetBlockTypeSequence(containingList), index);
    }

    private bool TryInsertBlockAfter(EditorBlock block, EditorBlock newBlock)
    {
        var containingList = GetContainingList(block);
        if (containingList == null)
            return false;

        var insertIndex = GetInsertIndexAfterBlock(block, containingList);
        if (insertIndex < 0)
            return false;

        // The new block gets the anchor's Parent before the check, since it becomes the anchor's
        // sibling.
        newBlock.Parent = block.Parent;
        // The insert is tried on a copy first. The real list is changed only if the resulting
        // sequence is valid, so a rejected insert leaves the tree as it was.
        var candidate = new List<EditorBlock>(containingList);
        candidate.Insert(insertIndex, newBlock);
        if (!IsValidBlockSequence(candidate))
            return false;

        containingList.Insert(insertIndex, newBlock);
        _editorInitialized = false;
        return true;
    }

    private async Task InsertTextBlockAfterAsync(string afterBlockId)
    {
        HideAllBlockMenus();
        await SyncTextBlocksFromDomAsync();

        var afterBlock = FindBlockById(afterBlockId);
        if (afterBlock == null)
            return;

        // No Parent is set here because TryInsertBlockAfter sets it. When the insert is rejected,
        // the new block is dropped and nothing is re-rendered.
        var textBlock = new EditorBlock { Type = InstructionBlockType.Text, Text = "" };
        if (!TryInsertBlockAfter(afterBlock, textBlock))
            return;

        StateHasChanged();
    }

    private async Task InsertIfBlockAfterAsync(string afterBlockId)
    {
        HideAllBlockMenus();
        await SyncTextBlocksFromDomAsync();

        var firstParam = GetFirstConditionableParam();
        var afterBlock = FindBlockById(afterBlockId);
        if (afterBlock == null)
            return;

        var ifBlock = new EditorBlock
        {
            Type = InstructionBlockType.If,
            Condition = firstParam is not null ? new EditorCondition
            {
                Operator = ConditionOperator.Equals,
                ParameterId = firstParam.Id,
                Value = GetDefaultConditionValue(firstParam)
            } : null
        };
        var textChild = new EditorBlock { Type = InstructionBlockType.Text, Text = "", Parent = ifBlock };
        ifBlock.Children.Add(textChild);

        // As with a new If from AddIfBlock, this block comes with a default condition and an empty
        // Text child before it is placed.
        if (!TryInsertBlockAfter(afterBlock, ifBlock))
            return;

        StateHasChanged();
    }

    private async Task MoveBlockUpAsync(string blockId)
    {
        HideAllBlockMenus();
        await SyncTextBlocksFromDomAsync();

        var block = FindBlockById(blockId);
        if (block == null)
            return;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return;

        var index = containingList.IndexOf(block);
        // A block already first in its list cannot move up.
        if (index <= 0)
            return;

        // The target lies before the source, so TryMoveBlock does not adjust the index. When the
        // block is an If, its ElseIf and Else blocks move with it. For example, [Text, If, ElseIf]
        // with the If at 1 becomes [If, ElseIf, Text].
        var insertIndex = index - 1;
        if (!TryMoveBlock(block, containingList, insertIndex, block.Parent))
            return;

        StateHasChanged();
    }

    private async Task MoveBlockDownAsync(string blockId)
    {
        HideAllBlockMenus();
        await SyncTextBlocksFromDomAsync();

        var block = FindBlockById(blockId);
        if (block == null)
            return;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return;

        var index = containingList.IndexOf(block);
        if (index < 0)
            return;

        // An If moves with its whole conditional chain, so the step down must pass over the entire
        // chain, not just the If.
        var chainSize = 1;
        if (block.Type == InstructionBlockType.If)
        {
            var chain = GetConditionalChain(block);
            chainSize = chain.Count;
        }

        // Nothing follows the chain, so there is nothing to move past.
        if (index + chainSize >= containingList.Count)
            return;

        // TryMoveBlock subtracts the chain length again because the source comes before the
        // target. With [If, ElseIf, T1, T2] and a two-block chain, the index is 0+2+1 = 3, minus 2
        // gives 1, and the result is [T1, If, ElseIf, T2], so the chain steps over one block.
        var insertIndex = index + chainSize + 1;
        if (!TryMoveBlock(block, containingList, insertIndex, block.Parent))
            return;

        StateHasChanged();
    }

    private async Task DeleteBlockAsync(string blockId)
    {
        HideAllBlockMenus();
        await SyncTextBlocksFromDomAsync();

        var block = FindBlockById(blockId);
        if (block == null)
            return;

        // The last Text block across the whole tree is never deleted.
        if (block.Type == InstructionBlockType.Text && GetAllTextBlocks().Count() <= 1)
            return;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return;

        // Deleting an If also removes the ElseIf and Else blocks right after it. They shift into
        // the same index as each is removed, so the loop keeps checking one slot until another
        // kind of block, or the end of the list, is reached.
        if (block.Type == InstructionBlockType.If)
        {
            var index = containingList.IndexOf(block);
            containingList.RemoveAt(index);

            while (index < containingList.Count)
            {
                var currentBlock = containingList[index];
                if (currentBlock.Type == InstructionBlockType.ElseIf || currentBlock.Type == InstructionBlockType.Else)
                    containingList.RemoveAt(index);
                else
                    break;
            }
        }
        else
        {
            // Other block types are removed on their own, with no sequence check, together with
            // any children they hold.
            containingList.Remove(block);
        }

        _editorInitialized = false;
        StateHasChanged();
    }

    /// <summary>
    /// Text is synced before the drag begins, so the model holds the current text when the drop
    /// rebuilds the blocks.
    /// </summary>
    private async Task OnDragStartAsync(string blockId)
    {
        await SyncTextBlocksFromDomAsync();
        _draggedBlockId = blockId;
    }

    /// <summary>
    /// Unlike OnDragEnd, this also marks the drop as valid again and clears `_editorInitialized`,
    /// which drop handlers need after the tree may have changed.
    /// </summary>
    private void ResetDragState()
    {
        _draggedBlockId = null;
        _dropTargetBlockId = null;
        _dropAtEnd = false;
        _isDropValid = true;
        _editorInitialized = false;
        StateHasChanged();
    }

    /// <summary>
    /// Returns CSS class pairs that color the drop indicator's before and after pseudo-elements:
    /// the danger accent when the drop is invalid, the primary accent otherwise.
    /// </summary>
    private string GetDropIndicatorColor()
    {
        if (!_isDropValid)
            return "before:bg-vapp-accent-danger after:bg-vapp-accent-danger";
        return "before:bg-vapp-accent-primary after:bg-vapp-accent-primary";
    }

    private bool IsValidMovePosition(EditorBlock blockToMove, List<EditorBlock> targetList, int insertIndex, EditorBlock? newParent)
    {
        var containingList = GetContainingList(blockToMove);
        if (containingList == null)
            return false;

        // An If is judged together with its chain, as it would move.
        var chainToMove = new List<EditorBlock> { blockToMove };
        if (blockToMove.Type == InstructionBlockType.If)
            chainToMove = GetConditionalChain(blockToMove);

        // A block cannot move into itself or into any of its own descendants, because that would
        // make a cycle in the tree.
        if (newParent != null)
        {
            if (chainToMove.Contains(newParent))
                return false;

            foreach (var chainBlock in chainToMove)
            {
                if (IsDescendantOf(newParent, chainBlock))
                    return false;
            }
        }

        // The move is acted out on copies. Within one list the chain is removed first, and if it
        // sat before the target the index is moved back by the chain length. For example, moving a
        // two-block chain from index 1 of [A, If, ElseIf, B] to index 4 gives 2, so the result is
        // [A, B, If, ElseIf].
        var candidate = new List<EditorBlock>(targetList);
        var candidateIndex = insertIndex;

        if (containingList == targetList)
        {
            var sourceStart = containingList.IndexOf(blockToMove);
            foreach (var b in chainToMove)
                candidate.Remove(b);
            if (sourceStart < insertIndex)
                candidateIndex -= chainToMove.Count;
        }

        // The index is clamped into the list range, so a drop past the end appends.
        candidateIndex = Math.Max(0, Math.Min(candidateIndex, candidate.Count));
        for (var i = 0; i < chainToMove.Count; i++)
            candidate.Insert(candidateIndex + i, chainToMove[i]);

        if (!IsValidBlockSequence(candidate))
            return false;

        // A move between lists must also leave the source list valid. For example, taking a lone
        // If out from before its ElseIf would strand that ElseIf.
        if (containingList != targetList)
        {
            var sourceCandidate = new List<EditorBlock>(containingList);
            foreach (var b in chainToMove)
                sourceCandidate.Remove(b);

            if (!IsValidBlockSequence(sourceCandidate))
                return false;
        }

        return true;
    }

    private bool IsValidBlockSequence(List<EditorBlock> blocks)
    {
        return AiScriptBlockSequence.IsValidBlockSequence(GetBlockTypeSequence(blocks));
    }

    private bool TryMoveBlock(EditorBlock block, List<EditorBlock> targetList, int insertIndex, EditorBlock? newParent)
    {
        // The move is checked before any change, then repeated on the real lists with the same
        // index math as the check.
        if (!IsValidMovePosition(block, targetList, insertIndex, newParent))
            return false;

        var containingList = GetContainingList(block);
        if (containingList == null)
            return false;

        var chain = new List<EditorBlock> { block };
        if (block.Type == InstructionBlockType.If)
            chain = GetConditionalChain(block);

        var candidateIndex = insertIndex;
        if (containingList == targetList)
        {
            var sourceStart = containingList.IndexOf(block);
            if (sourceStart < insertIndex)
                candidateIndex -= chain.Count;
        }

        // The chain is removed by reference first, so a move within one list then inserts at the
        // adjusted index.
        foreach (var b in chain)
            containingList.Remove(b);

        for (var i = 0; i < chain.Count; i++)
        {
            // Every moved block is reparented to newParent. Null means the top-level list.
            chain[i].Parent = newParent;
            targetList.Insert(candidateIndex + i, chain[i]);
        }
        _editorInitialized = false;
        return true;
    }

    private void OnDragEnd()
    {
        _draggedBlockId = null;
        _dropTargetBlockId = null;
        _dropAtEnd = false;
        StateHasChanged();
    }

    private void OnDragOver(string blockId, bool above)
    {
        // Hovering over nothing, or over the dragged block itself, leaves the current target as it
        // is.
        if (_draggedBlockId == null || _draggedBlockId == blockId)
            return;

        _dropTargetBlockId = blockId;
        _dropAbove = above;
        _dropAtEnd = false;
        _isDropValid = CheckDropValidity();
        StateHasChanged();
    }

    private bool CheckDropValidity()
    {
        if (_draggedBlockId == null)
            return false;

        var draggedBlock = FindBlockById(_draggedBlockId);
        if (draggedBlock == null)
            return false;

        // A target id has one of three forms. It is either a block id (insert above or below that
        // block), or "end-" plus a parent id (append to that parent's children). With no target
        // id, `_dropAtEnd` means append to the top-level list.
        if (_dropTargetBlockId != null && !_dropTargetBlockId.StartsWith("end-"))
        {
            var targetBlock = FindBlockById(_dropTargetBlockId);
            if (targetBlock == null || draggedBlock == targetBlock)
                return false;

            var targetList = GetContainingList(targetBlock);
            if (targetList == null)
                return false;

            var targetIndex = targetList.IndexOf(targetBlock);
            var insertIndex = _dropAbove ? targetIndex : targetIndex + 1;
            return IsValidMovePosition(draggedBlock, targetList, insertIndex, targetBlock.Parent);
        }
        else if (_dropTargetBlockId != null && _dropTargetBlockId.StartsWith("end-"))
        {
            // Removes the four-character "end-" prefix to get the parent id.
            var parentId = _dropTargetBlockId.Substring(4);
            var parentBlock = FindBlockById(parentId);
            if (parentBlock == null)
                return false;
            if (draggedBlock == parentBlock || IsDescendantOf(parentBlock, draggedBlock))
                return false;
            return IsValidMovePosition(draggedBlock, parentBlock.Children, parentBlock.Children.Count, parentBlock);
        }
        else if (_dropAtEnd)
        {
            // Appending at the top level means the moved blocks get no parent.
            return IsValidMovePosition(draggedBlock, _blocks, _blocks.Count, null);
        }

        return false;
    }

    private void OnDragOverEnd()
    {
        if (_draggedBlockId == null)
            return;

        _dropTargetBlockId = null;
        _dropAtEnd = true;
        _isDropValid = CheckDropValidity();
        StateHasChanged();
    }

    private void OnDrop()
    {
        // Handles only drops on a block. A drop at an end position goes through OnDropAtEnd or
        // OnDropAtEndOfParent.
        if (_draggedBlockId == null || _dropTargetBlockId == null)
            return;

        var draggedBlock = FindBlockById(_draggedBlockId);
        var targetBlock = FindBlockById(_dropTargetBlockId);

        if (draggedBlock == null || targetBlock == null)
        {
            ResetDragState();
            return;
        }

        if (draggedBlock == targetBlock)
        {
            ResetDragState();
            return;
        }

        var targetList = GetContainingList(targetBlock);
        if (targetList == null)
        {
            ResetDragState();
            return;
        }

        var targetIndex = targetList.IndexOf(targetBlock);
        var insertIndex = _dropAbove ? targetIndex : targetIndex + 1;
        // A rejected move leaves the tree as it was. Either way, ResetDragState clears the drag
        // and re-renders.
        TryMoveBlock(draggedBlock, targetList, insertIndex, targetBlock.Parent);
        ResetDragState();
    }

    private void OnDropAtEnd()
    {
        // Acts only when the last hover was over the top-level end area, which set `_dropAtEnd`.
        if (_draggedBlockId == null || !_dropAtEnd)
            return;

        var draggedBlock = FindBlockById(_draggedBlockId);
        if (draggedBlock == null)
        {
            ResetDragState();
            return;
        }

        TryMoveBlock(draggedBlock, _blocks, _blocks.Count, null);
        ResetDragState();
    }

    private void OnDragOverEndOfParent(string parentBlockId)
    {
        if (_draggedBlockId == null)
            return;

        // Encodes the target as "end-" plus the parent id, which CheckDropValidity and
        // OnDropAtEndOfParent read back.
        _dropTargetBlockId = "end-" + parentBlockId;
        _dropAtEnd = false;
        _isDropValid = CheckDropValidity();
        StateHasChanged();
    }

    private void OnDropAtEndOfParent(EditorBlock parentBlock)
    {
        // Drops whose last hover target was not this parent's end area are ignored.
        if (_draggedBlockId == null || _dropTargetBlockId != "end-" + parentBlock.Id)
            return;

        var draggedBlock = FindBlockById(_draggedBlockId);
        if (draggedBlock == null)
        {
            ResetDragState();
            return;
        }

        if (draggedBlock == parentBlock || IsDescendantOf(parentBlock, draggedBlock))
        {
            ResetDragState();
            return;
        }

        TryMoveBlock(draggedBlock, parentBlock.Children, parentBlock.Children.Count, parentBlock);
        ResetDragState();
    }

    /// <summary>
    /// Strict check: only the block's ancestors are compared, so a block is never its own
    /// descendant.
    /// </summary>
    private bool IsDescendantOf(EditorBlock block, EditorBlock potentialAncestor)
    {
        var ancestor = block.Parent;
        while (ancestor != null)
        {
            if (ancestor == potentialAncestor)
                return true;
            ancestor = ancestor.Parent;
        }
        return false;
    }

    private void UpdateBlockConditionParameter(string blockId, string paramId)
    {
        var block = FindBlockById(blockId);
        if (block != null && (block.Type == InstructionBlockType.If || block.Type == InstructionBlockType.ElseIf))
        {
            // A missing condition is created here, so choosing a parameter works on a block that
            // started with none.
            block.Condition ??= new EditorCondition();
            block.Condition.ParameterId = paramId;
            var param = _parameters.FirstOrDefault(p => p.Id == paramId);
            // The value is reset to the new parameter's first option. It becomes an empty string
            // when the parameter has no options or is not found, so an old value never carries
            // over to another parameter.
            block.Condition.Value = param?.Options.FirstOrDefault() ?? "";
            StateHasChanged();
        }
    }

    private void UpdateBlockConditionValue(string blockId, string value)
    {
        var block = FindBlockById(blockId);
        // Blocks with no condition are ignored rather than given one.
        if (block != null && (block.Type == InstructionBlockType.If || block.Type == InstructionBlockType.ElseIf) && block.Condition != null)
        {
            block.Condition.Value = value;
            StateHasChanged();
        }
    }

    private void UpdateSubConditionParameter(string blockId, int index, string paramId)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition?.SubConditions == null)
            return;
        
        // Out-of-range indexes are ignored. As with the top-level condition, choosing a parameter
        // resets the value to its first option.
        if (index >= 0 && index < block.Condition.SubConditions.Count)
        {
            var subCond = block.Condition.SubConditions[index];
            subCond.ParameterId = paramId;
            var param = _parameters.FirstOrDefault(p => p.Id == paramId);
            subCond.Value = param?.Options.FirstOrDefault() ?? "";
            StateHasChanged();
        }
    }

    private void UpdateSubConditionOperator(string blockId, int index, string operatorValue)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition?.SubConditions == null)
            return;
        
        if (index >= 0 && index < block.Condition.SubConditions.Count)
        {
            // An operator name that does not parse is ignored, with no re-render.
            if (Enum.TryParse<ConditionOperator>(operatorValue, out var op))
            {
                block.Condition.SubConditions[index].Operator = op;
                StateHasChanged();
            }
        }
    }

    private void UpdateSubConditionValue(string blockId, int index, string value)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition?.SubConditions == null)
            return;
        
        if (index >= 0 && index < block.Condition.SubConditions.Count)
        {
            block.Condition.SubConditions[index].Value = value;
            StateHasChanged();
        }
    }




    private void UpdateFirstConditionParameter(string blockId, string paramId)
    {
        var block = FindBlockById(blockId);
        if (block?.Condition == null)
            return;

        // A compound condition updates its first sub-condition, and a simple one updates itself. A
        // compound with no sub-conditions changes nothing but still re-renders.
        if (block.Condition.IsCompound)
        {
            if (block.Condition.SubConditions != null && block.Condition.SubConditions.Count > 0)
            {
                var firstCondition = block.Condition.SubConditions[0];
                firstCondition.ParameterId = paramId;
                var param = _parameters.FirstOrDefault(p => p.Id == paramId);
                firstCondition.Value = param?.Options.FirstOrDefault() ?? "";
            }
        }
        else
        {
            block.Condition.ParameterId = paramId;
            var param = _parameters.FirstOrDefault(p => p.Id == paramId);
            block.Condition.Value = param?.Options.FirstOrDefault() ?? "";
        }
        StateHasChanged();
    }
}
