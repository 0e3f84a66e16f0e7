/*
 * Checks and navigates conditional chains in a flat list of block kinds, where an If may be
 * followed by ElseIf blocks and an optional Else. IsValidBlockSequence requires every ElseIf or
 * Else to directly follow an If or ElseIf. The start and end helpers find a chain's bounds, and
 * GetInsertIndexAfterBlock uses them so that inserting after a chain member lands past the whole
 * chain.
 */
using System;
using System.Collections.Generic;
using VulcanShared.Model;

namespace VulcanShared.Services;

internal static class AiScriptBlockSequence
{
    public static bool IsValidBlockSequence(IReadOnlyList<InstructionBlockType>? blocks)
    {
        // A null list counts as valid, and an empty list passes too because the loop never runs.
        if (blocks is null)
            return true;

        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];

            if (block is not (InstructionBlockType.ElseIf or InstructionBlockType.Else))
                continue;

            if (i == 0)
                return false;

            var previousBlock = blocks[i - 1];
            // Only the direct predecessor is checked, so [If, Else, Else] fails at index 2.
            if (previousBlock is not (InstructionBlockType.If or InstructionBlockType.ElseIf))
                return false;
        }

        return true;
    }

    public static bool IsFollowedByChainBlock(IReadOnlyList<InstructionBlockType>? blocks, int index)
    {
        // The upper bound leaves room for a following element, so the last index always gives
        // false.
        if (blocks is null || index < 0 || index >= blocks.Count - 1)
            return false;

        var block = blocks[index];
        if (block is not (InstructionBlockType.If or InstructionBlockType.ElseIf))
            return false;

        var nextBlock = blocks[index + 1];
        return nextBlock is InstructionBlockType.ElseIf or InstructionBlockType.Else;
    }

    public static bool IsPrecededByChainBlock(IReadOnlyList<InstructionBlockType>? blocks, int index)
    {
        if (blocks is null || index <= 0 || index >= blocks.Count)
            return false;

        var block = blocks[index];
        if (block is not (InstructionBlockType.ElseIf or InstructionBlockType.Else))
            return false;

        var previousBlock = blocks[index - 1];
        return previousBlock is InstructionBlockType.If or InstructionBlockType.ElseIf;
    }

    public static int GetConditionalChainStartIndex(IReadOnlyList<InstructionBlockType>? blocks, int index)
    {
        if (blocks is null || index < 0 || index >= blocks.Count)
            return -1;

        if (blocks[index] == InstructionBlockType.If)
            return index;

        if (blocks[index] is not (InstructionBlockType.ElseIf or InstructionBlockType.Else))
            return -1;

        for (var i = index - 1; i >= 0; i--)
        {
            var block = blocks[i];
            if (block == InstructionBlockType.If)
                return i;

            // The backward walk passes only over ElseIf blocks, so an ElseIf with no If before it
            // gets -1.
            if (block != InstructionBlockType.ElseIf)
                break;
        }

        return -1;
    }

    public static int GetConditionalChainEndIndex(IReadOnlyList<InstructionBlockType>? blocks, int startIndex)
    {
        // Null or out-of-range input returns startIndex unchanged instead of -1.
        if (blocks is null || startIndex < 0 || startIndex >= blocks.Count)
            return startIndex;

        if (blocks[startIndex] != InstructionBlockType.If)
            return Math.Min(startIndex + 1, blocks.Count);

        var index = startIndex;

        // The result is exclusive. For [If, ElseIf, Else, If] from 0, the If and ElseIf move index
        // to 2, and the Else moves it to 3 and stops, giving 3.
        while (index < blocks.Count)
        {
            var block = blocks[index];
            if (block == InstructionBlockType.If || block == InstructionBlockType.ElseIf)
            {
                if (block == InstructionBlockType.If && index > startIndex)
                    break;

                index++;
                continue;
            }

            if (block == InstructionBlockType.Else)
            {
                index++;
                break;
            }

            break;
        }

        return index;
    }

    public static int GetInsertIndexAfterBlock(IReadOnlyList<InstructionBlockType>? blocks, int index)
    {
        if (blocks is null || index < 0 || index >= blocks.Count)
            return -1;

        // The chain's end is used only when the next block continues the chain; otherwise, as
        // after a final Else, the result is index + 1.
        if (IsFollowedByChainBlock(blocks, index))
        {
            var chainStart = GetConditionalChainStartIndex(blocks, index);
            if (chainStart >= 0)
                return GetConditionalChainEndIndex(blocks, chainStart);
        }

        return index + 1;
    }
}
