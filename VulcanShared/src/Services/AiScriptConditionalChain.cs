using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Computes contiguous conditional chains (if / elseif / else) in a list of instruction blocks.
/// </summary>
internal static class AiScriptConditionalChain
{
    /// <summary>
    /// Returns the exclusive end index of the conditional chain starting at <paramref name="startIndex"/>.
    /// </summary>
    public static int GetChainEndIndex(IReadOnlyList<InstructionBlock> blocks, int startIndex)
    {
        // For a null list or an out-of-range start, this returns startIndex, so the chain is
        // empty.
        if (blocks == null || startIndex < 0 || startIndex >= blocks.Count)
        {
            return startIndex;
        }

        if (blocks[startIndex].Type != InstructionBlockType.If)
        {
            // A start block that is not an If is a chain of just that one block.
            return Math.Min(startIndex + 1, blocks.Count);
        }

        var i = startIndex;
        while (i < blocks.Count)
        {
            var current = blocks[i];
            if (current.Type == InstructionBlockType.If || current.Type == InstructionBlockType.ElseIf)
            {
                // A second If begins a new chain rather than extending this one.
                if (current.Type == InstructionBlockType.If && i > startIndex)
                    break;
                i++;
            }
            else if (current.Type == InstructionBlockType.Else)
            {
                // Else closes the chain and is included; an ElseIf after it starts nothing.
                i++;
                break;
            }
            else
            {
                break;
            }
        }

        return i;
    }
}
